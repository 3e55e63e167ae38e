/*
 * Tests the HearPlayers feature in a MenuScene with the local player, Bob and Carol. Choosing
 * "Hear this player" from a player's menu mutes everyone not chosen, and the feature reapplies the
 * volumes each frame until all players are heard again. AssertVolume checks voice gain, both
 * low-pass volumes and, for remote players only, the menu slider. The tests cover every way back
 * to hearing all: stopping, the Hear all button, leaving the room, switching the feature off, and
 * turning a slider up.
 */
using LobbyPatches.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Logger = BepInEx.Logging.Logger;

namespace LobbyPatches.Tests;

[Collection("Plugin")]
public sealed class HearPlayersTests : IDisposable
{
    private readonly MenuScene _scene;

    public HearPlayersTests(PluginHost host)
    {
        host.Reset();
        _scene = new MenuScene();
    }

    public void Dispose() => _scene.Dispose();

    private static Feature HearPlayers => Plugin.Features.Single(feature => feature.Name == "HearPlayers");

    /// <summary>
    /// Clicks the player's name with button 1, then picks the option from the menu that opens.
    /// </summary>
    private void Hear(Player player, string option = "Hear this player")
    {
        MenuScene.Click(1, MenuScene.NameOf(player));
        MenuScene.Choose(option);
    }

    private void AssertVolume(Player player, float gain, float slider)
    {
        PlayerVoiceChat chat = _scene.Chats[player];
        Assert.Equal(gain, chat.voiceGain, 4);
        Assert.Equal(gain, chat.lowPassLogic.Volume, 4);
        Assert.Equal(gain, chat.lowPassLogicTTS.Volume, 4);
        if (!player.IsLocal) Assert.Equal(slider, _scene.SliderOf(player).currentValue, 4);
    }

    [Fact]
    public void MutedPlayer_IsSilencedEachFrame_AndGetsStoredSettingBack_ButLocalPlayerNever()
    {
        // With Bob heard, Carol is silenced to 0 and Bob keeps 0.4, while the local player keeps
        // gain 0.2.
        Hear(_scene.Bob);
        PluginHost.Frames();
        // A setting stored for Carol while she is muted must be what she gets back once everyone
        // is heard.
        GameManager.instance.playerMicrophoneSettings["carol-id"] = 0.9f;

        AssertVolume(_scene.Carol, 0f, 0f);
        AssertVolume(_scene.Bob, 0.4f, 0.4f);
        AssertVolume(_scene.Me, 0.2f, 0f);

        Hear(_scene.Bob, "Stop hearing this player");
        PluginHost.Frames(2);

        Assert.Equal(1, Logger.Lines.Count(line => line.Contains("[HearPlayers] Stopped hearing Bob (bob-id).")));
        AssertVolume(_scene.Carol, 0.9f, 0.9f);
    }

    [Fact]
    public void HearingASecondPlayer_HearsBoth()
    {
        Hear(_scene.Bob);
        // Hearing Carol adds her to Bob instead of replacing him, so both keep their volumes.
        Hear(_scene.Carol);
        PluginHost.Frames(2);

        Assert.Contains(Logger.Lines, line => line.Contains("[HearPlayers] Hearing Carol (carol-id); other players are muted."));
        AssertVolume(_scene.Bob, 0.4f, 0.4f);
        AssertVolume(_scene.Carol, 0.6f, 0.6f);
    }

    [Fact]
    public void HearAllButton_ShowsWhileMenuIsOpen_AndClickingItHearsEveryone()
    {
        Hear(_scene.Bob);
        // Continue closes the menu, which leaves the status line showing and hides the Hear all
        // button.
        _scene.Esc.ButtonEventContinue();
        PluginHost.Frames(2);
        Assert.True(MenuScene.Shows("Hearing selected players"));
        Assert.False(MenuScene.Shows("Hear all players"));

        _scene.OpenEsc();
        // With the cursor locked the status line still shows; the button is looked up only after
        // the cursor is unlocked.
        Cursor.lockState = CursorLockMode.Locked;
        PluginHost.Frames();
        Assert.True(MenuScene.Shows("Hearing selected players"));
        Cursor.lockState = CursorLockMode.None;
        PluginHost.Frames();
        Rect button = GUILayout.ScreenRectOf("Hear all players");
        // The button must sit in the bottom-right corner, beyond 1900 by 1060.
        Assert.True(button.xMax > 1900f && button.yMax > 1060f);
        MenuScene.Choose("Hear all players");
        PluginHost.Frames(2);

        Assert.Equal(1, Logger.Lines.Count(line => line.Contains("[HearPlayers] Hearing all players again.")));
        Assert.False(MenuScene.Shows("Hear all players"));
        AssertVolume(_scene.Carol, 0.6f, 0.6f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LeavingTheRoomOrSwitchingOff_HearsEveryone(bool leave)
    {
        Hear(_scene.Bob);
        // Both paths must log "Hearing all players again" once; Enabled is set true in both so the
        // feature is on during the frames.
        if (leave) PhotonNetwork.LeaveRoom();
        else HearPlayers.Enabled.Value = false;
        HearPlayers.Enabled.Value = true;
        PluginHost.Frames(2);

        Assert.Equal(1, Logger.Lines.Count(line => line.Contains("[HearPlayers] Hearing all players again.")));
        if (!leave) AssertVolume(_scene.Carol, 0.6f, 0.6f);
    }

    [Fact]
    public void TurningAMutedPlayersSliderUp_HearsThem()
    {
        Hear(_scene.Bob);
        PluginHost.Frames();
        // Raising a muted player's slider to 0.7 hears them at that value instead of a stored
        // setting.
        _scene.SliderOf(_scene.Carol).currentValue = 0.7f;
        PluginHost.Frames(2);

        Assert.Contains(Logger.Lines, line => line.Contains("[HearPlayers] Hearing Carol (carol-id): volume turned up."));
        Assert.Equal(0.7f, _scene.SliderOf(_scene.Carol).currentValue);
        Assert.Equal(0.7f, _scene.Chats[_scene.Carol].voiceGain, 4);
    }
}
