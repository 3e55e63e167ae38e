// Stand-in for the game's menu system: MenuManager, MenuPage and the pages, cursor and holders around them.
// The escape and lobby pages lay out their own player rows (the stand-in's layout, in the page's UI
// units); the cursor and cursor manager count their hold timers down each frame.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Esc, Lobby }

public partial class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public MenuPage currentMenuPage;
    // The UI's height in menu units.
    public float screenUIHeight = 405f;

    // Makes the page under the menu holder, open and current, and returns it.
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        var go = new GameObject("Menu Page " + menuPageIndex);
        if (MenuHolder.instance) go.transform.SetParent(MenuHolder.instance.transform, false);
        MenuPage page = go.AddComponent<MenuPage>();
        page.menuPageIndex = menuPageIndex;
        page.currentPageState = MenuPage.PageState.Active;
        page.isInteractable = true;
        if (menuPageIndex == MenuPageIndex.Esc) go.AddComponent<MenuPageEsc>();
        if (menuPageIndex == MenuPageIndex.Lobby) go.AddComponent<MenuPageLobby>();
        currentMenuPage = page;
        return page;
    }

    // Closes the current page: it stays current, Closing, for a frame (the game's closing
    // animation), then goes.
    public void PageCloseAll()
    {
        if (!currentMenuPage) return;
        currentMenuPage.currentPageState = MenuPage.PageState.Closing;
        currentMenuPage.isInteractable = false;
        currentMenuPage.closingFrame = Time.frameCount;
    }
}

public partial class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing, Inactive }
    public MenuPageIndex menuPageIndex;
    public PageState currentPageState;
    public bool isInteractable;
    // The frame the page began closing in.
    public int closingFrame;

    // A closing page goes in the frame after it began closing, and the manager has no page then.
    private void Update()
    {
        if (currentPageState != PageState.Closing || Time.frameCount <= closingFrame) return;
        if (MenuManager.instance && MenuManager.instance.currentMenuPage == this) MenuManager.instance.currentMenuPage = null;
        Destroy(gameObject);
    }
}

// The stand-in's own layout of a page's player rows, in the page's UI units: one row below the
// other from the top left of the page, each with its name text a name line high.
internal static class PlayerRowLayout
{
    private const float Left = 200f, Top = 300f, Spacing = 30f, NameWidth = 200f;

    internal static GameObject Row(Transform page, string name, int index)
    {
        GameObject row = Child(page, name);
        row.transform.localPosition = new Vector3(Left, Top - Spacing * index, 0f);
        return row;
    }

    internal static TextMeshProUGUI Name(GameObject row, string text, float lineHeight)
    {
        TextMeshProUGUI name = Child(row.transform, "Element Name").AddComponent<TextMeshProUGUI>();
        name.text = text;
        name.rectTransform.sizeDelta = new Vector2(NameWidth, lineHeight);
        return name;
    }

    internal static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }
}

public partial class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;
    public MenuPage menuPage;
    public Dictionary<PlayerAvatar, MenuSliderPlayerMicGain> playerMicGainSliders = new();

    // The page's contents: its panel, header, the local player's avatar, its buttons and a mic
    // gain slider row for each other player in the room: the player's name, the slider at their
    // stored mic setting, and the Steam icon element.
    private void Awake()
    {
        instance = this;
        menuPage = GetComponent<MenuPage>();
        foreach (string part in new[] { "Panel", "Header", "Menu Element Player Avatar" }) PlayerRowLayout.Child(transform, part);
        PlayerRowLayout.Child(transform, "Menu Button Continue").AddComponent<MenuButton>();
        Player[] others = PhotonNetwork.PlayerListOthers;
        for (int i = 0; i < others.Length; i++)
        {
            GameObject row = PlayerRowLayout.Row(transform, "Menu Slider Player Mic Gain", i);
            MenuSlider slider = row.AddComponent<MenuSlider>();
            slider.elementNameText = PlayerRowLayout.Name(row, others[i].NickName, 20f);
            MenuSliderPlayerMicGain gain = row.AddComponent<MenuSliderPlayerMicGain>();
            gain.playerPhoton = others[i];
            gain.menuSlider = slider;
            if (GameManager.instance) gain.SetSlider(GameManager.instance.PlayerMicrophoneSettingGet(others[i].UserId));
            gain.playerAvatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(others[i]);
            if (gain.playerAvatar) playerMicGainSliders[gain.playerAvatar] = gain;
            var steam = PlayerRowLayout.Child(row.transform, "Steam").AddComponent<MenuElementSliderPlayerMicGainSteam>();
            steam.icon = PlayerRowLayout.Child(steam.transform, "Icon").AddComponent<RawImage>();
        }
    }

    // Continue closes the menu.
    public void ButtonEventContinue()
    {
        if (MenuManager.instance) MenuManager.instance.PageCloseAll();
    }
}

public partial class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public MenuPage menuPage;
    public List<MenuPlayerListed> menuPlayerListedList = new();

    // A row for each player in the room: the player's name, their Photon player and avatar, and the
    // Steam icon.
    private void Awake()
    {
        instance = this;
        menuPage = GetComponent<MenuPage>();
        Player[] players = PhotonNetwork.PlayerList;
        for (int i = 0; i < players.Length; i++)
        {
            GameObject row = PlayerRowLayout.Row(transform, "Menu Player Listed", i);
            MenuPlayerListed listed = row.AddComponent<MenuPlayerListed>();
            listed.playerPhoton = players[i];
            listed.playerAvatar = SemiFunc.PlayerAvatarGetFromPhotonPlayer(players[i]);
            listed.playerName = PlayerRowLayout.Name(row, players[i].NickName, 26f);
            var steam = PlayerRowLayout.Child(row.transform, "Steam").AddComponent<MenuPlayerListedSteam>();
            steam.icon = PlayerRowLayout.Child(steam.transform, "Icon").AddComponent<RawImage>();
            menuPlayerListedList.Add(listed);
        }
    }
}

public partial class MenuSpectateList : MonoBehaviour
{
    public GameObject menuPlayerListedPrefab;
}

public partial class MenuHolder : MonoBehaviour
{
    public static MenuHolder instance;
}

public partial class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public GameObject mesh;
    public float hideTimer;
    public float overridePosTimer;
    public float overrideHideTimer;

    public void OverrideHide(float _time) => overrideHideTimer = _time;

    public void OverrideHideReset() => overrideHideTimer = 0f;

    private void Update()
    {
        float dt = Time.deltaTime;
        if (hideTimer > 0f) hideTimer -= dt;
        if (overridePosTimer > 0f) overridePosTimer -= dt;
        if (overrideHideTimer > 0f) overrideHideTimer -= dt;
    }
}

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    public void Unlock(float _time) => unlockTimer = _time;

    private void Update()
    {
        if (unlockTimer > 0f) unlockTimer -= Time.deltaTime;
    }
}

public partial class MenuButton : MonoBehaviour
{
}
