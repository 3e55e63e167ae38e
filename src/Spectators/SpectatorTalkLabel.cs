/*
 * Shows a fading world-space label over a remote player's head that lists the spectators following
 * that player who are talking and not muted. Ensure builds one label per avatar and records it in
 * a static map, which OnDestroy and DestroyAll keep in step. Each frame Update runs Refresh inside
 * a catch that hides the label on error. Refresh gathers talkers from SpectatorTracker and fades
 * the label's alpha. It rebuilds the text only when that list changes, tints text and icon by
 * whether spectators are audible, and sizes them by camera distance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LobbyPatches.Features.Spectators.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Spectators;

internal sealed class SpectatorTalkLabel : WorldSpaceUIChild
{
    private const float FadeSpeed = 10f;

    private const float HeightAboveHead = 0.6f;

    private const float MinFontSize = 6f;

    private static readonly Color MutedColor = new Color(1f, 1f, 1f, 0.5f);

    /// <summary>
    /// Ensure checks this map to avoid a second label for the same avatar.
    /// </summary>
    private static readonly Dictionary<PlayerAvatar, SpectatorTalkLabel> ByPlayer = new();

    /// <summary>
    /// Rebuilt every frame. _shownTalking holds the list the text was last built from, so the
    /// string is rebuilt only on change.
    /// </summary>
    private readonly List<PlayerAvatar> _talking = [];

    private readonly List<PlayerAvatar> _shownTalking = [];

    private readonly StringBuilder _builder = new();

    private PlayerAvatar _player;

    private CanvasGroup _group;

    private LayoutElement _iconLayout;

    private Image _icon;

    private TextMeshProUGUI _text;

    internal static void Ensure(PlayerAvatar player)
    {
        // No label over the local player's own head. Nothing is built until the world-space UI
        // parent exists, so a later call can try again.
        if (!player || player.isLocal || !WorldSpaceUIParent.instance)
        {
            return;
        }

        // A destroyed label left in the map compares false in Unity, so a new one is built and
        // replaces it.
        if (ByPlayer.TryGetValue(player, out SpectatorTalkLabel existing) && existing)
        {
            return;
        }

        RectTransform parent = (RectTransform)WorldSpaceUIParent.instance.transform;

        GameObject root = new GameObject(
            "LobbyPatches_SpectatorTalkLabel",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(HorizontalLayoutGroup),
            typeof(ContentSizeFitter));
        // Children share the parent's layer so the same camera draws the whole label.
        root.layer = parent.gameObject.layer;

        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);

        // Anchor at the bottom so the label grows upwards as it fills with names.
        rect.pivot = new Vector2(0.5f, 0f);

        CanvasGroup group = root.GetComponent<CanvasGroup>();
        // Starts invisible, and Refresh fades it in only when someone talks. Raycasts are off so
        // the label never catches clicks.
        group.alpha = 0f;
        group.blocksRaycasts = false;
        group.interactable = false;

        HorizontalLayoutGroup layout = root.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 3f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        // The layout sizes its children: the icon from the LayoutElement sizes set in Refresh, the
        // text from its preferred size. The fitter then shrinks the root to wrap them.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        ContentSizeFitter fitter = root.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        GameObject iconObject = new GameObject(
            "Icon",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement));
        iconObject.layer = root.layer;
        iconObject.transform.SetParent(rect, false);

        Image icon = iconObject.GetComponent<Image>();
        icon.sprite = EyeIcon.Sprite;
        icon.raycastTarget = false;
        icon.preserveAspect = true;

        GameObject nameObject = new GameObject("Names", typeof(RectTransform), typeof(TextMeshProUGUI))
        {
            layer = root.layer,
        };
        nameObject.transform.SetParent(rect, false);

        TextMeshProUGUI text = nameObject.GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI reference =
            player.worldSpaceUIPlayerName ? player.worldSpaceUIPlayerName.text : null;
        // Borrows the font of the player's own name label so both match, else FindFont. If neither
        // gives a font, the TMP default stays.
        TMP_FontAsset font = reference && reference.font ? reference.font : SpectatorsFeature.FindFont();
        if (font)
        {
            text.font = font;
            // The name label's material is reused only when its font was taken, because a TMP
            // material is tied to its font's atlas.
            text.fontSharedMaterial =
                reference && reference.font == font ? reference.fontSharedMaterial : font.material;
        }

        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;

        SpectatorTalkLabel behaviour = root.AddComponent<SpectatorTalkLabel>();
        behaviour._player = player;
        behaviour._group = group;
        behaviour._icon = icon;
        behaviour._iconLayout = iconObject.GetComponent<LayoutElement>();
        behaviour._text = text;
        // Overwrites any stale entry left by a destroyed label for this avatar.
        ByPlayer[player] = behaviour;
    }

    internal static void DestroyAll()
    {
        // Iterates over a copy of the values. The map is cleared right after, so the deferred
        // OnDestroy calls find no entry to remove.
        foreach (SpectatorTalkLabel label in new List<SpectatorTalkLabel>(ByPlayer.Values))
        {
            if (label)
            {
                Destroy(label.gameObject);
            }
        }

        ByPlayer.Clear();
    }

    private void OnDestroy()
    {
        // Removes the entry only if it still points to this label, so a replacement built for the
        // same avatar stays registered.
        if (_player && ByPlayer.TryGetValue(_player, out SpectatorTalkLabel label) && label == this)
        {
            ByPlayer.Remove(_player);
        }
    }

    public override void Update()
    {
        try
        {
            Refresh();
        }
        catch (Exception exception)
        {
            // On error the label is hidden and base.Update is skipped for this frame.
            SpectatorsFeature.Instance?.ReportError("TalkLabel", exception);
            if (_group)
            {
                _group.alpha = 0f;
            }

            return;
        }

        // Keep WorldSpaceUIChild's own tracking running.
        base.Update();
    }

    private void Refresh()
    {
        // The avatar is gone, so the label removes itself.
        if (!_player)
        {
            Destroy(gameObject);
            return;
        }

        // Anchor at the head, not the feet.
        Vector3 anchor = _player.playerAvatarVisuals && _player.playerAvatarVisuals.headLookAtTransform
            ? _player.playerAvatarVisuals.headLookAtTransform.position
            : _player.transform.position;

        Camera camera = Camera.main;
        // With no main camera the distance is infinite, which fails the range check below, so no
        // names are listed.
        float distance = camera
            ? Vector3.Distance(camera.transform.position, anchor)
            : float.PositiveInfinity;

        _talking.Clear();
        // Talkers are listed only when the host allows names, no spectate camera exists, and the
        // target is alive and remote. The camera must also be within the target's voice range.
        if (SpectatorAccessSync.AllowsNames
            && !SpectateCamera.instance
            && !_player.isDisabled
            && !_player.isLocal
            && distance <= SpectatorVoices.VoiceRangeOf(_player))
        {
            foreach (PlayerAvatar spectator in SpectatorTracker.GetSpectators(_player))
            {
                if (SpectatorVoices.IsTalkingUnmuted(spectator))
                {
                    _talking.Add(spectator);
                }
            }
        }

        bool visible = _talking.Count > 0;
        // An open menu hides the label at once. Otherwise alpha moves toward its goal at 10 per
        // second, so a full fade takes 0.1 s.
        _group.alpha = Menus.Overlay.MenuOpen
            ? 0f
            : Mathf.MoveTowards(_group.alpha, visible ? 1f : 0f, Time.deltaTime * FadeSpeed);
        // With no talkers the text is left as it was, so it fades out unchanged.
        if (!visible)
        {
            return;
        }

        if (!SameAsShown())
        {
            Rebuild();
        }

        bool hearing = SpectatorVoices.IsHearing;
        // Each frame the colour eases by deltaTime × 10 toward the hearing tint or the
        // half-transparent muted white.
        _text.color = Color.Lerp(_text.color, hearing ? SpectatorListUI.TalkingNameColor : MutedColor, Time.deltaTime * FadeSpeed);
        _icon.color = Color.Lerp(_icon.color, hearing ? SpectatorBadge.Tint : MutedColor, Time.deltaTime * FadeSpeed);

        // Shrink rapidly with distance, and scale the icon with it, 0.6 of the font size as on the
        // badges and the list's rows.
        float fontSize = Mathf.Max(20f - distance, MinFontSize);
        // Example: at distance 5 the font is 15 and the icon 9 high. From distance 14 on, the font
        // stays at 6 and the icon at 3.6.
        _text.fontSize = fontSize;
        _iconLayout.preferredHeight = fontSize * 0.6f;
        _iconLayout.preferredWidth = _iconLayout.preferredHeight * EyeIcon.AspectRatio;

        // Because the pivot is at the bottom, the label sits 0.6 above the head and grows upward
        // from there.
        worldPosition = anchor + Vector3.up * HeightAboveHead;
    }

    private bool SameAsShown()
    {
        // Order counts: the same spectators in a different order trigger a rebuild.
        if (_talking.Count != _shownTalking.Count)
        {
            return false;
        }

        for (int i = 0; i < _talking.Count; i++)
        {
            if (_talking[i] != _shownTalking[i])
            {
                return false;
            }
        }

        return true;
    }

    private void Rebuild()
    {
        _shownTalking.Clear();
        _shownTalking.AddRange(_talking);

        _builder.Clear();
        foreach (PlayerAvatar spectator in _talking)
        {
            // Names are joined with commas; for example, two talkers give "A, B".
            if (_builder.Length > 0)
            {
                _builder.Append(", ");
            }

            _builder.Append(spectator.playerName);
        }

        _text.text = _builder.ToString();
    }
}
