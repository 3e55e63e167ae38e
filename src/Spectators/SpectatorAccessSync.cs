using BepInEx.Configuration;
using LobbyPatches.Features.Spectators.Logic;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.Spectators;

/// <summary>
/// How much living players may know about dead ones, set by the lobby host
/// and read by everyone. Offline and as host, the own HostSpectatorAccess
/// setting applies; in someone else's room the host's published setting does,
/// falling back to <see cref="UnmoddedHostAccess"/> when the host publishes none.
/// </summary>
internal static class SpectatorAccessSync
{
    internal const SpectatorAccess UnmoddedHostAccess = SpectatorAccess.Names;

    /// <summary>
    /// This matches UnmoddedHostAccess until the first Update resolves it.
    /// </summary>
    internal static SpectatorAccess Current { get; private set; } = SpectatorAccess.Names;

    internal static bool AllowsNames => SpectatorAccessRules.AllowsNames(Current);
    internal static bool AllowsHearing => SpectatorAccessRules.AllowsHearing(Current);
    internal static ConfigEntry<SpectatorAccess> HostSetting = null!;

    private const float PublishInterval = 0.5f;

    private static readonly PublishedProperty Property = new("LobbyPatches.spectatorAccess");
    private static float _publishTimer;
    private static SpectatorAccess? _logged;

    internal static void Bind(ConfigFile config, string section)
    {
        HostSetting = config.Bind(section, "HostSpectatorAccess", SpectatorAccess.Hear,
            "When you host: what everyone running this mod, you included, may know about dead players while alive. " +
            $"Count: only how many players are dead, always muted. Names: also who they are and which of them is talking. Hear: also hearing them (HearSpectators). " +
            $"Players without the mod aren't affected. While the host doesn't have this mod, {UnmoddedHostAccess} is allowed.");
    }

    internal static void Update(float deltaTime)
    {
        _publishTimer -= deltaTime;

        // The timer starts at 0, so the first call publishes at once and later calls publish every
        // 0.5 s. Non-hosts publish too, but only the master client's value is read.
        if (_publishTimer <= 0f)
        {
            _publishTimer = PublishInterval;
            Property.Publish((int)HostSetting.Value);
        }

        // This is resolved on every call, so a host change or a new published value applies on the
        // next Update.
        Current = Resolve();

        // The access level is logged only on change. Clear nulls _logged, so the next Update logs
        // again.
        if (_logged != Current)
        {
            _logged = Current;
            Plugin.Logger.LogInfo($"[Spectators] Spectator access: {Current}" +
                                  (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient ? " (set by the host)" : ""));
        }
    }

    internal static void Clear()
    {
        // Clear withdraws the own published value and falls back to Names.
        Property.Withdraw();
        _logged = null;
        Current = SpectatorAccess.Names;
    }

    private static SpectatorAccess Resolve()
    {
        // Offline and as host, the host's own setting is the whole story.
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient)
            return HostSetting.Value;

        // This reads whoever is master client now, so a host migration switches to the new host's
        // value or to the fallback.
        return SpectatorAccessRules.FromHost(Property.Read(PhotonNetwork.MasterClient), UnmoddedHostAccess);
    }
}
