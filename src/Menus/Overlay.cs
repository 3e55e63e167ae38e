using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Menus;

/// <summary>
/// Shared host for every feature window drawn over the game. While one is open the game's
/// input is held off and its own cursor is hidden; the windows draw the cursor themselves.
/// Windows register themselves, and the driver asks whether anything still wants the mouse.
/// </summary>
internal static class Overlay
{
    /// <summary>Every window is laid out at the height it was designed at.</summary>
    internal const float ReferenceHeight = 1080f;

    /// <summary>GUI.matrix scale factor for the current screen height, never below 0.75.</summary>
    internal static float GuiScale => Mathf.Max(0.75f, Screen.height / ReferenceHeight);

    /// <summary>
    /// The empty list is passed as the keys left enabled, so every game control is held.
    /// </summary>
    static readonly List<InputKey> NoKeysAllowed = new List<InputKey>();
    /// <summary>
    /// A window is any object used as a key. Opening the same key twice counts once, and the same
    /// key must be passed to Closed.
    /// </summary>
    static readonly HashSet<object> Windows = new HashSet<object>();
    /// <summary>
    /// Maps each hovered button to the last frame it reported a hover.
    /// </summary>
    static readonly Dictionary<object, int> Hovered = new Dictionary<object, int>();
    /// <summary>
    /// Stale keys are gathered first because Hover removes them from Hovered, which cannot change
    /// while it is being enumerated.
    /// </summary>
    static readonly List<object> StaleHovers = new List<object>();
    static readonly Vector3[] CursorCorners = new Vector3[4];
    static readonly Vector3[] OverlayCorners = new Vector3[4];

    static Vector2 _cursorOffset;
    static Vector2 _cursorSize;
    static bool _cursorMeasured;

    internal static bool WindowOpen => Windows.Count > 0;

    /// <summary>Is any window other than the given one open?</summary>
    internal static bool WindowOpenBesides(object window) => Windows.Count > (Windows.Contains(window) ? 1 : 0);

    /// <summary>A game menu page is open, or one of our windows.</summary>
    internal static bool MenuOpen =>
        (MenuManager.instance && MenuManager.instance.currentMenuPage) || WindowOpen;

    internal static void Opened(object window)
    {
        Windows.Add(window);
        // The 0.1 s hold is short, so Update renews it every frame while any window is open.
        HoldGameInput(0.1f);
        HideGameCursor();
    }

    internal static void Closed(object window, float releaseDelay)
    {
        // Closing a window that is not open does nothing, so the release delay is not applied
        // twice.
        if (!Windows.Remove(window)) return;
        // Input stays held for releaseDelay after closing, so the click that closed the window
        // does not reach the game.
        HoldGameInput(releaseDelay);
        // Other windows still open keep the game's cursor hidden.
        if (!WindowOpen) ShowGameCursor();
    }

    /// <summary>
    /// Tracks hovered buttons. The game's cursor is shown again once nothing is hovered and
    /// no window is open.
    /// </summary>
    internal static void Hover(object button, bool hovered)
    {
        if (hovered)
        {
            Hovered[button] = Time.frameCount;
            HideGameCursor();
        }
        else if (Hovered.Remove(button) && Hovered.Count == 0 && !WindowOpen)
        {
            // The game's cursor comes back only when no button is hovered and no window is open.
            ShowGameCursor();
        }
    }

    /// <summary>
    /// Draws the cursor for a hovered button while no window is open; an open window draws
    /// its own.
    /// </summary>
    internal static void DrawHoverCursor(object button, Vector2 seen)
    {
        if (Hovered.ContainsKey(button) && !WindowOpen) DrawCursor(seen);
    }

    /// <summary>
    /// Runs every frame from the driver. Hovers not refreshed since the previous frame are
    /// dropped, and input stays held while any window is open.
    /// </summary>
    internal static void Update()
    {
        if (Plugin.IsEnabled) MeasureGameCursor();

        if (Hovered.Count > 0)
        {
            StaleHovers.Clear();
            foreach (var pair in Hovered)
                if (pair.Value < Time.frameCount - 1) StaleHovers.Add(pair.Key);
            foreach (object stale in StaleHovers)
                Hover(stale, false);
        }

        // This renewal keeps input held and the cursor hidden for as long as a window stays open.
        if (WindowOpen) { HoldGameInput(0.1f); HideGameCursor(); }
    }

    // ---------------------------------------------------------------- game input policy

    /// <summary>Unlocks the cursor and disables the game's controls for the given time.</summary>
    static void HoldGameInput(float seconds)
    {
        if (CursorManager.instance) CursorManager.instance.Unlock(seconds);
        if (InputManager.instance) InputManager.instance.DisableControlsExcept(seconds, NoKeysAllowed);
    }

    static void HideGameCursor()
    {
        // With no game cursor sprite to draw ourselves, the system cursor is shown instead, so a
        // pointer is always visible.
        if (CursorImage() != null)
        {
            // The override lasts 0.1 s, so it has to be renewed each frame.
            if (MenuCursor.instance) MenuCursor.instance.OverrideHide(0.1f);
        }
        else
        {
            Cursor.visible = true;
        }
    }

    static void ShowGameCursor()
    {
        if (MenuCursor.instance) MenuCursor.instance.OverrideHideReset();
    }

    static RawImage CursorImage()
    {
        MenuCursor cursor = MenuCursor.instance;
        if (!cursor) return null;

        RawImage image = cursor.GetComponentInChildren<RawImage>(true);
        // An image without a texture counts as none, because DrawCursor would have nothing to
        // draw.
        return image && image.texture ? image : null;
    }

    /// <summary>
    /// Draws the game's own cursor sprite at the given GUI position, using the offset and
    /// size measured in MeasureGameCursor, or the sprite's own rect before a measurement
    /// exists. Only in the Repaint pass.
    /// </summary>
    internal static void DrawCursor(Vector2 mouse)
    {
        // GUI.DrawTexture only draws in Repaint. Other passes return early.
        if (Event.current.type != EventType.Repaint) return;

        RawImage image = CursorImage();
        if (!image) return;

        Rect rect;
        if (_cursorMeasured)
        {
            // Offset and size are kept as fractions of the screen height. With an offset of 0.01,
            // a 1080-pixel screen gives 10.8 pixels.
            rect = new Rect(
                mouse + _cursorOffset * Screen.height,
                _cursorSize * Screen.height);
        }
        else
        {
            // Fallback for before a measurement exists: the sprite's rect, scaled from the
            // game's UI height to screen pixels.
            float ratio = Screen.height / (MenuManager.instance ? MenuManager.instance.screenUIHeight : 405f);
            // Without a measurement the sprite is placed with its top-left corner at the mouse.
            rect = new Rect(mouse, image.rectTransform.rect.size * (Vector2)image.rectTransform.localScale * ratio);
        }

        Color previous = GUI.color;
        GUI.color = image.color;
        GUI.DrawTexture(rect, image.texture, ScaleMode.StretchToFill, alphaBlend: true);
        // GUI.color is restored so later GUI calls are not tinted.
        GUI.color = previous;
    }

    /// <summary>
    /// Measures the game's cursor sprite as seen through the overlay, relative to the mouse,
    /// while the game shows it normally. Offset and size are kept as fractions of the
    /// screen height.
    /// </summary>
    static void MeasureGameCursor()
    {
        MenuCursor cursor = MenuCursor.instance;
        RawImage image = CursorImage();
        // The game's cursor is measured only while the game places it at the mouse itself: shown,
        // not on an override position, and with the cursor unlocked.
        if (!image || !cursor.mesh || !cursor.mesh.activeSelf ||
            cursor.hideTimer > 0f || cursor.overridePosTimer > 0f ||
            Cursor.lockState != CursorLockMode.None ||
            !HUDCanvas.instance || !HUDCanvas.instance.rect) return;

        Transform tr = cursor.transform;
        float scale = tr.localScale.x;
        // The results are divided by scale and by the screen height, so small scales and a zero
        // height are skipped.
        if (scale < 0.5f || Screen.height <= 0) return;

        Vector2 mouseUI = SemiFunc.UIMousePosToUIPos();
        // This is the mouse point in the cursor parent's space at the cursor's own depth, where
        // the sprite is anchored.
        Vector3 local = new Vector3(mouseUI.x, mouseUI.y, tr.localPosition.z);
        Vector3 world = tr.parent ? tr.parent.TransformPoint(local) : local;
        if (!TryMenuToScreen(world, out Vector2 seenAnchor) ||
            !TryMenuToScreen(tr.position, out Vector2 seenPos)) return;

        image.rectTransform.GetWorldCorners(CursorCorners);
        // GetWorldCorners gives bottom-left, top-left, top-right, bottom-right, so 1 is top-left
        // and 3 is bottom-right.
        if (!TryMenuToScreen(CursorCorners[1], out Vector2 seenTopLeft) ||
            !TryMenuToScreen(CursorCorners[3], out Vector2 seenBottomRight)) return;

        Vector2 cursorPos = Input.mousePosition;
        // Dividing by scale gives the sprite's offset from its pivot at scale 1.
        Vector2 topLeftFromPivot = (seenTopLeft - seenPos) / scale;
        Vector2 offsetPixels = seenAnchor - cursorPos + topLeftFromPivot;
        // Screen y grows upward and GUI y grows downward, so y is negated.
        Vector2 guiOffset = new Vector2(offsetPixels.x, -offsetPixels.y);
        Vector2 sizePixels = new Vector2(
            seenBottomRight.x - seenTopLeft.x,
            seenTopLeft.y - seenBottomRight.y) / scale;
        // A flat or flipped result keeps the previous measurement.
        if (sizePixels.x <= 0f || sizePixels.y <= 0f) return;

        _cursorOffset = guiOffset / Screen.height;
        _cursorSize = sizePixels / Screen.height;
        _cursorMeasured = true;
    }

    /// <summary>
    /// Maps a world point, as the overlay camera sees it, to a screen position through the
    /// corners of the overlay image. Fails while any of those objects is missing.
    /// </summary>
    static bool TryMenuToScreen(Vector3 world, out Vector2 screen)
    {
        screen = default;
        RenderTextureMain main = RenderTextureMain.instance;
        CameraOverlay overlay = CameraOverlay.instance;
        if (!main || !main.overlayRawImage || !overlay || !overlay.overlayCamera) return false;

        // This gives viewport coordinates from 0 to 1, which are then spread over the overlay
        // image from corner 0 (bottom-left) to corner 2 (top-right). Unclamped, so points outside
        // the view extrapolate.
        Vector3 viewport = overlay.overlayCamera.WorldToViewportPoint(world);
        main.overlayRawImage.rectTransform.GetWorldCorners(OverlayCorners);
        screen = new Vector2(
            Mathf.LerpUnclamped(OverlayCorners[0].x, OverlayCorners[2].x, viewport.x),
            Mathf.LerpUnclamped(OverlayCorners[0].y, OverlayCorners[2].y, viewport.y));
        return true;
    }
}
