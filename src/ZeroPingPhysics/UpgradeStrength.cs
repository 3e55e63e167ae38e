namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Grab and throw strength after a number of upgrades: the base value plus a fixed
    /// addition per upgrade.
    /// </summary>
    internal static class UpgradeStrength
    {
        internal const float GrabPerUpgrade = 0.2f;
        internal const float ThrowPerUpgrade = 0.3f;

        /// <summary>
        /// Example: base 1 with 3 upgrades gives grab 1.6 and throw 1.9. Negative upgrades lower
        /// it.
        /// </summary>
        internal static float Grab(float baseStrength, int upgrades) { return baseStrength + GrabPerUpgrade * upgrades; }
        internal static float Throw(float baseStrength, int upgrades) { return baseStrength + ThrowPerUpgrade * upgrades; }
    }
}
