using System;
using LobbyPatches.Features.Menus.Logic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace LobbyPatches.Features.Menus;

/// <summary>
/// Where things are seen on screen once the overlay camera's lens distortion has been
/// applied, so windows can hit-test and draw against the picture the player sees rather
/// than the raw mouse position.
/// </summary>
internal static class ScreenLens
{
    private static readonly Vector3[] Corners = new Vector3[4];

    internal static LensSettings Current()
    {
        CameraOverlay overlay = CameraOverlay.instance;
        Camera camera = overlay ? overlay.overlayCamera : null;
        // With no active overlay camera there is no distortion, and SeenAt returns the pixel
        // unchanged.
        if (!camera || !camera.isActiveAndEnabled) return LensSettings.None;

        PostProcessLayer layer = camera.GetComponent<PostProcessLayer>();
        if (!layer || !layer.isActiveAndEnabled) return LensSettings.None;

        LensDistortion lens;
        // A failure reading the settings is treated as no lens.
        try { lens = layer.GetSettings<LensDistortion>(); }
        catch (Exception) { return LensSettings.None; }
        if (!lens || !lens.enabled.value) return LensSettings.None;

        return new LensSettings(
            lens.intensity.value, lens.intensityX.value, lens.intensityY.value,
            lens.centerX.value, lens.centerY.value, lens.scale.value);
    }

    /// <summary>Maps a screen pixel to where the distorted picture held it.</summary>
    internal static Vector2 SeenAt(Vector2 pixel)
    {
        LensSettings lens = Current();
        RenderTextureMain main = RenderTextureMain.instance;
        if (!lens.Active || !main || !main.overlayRawImage) return pixel;

        main.overlayRawImage.rectTransform.GetWorldCorners(Corners);
        Vector2 bottomLeft = Corners[0];
        Vector2 size = (Vector2)Corners[2] - bottomLeft;
        if (size.x < 1f || size.y < 1f) return pixel;   // source not laid out yet

        // Normalised to the overlay image. With the image at (0,0) sized 1920×1080, the pixel
        // (960,540) becomes (0.5,0.5).
        var distorted = new Vector2((pixel.x - bottomLeft.x) / size.x, (pixel.y - bottomLeft.y) / size.y);
        // The undistorted point is mapped back into pixels over the same image.
        return bottomLeft + Vector2.Scale(ScreenDistortion.Undistort(distorted, lens), size);
    }

    internal static Vector2 MouseSeen() => SeenAt(Input.mousePosition);

    /// <summary>The seen mouse in GUI space (y flipped), ready to hit-test GUI rects with.</summary>
    internal static Vector2 MouseSeenInGui()
    {
        Vector2 seen = MouseSeen();
        // GUI y runs downward. A seen y of 100 on a 1080-pixel screen becomes 980.
        return new Vector2(seen.x, Screen.height - seen.y);
    }

    /// <summary>A GUI.Button that hit-tests against the given mouse position instead of the
    /// event's own. Returns true when a left click pressed on it is released over it.
    /// mouse is the seen mouse in GUI space.</summary>
    internal static bool Button(Rect rect, string text, GUIStyle style, Vector2 mouse)
    {
        // Requested in every event, before the switch, so the id stays the same across Layout,
        // input and Repaint.
        int id = GUIUtility.GetControlID(FocusType.Passive);
        Event current = Event.current;
        // A disabled button never hovers, so it can neither be pressed nor highlighted.
        bool hover = GUI.enabled && rect.Contains(mouse);

        switch (current.type)
        {
            case EventType.MouseDown:
                if (current.button == 0 && hover)
                {
                    // Taking hotControl ties the later MouseUp to this button alone.
                    GUIUtility.hotControl = id;
                    current.Use();
                }
                break;

            case EventType.MouseUp:
                if (GUIUtility.hotControl == id)
                {
                    GUIUtility.hotControl = 0;
                    current.Use();
                    // A release away from the button still frees hotControl, but returns false.
                    return hover;
                }
                break;

            case EventType.Repaint:
                // The hover look comes from the seen mouse rather than the event's own position.
                style.Draw(rect, new GUIContent(text), hover, GUIUtility.hotControl == id, false, false);
                break;
        }

        return false;
    }
}
