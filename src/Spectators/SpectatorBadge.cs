/*
 * Keeps at most one badge per TMP_Text in ByAnchor. AttachTo builds a child object under the
 * anchor with a CanvasGroup, an eye Image and a count text that borrows the anchor's font. Each
 * LateUpdate, Refresh asks the player delegate who is shown, reads that player's count from
 * SpectatorTracker, and hides the badge unless the count is positive and the text is visible. It
 * then sizes the parts from the anchor's font size. DestroyAll removes every badge, and OnDestroy
 * removes a badge's own entry.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Spectators;

/// <summary>
/// A small badge beside a player's name text: a tinted eye with the count of
/// spectators watching that player. Placed at the right end of the text every
/// frame, since the text moves and fades, and it follows the text's alpha.
/// </summary>
internal sealed class SpectatorBadge : MonoBehaviour
{
    /// <summary>Tint of the eye and the count.</summary>
    internal static readonly Color Tint = new(0.55f, 0.85f, 1f, 1f);

    private static readonly Dictionary<TMP_Text, SpectatorBadge> ByAnchor = new();

    internal static void AttachTo(TMP_Text? anchor, Func<PlayerAvatar?> player, float alphaScale = 1f)
    {
        // A missing or destroyed anchor, or one that already has a badge, is left alone, so
        // calling this again changes nothing.
        if (!anchor || ByAnchor.ContainsKey(anchor!)) return;

        var go = new GameObject("LobbyPatches_SpectatorBadge", typeof(RectTransform), typeof(CanvasGroup));
        go.layer = anchor!.gameObject.layer;
        var rect = (RectTransform)go.transform;
        rect.SetParent(anchor.transform, false);
        // The anchors sit at the parent's centre and the pivot is at the left middle, so the
        // localPosition set in Refresh places the badge's left edge.
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.0f, 0.5f);

        var group = go.GetComponent<CanvasGroup>();
        // Starts hidden until the first Refresh decides whether to show it.
        group.alpha = 0f;
        group.blocksRaycasts = group.interactable = false;

        var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image)) { layer = go.layer };
        var iconRect = (RectTransform)iconObject.transform;
        iconRect.SetParent(rect, false);
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.0f, 0.5f);
        iconRect.pivot = new Vector2(0.0f, 0.5f);
        var icon = iconObject.GetComponent<Image>();
        icon.sprite = EyeIcon.Sprite;
        icon.color = Tint;
        icon.raycastTarget = false;
        icon.preserveAspect = true;

        var countObject = new GameObject("Count", typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = go.layer };
        var countRect = (RectTransform)countObject.transform;
        countRect.SetParent(rect, false);
        countRect.anchorMin = countRect.anchorMax = new Vector2(0.0f, 0.5f);
        countRect.pivot = new Vector2(0.0f, 0.5f);
        var count = countObject.GetComponent<TextMeshProUGUI>();
        count.font = anchor.font;
        count.fontSharedMaterial = anchor.fontSharedMaterial;
        count.color = Tint;
        count.alignment = TextAlignmentOptions.MidlineLeft;
        count.textWrappingMode = TextWrappingModes.NoWrap;
        count.overflowMode = TextOverflowModes.Overflow;
        count.raycastTarget = false;

        var badge = go.AddComponent<SpectatorBadge>();
        badge._anchor = anchor;
        badge._player = player;
        badge._alphaScale = alphaScale;
        badge._rect = rect;
        badge._group = group;
        badge._iconRect = iconRect;
        badge._countRect = countRect;
        badge._count = count;
        ByAnchor[anchor] = badge;
    }

    internal static void DestroyAll()
    {
        // Iterates over a copy of the values, and skips badges that are already destroyed.
        foreach (var badge in new List<SpectatorBadge>(ByAnchor.Values))
        {
            if (badge) Destroy(badge.gameObject);
        }

        ByAnchor.Clear();
    }

    private TMP_Text? _anchor;
    private Func<PlayerAvatar?>? _player;
    private float _alphaScale;
    private RectTransform _rect = null!;
    private CanvasGroup _group = null!;
    private RectTransform _iconRect = null!;
    private RectTransform _countRect = null!;
    private TextMeshProUGUI _count = null!;
    /// <summary>
    /// -1 is never a real count, so the first shown count always writes the text.
    /// </summary>
    private int _shownCount = -1;

    private void OnDestroy()
    {
        // Removes the entry only while it still points at this badge, so a newer badge for the
        // same anchor stays registered.
        if (_anchor && ByAnchor.TryGetValue(_anchor!, out var badge) && badge == this)
            ByAnchor.Remove(_anchor!);
    }

    private void LateUpdate()
    {
        // A throw here is reported and hides the badge instead of escaping.
        try { Refresh(); }
        catch (System.Exception ex)
        {
            SpectatorsFeature.Instance?.ReportError("Badge", ex);
            if (_group) _group.alpha = 0f;
        }
    }

    private void Refresh()
    {
        // Once the name text is gone, the badge has nothing to follow and removes itself.
        if (!_anchor)
        {
            Destroy(gameObject);
            return;
        }

        // The player lookup can throw on a torn down avatar; that reads as no player.
        PlayerAvatar? player = null;
        try { player = _player?.Invoke(); }
        catch (System.Exception) { }

        var count = player ? SpectatorTracker.CountFor(player!) : 0;
        var bounds = _anchor!.textBounds;
        // A faded-out text (alpha at most 0.01) or an empty one (zero width) hides the badge, as
        // does a count of zero.
        var show = count > 0 && _anchor.enabled && _anchor.gameObject.activeInHierarchy &&
                   _anchor.color.a > 0.01f && bounds.size.x > 0f;
        // Follows the text's fade: an anchor alpha of 0.8 with alphaScale 0.5 gives 0.4.
        _group.alpha = show ? Mathf.Clamp01(_anchor.color.a * _alphaScale) : 0.0f;

        if (!show) return;

        if (count != _shownCount)
        {
            _shownCount = count;
            _count.text = count.ToString();
        }

        // Example with fontSize 20: the icon is 12 tall and 19.2 wide, the count uses size 17 in a
        // 40x20 box starting at x 22.2, and the badge is 59.2x20. Sizes below 4 are raised to 4.
        var fontSize = Mathf.Max(_anchor.fontSize, 4.0f);
        var iconHeight = fontSize * 0.6f;
        var iconWidth = iconHeight * EyeIcon.AspectRatio;

        _iconRect.sizeDelta = new Vector2(iconWidth, iconHeight);
        _iconRect.anchoredPosition = Vector2.zero;
        _count.fontSize = fontSize * 0.85f;
        _countRect.sizeDelta = new Vector2(fontSize * 2.0f, fontSize);
        _countRect.anchoredPosition = new Vector2(iconWidth + (fontSize * 0.15f), 0.0f);
        _rect.sizeDelta = new Vector2(iconWidth + (fontSize * 2.0f), fontSize);

        // textBounds is in the anchor's local space, which is the badge's parent
        // space: sit just right of the text's right edge, centred on its middle.
        _rect.localPosition = new Vector3(bounds.max.x + (fontSize * 0.35f), bounds.center.y, 0.0f);
    }
}
