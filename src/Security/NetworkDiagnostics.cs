using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace LobbyPatches.Features.Security;

/// <summary>
/// Logs incoming network activity while the Security.NetworkLogging setting is on, with who
/// sent each message. Aimed at working out where a kick or a piece of griefing originates:
/// a player leaving a lobby moments after a stray event or RPC names what did it.
/// </summary>
internal sealed class NetworkDiagnostics : IInRoomCallbacks
{
    // Photon events that arrive many times a second. Kept out of the event log below; RPCs are
    // logged on their own through LogRpc.
    private const byte Rpc = 200;
    private const byte SendSerialize = 201;
    private const byte SendSerializeReliable = 206;

    /// <summary>
    /// One instance is both registered and removed, so Start and Stop must hand Photon the same
    /// object.
    /// </summary>
    private static readonly NetworkDiagnostics Instance = new();

    /// <summary>
    /// This is checked on every callback rather than at registration, because the instance stays
    /// registered while NetworkLogging is off. Flipping the setting needs no re-registration.
    /// </summary>
    private static bool On => SecurityFeature.Instance is { IsActive: true } && SecurityFeature.NetworkLogging.Value;

    internal static void Start()
    {
        PhotonNetwork.AddCallbackTarget(Instance);
        // The baseline is written here only if logging is already on. Turning logging on later
        // writes its own baseline from the setting's change handler.
        if (On) LogBaseline("Network logging on");
    }

    internal static void Stop()
    {
        PhotonNetwork.RemoveCallbackTarget(Instance);
    }

    /// <summary>Writes down who is in the current room, so later messages can be read against it.</summary>
    internal static void LogBaseline(string why)
    {
        if (!PhotonNetwork.InRoom)
        {
            Plugin.Logger.LogInfo($"[Security] {why}: not in a room.");
            return;
        }

        // CurrentRoom is read with ?. even after the InRoom check, so a null room prints an empty
        // name and count instead of throwing.
        Plugin.Logger.LogInfo($"[Security] {why}: room '{PhotonNetwork.CurrentRoom?.Name}', host is {Describe(PhotonNetwork.MasterClient)}, {PhotonNetwork.CurrentRoom?.PlayerCount} players.");
        foreach (var player in PhotonNetwork.PlayerList)
            Plugin.Logger.LogInfo($"[Security]   - {Describe(player)}{(player.IsLocal ? " (you)" : "")}{(player.IsMasterClient ? " (host)" : "")}");
    }

    /// <summary>Called from the <c>NetworkManager.OnEventReceivedCustom</c> prefix.</summary>
    internal static void LogEvent(EventData photonEvent)
    {
        // A failure here is reported and swallowed, so a logging error never stops the kick check
        // that the caller runs next.
        try
        {
            var code = photonEvent.Code;
            // RPCs and serialization arrive many times a second, so they are skipped.
            if (code is Rpc or SendSerialize or SendSerializeReliable) return;

            var line = $"[Security] event {code} ({EventLabel(code)}) from {Describe(photonEvent.Sender)}.";
            // Kick-related codes go out as warnings so they stand out in a noisy log.
            if (IsKickRelated(code)) Plugin.Logger.LogWarning(line);
            else Plugin.Logger.LogInfo(line);
        }
        catch (Exception e) { SecurityFeature.Instance?.ReportError("NetworkLogging.Event", e); }
    }

    /// <summary>Called from the <c>PhotonNetwork.ExecuteRpc</c> prefix.</summary>
    internal static void LogRpc(string? method, Player? sender, Hashtable? rpcData)
    {
        try
        {
            // Key 0 holds the target view id. When it is absent or not an int, the target part is
            // left off.
            var target = rpcData != null && rpcData[SecurityGuards.ViewIdKey] is int viewId ? $" -> view {viewId}" : "";
            Plugin.Logger.LogInfo($"[Security] rpc '{method ?? "?"}' from {Describe(sender)}{target}.");
        }
        catch (Exception e) { SecurityFeature.Instance?.ReportError("NetworkLogging.Rpc", e); }
    }

    public void OnMasterClientSwitched(Player newMasterClient)
    {
        if (On) Plugin.Logger.LogWarning($"[Security] Host is now {Describe(newMasterClient)}.");
    }

    public void OnPlayerEnteredRoom(Player newPlayer)
    {
        if (On) Plugin.Logger.LogInfo($"[Security] {Describe(newPlayer)} joined. Host is {Describe(PhotonNetwork.MasterClient)}.");
    }

    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        // Which player left and who the host is: the two facts that a kick is read against.
        if (On) Plugin.Logger.LogWarning($"[Security] {Describe(otherPlayer)} left. Host is {Describe(PhotonNetwork.MasterClient)}.");
    }

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }

    private static bool IsKickRelated(byte code) => code is 123 or 124 or 199 or 203 or 204 or 207;

    /// <summary>
    /// Exact codes are matched before the range patterns. A labelled code below 200, such as 123,
    /// keeps its own label instead of falling into "custom/app event".
    /// </summary>
    private static string EventLabel(byte code) => code switch
    {
        123 => "game kick request",
        124 => "game ban request",
        199 => "kicked-by-host notification",
        202 => "PUN instantiate",
        203 => "PUN CloseConnection",
        204 => "PUN destroy",
        205 => "PUN clear cached RPCs",
        207 => "PUN destroy player objects",
        209 => "PUN ownership request",
        210 => "PUN ownership transfer",
        211 => "PUN vacant view ids",
        212 => "PUN ownership update",
        253 => "room/player properties",
        254 => "player left",
        255 => "player joined",
        < 200 => "custom/app event",
        _ => "other",
    };

    /// <summary>Actor 0 is the server itself.</summary>
    internal static string Describe(Player? player)
        => player == null ? "nobody" : Describe(player.ActorNumber, player);

    /// <summary>
    /// Zero and negative numbers both print as the server. A positive number not found in the room
    /// prints as "unknown" with its actor number.
    /// </summary>
    internal static string Describe(int actorNumber)
        => actorNumber > 0 ? Describe(actorNumber, PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber)) : "the server (actor 0)";

    private static string Describe(int actorNumber, Player? player)
    {
        // An empty nickname also reads as "unknown", so a nameless player and one no longer in the
        // room differ only by actor number.
        var name = player != null && !string.IsNullOrEmpty(player.NickName) ? player.NickName : "unknown";
        return $"{name} (actor {actorNumber})";
    }
}
