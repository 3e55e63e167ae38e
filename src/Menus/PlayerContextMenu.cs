using System;
using System.Collections.Generic;
using LobbyPatches.Core;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features.Menus;

/// <summary>What a handler gets on Raise. Setting Cancel stops the action.</summary>
internal sealed class PlayerActionEventArgs
{
    internal Player Player { get; }
    internal bool LocalIsHost { get; }
    internal bool Cancel { get; set; }

    internal PlayerActionEventArgs(Player player, bool localIsHost)
    {
        Player = player;
        LocalIsHost = localIsHost;
    }

    /// <summary>
    /// Runs every handler, whether or not an earlier one cancelled; a failing handler is
    /// reported and the rest still run. Returns false when any handler cancelled.
    /// </summary>
    internal static bool Raise(
        Action<PlayerActionEventArgs> handlers,
        Player player,
        Feature feature,
        string site)
    {
        // With no handlers the action goes ahead.
        if (handlers == null) return true;

        // All handlers share one args object, so a later handler sees an earlier Cancel and can
        // clear it.
        var args = new PlayerActionEventArgs(player, SemiFunc.IsMasterClient());
        // Each handler is called on its own, so one throwing does not skip the rest.
        foreach (Action<PlayerActionEventArgs> handler in handlers.GetInvocationList())
        {
            try { handler(args); }
            catch (Exception e) { feature.ReportError(site, e); }
        }
        return !args.Cancel;
    }
}

/// <summary>
/// One entry in the right click menu on a player row.
///
/// Available runs every frame while the list is open and decides whether the entry is
/// shown. Label gives the entry's text for the clicked player, and Chosen runs when the
/// entry is picked.
/// </summary>
internal sealed class PlayerMenuOption
{
    /// <summary>
    /// Errors from the delegates are reported through Feature, so it must be set.
    /// </summary>
    internal Feature Feature;
    internal Func<bool> Available;
    internal Func<Player, string> Label;
    internal Action<Player> Chosen;
}

internal static class PlayerContextMenu
{
    /// <summary>Panel width, in the panel's scaled GUI space.</summary>
    private const float Width = 200f;

    private const float Pad = 6f;
    private const float HeaderHeight = 26f;
    private const float ItemHeight = 30f;
    private const float ItemGap = 3f;

    /// <summary>Smallest distance kept between the panel and the screen edge.</summary>
    private const float EdgeMargin = 4f;

    /// <summary>
    /// Seconds the game's input stays held after the panel closes.
    /// </summary>
    private const float ReleaseDelay = 0.3f;

    private static readonly List<PlayerMenuOption> Options = new List<PlayerMenuOption>();
    /// <summary>
    /// Entries with their labels, rebuilt by Refresh every frame while the panel is open.
    /// </summary>
    private static readonly List<(PlayerMenuOption, string)> Shown = new List<(PlayerMenuOption, string)>();

    // Run after the draw pass rather than inside it.
    private static readonly List<Action> Deferred = new List<Action>();

    private static bool _open;
    private static Player _player;
    private static bool _canAct;
    private static string _name = "";

    // The panel is drawn where the mouse was when it was opened.
    private static Vector2 _anchor;

    private static GUIStyle _panel;
    private static GUIStyle _header;
    private static GUIStyle _item;
    private static Texture2D _panelTexture;

    internal static bool IsOpen => _open;

    internal static void Register(PlayerMenuOption option)
    {
        // The same option instance is registered only once.
        if (!Options.Contains(option)) Options.Add(option);
    }

    private static void Open(Player player)
    {
        _open = true;
        _player = player;
        _name = string.IsNullOrEmpty(player.NickName) ? "(no name)" : player.NickName;
        // Kept in unscaled GUI pixels and divided by the GUI scale when drawn.
        _anchor = ScreenLens.MouseSeenInGui();
        Refresh();
        // The type is the window key. Close passes the same one.
        Overlay.Opened(typeof(PlayerContextMenu));
    }

    internal static void Close()
    {
        if (!_open) return;
        _open = false;
        _player = null;
        Shown.Clear();
        // Pending actions are dropped when the panel closes. OnGUI copies them out before running
        // any, so a Close run from a deferred Choose does not cut the rest short.
        Deferred.Clear();
        Overlay.Closed(typeof(PlayerContextMenu), ReleaseDelay);
    }

    // A failing entry is reported and treated as unavailable.
    private static bool Available(PlayerMenuOption option)
    {
        try { return option.Available(); }
        catch (Exception e)
        {
            option.Feature.ReportError("PlayerMenu", e);
            return false;
        }
    }

    /// <summary>Whether any entry would be shown at all.</summary>
    private static bool AnyAvailable()
    {
        foreach (PlayerMenuOption option in Options)
            if (Available(option)) return true;
        return false;
    }

    private static void Refresh()
    {
        // A player without a UserId still gets the entries listed, but disabled.
        _canAct = !string.IsNullOrEmpty(_player?.UserId);
        Shown.Clear();
        foreach (PlayerMenuOption option in Options)
        {
            if (!Available(option)) continue;

            string label;
            try { label = option.Label(_player); }
            catch (Exception e)
            {
                option.Feature.ReportError("PlayerMenu", e);
                continue;
            }
            Shown.Add((option, label));
        }
    }

    internal static void Update()
    {
        // The panel closes when no entry is available, when another window is open, or when
        // neither player list is open.
        if (AnyAvailable() && !Overlay.WindowOpenBesides(typeof(PlayerContextMenu)) && PlayerRows.ListOpen())
        {
            // A right click on a player's name opens the panel; anywhere else it closes it.
            if (Input.GetMouseButtonDown(1))
            {
                // A right click on another name reopens the panel for that player.
                if (PlayerRows.TryFindNameUnderMouse(out Player clicked)) Open(clicked);
                else Close();
            }
            else if (_open && Input.GetKeyDown(KeyCode.Escape)) Close();

            // Labels and availability are rebuilt each frame, so they follow the current state.
            if (_open) Refresh();
        }
        else Close();
    }

    /// <summary>Draws the panel in the scaled GUI space the feature windows share, with the
    /// mouse as seen on screen. The GUI matrix is restored on the way out.</summary>
    internal static void OnGUI()
    {
        if (!_open) return;

        EnsureStyles();

        Vector2 mouse = ScreenLens.MouseSeenInGui();

        Matrix4x4 previous = GUI.matrix;
        float scale = Overlay.GuiScale;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        try
        {
            // The anchor is clamped so the whole panel stays on screen.
            var screenScaled = new Vector2(Screen.width, Screen.height) / scale;
            // With three entries the height is 6·2 + 26 + 33·3 = 137.
            var size = new Vector2(Width, Pad * 2f + HeaderHeight + (ItemHeight + ItemGap) * Shown.Count);
            Vector2 at = _anchor / scale;
            // Max keeps the upper bound at or above the margin, so a panel larger than the screen
            // is pinned to the margin.
            at.x = Mathf.Clamp(at.x, EdgeMargin, Mathf.Max(EdgeMargin, screenScaled.x - size.x - EdgeMargin));
            at.y = Mathf.Clamp(at.y, EdgeMargin, Mathf.Max(EdgeMargin, screenScaled.y - size.y - EdgeMargin));
            var panel = new Rect(at.x, at.y, size.x, size.y);

            // The mouse is brought into the same scaled space as the rects.
            Vector2 mouseScaled = mouse / scale;
            GUI.Box(panel, GUIContent.none, _panel);

            float x = panel.x + Pad;
            float y = panel.y + Pad;
            float innerWidth = panel.width - Pad * 2f;

            GUI.Label(new Rect(x, y, innerWidth, HeaderHeight), _name, _header);
            y += HeaderHeight + ItemGap;

            // Disabled without an account, not hidden.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && _canAct;

            foreach ((PlayerMenuOption option, string label) in Shown)
            {
                var rect = new Rect(x, y, innerWidth, ItemHeight);
                if (ScreenLens.Button(rect, label, _item, mouseScaled))
                {
                    // Choose is deferred because it closes the panel and clears Shown, which is
                    // still being enumerated here.
                    Defer(() => Choose(option));
                }
                y += ItemHeight + ItemGap;
            }

            GUI.enabled = wasEnabled;

            // A left click outside the panel closes it. The event is used so no other
            // window drawn this frame reads it as its own click.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && !panel.Contains(mouseScaled))
            {
                Event.current.Use();
                Defer(Close);
            }
        }
        finally
        {
            // The matrix is restored even if drawing throws.
            GUI.matrix = previous;
        }

        // The game's cursor is hidden while this is open, so it is drawn here.
        Overlay.DrawCursor(mouse);

        if (Deferred.Count > 0)
        {
            // Copied first, because a deferred Close clears Deferred.
            Action[] pending = Deferred.ToArray();
            Deferred.Clear();
            foreach (Action action in pending) action();
        }
    }

    private static void Defer(Action action)
    {
        Deferred.Add(action);
    }

    private static void Choose(PlayerMenuOption option)
    {
        // Taken before Close sets _player to null.
        Player player = _player;

        // Closed before the call, not after it.
        Close();

        if (player == null) return;
        try { option.Chosen(player); }
        catch (Exception e) { option.Feature.ReportError("PlayerMenu", e); }
    }

    private static void EnsureStyles()
    {
        // Both are checked so the styles are rebuilt if the texture has been destroyed.
        if (_panel != null && _panelTexture) return;
        _panelTexture = new Texture2D(1, 1);
        // Kept out of the hierarchy and not unloaded with unused assets.
        _panelTexture.hideFlags = HideFlags.HideAndDontSave;
        _panelTexture.SetPixel(0, 0, new Color(0.08f, 0.08f, 0.10f, 0.97f));
        _panelTexture.Apply();

        // GUI.skin can only be read inside OnGUI, which is the only caller.
        _panel = new GUIStyle(GUI.skin.box);
        _panel.normal.background = _panelTexture;

        _header = new GUIStyle(GUI.skin.label)
        {
            fontStyle = FontStyle.Bold,
            clipping = TextClipping.Clip,
            alignment = TextAnchor.MiddleLeft,
        };
        _header.normal.textColor = new Color(0.80f, 0.80f, 0.85f, 1f);

        _item = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft };
        _item.padding.left = 10;
    }
}
