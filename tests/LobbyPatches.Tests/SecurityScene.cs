/*
 * Builds and takes down the shared world for the Security tests. It makes a three-player room, the
 * menu, input, cursor and network singletons, and opens the lobby and escape pages so each player
 * has a row with an icon. Before anything else, the constructor saves the Security settings and
 * any blocklist file, deletes the file and empties the in-memory list. Every test therefore starts
 * with an empty blocklist, and Dispose puts all of it back. The static helpers drive input by
 * pressing, running frames through PluginHost.Frames and releasing. They find controls by their
 * drawn text through GUILayout.ScreenRectOf.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using LobbyPatches.Features.Menus;
using LobbyPatches.Features.Security;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using Sec = LobbyPatches.Features.Security.SecurityFeature;

namespace LobbyPatches.Tests;

/// <summary>
/// A room with Me (host), Bob and Carol; the lobby's player list open, and the escape menu's over
/// it; the game's input, cursor and network managers. Dispose puts back the Security settings, the blocklist file
/// and menu state, and takes the rest away.
/// </summary>
internal sealed class SecurityScene : IDisposable
{
    /// <summary>
    /// Blocklist entries match on these user ids. Me enters the room, so Me is the host.
    /// </summary>
    public readonly Player Me = new(1, "Me", "me-id"), Bob = new(2, "Bob", "bob-id"), Carol = new(3, "Carol", "carol-id");
    public readonly NetworkManager Network;
    public readonly InputManager Controls;
    /// <summary>
    /// Filled by the constructor from the opened pages' rows and keyed by each row's player. Tests
    /// read the blocked mark from these icons.
    /// </summary>
    public readonly Dictionary<Player, RawImage> EscIcons = new(), LobbyIcons = new();
    private readonly List<GameObject> _objects = new();
    /// <summary>
    /// These are all the settings a test may change. _values holds their values in the same order,
    /// so Dispose can write them back by index.
    /// </summary>
    private readonly ConfigEntryBase[] _settings = [Sec.PlayerMenu, Sec.MuteBlocked, Sec.KickProtection, Sec.GriefProtection,
        Sec.NuisanceProtection, Sec.NetworkLogging, Sec.BlocklistEnabled, Sec.BlocklistAddKicked, Sec.BlocklistKey];
    private readonly object[] _values;
    private readonly string _savedFile;

    public static string FilePath => Path.Combine(Paths.ConfigPath, "LobbyPatches.blocklist.txt");

    public SecurityScene()
    {
        _values = _settings.Select(s => s.BoxedValue).ToArray();
        // Null means there was no file, so Dispose deletes the file instead of rewriting it.
        _savedFile = File.Exists(FilePath) ? File.ReadAllText(FilePath) : null;
        File.Delete(FilePath);
        // Memory is emptied after the delete, so the next read finds no file and starts the list
        // empty.
        Restart();
        MenuManager.instance = Add<MenuManager>("Menu");
        MenuManager.instance.screenUIHeight = Screen.height;
        InputManager.instance = Controls = Add<InputManager>("Input");
        CursorManager.instance = Add<CursorManager>("Cursor");
        NetworkManager.instance = Network = Add<NetworkManager>("Network");
        // The room is filled before the pages open, so both player lists get rows for all three
        // players.
        PhotonNetwork.EnterRoom("room", Me);
        PhotonNetwork.AddPlayer(Bob);
        PhotonNetwork.AddPlayer(Carol);
        MenuManager.instance.PageOpen(MenuPageIndex.Lobby);
        MenuManager.instance.PageOpen(MenuPageIndex.Esc);
        // The player is taken from each mic-gain row and the icon from its Steam element, pairing
        // every player with the icon a test checks.
        foreach (var row in MenuPageEsc.instance.GetComponentsInChildren<MenuSliderPlayerMicGain>())
            EscIcons[row.playerPhoton] = row.GetComponentInChildren<MenuElementSliderPlayerMicGainSteam>().icon;
        foreach (var listed in MenuPageLobby.instance.menuPlayerListedList)
            LobbyIcons[listed.playerPhoton] = listed.GetComponentInChildren<MenuPlayerListedSteam>().icon;
    }

    public static Vector2 NameOf(Player player) => MenuScene.NameOf(player);

    /// <summary>What a restart leaves of the blocklist: nothing in memory, the file on disk.</summary>
    public static void Restart()
    {
        // Reflection clears private static state. A null _entries means the list is read again on
        // next use, and a false _unreadable clears the mark left by a failed read.
        typeof(Blocklist).GetField("_entries", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        typeof(Blocklist).GetField("_unreadable", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
    }

    /// <summary>
    /// A bare avatar with only the parts the Security tests touch. The Steam id is the player's
    /// user id, so blocklist checks match it. The view's id and owner let an RPC sent to that id
    /// reach this avatar.
    /// </summary>
    public PlayerAvatar Avatar(Player player, int viewId)
    {
        var avatar = Add<PlayerAvatar>("Avatar");
        avatar.steamID = player.UserId;
        avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
        avatar.photonView.ViewID = viewId;
        avatar.photonView.Owner = player;
        avatar.voiceChat = avatar.gameObject.AddComponent<PlayerVoiceChat>();
        avatar.voiceChat.photonView = avatar.photonView;
        avatar.voiceChat.playerAvatar = avatar;
        avatar.voiceChat.lowPassLogic = avatar.gameObject.AddComponent<AudioLowPassLogic>();
        return avatar;
    }

    public T Add<T>(string name) where T : Component
    {
        // The RectTransform lets UI components sit on the object. Keeping it in _objects means
        // Dispose destroys it.
        var go = new GameObject(name, typeof(RectTransform));
        _objects.Add(go);
        return go.AddComponent<T>();
    }

    public static void Tap(KeyCode key)
    {
        // The key stays down for one frame so it is seen as pressed. The release only takes effect
        // on whatever frames the caller runs next.
        UnityEngine.Input.PressKey(key);
        PluginHost.Frames();
        UnityEngine.Input.ReleaseKey(key);
    }

    public static void Click(int button, Vector2 at)
    {
        UnityEngine.Input.mousePosition = at;
        UnityEngine.Input.PressMouse(button);
        PluginHost.Frames();
        UnityEngine.Input.ReleaseMouse(button);
        // The release, then a frame that draws what it changed.
        PluginHost.Frames(2);
    }

    /// <summary>Left-clicks the control showing this text, on the row of <paramref name="row"/> if given.</summary>
    public static void Choose(string text, string row = null)
    {
        // The x comes from the text itself and the y from the row's label when one is given. This
        // clicks, for example, the "Block" on Bob's row when several rows show "Block".
        Rect at = GUILayout.ScreenRectOf(text);
        Click(0, new Vector2(at.center.x, row == null ? at.center.y : GUILayout.ScreenRectOf(row).center.y));
    }

    /// <summary>Clicks the text field right of this label and types into it.</summary>
    public static void Type(string label, string text)
    {
        Rect at = GUILayout.ScreenRectOf(label);
        // A click 20 px past the label's right edge lands in its field and gives it focus before
        // the text arrives.
        Click(0, new Vector2(at.xMax + 20f, at.center.y));
        UnityEngine.Input.inputString = text;
        PluginHost.Frames(2);
    }

    public static bool Shows(string text)
    {
        // Text not drawn makes ScreenRectOf throw KeyNotFoundException, which is read as "not
        // shown".
        try { GUILayout.ScreenRectOf(text); return true; }
        catch (KeyNotFoundException) { return false; }
    }

    /// <summary>
    /// The frame count is rounded up, so at least the asked-for time passes.
    /// </summary>
    public static void Seconds(float seconds) => PluginHost.Frames((int)Math.Ceiling(seconds / Time.unscaledDeltaTime));

    public void Dispose()
    {
        // Both windows are closed and the window's static tab, filter and entry fields are reset,
        // so the next test opens a blank window.
        BlocklistMenu.Close();
        PlayerContextMenu.Close();
        foreach (var (field, value) in new (string, object)[] { ("_tab", 0), ("_filter", ""), ("_newId", ""), ("_newName", "") })
            typeof(BlocklistMenu).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
        // The pages were created by PageOpen, not Add, so they are not in _objects and are
        // destroyed by hand.
        foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
        UnityEngine.Object.Destroy(MenuPageEsc.instance.gameObject);
        UnityEngine.Object.Destroy(MenuPageLobby.instance.gameObject);
        MenuManager.instance = null;
        MenuPageEsc.instance = null;
        MenuPageLobby.instance = null;
        InputManager.instance = null;
        CursorManager.instance = null;
        NetworkManager.instance = null;
        PhotonNetwork.Reset();
        for (int i = 0; i < _settings.Length; i++) _settings[i].BoxedValue = _values[i];
        // Out of the room, a scan forgets the enforcer's past removals.
        Seconds(1.1f);
        // The file is written back only after the wait, so anything the scan wrote during it is
        // replaced.
        if (_savedFile == null) File.Delete(FilePath);
        else File.WriteAllText(FilePath, _savedFile);
        // Memory is dropped last, so the next read loads the restored file.
        Restart();
    }
}
