using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace LobbyPatches.Features.Menus;

/// <summary>
/// Where this game keeps its player rows: the pause menu's mic gain sliders and the lobby's
/// player list.
/// </summary>
internal static class PlayerRows
{
    /// <summary>One other player's row: their name text, Steam icon, and the page it is on.</summary>
    internal readonly struct Row
    {
        internal readonly Player Player;
        internal readonly TMP_Text Name;
        internal readonly RawImage SteamIcon;
        internal readonly MenuPage Page;
        /// <summary>
        /// Half height of the band around the row's centre that counts as the name.
        /// </summary>
        internal readonly float HalfHeight;

        internal Row(Player player, TMP_Text name, RawImage steamIcon, MenuPage page, float halfHeight)
        {
            Player = player;
            Name = name;
            SteamIcon = steamIcon;
            Page = page;
            HalfHeight = halfHeight;
        }
    }

    /// <summary>Half the height of a row that counts as the name, per list.</summary>
    private const float EscHalfHeight = 10f;

    private const float LobbyHalfHeight = 13f;

    /// <summary>
    /// Reused on every Collect, so the returned list is overwritten by the next call.
    /// </summary>
    private static readonly List<Row> Scratch = new List<Row>();

    // The dictionary and the object tree can both reach the same row; each is taken once.
    private static readonly HashSet<Component> Seen = new HashSet<Component>();

    /// <summary>True while the pause menu's or the lobby's page is interactable.</summary>
    internal static bool ListOpen()
    {
        MenuPageEsc esc = MenuPageEsc.instance;
        MenuPageLobby lobby = MenuPageLobby.instance;

        // A page only counts as open while it is interactable.
        bool escOpen = esc && esc.menuPage && esc.menuPage.isInteractable;
        bool lobbyOpen = lobby && lobby.menuPage && lobby.menuPage.isInteractable;
        return escOpen || lobbyOpen;
    }

    /// <summary>
    /// Current rows of other players, gathered both from the lists the game keeps and from
    /// the object tree.
    /// </summary>
    internal static IReadOnlyList<Row> Collect()
    {
        Scratch.Clear();
        Seen.Clear();

        MenuPageEsc esc = MenuPageEsc.instance;
        if (esc)
        {
            foreach (MenuSliderPlayerMicGain slider in esc.playerMicGainSliders.Values)
                AddSlider(slider, esc.menuPage);
            // Inactive objects are included. Seen drops sliders already taken from the dictionary.
            foreach (MenuSliderPlayerMicGain slider in esc.GetComponentsInChildren<MenuSliderPlayerMicGain>(true))
                AddSlider(slider, esc.menuPage);
        }

        MenuPageLobby lobby = MenuPageLobby.instance;
        if (lobby)
        {
            foreach (MenuPlayerListed listed in lobby.menuPlayerListedList)
                AddListed(listed, lobby.menuPage);
            foreach (MenuPlayerListed listed in lobby.GetComponentsInChildren<MenuPlayerListed>(true))
                AddListed(listed, lobby.menuPage);
        }

        return Scratch;
    }

    private static void AddSlider(MenuSliderPlayerMicGain slider, MenuPage page)
    {
        // Rows with no player, and the local player's own row, are skipped.
        if (!slider || slider.playerPhoton == null || slider.playerPhoton.IsLocal) return;
        if (!Seen.Add(slider)) return;

        var menuSlider = slider.GetComponent<MenuSlider>();
        var element = slider.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>(true);
        // Name and icon may be null. TryFindNameUnderMouse skips rows without a name.
        Scratch.Add(new Row(
            slider.playerPhoton,
            menuSlider ? menuSlider.elementNameText : null,
            element ? element.icon : null,
            page, EscHalfHeight));
    }

    private static void AddListed(MenuPlayerListed listed, MenuPage page)
    {
        if (!listed || listed.playerPhoton == null || listed.playerPhoton.IsLocal) return;
        if (!Seen.Add(listed)) return;

        var steam = listed.GetComponentInChildren<MenuPlayerListedSteam>(true);
        Scratch.Add(new Row(
            listed.playerPhoton,
            listed.playerName,
            steam ? steam.icon : null,
            page, LobbyHalfHeight));
    }

    /// <summary>
    /// Which row's name sits under the mouse. Only with mouse and keyboard input. The mouse
    /// has to lie within the name text's width and within the row's half height of its
    /// centre.
    /// </summary>
    internal static bool TryFindNameUnderMouse(out Player player)
    {
        player = null;
        // Controller input has no mouse position to test.
        if (SemiFunc.InputMode() != InputModes.Keyboard) return false;

        Vector2 mouse = SemiFunc.UIMousePosToUIPos();
        foreach (Row row in Collect())
        {
            if (!row.Name || !row.Name.gameObject.activeInHierarchy ||
                !row.Page || !row.Page.isInteractable)
                continue;

            RectTransform rt = row.Name.rectTransform;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, mouse, null, out Vector2 local))
                continue;

            Rect rect = rt.rect;
            // Horizontally the name's own rect is used.
            if (local.x < rect.xMin || local.x > rect.xMax) continue;
            // Vertically a fixed band is used instead of the rect. A lobby row accepts 13 units
            // above or below its centre.
            if (Mathf.Abs(local.y - rect.center.y) > row.HalfHeight) continue;

            // The first matching row wins.
            player = row.Player;
            return true;
        }

        return false;
    }
}
