/*
 * Exercises the spectators feature end to end through a shared plugin host and a fresh
 * SpectatorScene per test. Scene tests follow the same pattern: kill players, publish the
 * spectating property for some of them, set voice flags or config, then advance frames and inspect
 * the list, badges, talk labels, mixer routing and the local custom properties. The constructor
 * resets the host before the scene is built, and Dispose tears the scene down before checking the
 * log. The pure logic types (SpectateGraph, SpectatorAccessRules, PublishedProperty) are called
 * directly, with no frames involved. Sharing the "Plugin" collection keeps these tests from
 * running alongside the other host tests.
 */
using LobbyPatches.Features;
using LobbyPatches.Features.HearPlayers;
using LobbyPatches.Features.Spectators;
using LobbyPatches.Features.Spectators.Logic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LobbyPatches.Tests.SpectatorScene;
using Logger = BepInEx.Logging.Logger;

namespace LobbyPatches.Tests;

[Collection("Plugin")]
public sealed class SpectatorsTests : IDisposable
{
    private readonly SpectatorScene _scene;

    public SpectatorsTests(PluginHost host)
    {
        // Reset must come before the scene is constructed so the new scene is built against the
        // reset host state, not the previous test's.
        host.Reset();
        _scene = new SpectatorScene();
    }

    public void Dispose()
    {
        _scene.Dispose();
        // The log is checked after the scene is disposed, so an error raised during teardown also
        // fails the test.
        Assert.DoesNotContain(Logger.Lines, line => line.StartsWith("[Error"));
    }

    [Fact]
    public void SpectatorList_ShowsDeadPlayersHeadsTalkAndMute_UnderTheHud()
    {
        var (bob, carol) = (_scene.Bob, _scene.Carol);
        _scene.Die(bob);
        _scene.Die(carol);
        // Bob publishes that he spectates actor 1, while Carol publishes nothing but is muted and
        // marked as steering her death head.
        Publish(bob, Spectating, 1);
        _scene.Voice(bob).isTalking = true;
        _scene.Voice(bob).clipLoudness = 0.1f;
        _scene.Voice(carol).toggleMute = true;
        _scene.Avatars[carol].playerDeathHead.spectated = true;
        // Thirty frames is enough for the list to reach exactly full alpha, which the first
        // assertion needs.
        PluginHost.Frames(30);

        Assert.Equal(1f, Alpha(_scene.List));
        // The header counts both dead players even though only Bob published a target. The suffix
        // arrives as TextMeshPro rich-text markup.
        Assert.Equal("Spectators (2)<color=#ffffff80><size=80%>  (muted)</size></color>", Text(_scene.List!, "Header/Title").text);
        var rows = _scene.Rows();
        Assert.Equal(["Bob", "Carol"], rows.Select(row => Text(row, "Name").text));
        Assert.Equal([true, false], rows.Select(row => row.Find("Eye").gameObject.activeSelf));
        // The mute icon is shown or hidden by scale rather than by deactivation, so the unmuted
        // Bob's icon sits at zero scale.
        Assert.Equal([Vector3.zero, Vector3.one], rows.Select(row => row.Find("Mute").localScale));
        Assert.Equal("icon toggle mute", rows[1].Find("Mute").GetComponent<Image>().sprite.name);
        // A talking name is brightened to near full alpha, while Carol, silent, keeps exactly
        // IdleNameColor.
        Assert.True(Text(rows[0], "Name").color.a > 0.95f, "Bob talks");
        Assert.Equal(SpectatorListUI.IdleNameColor, Text(rows[1], "Name").color);
        var heads = rows.Select(row => row.Find("HeadSlot/LobbyPatches_SpectatorHead")).ToList();
        // With clipLoudness 0.1, Bob's head is expected with its Right part rotated 20 degrees
        // about z, compared to three decimals.
        Assert.Equal(20f, heads[0].Find("Right").localEulerAngles.z, 3);
        Assert.Equal(Palette[2], heads[0].Find("Right/Head Sprite").GetComponent<RawImage>().color);
        Assert.Equal(Palette[3], heads[0].Find("Right/Jaw Sprite").GetComponent<RawImage>().color);
        // Carol's jaw is her palette colour lerped 90% toward black, leaving a tenth of the
        // original brightness.
        Assert.Equal(Color.Lerp(Palette[3], Color.black, 0.9f), heads[1].Find("Left/Jaw Sprite").GetComponent<RawImage>().color);

        // Turning ShowNames off removes every row but keeps the header count.
        _scene.Set(SpectatorsFeature.ShowNames, false);
        PluginHost.Frames();
        Assert.Empty(_scene.Rows());
        Assert.StartsWith("Spectators (2)", Text(_scene.List!, "Header/Title").text);

        // Both a hidden HUD and an open menu are expected to drive the list's alpha to zero.
        HUD.instance.hidden = true;
        PluginHost.Frames(10);
        Assert.Equal(0f, Alpha(_scene.List));
        HUD.instance.hidden = false;
        PluginHost.Frames(10);
        _scene.OpenMenu();
        PluginHost.Frames();
        Assert.Equal(0f, Alpha(_scene.List));
    }

    /// <summary>
    /// In each row, the list sits 12 units in from its corner: x is positive on the left edge and
    /// negative on the right, y is negative at the top, positive at the bottom and 0 in the middle.
    /// The anchor and pivot both equal the corner.
    /// </summary>
    [Theory]
    [InlineData("TopLeft", "Small", "Normal", 0f, 1f, 12f, -12f, 13f, 12f)]
    [InlineData("MiddleRight", "Medium", "Small", 1f, 0.5f, -12f, 0f, 16.5f, 12.8f)]
    [InlineData("BottomRight", "Large", "Normal", 1f, 0f, -12f, 12f, 20.5f, 20f)]
    public void SpectatorList_TakesItsCornerAndSizes(string corner, string size, string names,
        float anchorX, float anchorY, float x, float y, float headerSize, float nameSize)
    {
        _scene.Die(_scene.Bob);
        _scene.Set(SpectatorsFeature.ListPosition, Enum.Parse<ListCorner>(corner));
        _scene.Set(SpectatorsFeature.ListSize, Enum.Parse<ListSize>(size));
        _scene.Set(SpectatorsFeature.NameSize, Enum.Parse<NameSize>(names));
        PluginHost.Frames(15);

        // List is known to exist here because a dead player has been present for 15 frames.
        var list = (RectTransform)_scene.List!;
        Assert.Equal(new Vector2(anchorX, anchorY), list.anchorMin);
        Assert.Equal(new Vector2(anchorX, anchorY), list.pivot);
        Assert.Equal(new Vector2(x, y), list.anchoredPosition);
        Assert.Equal(headerSize, Text(list, "Header/Title").fontSize, 3);
        Assert.Equal(nameSize, Text(_scene.Rows().Single(), "Name").fontSize, 3);
    }

    [Fact]
    public void NameBadges_CountSpectatorsOnNameTagsSpectateNameAndMenuRows()
    {
        var (me, bob, carol, dave) = (_scene.Me, _scene.Bob, _scene.Carol, _scene.Dave);
        // Me, Bob and Carol are dead. The local player spectates Dave, and Bob and Carol publish
        // actor 4, so Dave's count of 3 is Me plus Bob plus Carol.
        foreach (var player in new[] { me, bob, carol }) _scene.Die(player);
        _scene.SpectateAs(dave);
        Publish(bob, Spectating, 4);
        Publish(carol, Spectating, 4);
        // SpectateNameUI is built by hand with a Text child reading "Dave" so its badge has a
        // host.
        SpectateNameUI.instance = _scene.Add<SpectateNameUI>("Spectate Name");
        var spectateName = SpectateNameUI.instance.Text = _scene.Add<TextMeshProUGUI>("Text", SpectateNameUI.instance.transform);
        spectateName.text = "Dave";
        var lobby = _scene.OpenLobby();
        var rows = new[] { dave, bob }.Select(player => lobby.menuPlayerListedList.Single(row => row.playerPhoton == player).playerName).ToArray();
        PluginHost.Frames(30);

        // The same count must appear on Dave's world name tag, the spectate name and Dave's lobby
        // row.
        foreach (var text in new[] { _scene.Avatars[dave].worldSpaceUIPlayerName.text, spectateName, rows[0] })
        {
            var badge = text.transform.Find("LobbyPatches_SpectatorBadge");
            Assert.Equal(1f, Alpha(badge));
            Assert.Equal("3", Text(badge, "Count").text);
        }
        // Bob's lobby row keeps a badge object, but at zero alpha, since nobody spectates him.
        Assert.Equal(0f, Alpha(rows[1].transform.Find("LobbyPatches_SpectatorBadge")));
    }

    [Fact]
    public void TalkLabels_NameTalkingUnmutedSpectatorsAboveTheirTarget_WhileInVoiceRange()
    {
        var (bob, carol, dave) = (_scene.Bob, _scene.Carol, _scene.Dave);
        foreach (var player in new[] { bob, carol })
        {
            _scene.Die(player);
            Publish(player, Spectating, 4);
            _scene.Voice(player).isTalking = true;
        }
        // Putting the camera 15 units from Dave keeps him within voice range. The later (40, 0,
        // 15) shows that Dave stands at (40, 0, 0).
        _scene.Camera.transform.position = _scene.Avatars[dave].transform.position + new Vector3(0f, 0f, 15f);
        PluginHost.Frames(40);

        // Labels can exist at zero alpha, so only visible ones are counted.
        var shown = Labels().Where(label => Alpha(label) > 0f).ToList();
        Assert.Equal(1f, Alpha(shown.Single()));
        Assert.Equal("Bob, Carol", Text(shown[0].transform, "Names").text);
        // The single label joins both talkers and floats 0.6 above Dave's position.
        Assert.Equal(new Vector3(40f, 0.6f, 0f), shown[0].worldPosition);

        // Once Bob's user id is in HearList, he drops out of the label text.
        HearList.Add(bob.UserId);
        PluginHost.Frames(15);
        Assert.Equal("Bob", Text(shown[0].transform, "Names").text);

        _scene.OpenMenu();
        PluginHost.Frames();
        Assert.Equal(0f, Alpha(shown[0]));
        // Clearing the menu page first isolates the distance check: at 25 units the label stays
        // hidden.
        MenuManager.instance.currentMenuPage = null;
        _scene.Camera.transform.position = new Vector3(40f, 0f, 25f);
        PluginHost.Frames(15);
        Assert.Equal(0f, Alpha(shown[0]));
        _scene.Camera.transform.position = new Vector3(40f, 0f, 15f);
        // Once the local player spectates Dave himself, the label over Dave stays hidden even back
        // within range.
        _scene.SpectateAs(dave);
        PluginHost.Frames(15);
        Assert.Equal(0f, Alpha(shown[0]));
    }

    [Fact]
    public void Sharing_PublishesWhomYouSpectate_AndCountsOthersAndGuesses()
    {
        PluginHost.Frames(15);
        // A live player who spectates no one publishes -1 rather than leaving the key absent.
        Assert.Equal(-1, PhotonNetwork.LocalPlayer.CustomProperties[Spectating]);
        _scene.Die(_scene.Me);
        _scene.SpectateAs(_scene.Dave);
        PluginHost.Frames(15);
        Assert.Equal(4, PhotonNetwork.LocalPlayer.CustomProperties[Spectating]);
        _scene.SpectateAs(null);
        PluginHost.Frames(15);
        Assert.Equal(-1, PhotonNetwork.LocalPlayer.CustomProperties[Spectating]);

        // Bob and Carol don't publish; only Dave lives, and Carol steers her head.
        _scene.Die(_scene.Bob);
        _scene.Die(_scene.Carol);
        _scene.Avatars[_scene.Carol].playerDeathHead.spectated = true;
        PluginHost.Frames(30);
        var badge = _scene.Avatars[_scene.Dave].worldSpaceUIPlayerName.text.transform.Find("LobbyPatches_SpectatorBadge");
        // With guessing on, Bob is counted toward the only living player. Me has published -1 and
        // Carol steers her head, so neither is guessed, which gives a count of 1.
        Assert.Equal((1f, "1"), (Alpha(badge), Text(badge, "Count").text));
        _scene.Set(SpectatorsFeature.GuessUnmodded, false);
        PluginHost.Frames(15);
        Assert.Equal(0f, Alpha(badge));
    }

    [Fact]
    public void HostAccess_ClientsFollowTheHost_TheHostAndOfflinePlayersTheirOwn()
    {
        _scene.Die(_scene.Carol);
        PluginHost.Frames(30);
        // While the local player is host, it publishes its own access level, Hear, and one row is
        // shown for Carol.
        Assert.Equal((int)SpectatorAccess.Hear, PhotonNetwork.LocalPlayer.CustomProperties[Access]);
        Assert.Single(_scene.Rows());

        PhotonNetwork.SwitchMasterClient(_scene.Bob);
        PluginHost.Frames();
        // The new host Bob has published nothing yet, and the logged access is Names.
        Assert.Contains("[Info:LobbyPatches] [Spectators] Spectator access: Names (set by the host)", Logger.Lines);
        Publish(_scene.Bob, Access, (int)SpectatorAccess.Count);
        PluginHost.Frames(15);
        Assert.Contains("[Info:LobbyPatches] [Spectators] Spectator access: Count (set by the host)", Logger.Lines);
        Assert.Empty(_scene.Rows());
        Assert.StartsWith("Spectators (1)", Text(_scene.List!, "Header/Title").text);
        // With access Count, the H key only shows a refusal toast and leaves the saved Hear
        // setting false.
        Input.PressKey(KeyCode.H);
        PluginHost.Frames();
        Assert.Equal("The host doesn't allow hearing spectators", Text(_scene.Canvas, "LobbyPatches_SpectatorVoiceToast").text);
        Assert.False(SpectatorVoices.Hear.Value);

        PhotonNetwork.RemovePlayer(_scene.Bob);
        PluginHost.Frames();
        // Once the host leaves, the local player becomes host again and falls back to its own Hear
        // setting.
        Assert.Contains("[Info:LobbyPatches] [Spectators] Spectator access: Hear", Logger.Lines);
        Assert.Equal(SpectatorAccess.Hear, SpectatorAccessSync.Current);
    }

    [Fact]
    public void HearSpectators_KeyRoutesDeadVoicesToTheNormalGroups_AtTheSetVolume_AndBack()
    {
        var bob = _scene.Voice(_scene.Bob);
        _scene.Die(_scene.Bob);
        _scene.Set(SpectatorVoices.Volume, 1.5f);
        _scene.Set(SpectatorVoices.Hear, false);
        InputManager.instance = _scene.Add<InputManager>("Input");
        // While text input is active, the H key is ignored.
        InputManager.instance.textInputActive = true;
        PluginHost.Frames(15);
        PressH();
        Assert.False(SpectatorVoices.Hear.Value);

        InputManager.instance.textInputActive = false;
        PressH();
        Assert.Equal("Hearing spectators", Text(_scene.Canvas, "LobbyPatches_SpectatorVoiceToast").text);
        Assert.Equal((bob.mixerMicrophoneSound, bob.mixerTTSSound), (bob.audioSource.outputAudioMixerGroup, bob.ttsAudioSource.outputAudioMixerGroup));
        // The 1.5 volume multiplies the 0.5 level shown on the living Dave, which gives 0.75 on
        // both of Bob's sources.
        Assert.Equal((0.75f, 0.75f), (bob.lowPassLogic.Volume, bob.lowPassLogicTTS.Volume));
        Assert.Equal(0.5f, _scene.Voice(_scene.Dave).lowPassLogic.Volume);
        Assert.Equal("Spectators (1)", Text(_scene.List!, "Header/Title").text);

        _scene.Die(_scene.Me);
        PluginHost.Frames();
        // Once the local player is dead too, Bob goes back to the spectate groups, yet the toast
        // still reports hearing enabled.
        Assert.Equal((bob.mixerMicrophoneSpectate, bob.mixerTTSSpectate), (bob.audioSource.outputAudioMixerGroup, bob.ttsAudioSource.outputAudioMixerGroup));
        Assert.Equal("Hearing spectators", Text(_scene.Canvas, "LobbyPatches_SpectatorVoiceToast").text);
        PressH();
        Assert.Equal("Spectators muted", Text(_scene.Canvas, "LobbyPatches_SpectatorVoiceToast").text);
    }

    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, false, true)]
    public void HearKey_TogglesAndSaves_OrInvertsWhileHeld(bool hold, bool hear, bool whileHeld, bool afterRelease)
    {
        var bob = _scene.Voice(_scene.Bob);
        _scene.Die(_scene.Bob);
        // Toggle mode flips the saved setting on each press. Hold mode inverts it only while the
        // key is down, so the saved value is unchanged afterwards.
        _scene.Set(SpectatorVoices.KeyMode, hold ? HearKeyMode.Hold : HearKeyMode.Toggle);
        _scene.Set(SpectatorVoices.Hear, hear);
        Input.PressKey(KeyCode.H);
        PluginHost.Frames(2);
        Assert.Equal(whileHeld, bob.audioSource.outputAudioMixerGroup == bob.mixerMicrophoneSound);
        Input.ReleaseKey(KeyCode.H);
        PluginHost.Frames(2);
        Assert.Equal(afterRelease, bob.audioSource.outputAudioMixerGroup == bob.mixerMicrophoneSound);
        // The value written to the config file must match the routing after release.
        Assert.Contains($"HearSpectators = {(afterRelease ? "true" : "false")}", File.ReadAllText(SpectatorVoices.Hear.ConfigFile.ConfigFilePath));
    }

    [Fact]
    public void SwitchingSpectatorsOff_WithdrawsBothProperties_RestoresVoices_AndRemovesTheUi()
    {
        var bob = _scene.Voice(_scene.Bob);
        _scene.Die(_scene.Bob);
        Publish(_scene.Bob, Spectating, 4);
        bob.isTalking = true;
        _scene.Set(SpectatorVoices.Hear, true);
        PluginHost.Frames(30);
        Assert.Equal([true, true, true], Parts());
        Assert.Equal(bob.mixerMicrophoneSound, bob.audioSource.outputAudioMixerGroup);

        _scene.Set(Plugin.Features.Single(feature => feature.Name == "Spectators").Enabled, false);
        // Disabling the feature restores Bob's routing and clears every local custom property
        // immediately, before any frame runs. The UI parts are gone after the following frames.
        Assert.Equal(bob.mixerMicrophoneSpectate, bob.audioSource.outputAudioMixerGroup);
        Assert.Empty(PhotonNetwork.LocalPlayer.CustomProperties);
        PluginHost.Frames(30);
        Assert.Equal([false, false, false], Parts());
        Assert.Equal(bob.mixerMicrophoneSpectate, bob.audioSource.outputAudioMixerGroup);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void TurningAShowSettingOff_RemovesItsPartAlone(int part)
    {
        _scene.Die(_scene.Bob);
        Publish(_scene.Bob, Spectating, 4);
        _scene.Voice(_scene.Bob).isTalking = true;
        PluginHost.Frames(30);
        var settings = new[] { SpectatorsFeature.ShowList, SpectatorsFeature.ShowBadges, SpectatorsFeature.ShowTalkingSpectators };
        _scene.Set(settings[part], false);
        PluginHost.Frames(30);
        // Parts returns list, badge and labels in the same order as settings, so only the index
        // equal to part is expected false.
        Assert.Equal(new[] { 0, 1, 2 }.Select(i => i != part), Parts());
    }

    // Players as "actor state[=published]": A alive, D dead, H dead steering their head, L local.
    [Theory]
    [InlineData("1LA 2D 3H 4D=-1 5D=x", true, "2>1 5>1", "2 3 4 5")]
    [InlineData("1LA 2D 3H", false, "", "2 3")]
    [InlineData("1LA 2A 3D 4D=2 5D=5 6D=9", true, "4>2", "3 4 5 6")]
    [InlineData("1LD=2 2A 3D 4D=1", true, "1>2 3>2 4>1", "3 4")]
    public void SpectateGraph_CountsPublishedTargets_AndGuessesOnlyTheOneLivingPlayer(string players, bool guess, string targets, string dead)
    {
        // Each token gives a one-digit actor, then state letters. Text after '=' is parsed as an
        // int where possible and otherwise kept as a string, so that a malformed value such as "x"
        // reaches the graph.
        var snapshots = players.Split(' ').Select(p =>
        {
            var published = p.Contains('=') ? p[(p.IndexOf('=') + 1)..] : null;
            // The snapshot takes the actor, the local flag, dead as the absence of 'A', the
            // published value and the head-steering flag.
            return new SpectatorSnapshot(p[0] - '0', p.Contains('L'), !p.Contains('A'),
                published == null ? null : int.TryParse(published, out int actor) ? actor : published, p.Contains('H'));
        }).ToList();
        var graph = new SpectateGraph();
        // In the rows, targets are counted only when the published actor exists and is not the
        // player itself (5=5 and 6=9 are dropped), including a dead target such as 4>1. Guessing
        // applies only when exactly one player is alive, and never to players who published -1,
        // steer their head or are local. The dead list excludes the local player.
        graph.Build(snapshots, guess);
        Assert.Equal(targets, string.Join(" ", snapshots.Select((s, i) => (s, t: graph.TargetOf(i)))
            .Where(x => x.t >= 0).Select(x => $"{x.s.Actor}>{snapshots[x.t].Actor}")));
        Assert.Equal(dead, string.Join(" ", graph.Dead.Select(i => snapshots[i].Actor)));
    }

    [Theory]
    [InlineData(null, "Names", true, false)]
    [InlineData(0, "Count", false, false)]
    [InlineData(1, "Names", true, false)]
    [InlineData(2, "Hear", true, true)]
    [InlineData(3, "Names", true, false)]
    [InlineData("0", "Names", true, false)]
    [InlineData(0L, "Names", true, false)]
    public void SpectatorAccessRules_ReadTheHostsValue_ElseTheFallback(object? published, string access, bool names, bool hearing)
    {
        // Only a boxed int from 0 to 2 is read. Null, 3, the string "0" and the long 0L all fall
        // back to Names. Count forbids names, and only Hear allows hearing.
        var read = SpectatorAccessRules.FromHost(published, SpectatorAccess.Names);
        Assert.Equal((access, names, hearing), (read.ToString(), SpectatorAccessRules.AllowsNames(read), SpectatorAccessRules.AllowsHearing(read)));
    }

    [Fact]
    public void PublishedProperty_SendsChangesOnce_AgainInANewRoom_AndWithdrawsOnlyWhatItPublished()
    {
        const string key = "LobbyPatches.test";
        var property = new PublishedProperty(key);
        int Sent() => PhotonNetwork.SentPlayerProperties.Count(sent => sent.Properties.ContainsKey(key));
        // Publishing the same value twice sends once, and a changed value sends again.
        property.Publish(5);
        property.Publish(5);
        Assert.Equal(1, Sent());
        property.Publish(6);
        Assert.Equal((2, 6), (Sent(), (int)property.Read(PhotonNetwork.LocalPlayer)));

        // Entering a new room resends the current value even though it is unchanged.
        PhotonNetwork.EnterRoom("another room", _scene.Me);
        property.Publish(6);
        Assert.Equal(3, Sent());
        property.Withdraw();
        Assert.Equal(4, Sent());
        Assert.Null(property.Read(PhotonNetwork.LocalPlayer));
        // A second Withdraw sends nothing, since nothing is published any more.
        property.Withdraw();
        Assert.Equal(4, Sent());

        // Publish(7) is sent as the fifth update. After the room changes, Withdraw sends nothing,
        // because nothing was published in the new room.
        property.Publish(7);
        PhotonNetwork.EnterRoom("a third room", _scene.Me);
        property.Withdraw();
        Assert.Equal(5, Sent());
    }

    private static List<SpectatorTalkLabel> Labels() =>
        WorldSpaceUIParent.instance.GetComponentsInChildren<SpectatorTalkLabel>().ToList();

    /// <summary>
    /// Each entry turns a Unity object's implicit bool into whether it is present: the list, Dave's
    /// badge, and whether any talk label exists.
    /// </summary>
    private bool[] Parts() =>
    [
        _scene.List,
        _scene.Avatars[_scene.Dave].worldSpaceUIPlayerName.text.transform.Find("LobbyPatches_SpectatorBadge"),
        Labels().Count > 0,
    ];

    /// <summary>
    /// A frame runs after both the press and the release so each edge is seen separately.
    /// </summary>
    private static void PressH()
    {
        Input.PressKey(KeyCode.H);
        PluginHost.Frames();
        Input.ReleaseKey(KeyCode.H);
        PluginHost.Frames();
    }
}
