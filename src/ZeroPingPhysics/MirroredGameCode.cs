/*
 * Keeps a fixed table that ties each game method the mod copies or mirrors to a string recorded
 * for that method's body and to the mod members that carry the copy. The class computes and checks
 * nothing. Entries is plain data with one Entry of four strings for each type-and-method pair, and
 * comment headings group the entries by feature.
 */
namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// One entry for every game method this mod copies or mirrors: the game type, the method, the
/// fingerprint of its body, and where the copy lives.
/// </summary>
internal static class MirroredGameCode
{
    /// <summary>
    /// The primary-constructor parameters go straight into readonly fields, so an entry can't
    /// change once it is built. Names are stored exactly as written, and nothing here checks that
    /// the type or method exists.
    /// </summary>
    internal readonly struct Entry(string type, string method, string fingerprint, string copy)
    {
        /// <summary>The game type the method belongs to.</summary>
        internal readonly string Type = type;
        /// <summary>
        /// The method's name on Type. One type can have several entries with one method each, as
        /// ItemGun has three and PhysGrabCart has three.
        /// </summary>
        internal readonly string Method = method;
        /// <summary>
        /// The string recorded for the method's body, kept as written. Nothing in this class
        /// computes it or compares against it.
        /// </summary>
        internal readonly string Fingerprint = fingerprint;
        /// <summary>
        /// Free text naming where the copy lives. It may list several members separated by commas
        /// and add a note in parentheses, and one member can serve several entries, as
        /// EffectPatches.DroneSelf serves four drones.
        /// </summary>
        internal readonly string Copy = copy;
    }

    /// <summary>
    /// A collection expression that builds the array once, when the class is initialised. The group
    /// comments only sort entries for reading, and nothing in this class depends on their order.
    /// Entries marked debug log only point at members that use the mirrored values for logging.
    /// </summary>
    internal static readonly Entry[] Entries =
    [
        // --- the orb effects ---
        new("ItemOrbZeroGravity", "Update", "3c15bfd6e69e03f4", "EffectPatches.OrbZeroGravity"),
        new("ItemOrbFeather", "Update", "8d2399f990fb7901", "EffectPatches.OrbFeather, EffectPatches.ApplyFeather"),
        new("ItemOrbMagnet", "FixedUpdate", "3b3ce3425c43369b", "EffectPatches.OrbMagnet"),

        // --- the drones' effects ---
        new("ItemDroneBattery", "Update", "de6930dfd4fe6acf", "EffectPatches.DroneSelf"),
        new("ItemDroneHeal", "Update", "5b893bfaf62b4e9f", "EffectPatches.DroneSelf"),
        new("ItemDroneIndestructible", "Update", "57454ddf25e032a9", "EffectPatches.DroneSelf"),
        new("ItemDroneTorque", "FixedUpdate", "3d0394ea3f8cc4d9", "EffectPatches.DroneSelf"),
        new("ItemDroneZeroGravity", "Update", "4d703fe74dc6d2bc", "EffectPatches.DroneZeroGravity"),
        new("ItemDroneFeather", "FixedUpdate", "35bc2969a9c3311d", "EffectPatches.DroneFeather, EffectPatches.ApplyFeather"),

        // --- the copy: tumbling and grab handle ---
        new("PlayerTumble", "FixedUpdate", "46c3d5961ea05a92", "HostCopies.TumbleGravity"),
        new("PhysGrabObjectGrabArea", "Update", "b9d05ce1ee12ec5b", "HostCopies.ClaimHandle"),
        new("PhysGrabObject", "FixedUpdate", "ed03622763b4265c", "HostCopies.ClampVelocity, HostCopies.MatchCollisionDetection"),

        // --- the copy: guns, revolver and cart turret ---
        new("ItemGun", "ShootRPC", "4c329fb316729cad", "GunRole.Click (the recoil impulse)"),
        new("ItemGun", "Shoot", "5afd82aaacba7180", "GunTrigger.Click (when a click fires)"),
        new("ItemGun", "ShootLogic", "a3a3dcb96b8c6c9d", "GunTrigger.Click (when a click fires)"),
        new("ItemGunRevolver", "TriggerPull", "0840ca2fe9d7d15d", "RevolverTrigger.Fires"),
        new("ItemGunRevolver", "ChamberGet", "0730915b1f050c36", "RevolverTrigger.Chamber"),
        new("ItemGunRevolver", "TriggerRPC", "93faf5e9fac7d118", "GunTrigger.OnHostAnswer (our cylinder is current once it arrives)"),
        new("ItemCartCannonMain", "GrabLogic", "966bef73769b3bff", "CartTurret.Step"),
        new("ItemCartCannonMain", "StateMachine", "fb7644a5e4823572", "CartTurret.Switched (the states that steer)"),
        new("ItemCartCannonMain", "CorrectorAndLightLogic", "7371085168dab95e", "CartTurret.FindCart (a new corrector per cart)"),

        // --- the upgrades ---
        new("PhysGrabber", "LateStart", "d55a46f4d211f355", "UpgradeStrength (strength per upgrade, and the race it has)"),
        new("PunManager", "UpdateGrabStrengthRightAway", "2f12ca18dc863782", "UpgradeStrength.GrabPerUpgrade"),
        new("PunManager", "UpdateThrowStrengthRightAway", "e0d11c252730985c", "UpgradeStrength.ThrowPerUpgrade"),

        // --- the cart ---
        new("PhysGrabCart", "StateLogic", "1d60671f2583507d", "CartMode.Step (which mode, and when)"),
        new("PhysGrabCart", "StateSwitchRPC", "a991d02096f28664", "CartRole.PutOnMaterials"),
        new("PhysGrabCart", "CartSteer", "a162e90807a118e7", "CartSteerDebug.Steer (the follow distance, debug log only)"),
        new("PhysGrabObject", "Throw", "88dd7b98ddff687f", "PredictedBody.DescribeThrow (the throw's impulse, debug log only)"),

        // --- the cart's lift ---
        new("PhysGrabObject", "PhysicsGrabbingManipulation", "f14eb913b85e4ffa", "CartLiftDebug.Capacity and CartLiftDebug.Blocks (the spring's clamp and the rules that take the lift away, debug log only)"),
    ];
}
