/*
 * Checks the loading-screen player list. During a multiplayer load off the menu level, the plugin
 * opens the escape page by itself as a trimmed, raised player list. It also offers a Show/Hide
 * players button and turns the game's stuck-loading Escape into a three-second hold. Each test
 * resets the shared plugin host, builds a fresh LoadingPlayerListScene and destroys it in Dispose.
 * The Plugin collection keeps these tests from running alongside others that share that host.
 * Results are read from log lines, the scene's pages and canvases, the stuck text and the labels
 * drawn by GUILayout.
 */
using BepInEx.Logging;
using LobbyPatches.Features.LoadingPlayerList;
using LobbyPatches.Features.Menus;
using UnityEngine;
using Xunit;

namespace LobbyPatches.Tests;

[Collection("Plugin")]
public sealed class LoadingPlayerListTests : IDisposable
{
    /// <summary>
    /// Exact log messages the feature writes; Logged counts lines that contain them, so an exact
    /// count proves how many times an event happened.
    /// </summary>
    private const string Opened = "Opened the player list on the loading screen by itself.";
    private const string Closed = "Loading finished; closed the player list.";
    private const string Left = "Esc held for 3 seconds while stuck loading; leaving the lobby.";
    private readonly LoadingPlayerListScene _scene;

    public LoadingPlayerListTests(PluginHost host)
    {
        // Resets the host first, so settings changed by an earlier test (OpenAutomatically,
        // HoldEscToLeave, Enabled) and its log lines don't carry into this one.
        host.Reset();
        _scene = new LoadingPlayerListScene();
    }

    public void Dispose() => _scene.Dispose();

    /// <summary>
    /// Counts every log line containing the text, so a value of 1 means the event happened exactly
    /// once since the reset.
    /// </summary>
    private static int Logged(string line) => Logger.Lines.Count(l => l.Contains(line));

    private static bool Shows(string label)
    {
        // ScreenRectOf throws KeyNotFoundException for a label that wasn't drawn, and that is read
        // here as the label not being on screen.
        try { GUILayout.ScreenRectOf(label); return true; }
        catch (KeyNotFoundException) { return false; }
    }

    // Presses and releases the left button on the label. The plugin acts on it in the next Update;
    // the label follows a frame later.
    private static void Click(string label)
    {
        Input.mousePosition = GUILayout.ScreenRectOf(label).center;
        Input.PressMouse(0);
        PluginHost.Frames();
        Input.ReleaseMouse(0);
        PluginHost.Frames(3);
    }

    private static void HoldEsc(float seconds)
    {
        Input.PressKey(KeyCode.Escape);
        // Runs as many frames as the given seconds cover at the unscaled frame time; at 0.02 s a
        // frame, 1.2 s is 60 frames. The key is never released here, so back-to-back calls add up
        // to one continuous hold.
        PluginHost.Frames((int)Math.Round(seconds / Time.unscaledDeltaTime));
    }

    private string StuckText => _scene.Loading.stuckText.text;

    /// <summary>
    /// The first row meets every condition; each later row breaks exactly one (Main state, single
    /// player, menu level, screen hidden), and any one of those stops it counting as loading.
    /// </summary>
    [Theory]
    [InlineData(GameDirector.gameState.Load, true, false, true, true)]
    [InlineData(GameDirector.gameState.Start, true, false, true, true)]
    [InlineData(GameDirector.gameState.Main, true, false, true, false)]
    [InlineData(GameDirector.gameState.Load, false, false, true, false)]
    [InlineData(GameDirector.gameState.Load, true, true, true, false)]
    [InlineData(GameDirector.gameState.Load, true, false, false, false)]
    public void LoadingCounts_InMultiplayer_OffTheMenuLevel_WithTheLoadingScreenUp_InLoadOrStart(
        GameDirector.gameState state, bool multiplayer, bool menuLevel, bool screenUp, bool loading)
    {
        _scene.Director.currentState = state;
        // Leaving the room is how a row makes the session single-player.
        if (!multiplayer) Photon.Pun.PhotonNetwork.LeaveRoom();
        RunManager.instance.menuLevel = menuLevel;
        _scene.Loading.gameObject.SetActive(screenUp);
        // menuLevel is put back in a finally block so a failing frame cannot leave the flag set
        // for later tests.
        try { PluginHost.Frames(); }
        finally { RunManager.instance.menuLevel = false; }

        Assert.Equal(loading, Logged(Opened) == 1);
        // Loading also holds the game's escape menu off, which shows as a positive
        // disableEscMenuTimer.
        Assert.Equal(loading, _scene.Director.disableEscMenuTimer > 0);
    }

    [Fact]
    public void ListOpensByItselfOnceALoad_TrimmedToRows_Lifted_AndClosedWhenLoadingEnds()
    {
        // Three frames give the feature time to see the load and open the page.
        PluginHost.Frames(3);

        Assert.Equal(1, Logged(Opened));
        Assert.Equal(MenuPageIndex.Esc, _scene.Page.menuPageIndex);
        // These children are gone from the trimmed page, while the player row stays active.
        Assert.All(new[] { "Panel", "Header", "Menu Element Player Avatar", "Menu Button Continue" },
            name => Assert.False(_scene.Child(name), name));
        Assert.True(_scene.Row.gameObject.activeInHierarchy);
        // The guest's row takes the default mic setting, and the rows after it are laid out too.
        var rows = MenuPageEsc.instance.GetComponentsInChildren<MenuSliderPlayerMicGain>();
        Assert.Equal(["Ann", "Ben"], rows.Select(row => row.menuSlider.elementNameText.text));
        Assert.Equal(0.5f, rows[0].menuSlider.currentValue);
        Assert.NotNull(rows[1].GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>());
        var pageCanvas = _scene.Page.GetComponent<Canvas>();
        Assert.True(pageCanvas.overrideSorting);
        // The page canvas overrides sorting at 6, and the cursor canvas sits at 7, one above it,
        // so the cursor draws over the list.
        Assert.Equal((6, 7), (pageCanvas.sortingOrder, _scene.CursorCanvas.sortingOrder));
        Assert.True(_scene.Director.disableEscMenuTimer > 0);

        // When the state leaves Load, the list is logged as closed and starts closing, and the
        // cursor canvas is gone at once; the page itself is gone one frame later.
        _scene.Director.currentState = GameDirector.gameState.Main;
        PluginHost.Frames();
        Assert.Equal(1, Logged(Closed));
        Assert.True(_scene.PageClosing);
        Assert.Null(_scene.CursorCanvas);
        PluginHost.Frames();
        Assert.Null(_scene.Page);

        // A new load opens the list again, so the Opened count reaches 2.
        _scene.Director.currentState = GameDirector.gameState.Load;
        PluginHost.Frames();
        Assert.Equal(2, Logged(Opened));
        // Closed by the player, it stays closed for the rest of this load.
        _scene.Menu.PageCloseAll();
        PluginHost.Frames(2);
        Assert.Equal(2, Logged(Opened));
        // A list the player is closing as loading ends is left to close.
        _scene.Menu.PageOpen(MenuPageIndex.Esc);
        PluginHost.Frames();
        _scene.Menu.PageCloseAll();
        _scene.Director.currentState = GameDirector.gameState.Main;
        PluginHost.Frames();
        Assert.Equal(1, Logged(Closed));
    }

    [Fact]
    public void ShowPlayersButton_OpensAndClosesTheList_FreesTheCursorWhileHidden_AndHidesUnderAWindow()
    {
        // With automatic opening off, nothing opens. The button shows instead, and the cursor is
        // unlocked so it can be clicked.
        LoadingPlayerListFeature.OpenAutomatically.Value = false;
        PluginHost.Frames(3);
        Assert.Null(_scene.Page);
        Assert.True(Shows("Show players"));
        Assert.True(CursorManager.instance.unlockTimer > 0);

        Click("Show players");
        Assert.Equal(MenuPageIndex.Esc, _scene.Page.menuPageIndex);
        Assert.True(Shows("Hide players"));
        // Once the list is open, the feature stops renewing the unlock timer, so a zeroed timer
        // stays at zero.
        CursorManager.instance.unlockTimer = 0;
        PluginHost.Frames();
        Assert.Equal(0, CursorManager.instance.unlockTimer);

        Click("Hide players");
        Assert.Null(_scene.Page);
        Assert.False(Shows("Hide players"));
        Assert.Equal(1, Logged("Hid the player list with the button."));

        // Any object passed to Overlay.Opened stands for another window. While it is open, the
        // button is hidden; the finally block closes it so later tests don't start under a window.
        var window = new object();
        Overlay.Opened(window);
        try
        {
            PluginHost.Frames();
            Assert.False(Shows("Show players"));
        }
        finally { Overlay.Closed(window, 0); }
    }

    [Fact]
    public void OnTheLoadingList_ContinueDoesNothing_AndARowDropsAVoicelessAvatar()
    {
        PluginHost.Frames();
        // During loading, Continue leaves the list open.
        MenuPageEsc.instance.ButtonEventContinue();
        PluginHost.Frames();
        Assert.Equal(MenuPageIndex.Esc, _scene.Page.menuPageIndex);

        // OtherAvatar is put on Bob's row, and the next frame clears it and marks the row
        // unfetched.
        _scene.Row.playerAvatar = _scene.OtherAvatar;
        PluginHost.Frames();
        Assert.Null(_scene.Row.playerAvatar);
        Assert.False(_scene.Row.fetched);
        // The game's lookup still returns that avatar for the player, so the row isn't cleared
        // because the lookup failed.
        Assert.Same(_scene.OtherAvatar, SemiFunc.PlayerAvatarGetFromPhotonPlayer(_scene.Other));
    }

    [Fact]
    public void HoldEscToLeave_HoldsBackThePress_CountsDown_AndLeavesOnceAfterThreeSeconds()
    {
        // Marking the room stuck makes the feature rewrite the stuck text with the hold prompt.
        _scene.Network.stuckInLoading = true;
        PluginHost.Frames();
        Assert.Contains("Hold <color=#FF8500><u><b>ESC</b></u></color> for 3 seconds to exit to main menu", StuckText);

        // 1.2 s into the 3 s hold, the countdown reads 3 − 1.2 = 1.8, and the Escape press hasn't
        // left the room the way the game's own press would.
        HoldEsc(1.2f);
        Assert.False(_scene.Network.leftRoom);
        Assert.Contains("Keep holding <color=#FF8500><u><b>ESC</b></u></color> to exit to main menu: 1.8", StuckText);

        // 1.2 + 1.7 = 2.9 s is still short of three seconds; one more second passes it and leaves,
        // logged exactly once.
        HoldEsc(1.7f);
        Assert.False(_scene.Network.leftRoom);
        HoldEsc(1);
        Assert.True(_scene.Network.leftRoom);
        Assert.Equal(1, Logged(Left));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HoldEscToLeave_OptionOffOrNoLongerStuck_PutsTheGamesTextBack_AndAPressLeaves(bool optionOff)
    {
        _scene.Network.stuckInLoading = true;
        PluginHost.Frames();
        Assert.NotEqual(LoadingPlayerListScene.GamePrompt, StuckText);
        // The hold ends either by turning the option off or because the room is no longer stuck;
        // both restore the game's prompt.
        if (optionOff) LoadingPlayerListFeature.HoldEscToLeave.Value = false;
        else _scene.Network.stuckInLoading = false;
        // About one frame of Escape is enough for the game's own handling to act.
        HoldEsc(0.02f);

        Assert.Equal(LoadingPlayerListScene.GamePrompt, StuckText);
        // As the game has it: a press leaves a room stuck loading.
        Assert.Equal(optionOff, _scene.Network.leftRoom);
    }

    [Fact]
    public void SwitchingTheFeatureOff_EndsTheListButtonHoldAndRowPatch()
    {
        _scene.Network.stuckInLoading = true;
        PluginHost.Frames();
        LoadingPlayerListFeature.Instance.Enabled.Value = false;
        Assert.Equal(1, Logged(Closed));
        Assert.True(_scene.PageClosing);
        Assert.Null(_scene.CursorCanvas);
        Assert.Equal(LoadingPlayerListScene.GamePrompt, StuckText);

        _scene.Menu.PageOpen(MenuPageIndex.Esc);
        _scene.Row.playerAvatar = _scene.OtherAvatar;
        // Afterwards, Escape leaves at once, no button is drawn, the row keeps the avatar, and
        // Continue closes the page again.
        Input.PressKey(KeyCode.Escape);
        PluginHost.Frames();
        Assert.False(Shows("Hide players") || Shows("Show players"));
        Assert.True(_scene.Network.leftRoom);
        Assert.Same(_scene.OtherAvatar, _scene.Row.playerAvatar);
        MenuPageEsc.instance.ButtonEventContinue();
        Assert.True(_scene.PageClosing);
    }

    [Fact]
    public void NeverOpensOverAnotherPage_ButOpensOnceItCloses()
    {
        // The Main page is open, so neither the list nor the button appears over it.
        _scene.Menu.PageOpen(MenuPageIndex.Main);
        PluginHost.Frames(2);
        Assert.Equal(MenuPageIndex.Main, _scene.Page.menuPageIndex);
        Assert.False(Shows("Show players"));
        Assert.Equal(0, Logged(Opened));

        // After that page closes, one frame passes with nothing opened; the list opens on the
        // frame after.
        _scene.Menu.PageCloseAll();
        PluginHost.Frames();
        Assert.Equal(0, Logged(Opened));
        PluginHost.Frames();
        Assert.Equal(1, Logged(Opened));
    }

    [Fact]
    public void ReleasingEsc_RestartsTheHold()
    {
        _scene.Network.stuckInLoading = true;
        // 2 s held, released for a frame, then 2 s more: the countdown reads 1.0, not 4 s in, so
        // releasing restarted the hold.
        HoldEsc(2);
        Input.ReleaseKey(KeyCode.Escape);
        PluginHost.Frames();
        HoldEsc(2);
        Assert.Contains("to exit to main menu: 1.0", StuckText);
        Assert.False(_scene.Network.leftRoom);
    }

    [Fact]
    public void OutsideLoading_ContinueCloses_AndRowsStillDropVoicelessAvatars()
    {
        // Outside loading, the page isn't trimmed (Panel is present) and Continue closes it, yet a
        // row still drops OtherAvatar.
        _scene.Director.currentState = GameDirector.gameState.Main;
        _scene.Menu.PageOpen(MenuPageIndex.Esc);
        _scene.Row.playerAvatar = _scene.OtherAvatar;
        PluginHost.Frames();
        Assert.Null(_scene.Row.playerAvatar);
        Assert.True(_scene.Child("Panel"));

        MenuPageEsc.instance.ButtonEventContinue();
        Assert.True(_scene.PageClosing);
    }
}
