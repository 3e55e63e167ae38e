// Stand-in for the game's menu system: MenuManager, MenuPage and the pages, cursor and holders around them.
using System.Collections.Generic;
using UnityEngine;

public enum MenuPageIndex { Main, Esc }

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
        currentMenuPage = page;
        return page;
    }

    // Closes the current page and removes it: at once here, after its closing animation in the game.
    public void PageCloseAll()
    {
        if (currentMenuPage)
        {
            currentMenuPage.currentPageState = MenuPage.PageState.Closing;
            currentMenuPage.isInteractable = false;
            Destroy(currentMenuPage.gameObject);
        }
        currentMenuPage = null;
    }
}

public partial class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing, Inactive }
    public MenuPageIndex menuPageIndex;
    public PageState currentPageState;
    public bool isInteractable;
}

public partial class MenuPageEsc : MonoBehaviour
{
    public static MenuPageEsc instance;
    public MenuPage menuPage;
    public Dictionary<PlayerAvatar, MenuSliderPlayerMicGain> playerMicGainSliders = new();

    // The page's contents: its panel, header, the local player's avatar, its buttons and a mic
    // gain slider row (with the player's name) for each other player in the room.
    private void Awake()
    {
        instance = this;
        menuPage = GetComponent<MenuPage>();
        foreach (string part in new[] { "Panel", "Header", "Menu Element Player Avatar" }) Child(part);
        Child("Menu Button Continue").AddComponent<MenuButton>();
        foreach (Photon.Realtime.Player player in Photon.Pun.PhotonNetwork.PlayerListOthers)
        {
            GameObject row = Child("Menu Slider Player Mic Gain");
            MenuSlider slider = row.AddComponent<MenuSlider>();
            slider.elementNameText = new GameObject("Element Name").AddComponent<TMPro.TextMeshProUGUI>();
            slider.elementNameText.transform.SetParent(row.transform, false);
            slider.elementNameText.text = player.NickName;
            MenuSliderPlayerMicGain gain = row.AddComponent<MenuSliderPlayerMicGain>();
            gain.playerPhoton = player;
            gain.menuSlider = slider;
        }
    }

    private GameObject Child(string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(transform, false);
        return child;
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
}

public partial class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    public void Unlock(float _time) => unlockTimer = _time;
}

public partial class MenuButton : MonoBehaviour
{
}
