/*
 * Covers the context menu that a right click on a player's name opens in the escape and lobby
 * lists. The tests check where it opens, the name band that accepts a click, the ways it closes,
 * how it holds game input and the cursor, and how it follows lens distortion. They also check that
 * ScreenDistortion.Undistort inverts Distort. Each test resets the plugin host and builds a fresh
 * MenuScene, which Dispose tears down. Clicks and key presses advance PluginHost frames, and
 * outcomes are read from PlayerContextMenu.IsOpen, drawn GUI labels, log lines and the game's
 * timers.
 */
using LobbyPatches.Features.HearPlayers;
using LobbyPatches.Features.Menus;
using LobbyPatches.Features.Menus.Logic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using Xunit;
using Logger = BepInEx.Logging.Logger;

namespace LobbyPatches.Tests;

[Collection("Plugin")]
public sealed class MenuTests : IDisposable
{
    private readonly MenuScene _scene;

    public MenuTests(PluginHost host)
    {
        host.Reset();
        _scene = new MenuScene();
    }

    public void Dispose() => _scene.Dispose();

    [Fact]
    public void RightClickOnName_OpensPanelAtMouse_AndChoosingRunsOption()
    {
        Vector2 bob = MenuScene.NameOf(_scene.Bob);
        MenuScene.Click(1, bob);

        Assert.True(PlayerContextMenu.IsOpen);
        Rect header = GUILayout.ScreenRectOf("Bob");
        // The header's left edge is 6 px to the right of the click, and its yMax is 6 less than
        // the click's y.
        Assert.Equal(bob.x + 6f, header.xMin, 3);
        Assert.Equal(bob.y - 6f, header.yMax, 3);
        Assert.True(MenuScene.Shows("Hear this player"));

        bool? openWhenChosen = null;
        // The probe records whether the panel is still open at the moment the option's event
        // fires. False means the panel closes before the action runs. It is unsubscribed in the
        // finally block so the static event doesn't keep it for later tests.
        Action<PlayerActionEventArgs> probe = _ => openWhenChosen = PlayerContextMenu.IsOpen;
        HearPlayersFeature.HearClicked += probe;
        try { MenuScene.Choose("Hear this player"); }
        finally { HearPlayersFeature.HearClicked -= probe; }

        Assert.False(openWhenChosen);
        Assert.Contains(Logger.Lines, line => line.Contains("[HearPlayers] Hearing Bob (bob-id); other players are muted."));
    }

    [Fact]
    public void Panel_ShowsNoName_AndDisablesOptions_ForPlayerWithoutUserId()
    {
        // With an empty name and no UserId, the header reads "(no name)". Choosing the option does
        // nothing: the panel stays open and no hearing is logged.
        _scene.Bob.NickName = "";
        _scene.Bob.UserId = null;
        MenuScene.Click(1, MenuScene.NameOf(_scene.Bob));
        Assert.True(MenuScene.Shows("(no name)"));

        MenuScene.Choose("Hear this player");

        Assert.True(PlayerContextMenu.IsOpen);
        Assert.DoesNotContain(Logger.Lines, line => line.Contains("[HearPlayers] Hearing"));
    }

    [Theory]
    [InlineData("left click outside")]
    [InlineData("escape")]
    [InlineData("right click off names")]
    [InlineData("another window")]
    [InlineData("list closes")]
    public void Panel_Closes(string how)
    {
        MenuScene.Click(1, MenuScene.NameOf(_scene.Bob));
        Assert.True(PlayerContextMenu.IsOpen);

        switch (how)
        {
            case "left click outside": MenuScene.Click(0, new Vector2(1500f, 100f)); break;
            case "escape": PressKey(KeyCode.Escape); break;
            case "right click off names": MenuScene.Click(1, new Vector2(1500f, 100f)); break;
            // F8 opens another window, which closes the panel. It is pressed again at the end to
            // close that window for later tests.
            case "another window": PressKey(KeyCode.F8); break;
            // Continue closes the escape list, and the panel goes with it on the next frame.
            case "list closes": _scene.Esc.ButtonEventContinue(); PluginHost.Frames(); break;
        }

        Assert.False(PlayerContextMenu.IsOpen);
        if (how == "another window") PressKey(KeyCode.F8);
    }

    /// <summary>
    /// Offsets are taken from the centre of Bob's name: 9 units either way vertically opens and 11
    /// doesn't, 99 to the right opens and 101 doesn't. Controller input never opens the panel.
    /// </summary>
    [Theory]
    [InlineData(0f, 9f, InputModes.Keyboard, true)]
    [InlineData(99f, -9f, InputModes.Keyboard, true)]
    [InlineData(0f, 11f, InputModes.Keyboard, false)]   // outside the 10-unit band, inside the text
    [InlineData(0f, -11f, InputModes.Keyboard, false)]
    [InlineData(101f, 0f, InputModes.Keyboard, false)]  // right of the name
    [InlineData(0f, 0f, InputModes.Controller, false)]
    public void RightClick_OpensOnlyOnANameBand_WithMouse(float dx, float dy, InputModes mode, bool opens)
    {
        _scene.Controls.inputMode = mode;
        MenuScene.Click(1, MenuScene.NameOf(_scene.Bob) + new Vector2(dx, dy));
        Assert.Equal(opens, PlayerContextMenu.IsOpen);
    }

    [Fact]
    public void LobbyRows_OpenWithin13Units_ButNotOnOwnRow()
    {
        // All pages are closed and two frames pass before the lobby page opens, so only lobby rows
        // can be found.
        _scene.Menu.PageCloseAll();
        PluginHost.Frames(2);
        _scene.Menu.PageOpen(MenuPageIndex.Lobby);
        Vector2 carol = MenuScene.NameOf(_scene.Carol);

        // Clicking your own row opens nothing, and neither does a click 14 units off Carol's name;
        // 12 units opens it, so the lobby band is 13 units.
        MenuScene.Click(1, MenuScene.NameOf(_scene.Me));
        MenuScene.Click(1, carol + new Vector2(0f, 14f));
        Assert.False(PlayerContextMenu.IsOpen);
        MenuScene.Click(1, carol + new Vector2(0f, 12f));
        Assert.True(PlayerContextMenu.IsOpen);
        Assert.True(MenuScene.Shows("Carol"));
    }

    [Fact]
    public void WhileOpen_GameInputIsHeld_AndCursorHidden_UntilAfterClose()
    {
        MenuScene.Click(1, MenuScene.NameOf(_scene.Bob));
        PluginHost.Frames(10);
        Assert.True(_scene.Controls.disableControlsTimer > 0f);
        // An empty exception list means every game control is held, not just some.
        Assert.Empty(_scene.Controls.disableControlsExcept);
        Assert.True(_scene.CursorLock.unlockTimer > 0f);
        Assert.True(_scene.GameCursor.overrideHideTimer > 0f);

        // Closing with Escape clears the cursor hide timer at once. Input stays held and the
        // cursor stays unlocked for 14 more frames, and both end on the 15th.
        PressKey(KeyCode.Escape);
        Assert.Equal(0f, _scene.GameCursor.overrideHideTimer);
        PluginHost.Frames(14);
        Assert.True(_scene.Controls.disableControlsTimer > 0f && _scene.CursorLock.unlockTimer > 0f);
        PluginHost.Frames();
        Assert.False(_scene.Controls.disableControlsTimer > 0f || _scene.CursorLock.unlockTimer > 0f);
    }

    [Fact]
    public void WithLensDistortion_PanelAndOptions_FollowTheMouseAsSeen()
    {
        var overlay = new GameObject("Overlay").AddComponent<CameraOverlay>();
        var main = new GameObject("Main").AddComponent<RenderTextureMain>();
        try
        {
            // The overlay camera's LensDistortion at intensity 40 is what the plugin reads.
            // LensSettings(40) mirrors it so the test can compute where the name appears to the
            // eye.
            CameraOverlay.instance = overlay;
            RenderTextureMain.instance = main;
            overlay.overlayCamera = overlay.gameObject.AddComponent<Camera>();
            LensDistortion lens = overlay.gameObject.AddComponent<PostProcessLayer>().GetSettings<LensDistortion>();
            lens.enabled.value = true;
            lens.intensity.value = 40f;
            main.overlayRawImage = main.gameObject.AddComponent<RawImage>();
            // The overlay image fills the 1920 × 1080 screen from the bottom-left corner.
            main.overlayRawImage.rectTransform.pivot = Vector2.zero;
            main.overlayRawImage.rectTransform.sizeDelta = new Vector2(1920f, 1080f);
            var settings = new LensSettings(40f);

            Vector2 bob = MenuScene.NameOf(_scene.Bob);
            MenuScene.Click(1, bob);
            // With this distortion, the name as seen is more than 10 px from its real position,
            // and the panel opens 6 px right of that seen point.
            Vector2 seen = MenuScene.ToPixel(ScreenDistortion.Undistort(MenuScene.ToUv(bob), settings));
            Assert.True((seen - bob).magnitude > 10f);
            Rect header = GUILayout.ScreenRectOf("Bob");
            Assert.Equal(seen.x + 6f, header.xMin, 2);

            Vector2 option = GUILayout.ScreenRectOf("Hear this player").center;
            // Clicking the distorted position of the option's centre lands on the option as drawn,
            // and it runs.
            MenuScene.Click(0, MenuScene.ToPixel(ScreenDistortion.Distort(MenuScene.ToUv(option), settings)));
            Assert.Contains(Logger.Lines, line => line.Contains("[HearPlayers] Hearing Bob"));
        }
        finally
        {
            // Instances are cleared and the objects destroyed even if an assert fails.
            CameraOverlay.instance = null;
            RenderTextureMain.instance = null;
            UnityEngine.Object.Destroy(overlay.gameObject);
            UnityEngine.Object.Destroy(main.gameObject);
        }
    }

    [Theory]
    [InlineData(40f, 1f, 1f, 0f, 0f, 1f)]
    [InlineData(-60f, 1f, 1f, 0f, 0f, 1f)]
    [InlineData(30f, 0.5f, 1f, 0.1f, -0.1f, 1.2f)]
    [InlineData(-20f, 1f, 0f, 0f, 0.2f, 0.8f)]
    public void Distortion_UndistortInvertsDistort(float intensity, float x, float y, float centerX, float centerY, float scale)
    {
        // Covers positive and negative intensity, unequal x and y weights, an off-centre lens and
        // scale; four points across the screen must come back within 0.001.
        var lens = new LensSettings(intensity, x, y, centerX, centerY, scale);
        foreach (Vector2 uv in new[] { new Vector2(0.5f, 0.5f), new Vector2(0.2f, 0.3f), new Vector2(0.9f, 0.7f), new Vector2(0.05f, 0.95f) })
        {
            Vector2 back = ScreenDistortion.Undistort(ScreenDistortion.Distort(uv, lens), lens);
            Assert.True((back - uv).magnitude < 1e-3f, $"{uv} came back as {back}");
        }
    }

    private static void PressKey(KeyCode key)
    {
        // The release isn't followed by a frame, so the next frame the caller runs sees the key
        // up.
        UnityEngine.Input.PressKey(key);
        PluginHost.Frames();
        UnityEngine.Input.ReleaseKey(key);
    }
}
