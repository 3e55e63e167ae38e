/*
 * Binds the Security settings, wires its own block and kick handlers onto two cancellable events
 * while the feature is active, and drives the blocklist menu, the enforcer and the blocked-player
 * marks from the per-frame callbacks. The constructor sets the static Instance and registers the
 * mute patches and a player context-menu option once, whether or not the feature is ever
 * activated. OnActivated and OnDeactivated subscribe and unsubscribe the handlers and start and
 * stop the blocklist enforcer and network diagnostics. Hammer clicks and kicks are passed through
 * OnHammerClicked and OnPlayerKicked, and SecurityPatches uses the kick result to decide whether
 * the game's own kick runs.
 */
using BepInEx.Configuration;
using HarmonyLib;
using LobbyPatches.Features.Menus;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features.Security;

internal sealed class SecurityFeature : Core.Feature
{
    /// <summary>
    /// Assigned in BindConfig; reading any of these before then gives null.
    /// </summary>
    internal static ConfigEntry<bool> PlayerMenu = null!;
    internal static ConfigEntry<bool> MuteBlocked = null!;
    internal static ConfigEntry<bool> KickProtection = null!;
    internal static ConfigEntry<bool> GriefProtection = null!;
    internal static ConfigEntry<bool> NuisanceProtection = null!;
    internal static ConfigEntry<bool> NetworkLogging = null!;
    internal static ConfigEntry<bool> BlocklistEnabled = null!;
    internal static ConfigEntry<bool> BlocklistAddKicked = null!;
    internal static ConfigEntry<KeyCode> BlocklistKey = null!;

    /// <summary>
    /// Raised when a player's hammer icon is clicked. The argument holds that player and a Cancel
    /// flag. Cancelling the event will prevent the function from continuing.
    /// </summary>
    internal static event Action<PlayerActionEventArgs>? HammerClicked;

    /// <summary>
    /// Raised when a player is kicked. The argument holds that player and a Cancel flag.
    /// Cancelling the event will prevent the function from continuing.
    /// </summary>
    internal static event Action<PlayerActionEventArgs>? PlayerKicked;

    /// <summary>
    /// Set by the constructor. Static code such as the patches and the diagnostics reach the
    /// feature through it and check IsActive before doing anything.
    /// </summary>
    internal static SecurityFeature? Instance { get; private set; }

    public override string Name => "Security";

    /// <summary>
    /// Marks are reattached at most four times a second rather than on every frame.
    /// </summary>
    private const float AttachInterval = 0.25f;
    private float _attachTimer;

    public SecurityFeature()
    {
        Instance = this;
        MutePatches.Register(this);
        // Registered once, independent of activation. Available hides the option while the feature
        // is inactive or PlayerMenu is off. Label reads the blocklist each time it is shown, so it
        // flips between Block and Unblock. Chosen goes through OnHammerClicked, so a menu choice
        // can be cancelled just like a hammer click.
        PlayerContextMenu.Register(new PlayerMenuOption
        {
            Feature = this,
            Available = () => IsActive && PlayerMenu.Value,
            Label = player => Blocklist.Contains(player.UserId) ? "Unblock" : "Block",
            Chosen = player => OnHammerClicked(player),
        });
    }

    protected override string Description => "Tools for dealing with players you don't want in the lobby.";
    protected override IEnumerable<Type> PatchTypes => [typeof(SecurityPatches), typeof(SecurityGuards), typeof(MutePatches)];

    protected override void BindConfig(ConfigFile config)
    {
        PlayerMenu = config.Bind(Name, "PlayerMenu", false,
            "Right-click a player's name in the escape menu's player list or the lobby's for a menu with " +
            "Block (adds them to your blocklist, or removes them if they are already on it), next to " +
            "HearPlayers' option if that is on. Players on the blocklist get a red cross over their " +
            "profile icon. Works as host and as a client.");
        // Turning the menu off closes any open context menu and removes the red crosses. Turning
        // it back on needs nothing here, because Update reattaches the marks while PlayerMenu is
        // on.
        PlayerMenu.SettingChanged += (_, _) =>
        {
            if (PlayerMenu.Value) return;

            PlayerContextMenu.Close();
            BlockedMarks.DestroyAll();
        };
        MuteBlocked = config.Bind(Name, "MuteBlocked", false,
            "Mute blocklisted players for you: their voice is silenced and their chat (the spoken " +
            "messages) is dropped. Local only, and works whether or not you host. Add players with the " +
            "block button or the blocklist menu; the mute lifts the moment you take them off the list.");
        KickProtection = config.Bind(Name, "KickProtection", true,
            "Ignore kick/ban commands that don't come from the host. Stops another player removing you " +
            "from the lobby with the spoofed-kick exploit. Has no effect on a real host kick.");
        GriefProtection = config.Bind(Name, "GriefProtection", false,
            "Ignore disruptive object commands (destroying traps and paper, toggling items, draining " +
            "weapon durability) from a player who neither owns the object nor hosts the lobby. Off by " +
            "default: depending on who owns an object in your lobby this can also block legitimate " +
            "actions, so test it before relying on it.");
        NuisanceProtection = config.Bind(Name, "NuisanceProtection", false,
            "Ignore harmless spam (on-screen messages, camera-shake \"dinks\", impact sounds) from a " +
            "player who doesn't own the source object. Purely an annoyance, so off by default.");
        NetworkLogging = config.Bind(Name, "NetworkLogging", false,
            "Log incoming network messages (events, RPCs) with who sent them, plus host changes and " +
            "players joining or leaving, to the BepInEx log. A tool for diagnosing kicks and griefing: " +
            "a player leaving right after a stray event names the cause. Noisy; leave off for normal play.");
        // Switching logging on mid-session logs the room's players at once, so the lines that
        // follow can be read against them. This only happens while the feature is active.
        NetworkLogging.SettingChanged += (_, _) =>
        {
            if (NetworkLogging.Value && IsActive) NetworkDiagnostics.LogBaseline("Network logging on");
        };
        BlocklistEnabled = config.Bind(Name, "Blocklist", false,
            "Host only. Players on the blocklist are removed from your lobby as soon as they join, and " +
            "the game's ban keeps them from rejoining it. The list is kept between sessions and used " +
            "for every lobby you host. Manage it with the Blocklist menu key.");
        BlocklistAddKicked = config.Bind(Name, "BlocklistAddKicked", false,
            "Add every player you kick to the blocklist. Covers the game's own kick button as host.");
        BlocklistKey = config.Bind(Name, "BlocklistMenuKey", KeyCode.F8,
            "Key that opens the blocklist menu, where you add the players in your lobby to the " +
            "blocklist and edit the list. Press it again or Escape to close it. None disables the key.");
    }

    protected override void OnActivated()
    {
        // Removing each handler before adding it keeps a single subscription even if OnActivated
        // runs twice without a deactivation in between.
        HammerClicked -= ToggleBlock;
        HammerClicked += ToggleBlock;
        PlayerKicked -= AddKickedToBlocklist;
        PlayerKicked += AddKickedToBlocklist;
        BlocklistEnforcer.Start();
        NetworkDiagnostics.Start();
    }

    protected override void OnDeactivated()
    {
        HammerClicked -= ToggleBlock;
        PlayerKicked -= AddKickedToBlocklist;
        BlocklistEnforcer.Stop();
        NetworkDiagnostics.Stop();
        // Also closes any open menus and removes the marks, so nothing from the feature is left on
        // screen once it is off.
        BlocklistMenu.Close();
        PlayerContextMenu.Close();
        BlockedMarks.DestroyAll();
    }

    /// <summary>Puts the player on the blocklist, or takes them off it.</summary>
    private static void ToggleBlock(PlayerActionEventArgs e)
    {
        // A cancelled click, or a player without a user id, changes nothing, since the id is the
        // blocklist's key. Clicking a listed player removes them; clicking the same player again
        // adds them back.
        if (e.Cancel || string.IsNullOrEmpty(e.Player.UserId)) return;

        if (Blocklist.Contains(e.Player.UserId))
        {
            if (Blocklist.Remove(e.Player.UserId))
                Plugin.Logger.LogInfo($"[Security] Took {e.Player.NickName} ({e.Player.UserId}) off the blocklist.");
        }
        else if (Blocklist.Add(e.Player.UserId, e.Player.NickName))
        {
            Plugin.Logger.LogInfo($"[Security] Added {e.Player.NickName} ({e.Player.UserId}) to the blocklist.");
        }
    }

    private static void AddKickedToBlocklist(PlayerActionEventArgs e)
    {
        // Only ever adds a player. Kicking somebody already on the list leaves them on it, and
        // nothing is logged unless Add reports a change.
        if (!BlocklistAddKicked.Value || e.Cancel || string.IsNullOrEmpty(e.Player.UserId)) return;

        if (Blocklist.Add(e.Player.UserId, e.Player.NickName))
            Plugin.Logger.LogInfo($"[Security] Added {e.Player.NickName} ({e.Player.UserId}) to the blocklist.");
    }

    internal override void OnGUI() => BlocklistMenu.OnGUI();

    internal override void Update()
    {
        // The menu and the enforcer run every frame regardless of PlayerMenu; only the mark
        // reattachment below depends on it. Unscaled time keeps them running at the same pace when
        // game time is slowed or paused.
        BlocklistMenu.Update();
        BlocklistEnforcer.Update(Time.unscaledDeltaTime);
        if (!PlayerMenu.Value) return;

        // At 60 fps, about 16.7 ms is taken off each frame, so roughly 15 frames pass before
        // AttachAll runs and the timer resets to 0.25.
        _attachTimer -= Time.unscaledDeltaTime;
        if (_attachTimer > 0f) return;

        _attachTimer = AttachInterval;
        BlockedMarks.AttachAll();
    }

    /// <returns>false if a Cancel has been requested</returns>
    internal bool OnHammerClicked(Player player)
    {
        // While the feature is inactive, or when there is no player or the player is the local
        // one, nothing is raised and true lets the action go ahead.
        if (!IsActive) return true;
        if (player == null || player.IsLocal) return true;

        return PlayerActionEventArgs.Raise(HammerClicked, player, this, nameof(HammerClicked));
    }

    /// <returns>false if a Cancel has been requested</returns>
    internal bool OnPlayerKicked(Player player)
    {
        if (!IsActive) return true;
        // The local player and the host are never passed to PlayerKicked handlers, so
        // AddKickedToBlocklist never sees them.
        if (player == null || player.IsLocal || player.IsMasterClient) return true;

        return PlayerActionEventArgs.Raise(PlayerKicked, player, this, nameof(PlayerKicked));
    }
}

/// <summary>
/// Passes kicks made with the game's kick button through <see cref="SecurityFeature.OnPlayerKicked"/>,
/// which can cancel them.
/// </summary>
internal static class SecurityPatches
{
    /// <summary>
    /// Returning false from this Harmony prefix skips the game's Kick, so a cancelled PlayerKicked
    /// stops the kick. An exception is reported and falls back to true, so an error here lets the
    /// kick go ahead.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(MenuButtonKick), nameof(MenuButtonKick.Kick))]
    private static bool MenuButtonKick_Kick(MenuButtonKick __instance)
    {
        var security = SecurityFeature.Instance;
        if (security == null || !security.IsActive) return true;

        try { return security.OnPlayerKicked(__instance.playerPhoton); }
        catch (Exception e) { security.ReportError("Kick", e); return true; }
    }
}
