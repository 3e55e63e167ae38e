/*
 * Runs the spectator feature: binds its settings, then on each Update advances the tracker,
 * host-access sync and voice handling with unscaled time. It also creates the list on the HUD
 * canvas whenever the list is enabled and missing, and every AttachInterval seconds attaches
 * badges and talk labels to current name displays. Turning a display setting off destroys its
 * objects at once, while turning it back on leaves recreation to Update. Deactivation clears
 * shared tracker and sync state, restores voices and destroys the UI objects it made.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using LobbyPatches.Core;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobbyPatches.Features.Spectators;

// The spectator list, name badges and talk labels, plus sharing whom you spectate with other
// players that have this mod.
internal sealed class SpectatorsFeature : Feature
{
    /// <summary>
    /// Attach passes, including the scene-wide search for menu rows, run twice a second rather than
    /// every frame.
    /// </summary>
    private const float AttachInterval = 0.5f;

    /// <summary>
    /// Set by the constructor; SpectatorListUI reports its errors through it.
    /// </summary>
    internal static SpectatorsFeature? Instance { get; private set; }
    public override string Name => "Spectators";
    protected override string Description =>
        "Show and optionally hear dead players while you're alive. " +
        "Also shares whom you spectate with other players that have this mod.";
    protected override IEnumerable<System.Type> PatchTypes { get; } = new[] { typeof(SpectatorVoicePatches) };

    /// <summary>
    /// Static so the other spectator classes can read settings directly; they stay null until
    /// BindConfig runs.
    /// </summary>
    internal static ConfigEntry<bool> ShowList = null!;
    internal static ConfigEntry<bool> ShowNames = null!;
    internal static ConfigEntry<ListCorner> ListPosition = null!;
    internal static ConfigEntry<ListSize> ListSize = null!;
    internal static ConfigEntry<NameSize> NameSize = null!;
    internal static ConfigEntry<bool> ShowBadges = null!;
    internal static ConfigEntry<bool> ShowTalkingSpectators = null!;
    internal static ConfigEntry<bool> GuessUnmodded = null!;

    private SpectatorListUI? _list;
    private float _attachTimer;

    public SpectatorsFeature() => Instance = this;

    protected override void BindConfig(ConfigFile config)
    {
        ShowList = config.Bind(Name, "ShowSpectatorList", true,
            "While you're alive, show an on-screen list of dead players with their heads, like " +
            "the game's own spectator list. Names light up and mouths move while they talk, a " +
            "crossed mic shows players who muted their microphone, and an eye marks players " +
            "known to be spectating you.");
        ShowNames = config.Bind(Name, "ShowSpectatorNames", true,
            "List dead players by name in the spectator list. Off, the list only says how many " +
            "there are. The host can turn names off for everyone with this mod " +
            "(HostSpectatorAccess).");
        ListPosition = config.Bind(Name, "SpectatorListPosition", ListCorner.MiddleRight,
            "Screen corner for the spectator list.");
        ListSize = config.Bind(Name, "SpectatorListSize", Spectators.ListSize.Medium,
            "Size of the spectator list. Large is about the size of the game's own spectator list.");
        NameSize = config.Bind(Name, "SpectatorListNameSize", Spectators.NameSize.Normal,
            "Size of the names in the spectator list, relative to SpectatorListSize. Small shows " +
            "them at 80% of the normal name size for the chosen list size.");
        ShowBadges = config.Bind(Name, "ShowNameBadges", true,
            "Show an eye icon with the number of spectators next to player names.");
        GuessUnmodded = config.Bind(Name, "GuessUnmoddedSpectators", true,
            "Players without this mod don't share whom they spectate. While only one player is " +
            "alive, count dead players without the mod as spectating that player (unless they " +
            "are steering their death head).");
        ShowTalkingSpectators = config.Bind(Name, "ShowTalkingSpectators", true,
            "Above nearby players, show which of their spectators is talking. Names are lit " +
            "while you can hear them.");
        // Voice and host-access settings are bound by their own classes under the same section
        // name.
        SpectatorVoices.Bind(config, Name);
        SpectatorAccessSync.Bind(config, Name);

        // Turning an option off removes its objects at once; turning it back on needs no handler,
        // since Update creates or attaches them again.
        ShowList.SettingChanged += (_, _) => { if (!ShowList.Value) DestroyList(); };
        ShowBadges.SettingChanged += (_, _) => { if (!ShowBadges.Value) SpectatorBadge.DestroyAll(); };
        ShowTalkingSpectators.SettingChanged += (_, _) => { if (!ShowTalkingSpectators.Value) SpectatorTalkLabel.DestroyAll(); };
    }

    protected override void OnDeactivated()
    {
        // Undoes everything the feature set up: tracker and host-access state, voice changes, the
        // toast, the list, badges and talk labels.
        SpectatorTracker.Clear();
        SpectatorAccessSync.Clear();
        SpectatorVoices.RestoreAll();
        SpectatorVoiceToast.DestroyInstance();
        DestroyList();
        SpectatorBadge.DestroyAll();
        SpectatorTalkLabel.DestroyAll();
    }

    internal override void Update()
    {
        // Unscaled time keeps these timers running while the game's time scale is changed or zero.
        SpectatorTracker.Update(Time.unscaledDeltaTime);
        SpectatorAccessSync.Update(Time.unscaledDeltaTime);
        SpectatorVoices.Update();

        // Recreated whenever enabled but missing, such as after the HUD canvas is replaced; the
        // canvas's own transform is used if its rect field is unset.
        if (ShowList.Value && !_list && HUDCanvas.instance)
            _list = SpectatorListUI.Create(
                HUDCanvas.instance.rect ? HUDCanvas.instance.rect : (RectTransform)HUDCanvas.instance.transform,
                FindFont());

        // The timer starts at 0, so the first Update attaches at once and then every 0.5 s.
        _attachTimer -= Time.unscaledDeltaTime;
        if (_attachTimer <= 0)
        {
            _attachTimer = AttachInterval;
            if (ShowBadges.Value) AttachBadges();
            if (ShowTalkingSpectators.Value) AttachTalkLabels();
        }
    }

    private void DestroyList()
    {
        // Clearing the field lets Update build a new list on the next frame if the option is still
        // on.
        if (_list) Object.Destroy(_list.gameObject);
        _list = null;
    }

    private static void AttachTalkLabels()
    {
        if (!GameDirector.instance) return;
        foreach (var player in SemiFunc.PlayerGetList()) SpectatorTalkLabel.Ensure(player);
    }

    // Badges go on the world-space name tags of players in the round, the spectate name display,
    // and the player rows listed in menus.
    private static void AttachBadges()
    {
        // The lambdas let badges look up their player each time they are read; the menu-row lambda
        // returns null once the row is destroyed.
        if (GameDirector.instance)
            foreach (var player in SemiFunc.PlayerGetList())
                if (player && player.worldSpaceUIPlayerName && player.worldSpaceUIPlayerName.text)
                {
                    SpectatorBadge.AttachTo(player.worldSpaceUIPlayerName.text,
                        () => player, 2f);
                }

        // This badge follows whichever player the local player is currently spectating.
        if (SpectateNameUI.instance && SpectateNameUI.instance.Text)
            SpectatorBadge.AttachTo(SpectateNameUI.instance.Text, SpectatorTracker.LocalSpectateTarget, 1f);

        foreach (var listed in Object.FindObjectsByType<MenuPlayerListed>(FindObjectsSortMode.None))
            if (listed.playerName)
            {
                SpectatorBadge.AttachTo(listed.playerName,
                    () => listed ? listed.playerAvatar : null, 1f);
            }
    }

    // Takes the game's font from the spectate name display or the HUD, falling back to
    // TextMeshPro's default font.
    internal static TMP_FontAsset? FindFont()
    {
        if (SpectateNameUI.instance && SpectateNameUI.instance.Text && SpectateNameUI.instance.Text.font)
            return SpectateNameUI.instance.Text.font;
        if (HUDCanvas.instance)
        {
            // Passing true includes inactive children, so a font is found even while HUD texts are
            // hidden.
            var text = HUDCanvas.instance.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text && text.font) return text.font;
        }

        return TMP_Settings.defaultFontAsset;
    }
}
