using ExitGames.Client.Photon;
using HarmonyLib;
using LobbyPatches.Features.Security.Logic;
using Photon.Pun;
using Photon.Realtime;
using PhotonHashtable = ExitGames.Client.Photon.Hashtable;

namespace LobbyPatches.Features.Security;

/// <summary>
/// Drops incoming network messages that either claim a host's authority the sender does not have,
/// or tamper with an object the sender does not own. A kick event is only obeyed when it comes from
/// the player the local connection currently sees as the host.
/// <para>
/// Guarded RPCs (see <see cref="TrafficRules"/>) are dropped when they come from a player who is
/// neither the host nor the owner of the targeted object.
/// </para>
/// </summary>
[HarmonyPatch]
internal static class SecurityGuards
{
    // Keys of the RPC hashtable.
    internal const byte ViewIdKey = 0;
    /// <summary>
    /// Key 3 carries the method name as a string and key 5 carries it as an index.
    /// ResolveMethodName checks key 5 first.
    /// </summary>
    private const byte MethodNameKey = 3;
    private const byte MethodIndexKey = 5;

    /// <summary>
    /// This is rebuilt for every message, so a changed setting applies to the next one without a
    /// restart.
    /// </summary>
    private static Protections Current => new(SecurityFeature.KickProtection.Value, SecurityFeature.GriefProtection.Value, SecurityFeature.NuisanceProtection.Value);

    /// <summary>Every incoming custom event passes through the game's <c>NetworkManager</c>.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnEventReceivedCustom))]
    private static bool OnEventReceivedCustom(EventData photonEvent)
    {
        try
        {
            // Returning true lets the game's method run. Every path that is not a confirmed drop
            // returns true, the catch included.
            if (SecurityFeature.Instance is not { IsActive: true }) return true;

            // Logging comes before the drop decision, so a spoofed kick is logged even when it is
            // then ignored.
            if (SecurityFeature.NetworkLogging.Value) NetworkDiagnostics.LogEvent(photonEvent);

            // With no known host, NoActor (-1) is passed. No positive sender equals it, so a kick
            // event from any peer is then dropped.
            if (!TrafficRules.DropsEvent(photonEvent.Code, photonEvent.Sender, PhotonNetwork.MasterClient?.ActorNumber ?? TrafficRules.NoActor, Current)) return true;

            Plugin.Logger.LogWarning($"[Security] Ignored a spoofed kick (event {photonEvent.Code}) from {NetworkDiagnostics.Describe(photonEvent.Sender)}. " +
                "Turn off Security.KickProtection to let kicks like this through.");
            // Returning false skips the game's handler, so the kick never takes effect locally.
            return false;
        }
        catch (Exception e) { SecurityFeature.Instance?.ReportError("KickProtection", e); return true; }
    }

    /// <summary>
    /// <see cref="PhotonNetwork.ExecuteRpc(PhotonHashtable, Player)"/> is the point incoming RPCs
    /// pass through, so the target object is resolved here rather than in the individual methods.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ExecuteRpc), new[] { typeof(PhotonHashtable), typeof(Player) })]
    private static bool ExecuteRpc(PhotonHashtable? rpcData, Player? sender)
    {
        try
        {
            if (SecurityFeature.Instance is not { IsActive: true } || rpcData == null) return true;

            var method = ResolveMethodName(rpcData);
            // The RPC is logged before Guards is checked, so unguarded RPCs are logged too.
            if (SecurityFeature.NetworkLogging.Value) NetworkDiagnostics.LogRpc(method, sender, rpcData);
            if (!TrafficRules.Guards(method, Current)) return true;

            var view = rpcData[ViewIdKey] is int viewId ? PhotonNetwork.GetPhotonView(viewId) : null;
            // A missing view, or one without an owner, gives NoActor, and DropsRpc never drops
            // that.
            var ownerActor = view != null && view.Owner != null ? view.OwnerActorNr : TrafficRules.NoActor;
            // A null sender counts as actor 0, the server, and is never dropped.
            if (!TrafficRules.DropsRpc(method, sender?.ActorNumber ?? 0, sender?.IsMasterClient ?? false, ownerActor, Current)) return true;

            // DropsRpc returned true only if ownerActor is not NoActor, which needs a view with an
            // owner, so view is not null here.
            Plugin.Logger.LogWarning($"[Security] Dropped '{method}' from {NetworkDiagnostics.Describe(sender)} targeting an object owned by {NetworkDiagnostics.Describe(view!.Owner)}.");
            return false;
        }
        catch (Exception e) { SecurityFeature.Instance?.ReportError("RpcProtection", e); return true; }
    }

    /// <summary>
    /// The method name arrives one of two ways: a clear <c>string</c> under <see cref="MethodNameKey"/>,
    /// or the method's index into the server settings' RPC list under <see cref="MethodIndexKey"/>.
    /// </summary>
    private static string? ResolveMethodName(PhotonHashtable rpcData)
    {
        // An index outside the list, or missing settings, gives null, and a null method is never
        // guarded.
        if (rpcData.ContainsKey(MethodIndexKey))
        {
            var index = (byte)rpcData[MethodIndexKey]!;
            var names = PhotonNetwork.PhotonServerSettings?.RpcList;
            return names != null && index >= 0 && index < names.Count ? names[index] : null;
        }
        return rpcData.ContainsKey(MethodNameKey) ? rpcData[MethodNameKey] as string : null;
    }
}
