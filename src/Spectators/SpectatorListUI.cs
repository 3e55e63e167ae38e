/*
 * Draws and animates the spectator list on the HUD canvas. Create builds the root, header and font
 * references once. Each frame Update calls Refresh, which re-applies corner and size settings
 * (both return early when nothing changed) and rebuilds the pooled rows only when the dead-player
 * list changes. It then updates the header text, name colors, eye markers, heads and mute icons,
 * and fades the panel through its CanvasGroup. Rows are created on demand and kept for reuse, so
 * _rows can hold more entries than _shown, with the spare rows deactivated.
 */
using System.Collections.Generic;
using LobbyPatches.Features.Menus;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LobbyPatches.Features.Spectators;

/// <summary>
/// The on-screen spectator list: a header with the spectator count, then one row per dead player
/// with their head, an eye when they watch you, their name and a crossed mic when they are muted.
/// </summary>
internal sealed class SpectatorListUI : MonoBehaviour
{
    /// <summary>
    /// Alpha change per second; at 6, a full fade between 0 and 1 takes about 0.17 s.
    /// </summary>
    private const float FadeSpeed = 6f;
    /// <summary>
    /// Inset in canvas units from the chosen screen edges; ApplyCorner applies it inward on x, and
    /// on y only for top and bottom corners.
    /// </summary>
    private const float EdgeMargin = 12f;
    /// <summary>
    /// Applied to the name font when NameSize is Small, e.g. Medium names become 16 × 0.8 = 12.8.
    /// </summary>
    private const float SmallNameScale = 0.8f;

    private static readonly Color HeaderColor = SpectatorBadge.Tint;

    /// <summary>
    /// Names blend toward TalkingNameColor while the player talks unmuted and back toward
    /// IdleNameColor otherwise, at TalkFadeSpeed.
    /// </summary>
    internal static readonly Color IdleNameColor = new(1f, 1f, 1f, 0.55f);
    internal static readonly Color TalkingNameColor = new(1f, 1f, 0.67f, 1f);
    private const float TalkFadeSpeed = 10f;

    /// <summary>
    /// Appended to the header while SpectatorVoices.IsHearing is false, drawn at half alpha and 80%
    /// size through TextMeshPro rich-text tags.
    /// </summary>
    private const string MutedSuffix = "<color=#ffffff80><size=80%>  (muted)</size></color>";
    /// <summary>
    /// Animation progress per second for the mute icon: appearing takes 0.2 s and disappearing 0.1
    /// s.
    /// </summary>
    private const float MuteIntroSpeed = 5f;
    private const float MuteOutroSpeed = 10f;

    /// <summary>
    /// Empty list passed to Rebuild when names are hidden, so every row is deactivated; nothing
    /// adds to it.
    /// </summary>
    private static readonly List<PlayerAvatar> NoRows = new();

    /// <summary>
    /// Pooled widgets for one listed spectator plus its mute-icon animation state; MuteLerp runs
    /// from 0 to 1, and 1 means no animation is in progress.
    /// </summary>
    private sealed class Row
    {
        internal GameObject Root = null!;
        internal HorizontalLayoutGroup Layout = null!;
        internal LayoutElement RowLayout = null!;
        internal RectTransform HeadSlot = null!;
        internal LayoutElement HeadLayout = null!;
        /// <summary>
        /// Stays null when SpectatorHead.Create returns null, so every use checks it.
        /// </summary>
        internal SpectatorHead Head = null!;
        internal GameObject Eye = null!;
        internal LayoutElement EyeLayout = null!;
        internal TextMeshProUGUI Name = null!;
        internal Image Mute = null!;
        internal LayoutElement MuteLayout = null!;
        internal bool MuteShown;
        internal float MuteLerp;
        /// <summary>
        /// Icon scale when the current animation started, so reversing mid-animation continues from
        /// the current size instead of jumping.
        /// </summary>
        internal Vector3 MuteScaleFrom;
    }

    private RectTransform _rect = null!;
    private CanvasGroup _group = null!;
    private VerticalLayoutGroup _layout = null!;
    private HorizontalLayoutGroup _headerLayout = null!;
    private TextMeshProUGUI _header = null!;
    private TMP_FontAsset? _font;
    private bool _rightAligned;
    /// <summary>
    /// Out-of-range values so the first ApplyCorner and ApplySize calls never match and always
    /// apply the configured settings.
    /// </summary>
    private ListCorner _corner = (ListCorner)(-1);
    private ListSize _size = (ListSize)(-1);
    private NameSize _nameSize = (NameSize)(-1);
    private float _headerFontSize;
    private float _nameFontSize;
    /// <summary>
    /// Last header state written; -1 forces the first UpdateHeader to set the text.
    /// </summary>
    private int _shownCount = -1;
    private LayoutElement _headerIcon = null!;
    private bool _shownMuted;

    /// <summary>
    /// Players the rows currently display, in order; row i shows _shown[i].
    /// </summary>
    private readonly List<PlayerAvatar> _shown = new();
    private readonly List<Row> _rows = new();

    /// <summary>
    /// Builds the panel invisible and non-interactive under the canvas; the title's font size
    /// starts at 0 and is set on the first Refresh by ApplySize.
    /// </summary>
    internal static SpectatorListUI Create(RectTransform canvas, TMP_FontAsset? font)
    {
        var go = new GameObject("LobbyPatches_SpectatorList", typeof(RectTransform),
            typeof(CanvasGroup), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        go.layer = canvas.gameObject.layer;
        var rect = (RectTransform)go.transform;
        rect.SetParent(canvas, false);

        var group = go.GetComponent<CanvasGroup>();
        group.alpha = 0;
        group.blocksRaycasts = false;
        group.interactable = false;

        var layout = go.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 2;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        // Preferred-size fitting lets the panel grow and shrink with the longest name and the row
        // count, so ApplyCorner's pivot decides which way it grows.
        var fitter = go.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var headerGo = new GameObject("Header", typeof(RectTransform), typeof(HorizontalLayoutGroup));
        headerGo.layer = go.layer;
        headerGo.transform.SetParent(rect, false);
        var header = headerGo.GetComponent<HorizontalLayoutGroup>();
        header.spacing = 4;
        header.childAlignment = TextAnchor.MiddleLeft;
        header.childControlWidth = true;
        header.childControlHeight = true;
        header.childForceExpandWidth = false;
        header.childForceExpandHeight = false;

        var iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image), typeof(LayoutElement)) { layer = go.layer };
        iconGo.transform.SetParent(headerGo.transform, false);
        var icon = iconGo.GetComponent<Image>();
        icon.sprite = EyeIcon.Sprite;
        icon.color = HeaderColor;
        icon.raycastTarget = false;
        icon.preserveAspect = true;
        var headerIcon = iconGo.GetComponent<LayoutElement>();

        var title = CreateText("Title", headerGo.transform, font, 0, HeaderColor);
        title.fontStyle = FontStyles.Bold;
        title.text = "Spectators";

        var ui = go.AddComponent<SpectatorListUI>();
        ui._rect = rect;
        ui._group = group;
        ui._layout = layout;
        ui._headerLayout = header;
        ui._header = title;
        ui._headerIcon = headerIcon;
        ui._font = font;
        return ui;
    }

    private static TextMeshProUGUI CreateText(string name, Transform parent, TMP_FontAsset? font, float size, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI))
        {
            layer = parent.gameObject.layer
        };
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        // Without a font, the component keeps TextMeshPro's default.
        if (font)
        {
            text.font = font;
            text.fontSharedMaterial = font.material;
        }

        text.fontSize = size;
        text.color = color;
        // With no wrapping, a long name widens its row instead of breaking onto a second line, and
        // the fitter widens the panel to match.
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// An exception in Refresh is reported and the panel hidden for that frame; the component stays
    /// enabled, so the next frame tries again.
    /// </summary>
    private void Update()
    {
        try
        {
            Refresh();
        }
        catch (System.Exception ex)
        {
            SpectatorsFeature.Instance?.ReportError("List", ex);
            if (_group) _group.alpha = 0;
        }
    }

    private void Refresh()
    {
        ApplyCorner(SpectatorsFeature.ListPosition.Value);
        ApplySize(SpectatorsFeature.ListSize.Value, SpectatorsFeature.NameSize.Value);
        var local = PlayerAvatar.instance;
        var hudHidden = HUD.instance && HUD.instance.hidden;
        // The list is visible only while the local avatar exists and is not disabled and the HUD
        // is shown. Otherwise dead is null and nothing below updates, so the old content stays
        // visible during the fade-out.
        var dead = local && !local.isDisabled && !hudHidden ? SpectatorTracker.DeadPlayers : null;
        var visible = dead is { Count: > 0 };
        if (visible)
        {
            // With names hidden, the header shows only the count and no rows are listed.
            var shown = SpectatorsFeature.ShowNames.Value && SpectatorAccessSync.AllowsNames ? dead! : NoRows;
            // Rows are rebuilt only when the shown players differ in count, identity or order.
            if (!SameAsShown(shown)) Rebuild(shown);

            // The count covers all dead players even when names are hidden and no rows are listed.
            UpdateHeader(dead!.Count);
            UpdateRows(local);
        }

        // An open menu hides the panel at once; otherwise alpha moves toward its target at
        // FadeSpeed, e.g. dropping by 0.1 per frame at 60 fps.
        _group.alpha = Overlay.MenuOpen
            ? 0
            : Mathf.MoveTowards(_group.alpha, visible ? 1 : 0, Time.deltaTime * FadeSpeed);
    }

    /// <summary>
    /// Compares element by element, so the same players in a different order count as a change.
    /// </summary>
    private bool SameAsShown(IReadOnlyList<PlayerAvatar> spectators)
    {
        if (spectators.Count != _shown.Count) return false;
        for (var i = 0; i < spectators.Count; i++)
            if (spectators[i] != _shown[i]) return false;
        return true;
    }

    /// <summary>
    /// Copies the list into _shown, grows the row pool as needed and deactivates spare rows; no
    /// rows are destroyed here.
    /// </summary>
    private void Rebuild(IReadOnlyList<PlayerAvatar> spectators)
    {
        _shown.Clear();
        _shown.AddRange(spectators);
        while (_rows.Count < _shown.Count) _rows.Add(CreateRow());
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var visible = i < _shown.Count;
            row.Root.SetActive(visible);
            if (!visible) continue;

            // A destroyed avatar shows as "?". Name and color are set directly so a reused row
            // does not fade from the previous player's color; UpdateRows blends from here.
            row.Name.text = _shown[i] ? _shown[i].playerName : "?";
            row.Name.color = SpectatorVoices.IsTalkingUnmuted(_shown[i]) ? TalkingNameColor : IdleNameColor;
            // A missing head is created later by UpdateRows.
            row.Head?.SetPlayer(_shown[i]);
            // A reused row starts with the mic hidden and no animation, so a muted new player gets
            // a fresh scale-in.
            ResetMute(row);
        }
    }

    /// <summary>
    /// Copies the current alignment and reversal from the header, so rows added after a corner
    /// change match the existing ones.
    /// </summary>
    private Row CreateRow()
    {
        var go = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement))
        {
            layer = gameObject.layer
        };
        go.transform.SetParent(_rect, false);
        var layout = go.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = 3;
        layout.childAlignment = _headerLayout.childAlignment;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.reverseArrangement = _rightAligned;

        var headGo = new GameObject("HeadSlot", typeof(RectTransform), typeof(LayoutElement))
        {
            layer = go.layer
        };
        headGo.transform.SetParent(go.transform, false);
        // Kept inactive until AddHead attaches a head, so the layout group skips the empty slot.
        headGo.SetActive(false);

        var eyeGo = new GameObject("Eye", typeof(RectTransform), typeof(Image), typeof(LayoutElement))
        {
            layer = go.layer
        };
        eyeGo.transform.SetParent(go.transform, false);
        var eye = eyeGo.GetComponent<Image>();
        eye.sprite = EyeIcon.Sprite;
        eye.color = HeaderColor;
        eye.raycastTarget = false;
        eye.preserveAspect = true;
        eyeGo.SetActive(false);

        var name = CreateText("Name", go.transform, _font, _nameFontSize, IdleNameColor);
        name.alignment = _header.alignment;

        var muteGo = new GameObject("Mute", typeof(RectTransform), typeof(Image), typeof(LayoutElement)) { layer = go.layer };
        muteGo.transform.SetParent(go.transform, false);
        // Zero scale hides the mic while its LayoutElement still reserves space in the row.
        muteGo.transform.localScale = Vector3.zero;
        var mute = muteGo.GetComponent<Image>();
        mute.raycastTarget = false;
        mute.preserveAspect = true;

        // MuteLerp 1 means no animation is pending; SizeRow then applies the current font sizes.
        var row = new Row
        {
            Root = go,
            Layout = layout,
            RowLayout = go.GetComponent<LayoutElement>(),
            HeadSlot = (RectTransform)headGo.transform,
            HeadLayout = headGo.GetComponent<LayoutElement>(),
            Eye = eyeGo,
            EyeLayout = eyeGo.GetComponent<LayoutElement>(),
            Name = name,
            Mute = mute,
            MuteLayout = muteGo.GetComponent<LayoutElement>(),
            MuteLerp = 1
        };
        SizeRow(row);
        return row;
    }

    private void ApplySize(ListSize size, NameSize nameSize)
    {
        if (size == _size && nameSize == _nameSize) return;
        _size = size;
        _nameSize = nameSize;

        (_headerFontSize, _nameFontSize) = size switch
        {
            ListSize.Small => (13f, 12f),
            ListSize.Medium => (16.5f, 16f),
            _ => (20.5f, 20f)
        };
        // Example: Medium with Small names gives header 16.5 and names 16 × 0.8 = 12.8.
        if (nameSize == NameSize.Small) _nameFontSize *= SmallNameScale;

        _header.fontSize = _headerFontSize;
        // Icon height is 70% of the header font, e.g. 16.5 × 0.7 = 11.55, with width following the
        // sprite's aspect ratio.
        _headerIcon.preferredHeight = _headerFontSize * 0.7f;
        _headerIcon.preferredWidth = _headerIcon.preferredHeight * EyeIcon.AspectRatio;
        // Replaces the spacing of 2 set in Create, so rows sit directly under each other.
        _layout.spacing = 0;
        foreach (var row in _rows) SizeRow(row);
    }

    /// <summary>
    /// All row dimensions derive from the name font size; at 16 the row is 17.6 high with gaps of
    /// 4, the eye is 9.6 high, the head is 16 square and the mic is 12.8 square.
    /// </summary>
    private void SizeRow(Row row)
    {
        row.Name.fontSize = _nameFontSize;
        row.RowLayout.preferredHeight = _nameFontSize * 1.1f;
        row.Layout.spacing = _nameFontSize * 0.25f;
        row.EyeLayout.preferredHeight = _nameFontSize * 0.6f;
        row.EyeLayout.preferredWidth = row.EyeLayout.preferredHeight * EyeIcon.AspectRatio;
        row.HeadLayout.preferredWidth = row.HeadLayout.preferredHeight = _nameFontSize;
        row.Head?.SetSize(_nameFontSize);
        row.MuteLayout.preferredWidth = row.MuteLayout.preferredHeight = _nameFontSize * 0.8f;
    }

    private void UpdateHeader(int count)
    {
        // Muted means the local player is not hearing spectators.
        var muted = !SpectatorVoices.IsHearing;
        // Rewriting only on a change keeps TextMeshPro from regenerating the text every frame.
        if (count == _shownCount && muted == _shownMuted) return;
        _shownCount = count;
        _shownMuted = muted;
        _header.text = $"Spectators ({count})" + (muted ? MutedSuffix : "");
    }

    /// <summary>
    /// Relies on Rebuild having made _rows at least as long as _shown.
    /// </summary>
    private void UpdateRows(PlayerAvatar? local)
    {
        // Share of the remaining color gap closed this frame, about 0.17 at 60 fps, so names
        // settle within a few tenths of a second.
        var blend = Time.deltaTime * TalkFadeSpeed;
        for (var i = 0; i < _shown.Count; i++)
        {
            var row = _rows[i];
            var player = _shown[i];
            var target = SpectatorVoices.IsTalkingUnmuted(player) ? TalkingNameColor : IdleNameColor;
            row.Name.color = Color.Lerp(row.Name.color, target, blend);

            // The eye shows while the tracker reports this player spectating the local player;
            // SetActive is called only on a change.
            var watching = SpectatorTracker.TargetOf(player) == local;
            if (row.Eye.activeSelf != watching) row.Eye.SetActive(watching);

            // Heads are created lazily; if creation returns null, the next frame tries again.
            if (row.Head == null) AddHead(row, player);
            row.Head?.Update(Time.deltaTime);

            UpdateMute(row, player);
        }
    }

    private void AddHead(Row row, PlayerAvatar? player)
    {
        row.Head = SpectatorHead.Create(row.HeadSlot);
        if (row.Head == null) return;

        row.Head.SetPlayer(player);
        row.Head.FaceLeft(_rightAligned);
        row.Head.SetSize(_nameFontSize);
        row.HeadSlot.gameObject.SetActive(true);
    }

    // Crossed mic scales in over MuteIntroCurve when the player mutes, back out over
    // MuteOutroCurve, tinted from the player's colors.
    private static void UpdateMute(Row row, PlayerAvatar? player)
    {
        // The sprite is fetched lazily because it may not exist yet when the row is built; without
        // it the icon stays hidden.
        if (!row.Mute.sprite) row.Mute.sprite = SpectatorHead.MuteSprite;

        var show = row.Mute.sprite && player
                   && player.voiceChatFetched && player.voiceChat && player.voiceChat.toggleMute;
        // A state change restarts the animation from the icon's current scale.
        if (show != row.MuteShown)
        {
            row.MuteShown = show;
            row.MuteLerp = 0;
            row.MuteScaleFrom = row.Mute.transform.localScale;
        }

        if (row.MuteLerp < 1)
        {
            // Example: while showing at 60 fps, progress advances 5/60 ≈ 0.083 per frame, so the
            // full scale-in takes 0.2 s.
            row.MuteLerp = Mathf.Min(row.MuteLerp + Time.deltaTime * (show ? MuteIntroSpeed : MuteOutroSpeed), 1);
            var curve = show ? SpectatorHead.MuteIntroCurve : SpectatorHead.MuteOutroCurve;
            var t = curve != null ? curve.Evaluate(row.MuteLerp) : row.MuteLerp;
            // LerpUnclamped lets curve values above 1 overshoot the target scale.
            row.Mute.transform.localScale =
                Vector3.LerpUnclamped(row.MuteScaleFrom, show ? Vector3.one : Vector3.zero, t);
        }

        // The tint is refreshed every frame while shown, halfway between the player's color and
        // white.
        if (row.MuteShown)
        {
            SpectatorHead.GetColors(player, out var color, out _);
            row.Mute.color = Color.Lerp(color, Color.white, 0.5f);
        }
    }

    private static void ResetMute(Row row)
    {
        row.MuteShown = false;
        row.MuteLerp = 1;
        row.Mute.transform.localScale = Vector3.zero;
    }

    /// <summary>
    /// Maps the corner to an anchor: x is 0 for left and 1 for right; y is 1 for top, 0.5 for
    /// middle and 0 for bottom.
    /// </summary>
    private void ApplyCorner(ListCorner corner)
    {
        if (corner == _corner) return;
        _corner = corner;
        var x = corner is ListCorner.TopLeft or ListCorner.MiddleLeft or ListCorner.BottomLeft ? 0.0f : 1.0f;
        var y = corner switch
        {
            ListCorner.TopLeft or ListCorner.TopRight => 1.0f,
            ListCorner.MiddleLeft or ListCorner.MiddleRight => 0.5f,
            _ => 0.0f
        };
        var anchor = new Vector2(x, y);
        // Anchor and pivot share the corner point, so the size-fitted panel grows away from the
        // screen edge; e.g. MiddleRight gives anchor (1, 0.5) and position (-12, 0).
        _rect.anchorMin = _rect.anchorMax = _rect.pivot = anchor;
        _rect.anchoredPosition = new Vector2(
            x > 0.5f ? -EdgeMargin : EdgeMargin,
            y > 0.75f ? -EdgeMargin : (y < 0.25f ? EdgeMargin : 0));

        // On the right side, rows reverse their children so the head sits at the outer edge, names
        // align right and heads face left.
        _rightAligned = x > 0.5f;
        _layout.childAlignment = _rightAligned ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
        _headerLayout.childAlignment = _rightAligned ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
        _header.alignment = _rightAligned ? TextAlignmentOptions.Right : TextAlignmentOptions.Left;
        foreach (var row in _rows)
        {
            row.Layout.childAlignment = _headerLayout.childAlignment;
            row.Layout.reverseArrangement = _rightAligned;
            row.Name.alignment = _header.alignment;
            row.Head?.FaceLeft(_rightAligned);
        }
    }
}
