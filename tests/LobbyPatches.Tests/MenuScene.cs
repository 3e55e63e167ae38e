/*
 * Builds a three-player Photon room with the game's menu, input, cursor, game and director
 * singletons set to new objects. Each player gets a microphone setting, an avatar with a
 * PhotonView and a PlayerVoiceChat, and then the escape page is opened. Static helpers locate a
 * player's name in screen pixels and drive mouse clicks through PluginHost.Frames. Dispose closes
 * the plugin's context menu and hear list, destroys the pages and every object made through Add,
 * clears the singletons, and resets Photon.
 */
using LobbyPatches.Features.HearPlayers;
using LobbyPatches.Features.Menus;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Tests;

/// <summary>
/// A room with Me, Bob and Carol and the escape menu open on its player list, avatars with voice
/// chats, and the game's director, input, cursor and settings managers. UI units are screen pixels
/// (screenUIHeight 1080). Dispose takes it all away.
/// </summary>
internal sealed class MenuScene : IDisposable
{
    /// <summary>
    /// Actor numbers 1, 2 and 3 feed AddPlayer's 0.2 × actor number, so Me, Bob and Carol get 0.2,
    /// 0.4 and 0.6.
    /// </summary>
    public readonly Player Me = new(1, "Me", "me-id"), Bob = new(2, "Bob", "bob-id"), Carol = new(3, "Carol", "carol-id");
    public readonly MenuManager Menu;
    public readonly InputManager Controls;
    public readonly CursorManager CursorLock;
    public readonly MenuCursor GameCursor;
    /// <summary>
    /// Filled by AddPlayer so tests can reach each player's voice chat directly.
    /// </summary>
    public readonly Dictionary<Player, PlayerVoiceChat> Chats = new();
    /// <summary>
    /// Every object made through Add is kept here so Dispose can destroy it.
    /// </summary>
    private readonly List<GameObject> _objects = new();

    public MenuScene()
    {
        // The screen height equals screenUIHeight below, so the scale factor in NameOf is exactly
        // 1.
        Screen.width = 1920;
        Screen.height = 1080;
        // Me enters the room, so Me is the player whose IsLocal marks the local avatar in
        // AddPlayer.
        PhotonNetwork.EnterRoom("room", Me);
        PhotonNetwork.AddPlayer(Bob);
        PhotonNetwork.AddPlayer(Carol);
        // Each manager is stored in both the game's static instance and a field, so plugin code
        // and tests see the same object.
        MenuManager.instance = Menu = Add<MenuManager>("Menu");
        Menu.screenUIHeight = 1080f;
        InputManager.instance = Controls = Add<InputManager>("Input");
        CursorManager.instance = CursorLock = Add<CursorManager>("CursorManager");
        MenuCursor.instance = GameCursor = Add<MenuCursor>("Cursor");
        GameCursor.gameObject.AddComponent<RawImage>().texture = new Texture2D(1, 1);
        GameManager.instance = Add<GameManager>("GameManager");
        GameDirector.instance = Add<GameDirector>("GameDirector");
        // Players are added only after GameManager and GameDirector exist, because AddPlayer
        // writes into both.
        foreach (Player player in new[] { Me, Bob, Carol }) AddPlayer(player);
        // The escape page opens last, once every player has an avatar and a voice chat.
        OpenEsc();
    }

    public MenuPageEsc Esc => MenuPageEsc.instance;

    public void OpenEsc() => Menu.PageOpen(MenuPageIndex.Esc);

    /// <summary>
    /// Single throws unless exactly one escape row belongs to the player.
    /// </summary>
    public MenuSlider SliderOf(Player player) => Esc.playerMicGainSliders.Values.Single(row => row.playerPhoton == player).menuSlider;

    /// <summary>The centre of the player's name on the escape menu's list, else the lobby's, in screen pixels.</summary>
    public static Vector2 NameOf(Player player)
    {
        IEnumerable<TMP_Text> esc = UnityEngine.Object.FindObjectsByType<MenuSliderPlayerMicGain>(FindObjectsSortMode.None)
            .Where(row => row.playerPhoton == player).Select(row => (TMP_Text)row.menuSlider.elementNameText);
        IEnumerable<TMP_Text> lobby = UnityEngine.Object.FindObjectsByType<MenuPlayerListed>(FindObjectsSortMode.None)
            .Where(row => row.playerPhoton == player).Select(row => (TMP_Text)row.playerName);
        // Escape rows come before lobby rows, so First picks the escape list when it is open and
        // throws if neither list has the player. Multiplying by 1080 / 1080 = 1 turns UI units
        // into pixels.
        return (Vector2)esc.Concat(lobby).First().rectTransform.position * (Screen.height / MenuManager.instance.screenUIHeight);
    }

    private void AddPlayer(Player player)
    {
        // Both the saved mic setting and the voice gain are 0.2 × actor number, for example 0.4
        // for Bob.
        GameManager.instance.playerMicrophoneSettings[player.UserId] = 0.2f * player.ActorNumber;
        var avatar = Add<PlayerAvatar>("Avatar " + player.NickName);
        GameDirector.instance.PlayerList.Add(avatar);
        avatar.steamID = player.UserId;
        avatar.isLocal = player.IsLocal;
        avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
        avatar.photonView.Owner = player;
        // One chained assignment puts the same chat on the avatar and in Chats.
        var chat = avatar.voiceChat = Chats[player] = avatar.gameObject.AddComponent<PlayerVoiceChat>();
        chat.photonView = avatar.photonView;
        chat.playerAvatar = avatar;
        chat.voiceGain = 0.2f * player.ActorNumber;
        chat.lowPassLogic = avatar.gameObject.AddComponent<AudioLowPassLogic>();
        // The TTS low-pass logic lives on its own object made through Add, so Dispose destroys it
        // too.
        chat.lowPassLogicTTS = Add<AudioLowPassLogic>("TTS " + player.NickName);
    }

    private T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        _objects.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Presses, runs a frame, releases, then runs one more frame so the release has been seen when
    /// the method returns.
    /// </summary>
    public static void Click(int button, Vector2 at)
    {
        UnityEngine.Input.mousePosition = at;
        UnityEngine.Input.PressMouse(button);
        PluginHost.Frames();
        UnityEngine.Input.ReleaseMouse(button);
        PluginHost.Frames();
    }

    /// <summary>A screen pixel as a fraction of the screen, and back.</summary>
    public static Vector2 ToUv(Vector2 pixel) => new(pixel.x / Screen.width, pixel.y / Screen.height);
    /// <summary>
    /// Inverse of ToUv; for example, (0.5, 0.5) becomes (960, 540) on this 1920 × 1080 screen.
    /// </summary>
    public static Vector2 ToPixel(Vector2 uv) => new(uv.x * Screen.width, uv.y * Screen.height);

    /// <summary>Left-clicks the middle of the control showing this text.</summary>
    public static void Choose(string text) => Click(0, GUILayout.ScreenRectOf(text).center);

    public static bool Shows(string text)
    {
        // A label that wasn't drawn makes ScreenRectOf throw KeyNotFoundException, which counts as
        // not shown.
        try { GUILayout.ScreenRectOf(text); return true; }
        catch (KeyNotFoundException) { return false; }
    }

    public void Dispose()
    {
        // The plugin's context menu and hear list are static, so they are emptied before the
        // objects they may point at are destroyed.
        PlayerContextMenu.Close();
        HearList.Clear();
        // The escape and lobby pages are made by the game when opened, not through Add, so they
        // are destroyed here separately.
        if (Esc) UnityEngine.Object.Destroy(Esc.gameObject);
        if (MenuPageLobby.instance) UnityEngine.Object.Destroy(MenuPageLobby.instance.gameObject);
        foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
        // The static instances are cleared so the next scene doesn't find destroyed objects
        // through them.
        MenuManager.instance = null;
        MenuPageEsc.instance = null;
        MenuPageLobby.instance = null;
        GameDirector.instance = null;
        InputManager.instance = null;
        CursorManager.instance = null;
        MenuCursor.instance = null;
        GameManager.instance = null;
        PhotonNetwork.Reset();
    }
}
