namespace LobbyPatches.Features.Security.Logic;

/// <summary>
/// Which of the Security module's protections are switched on, kept free of game types
/// (booleans only) so the rules can be tested on their own.
/// </summary>
internal readonly struct Protections(bool kick, bool grief, bool nuisance)
{
    internal readonly bool Kick = kick;
    internal readonly bool Grief = grief;
    internal readonly bool Nuisance = nuisance;
}

/// <summary>
/// These are pure decisions on ids and flags. Callers map a missing host or owner to NoActor and a
/// missing sender to 0 before calling.
/// </summary>
internal static class TrafficRules
{
    /// <summary>The method names that tamper with somebody else's object.</summary>
    internal static readonly HashSet<string> GriefMethods =
    [
        "ToggleItemRPC",
        "EnemyOrPVPSwingHitRPC",
        "DestroyPaper",
        "DestroyTrap",
        "DestroyTrigger",
    ];

    /// <summary>
    /// Onscreen messages, screen shakes, and the sounds of impacts against somebody else's object: all
    /// visible to the victim and harmless otherwise.
    /// </summary>
    internal static readonly HashSet<string> NuisanceMethods =
    [
        "ScreenMessageRPC",
        "ScreenMessageClearRPC",
        "DinkRPC",
        "EntityHitSoundRPC",
        "SquashRPC",
    ];

    /// <summary>Stands for "no actor known"; actor <c>0</c> is the server, not a peer.</summary>
    internal const int NoActor = -1;

    /// <summary>The event that tells a player the host has kicked them.</summary>
    internal const byte KickEventCode = 199;

    /// <summary>
    /// Only event 199 is ever dropped, and only with Kick on. Every other code passes whatever its
    /// sender, and the server or any non-positive sender always passes.
    /// </summary>
    internal static bool DropsEvent(byte code, int sender, int hostActor, in Protections protections)
    {
        if (!protections.Kick || code != KickEventCode) return false;

        // Actor 0 is the server, not a peer.
        return sender > 0 && sender != hostActor;
    }

    /// <summary>Whether this method is in either guarded set while its protection is switched on.</summary>
    internal static bool Guards(string? method, in Protections protections)
        => method != null &&
            ((protections.Grief && GriefMethods.Contains(method)) ||
             (protections.Nuisance && NuisanceMethods.Contains(method)));

    /// <summary>
    /// Whether <paramref name="method"/> is a guarded RPC aimed at <paramref name="ownerActor"/>'s object
    /// and is not the sender's to send. The host's messages, the server's, and those whose target has
    /// no known owner are never dropped.
    /// </summary>
    internal static bool DropsRpc(string? method, int sender, bool senderIsHost, int ownerActor, in Protections protections)
        => Guards(method, protections) && sender > 0 && !senderIsHost && ownerActor != NoActor && sender != ownerActor;
}
