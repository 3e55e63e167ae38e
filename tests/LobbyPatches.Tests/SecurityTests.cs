/*
 * Drives the Security feature through a fresh SecurityScene built for each test. It covers the
 * player right-click menu, the F8 blocklist window, the blocklist file, the host removing
 * blocklisted players, muting, the kick and RPC guards, and network logging. Input goes through
 * SecurityScene's static helpers. Results are read from the logger's lines, the file, the scene's
 * NetworkManager lists and the icons' marks. SecurityRuleTests checks the plain TrafficRules and
 * BlocklistEntries logic without a scene. Both classes sit in the "Plugin" collection and reset
 * the shared host before each test.
 */
using BepInEx.Logging;
using ExitGames.Client.Photon;
using LobbyPatches.Features.Security;
using LobbyPatches.Features.Security.Logic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static LobbyPatches.Tests.SecurityScene;
using Sec = LobbyPatches.Features.Security.SecurityFeature;

namespace LobbyPatches.Tests;

/// <summary>
/// xUnit runs tests in one collection one at a time, so tests sharing PluginHost's static game
/// state never overlap.
/// </summary>
[Collection("Plugin")]
public sealed class SecurityTests : IDisposable
{
    private readonly SecurityScene _scene;

    public SecurityTests(PluginHost host)
    {
        // The host is reset before the scene is built, so the scene starts on a reset host.
        host.Reset();
        _scene = new SecurityScene();
    }

    public void Dispose() => _scene.Dispose();

    /// <summary>
    /// A line matches when it starts with "[Level:" and contains the text anywhere after that.
    /// </summary>
    private static bool Logged(string level, string text) => Logger.Lines.Any(l => l.StartsWith($"[{level}:") && l.Contains(text));

    private static string[] FileLines() => File.ReadAllLines(FilePath);

    /// <summary>
    /// A raw RPC: key 0 holds the target view id, key 3 the method name and key 4 the arguments. It
    /// is delivered as if the sender had sent it.
    /// </summary>
    private static void Rpc(Player sender, int viewId, string method, params object[] args)
        => PhotonNetwork.ExecuteRpc(new Hashtable { [(byte)0] = viewId, [(byte)3] = method, [(byte)4] = args }, sender);

    private void RightClick(Player player) => Click(1, NameOf(player));

    /// <summary>
    /// This is true only when the cross exists and is active in the hierarchy, so a built but
    /// hidden mark counts as not crossed.
    /// </summary>
    private static bool Crossed(RawImage icon) => icon.transform.Find("LobbyPatches_BlockedMark/Cross") is { } cross && cross.gameObject.activeInHierarchy;

    [Fact]
    public void PlayerMenu_BlockWritesTheFile_UnblockTakesThemOff_AndIsHiddenWithPlayerMenuOff()
    {
        Sec.PlayerMenu.Value = true;
        RightClick(_scene.Carol);
        Choose("Block");
        Assert.True(Logged("Info", "[Security] Added Carol (carol-id) to the blocklist."));
        // The mark is checked after a 0.3 s wait, not on the next frame.
        Seconds(0.3f);
        Assert.True(Crossed(_scene.EscIcons[_scene.Carol]));
        string[] lines = FileLines();
        Assert.Equal(BlocklistEntries.Header, lines[0]);
        // A row is tab-separated: id, name, then the time it was added in Unix seconds. The time
        // is checked to fall within the last minute.
        string[] row = lines[1].Split('\t');
        Assert.Equal(["carol-id", "Carol"], row[..2]);
        Assert.InRange(long.Parse(row[2]), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

        RightClick(_scene.Carol);
        Choose("Unblock");
        Assert.True(Logged("Info", "[Security] Took Carol (carol-id) off the blocklist."));
        // Unblocking the last entry still leaves the header line.
        Assert.Equal([BlocklistEntries.Header], FileLines());

        Sec.PlayerMenu.Value = false;
        RightClick(_scene.Carol);
        // With PlayerMenu off, the right-click menu offers no Block item.
        Assert.False(Shows("Block"));
    }

    [Fact]
    public void RedCross_ShowsOnBlockedPlayersIconsInBothLists_UntilUnblockedOrPlayerMenuOff()
    {
        Blocklist.Add("bob-id", "Bob");
        Sec.PlayerMenu.Value = true;
        Seconds(0.3f);
        // A blocked player is crossed in both lists, and only that player is crossed.
        Assert.True(Crossed(_scene.EscIcons[_scene.Bob]) && Crossed(_scene.LobbyIcons[_scene.Bob]));
        Assert.False(Crossed(_scene.EscIcons[_scene.Carol]) || Crossed(_scene.LobbyIcons[_scene.Carol]));

        Blocklist.Remove("bob-id");
        // Once PlayerMenu is on, one frame is enough for a removal or an addition to show.
        PluginHost.Frames();
        Assert.False(Crossed(_scene.EscIcons[_scene.Bob]) || Crossed(_scene.LobbyIcons[_scene.Bob]));

        Blocklist.Add("bob-id", "Bob");
        PluginHost.Frames();
        Assert.True(Crossed(_scene.EscIcons[_scene.Bob]));
        Sec.PlayerMenu.Value = false;
        PluginHost.Frames();
        Assert.False(Crossed(_scene.EscIcons[_scene.Bob]) || Crossed(_scene.LobbyIcons[_scene.Bob]));
    }

    [Fact]
    public void Window_KeyOpensAndClosesIt_NotWhileTyping_EscapeAndCloseToo_AndHoldsGameInput()
    {
        // While a text field has input, F8 must not open the window.
        _scene.Controls.textInputActive = true;
        Tap(KeyCode.F8);
        Assert.False(BlocklistMenu.IsOpen);
        _scene.Controls.textInputActive = false;
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Assert.True(Shows("Close"));
        // A positive timer shows the open window is holding back the game's controls.
        Assert.True(_scene.Controls.disableControlsTimer > 0f);
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Assert.False(Shows("Close"));

        Tap(KeyCode.F8);
        // Escape closes the window in the same frames the tap runs, with no extra frame.
        Tap(KeyCode.Escape);
        Assert.False(BlocklistMenu.IsOpen);
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Choose("Close");
        Assert.False(Shows("Close"));
    }

    [Fact]
    public void Window_LobbyTab_ListsOthersWithHostAndUnidentified_AndBlocksAndUnblocks()
    {
        // Carol hosting puts "(host)" on her row. Dave is created without a user id, so he is
        // listed as one who can't be identified.
        PhotonNetwork.SwitchMasterClient(_scene.Carol);
        PhotonNetwork.AddPlayer(new Player(4, "Dave"));
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Choose("In lobby");
        Assert.True(Shows("Carol (host)") && Shows("Dave") && Shows("can't be identified"));

        // With a row given, this clicks Bob's Block button and not Carol's or Dave's.
        Choose("Block", "Bob");
        Assert.True(Blocklist.Contains("bob-id"));
        // No row is needed, as Bob is then the only one with an Unblock button.
        Choose("Unblock");
        Assert.False(Blocklist.Contains("bob-id"));
    }

    [Fact]
    public void Window_ListTab_AddsByIdTakingTheRoomsNickname_FiltersOnPastNames_AndRemoves()
    {
        // The scene emptied memory, so opening the window reads this file. Carol's fourth field is
        // a past name.
        File.WriteAllLines(FilePath, ["carol-id\tCarol\t1700000000\tCaz", "dan-id\tDan\t1700000000"]);
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Choose("Blocklist (2)");
        // Our own id: the scan renames other players' entries anyway.
        Type("Steam ID", "me-id");
        Choose("Add");
        Assert.True(Shows("Blocklist (3)") && Shows("Me"));
        // The name was taken from the room's nickname for that id, and the new entry is appended
        // after the existing ones.
        Assert.StartsWith("me-id\tMe\t", FileLines()[^1]);
        Type("Steam ID", "me-id");
        Choose("Add");
        Assert.True(Shows("That player is already on the blocklist."));

        Type("Filter", "caz");
        // The filter also matches past names, so "caz" finds Carol. The add time is shown as a
        // local yyyy-MM-dd date.
        Assert.True(Shows("Carol") && Shows("formerly Caz") && Shows("added " + DateTimeOffset.FromUnixTimeSeconds(1700000000).LocalDateTime.ToString("yyyy-MM-dd")));
        Assert.False(Shows("Dan") || Shows("Me"));
        Choose("Remove");
        Assert.False(Blocklist.Contains("carol-id"));
        Assert.DoesNotContain(FileLines(), l => l.StartsWith("carol-id"));
    }

    [Fact]
    public void Window_TogglesChangeTheSettings()
    {
        Tap(KeyCode.F8);
        PluginHost.Frames();
        Choose(" Mute blocklisted players' voice and chat (for me)");
        Choose(" Keep blocklisted players out of my lobby (host only)");
        Choose(" Add players I kick to the blocklist");
        Assert.True(Sec.MuteBlocked.Value && Sec.BlocklistEnabled.Value && Sec.BlocklistAddKicked.Value);
    }

    [Fact]
    public void List_IsReadAfterARestart_SkipsBlanksCommentsAndRepeats_FollowsRenames_AndIsKeptWhenUnreadable()
    {
        // The file holds a comment, a blank line, a repeated bob-id whose second row must be
        // ignored, and Carol.
        File.WriteAllLines(FilePath, ["# note", "", "bob-id\tBobby\t1700000000\tOldBob", "bob-id\tDup\t5", "carol-id\tCarol\t1700000000"]);
        Restart();
        // After the wait, Bob's entry takes the room's nickname "Bob". "Bobby" becomes the newest
        // past name, ahead of "OldBob", and the file is rewritten with a header.
        Seconds(1.1f);
        string[] kept = [BlocklistEntries.Header, "bob-id\tBob\t1700000000\tBobby\tOldBob", "carol-id\tCarol\t1700000000"];
        Assert.Equal(kept, FileLines());

        // Another program holds the file while the list is read; a block made after that leaves it whole.
        Restart();
        // The file is locked for the whole read, so the list reads as empty. The Add after that
        // must not overwrite the file.
        using (new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Assert.False(Blocklist.Contains("bob-id"));
        Blocklist.Add("dave-id", "Dave");
        Assert.Equal(kept, FileLines());
    }

    [Fact]
    public void Host_RemovesBlocklistedPlayers_OnHostChange_OnJoin_OnAdd_AndRetriesEvery3Seconds()
    {
        Sec.BlocklistEnabled.Value = true;
        PhotonNetwork.SwitchMasterClient(_scene.Carol);
        Blocklist.Add("bob-id", "Bob");
        // Blocklisted players are only removed while we host, so nothing happens while Carol is
        // host.
        PluginHost.Frames();
        Assert.Empty(_scene.Network.bannedPlayers);

        PhotonNetwork.SwitchMasterClient(_scene.Me);
        PluginHost.Frames();
        // Becoming host removes Bob within one frame.
        Assert.Equal([_scene.Bob], _scene.Network.bannedPlayers);
        Assert.True(Logged("Info", "[Security] Removing blocklisted player Bob (bob-id)."));
        Seconds(2.5f);
        // At 2.5 s there is still one removal, and by 4.5 s there are two. This shows the 3 s
        // retry for a player who is still in the room.
        Assert.Single(_scene.Network.bannedPlayers);
        Seconds(2f);
        Assert.Equal([_scene.Bob, _scene.Bob], _scene.Network.bannedPlayers);

        Blocklist.Add("dave-id", "Dave");
        var dave = new Player(4, "Dave", "dave-id");
        PhotonNetwork.AddPlayer(dave);
        // A listed id that joins is removed during the join itself, with no frame run.
        Assert.Equal(dave, _scene.Network.bannedPlayers[^1]);
        Blocklist.Add("carol-id", "Carol");
        PluginHost.Frames();
        // Adding someone already in the room removes them on the next frame.
        Assert.Equal(_scene.Carol, _scene.Network.bannedPlayers[^1]);
    }

    [Fact]
    public void MuteBlocked_SilencesTheirVoice_AndDropsTheirChat()
    {
        Sec.MuteBlocked.Value = true;
        Blocklist.Add("bob-id", "Bob");
        PlayerAvatar bob = _scene.Avatar(_scene.Bob, 20), carol = _scene.Avatar(_scene.Carol, 30);
        PluginHost.Frames();
        // A muted player has voice gain and low-pass volume at zero. An unblocked player keeps
        // 0.5.
        Assert.Equal(0f, bob.voiceChat.voiceGain);
        Assert.Equal(0f, bob.voiceChat.lowPassLogic.Volume);
        Assert.Equal(0.5f, carol.voiceChat.lowPassLogic.Volume);
        // View ids 20 and 30 match the avatars made above, so each chat RPC reaches its avatar.
        Rpc(_scene.Bob, 20, "ChatMessageSendRPC", "hi");
        Rpc(_scene.Carol, 30, "ChatMessageSendRPC", "hello");
        Assert.Null(bob.chatMessage);
        Assert.Equal("hello", carol.chatMessage);
    }

    [Fact]
    public void BlocklistAddKicked_AddsWhomTheMenuKicks()
    {
        var kick = _scene.Add<MenuButtonKick>("Kick");
        kick.playerPhoton = _scene.Carol;
        // This first kick happens before BlocklistAddKicked is on, so Carol is kicked but not
        // listed.
        kick.Kick();
        Sec.BlocklistAddKicked.Value = true;
        kick.playerPhoton = _scene.Bob;
        kick.Kick();
        Assert.Equal([_scene.Carol, _scene.Bob], _scene.Network.kickedPlayers);
        Assert.False(Blocklist.Contains("carol-id"));
        Assert.True(Blocklist.Contains("bob-id"));
        // Index 1 is the first entry after the header.
        Assert.StartsWith("bob-id\tBob\t", FileLines()[1]);
    }

    [Fact]
    public void KickProtection_IgnoresAKickNotFromTheHost_AndObeysTheHosts()
    {
        // Event 199 from Bob while we host is ignored and logged as spoofed.
        _scene.Network.OnEventReceivedCustom(new EventData { Code = 199, Sender = 2 });
        Assert.False(_scene.Network.leftRoom);
        Assert.True(Logged("Warning", "[Security] Ignored a spoofed kick (event 199) from Bob (actor 2)."));
        PhotonNetwork.SwitchMasterClient(_scene.Bob);
        // Once Bob hosts, the same event makes us leave the room.
        _scene.Network.OnEventReceivedCustom(new EventData { Code = 199, Sender = 2 });
        Assert.True(_scene.Network.leftRoom);
    }

    [Theory]
    [InlineData("ToggleItemRPC", false, 2, false)]
    [InlineData("ToggleItemRPC", true, 2, false)]
    [InlineData("ToggleItemRPC", false, 3, true)]
    [InlineData("ToggleItemLogic", true, 2, true)]
    public void GriefProtection_DropsAGuardedRpcFromNeitherHostNorOwner_NamedOrIndexed(string method, bool byIndex, int sender, bool runs)
    {
        Sec.GriefProtection.Value = true;
        var item = CarolsItem();
        var data = new Hashtable { [(byte)0] = 40, [(byte)4] = new object[] { true, sender } };
        // By index, key 5 holds the method's position in RpcList as a byte and the name key is
        // left out.
        if (byIndex) data[(byte)5] = (byte)PhotonNetwork.PhotonServerSettings.RpcList.IndexOf(method);
        else data[(byte)3] = method;
        PhotonNetwork.ExecuteRpc(data, PhotonNetwork.CurrentRoom.GetPlayer(sender));
        Assert.Equal(runs, item.toggleState);
        // The warning is logged exactly when the call is dropped.
        Assert.Equal(!runs, Logged("Warning", $"[Security] Dropped '{method}' from Bob (actor 2) targeting an object owned by Carol (actor 3)."));
    }

    private ItemToggle CarolsItem()
    {
        // Gives the three guarded or logged methods indexes 0 to 2, so any index from 3 up names
        // nothing.
        PhotonNetwork.PhotonServerSettings.RpcList = ["ChatMessageSendRPC", "ToggleItemRPC", "ToggleItemLogic"];
        var item = _scene.Add<ItemToggle>("Item");
        item.photonView = item.gameObject.AddComponent<PhotonView>();
        item.photonView.ViewID = 40;
        item.photonView.Owner = _scene.Carol;
        return item;
    }

    [Fact]
    public void AnRpcIndexOutsideTheList_IsLoggedUnnamed_AndDropped()
    {
        Sec.GriefProtection.Value = Sec.NetworkLogging.Value = true;
        var item = CarolsItem();
        // Index 3 is past the three-entry list, so it is logged as '?' and dropped.
        PhotonNetwork.ExecuteRpc(new Hashtable { [(byte)0] = 40, [(byte)5] = (byte)3, [(byte)4] = new object[] { true, 2 } }, _scene.Bob);
        Assert.False(item.toggleState);
        Assert.True(Logged("Info", "[Security] rpc '?' from Bob (actor 2) -> view 40."));
    }

    [Fact]
    public void NetworkLogging_LogsBaselineEventsRpcsJoinsLeavesAndHostChanges()
    {
        Sec.NetworkLogging.Value = true;
        // Turning logging on at once logs a summary of the room and then one line per player.
        Assert.True(Logged("Info", "[Security] Network logging on: room 'room', host is Me (actor 1), 3 players."));
        Assert.True(Logged("Info", "[Security]   - Me (actor 1) (you) (host)"));
        // Of these codes, 5 is logged as info, 124 as a warning, and 200, 201 and 206 not at all.
        foreach (byte code in new byte[] { 5, 124, 200, 201, 206 })
            _scene.Network.OnEventReceivedCustom(new EventData { Code = code, Sender = 2 });
        Assert.True(Logged("Info", "[Security] event 5 (custom/app event) from Bob (actor 2)."));
        Assert.True(Logged("Warning", "[Security] event 124 (game ban request) from Bob (actor 2)."));
        Assert.DoesNotContain(Logger.Lines, l => l.Contains("event 20"));
        Rpc(_scene.Bob, 77, "DinkRPC");
        Assert.True(Logged("Info", "[Security] rpc 'DinkRPC' from Bob (actor 2) -> view 77."));
        var dave = new Player(4, "Dave");
        PhotonNetwork.AddPlayer(dave);
        PhotonNetwork.RemovePlayer(dave);
        PhotonNetwork.SwitchMasterClient(_scene.Bob);
        Assert.True(Logged("Info", "[Security] Dave (actor 4) joined. Host is Me (actor 1)."));
        Assert.True(Logged("Warning", "[Security] Dave (actor 4) left. Host is Me (actor 1)."));
        Assert.True(Logged("Warning", "[Security] Host is now Bob (actor 2)."));
    }
}

[Collection("Plugin")]
public sealed class SecurityRuleTests
{
    /// <summary>
    /// Rule tests need no scene, only a reset host.
    /// </summary>
    public SecurityRuleTests(PluginHost host) => host.Reset();

    [Theory]
    [InlineData("ToggleItemRPC", true, false, 2, false, 3, true, true)]
    [InlineData("DinkRPC", false, true, 2, false, 3, true, true)]
    [InlineData("DinkRPC", true, false, 2, false, 3, false, false)]
    [InlineData("ToggleItemRPC", false, true, 2, false, 3, false, false)]
    [InlineData("OtherRPC", true, true, 2, false, 3, false, false)]
    [InlineData(null, true, true, 2, false, 3, false, false)]
    [InlineData("DestroyTrap", true, false, 3, false, 3, true, false)]
    [InlineData("DestroyTrap", true, false, 2, true, 3, true, false)]
    [InlineData("DestroyTrap", true, false, 2, false, TrafficRules.NoActor, true, false)]
    [InlineData("DestroyTrap", true, false, 0, false, 3, true, false)]
    public void TrafficRules_GuardsListedMethods_AndDropsOnlyFromNeitherHostNorOwner(
        string method, bool grief, bool nuisance, int sender, bool senderIsHost, int owner, bool guards, bool drops)
    {
        // The first flag, kick protection, does not affect RPCs.
        var on = new Protections(true, grief, nuisance);
        Assert.Equal(guards, TrafficRules.Guards(method, on));
        // ToggleItemRPC is guarded under grief and DinkRPC under nuisance, while other names and
        // null are never guarded. A guarded call is dropped only when the sender is neither the
        // owner nor the host, the sender is not 0 and the owner is known (not NoActor).
        Assert.Equal(drops, TrafficRules.DropsRpc(method, sender, senderIsHost, owner, on));
    }

    [Theory]
    [InlineData(199, 2, 1, true, true)]
    [InlineData(199, 2, TrafficRules.NoActor, true, true)]
    [InlineData(199, 1, 1, true, false)]
    [InlineData(199, 0, 1, true, false)]
    [InlineData(199, 2, 1, false, false)]
    [InlineData(123, 2, 1, true, false)]
    public void SpoofedKick_DropsOnlyEvent199FromAPeerWhoIsNotTheHost(byte code, int sender, int host, bool kick, bool drops)
        => Assert.Equal(drops, TrafficRules.DropsEvent(code, sender, host, new Protections(kick, false, false)));

    [Fact]
    public void BlocklistEntries_ParseFormatRoundTrip_SkipsBlanksCommentsAndRepeats()
    {
        // Comments and blanks are dropped and a repeated id keeps its first row. " b " is trimmed,
        // a missing name becomes "(unknown)", and a missing or unreadable time ("x") becomes 0.
        // Format adds the header.
        var lines = BlocklistEntries.Parse(["# c", "", "a\tAnn\t10\tAnnie", "a\tDup\t1", " b ", "c\t\tx"]).Format();
        Assert.Equal([BlocklistEntries.Header, "a\tAnn\t10\tAnnie", "b\t(unknown)\t0", "c\t(unknown)\t0"], lines);
        // Formatting what Parse returns, then parsing it again, gives the same lines, so the file
        // format is stable.
        Assert.Equal(lines, BlocklistEntries.Parse(lines).Format());
    }

    [Fact]
    public void BlocklistEntries_AddGivesAddedRenamedOrNone_AndKeepsTheAddDate()
    {
        var list = new BlocklistEntries();
        // The id is trimmed and an empty name is accepted. Filling that name later counts as
        // Renamed, but the empty name is not kept as a past name. The same name, a blank name or
        // an id that cleans to empty changes nothing, and the add time stays 10.
        Assert.Equal(BlocklistAdd.Added, list.Add(" a ", "", 10));
        Assert.Equal(BlocklistAdd.Renamed, list.Add("a", "Ann", 20));
        Assert.Equal(BlocklistAdd.None, list.Add("a", "Ann", 30));
        Assert.Equal(BlocklistAdd.None, list.Add("a", " ", 30));
        Assert.Equal(BlocklistAdd.None, list.Add("\t", "X", 30));
        Assert.Equal(["a\tAnn\t10"], list.Format().Skip(1));
    }

    [Fact]
    public void BlocklistEntries_RenameKeepsTenPastNamesNewestFirst_WithoutTheCurrentOne()
    {
        var list = new BlocklistEntries();
        list.Add("a", "n0", 1);
        for (int i = 1; i <= 11; i++) list.Rename("a", "n" + i);
        list.Rename("a", "n5");
        BlockedPlayer entry = list.All[0];
        Assert.Equal("n5", entry.Name);
        // After n11 the past names are n10 to n1, as n0 falls off at ten. Going back to n5 pushes
        // n11, takes n5 out, and leaves ten names again.
        Assert.Equal(["n11", "n10", "n9", "n8", "n7", "n6", "n4", "n3", "n2", "n1"], entry.PastNames);
    }

    [Theory]
    [InlineData(" id\t1\r\n", "id 1")]
    [InlineData(null, "")]
    public void BlocklistEntries_CleanIdTrimsAndRemovesTabsAndLineBreaks(string id, string clean)
        => Assert.Equal(clean, BlocklistEntries.CleanId(id!));
}
