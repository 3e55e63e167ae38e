using LobbyPatches.Features.HearPlayers;
using LobbyPatches.Features.Menus;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Tests;

/// <summary>
/// A room with Me, Bob and Carol and the escape menu open on its player list: a mic-gain row per
/// other player (names at x 400, 100 apart), avatars with voice chats, and the game's input, cursor
/// and settings managers. UI units are screen pixels (screenUIHeight 1080). Dispose takes it all away.
/// </summary>
internal sealed class MenuScene : IDisposable
{
    public readonly Player Me = new(1, "Me", "me-id"), Bob = new(2, "Bob", "bob-id"), Carol = new(3, "Carol", "carol-id");
    public readonly MenuManager Menu;
    public readonly InputManager Controls;
    public readonly CursorManager CursorLock;
    public readonly MenuCursor GameCursor;
    public readonly Dictionary<Player, PlayerVoiceChat> Chats = new();
    public readonly Dictionary<Player, MenuSlider> Sliders = new();
    private readonly List<GameObject> _objects = new();

    public MenuScene()
    {
        Screen.width = 1920;
        Screen.height = 1080;
        PhotonNetwork.EnterRoom("room", Me);
        PhotonNetwork.AddPlayer(Bob);
        PhotonNetwork.AddPlayer(Carol);
        MenuManager.instance = Menu = Add<MenuManager>("Menu");
        Menu.screenUIHeight = 1080f;
        InputManager.instance = Controls = Add<InputManager>("Input");
        CursorManager.instance = CursorLock = Add<CursorManager>("CursorManager");
        MenuCursor.instance = GameCursor = Add<MenuCursor>("Cursor");
        GameCursor.gameObject.AddComponent<RawImage>().texture = new Texture2D(1, 1);
        GameManager.instance = Add<GameManager>("GameManager");
        foreach (Player player in new[] { Me, Bob, Carol }) AddPlayer(player);
        OpenEsc();
    }

    public MenuPageEsc Esc => MenuPageEsc.instance;

    /// <summary>The game opens the escape menu; its rows are laid out and find their avatars.</summary>
    public void OpenEsc()
    {
        Menu.PageOpen(MenuPageIndex.Esc);
        foreach (MenuSliderPlayerMicGain slider in Esc.GetComponentsInChildren<MenuSliderPlayerMicGain>(true))
        {
            slider.playerAvatar = Chats[slider.playerPhoton].playerAvatar;
            slider.menuSlider.currentValue = GameManager.instance.PlayerMicrophoneSettingGet(slider.playerPhoton.UserId);
            Sliders[slider.playerPhoton] = slider.menuSlider;
            RectTransform rect = slider.menuSlider.elementNameText.rectTransform;
            rect.sizeDelta = new Vector2(200f, 40f);
            rect.position = NameOf(slider.playerPhoton);
        }
    }

    /// <summary>The centre of the player's name in the list, in screen pixels.</summary>
    public static Vector2 NameOf(Player player) => new(400f, 800f - 100f * player.ActorNumber);

    private void AddPlayer(Player player)
    {
        GameManager.instance.playerMicrophoneSettings[player.UserId] = 0.2f * player.ActorNumber;
        var avatar = Add<PlayerAvatar>("Avatar " + player.NickName);
        avatar.steamID = player.UserId;
        avatar.isLocal = player.IsLocal;
        avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
        avatar.photonView.Owner = player;
        var chat = avatar.voiceChat = Chats[player] = avatar.gameObject.AddComponent<PlayerVoiceChat>();
        chat.photonView = avatar.photonView;
        chat.playerAvatar = avatar;
        chat.voiceGain = 0.2f * player.ActorNumber;
        chat.lowPassLogic = avatar.gameObject.AddComponent<AudioLowPassLogic>();
        chat.lowPassLogicTTS = Add<AudioLowPassLogic>("TTS " + player.NickName);
    }

    private T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        _objects.Add(go);
        return go.AddComponent<T>();
    }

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
    public static Vector2 ToPixel(Vector2 uv) => new(uv.x * Screen.width, uv.y * Screen.height);

    /// <summary>Left-clicks the middle of the control showing this text.</summary>
    public static void Choose(string text) => Click(0, GUILayout.ScreenRectOf(text).center);

    public static bool Shows(string text)
    {
        try { GUILayout.ScreenRectOf(text); return true; }
        catch (KeyNotFoundException) { return false; }
    }

    public void Dispose()
    {
        PlayerContextMenu.Close();
        HearList.Clear();
        if (Esc) UnityEngine.Object.Destroy(Esc.gameObject);
        foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
        MenuManager.instance = null;
        MenuPageEsc.instance = null;
        InputManager.instance = null;
        CursorManager.instance = null;
        MenuCursor.instance = null;
        GameManager.instance = null;
        PhotonNetwork.Reset();
    }
}
