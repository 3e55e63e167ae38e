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
    // The pages PageOpen can open, set by the example or a test.
    public List<MenuPage> menuPages = new();

    // Makes the page with that index current and returns it; null if there is none.
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        MenuPage page = menuPages.Find(p => p && p.menuPageIndex == menuPageIndex);
        if (!page) return null;
        page.gameObject.SetActive(true);
        page.currentPageState = MenuPage.PageState.Active;
        page.isInteractable = true;
        currentMenuPage = page;
        return page;
    }

    public void PageCloseAll()
    {
        if (currentMenuPage)
        {
            currentMenuPage.currentPageState = MenuPage.PageState.Closing;
            currentMenuPage.isInteractable = false;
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
