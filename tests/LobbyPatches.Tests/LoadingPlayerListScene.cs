using LobbyPatches.Features.LoadingPlayerList;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

namespace LobbyPatches.Tests;

/// <summary>
/// A multiplayer level loading, as the game sets it up: the director in Load, the loading screen
/// up, the HUD canvas (sorting order 5) with the menu holder and cursor, the network manager, and
/// two other players: "Ann", a guest with no user id whose avatar has no voice chat yet, and "Ben".
/// Dispose takes it all down.
/// </summary>
internal sealed class LoadingPlayerListScene : IDisposable
{
    public const string GamePrompt = "Stuck? Press [back] to leave";
    public readonly Player Other = new(2, "Ann"), Ben = new(3, "Ben", "ben-id");
    public readonly GameDirector Director;
    public readonly LoadingUI Loading;
    public readonly NetworkManager Network;
    public readonly MenuManager Menu;
    public readonly PlayerAvatar OtherAvatar;
    private readonly List<GameObject> _made = [];
    private readonly float _deltaTime = Time.unscaledDeltaTime;

    public LoadingPlayerListScene()
    {
        Time.unscaledDeltaTime = 0.02f;
        PhotonNetwork.EnterRoom("room", new Player(1, "Me"));
        PhotonNetwork.AddPlayer(Other);
        PhotonNetwork.AddPlayer(Ben);
        GameDirector.instance = Director = Make<GameDirector>();
        GameManager.instance = Make<GameManager>();
        NetworkManager.instance = Network = Make<NetworkManager>();
        MenuManager.instance = Menu = Make<MenuManager>();
        PlayerController.instance = Make<PlayerController>();
        CursorManager.instance = Make<CursorManager>();
        var hud = Make<RectTransform>().gameObject.AddComponent<Canvas>();
        hud.sortingOrder = 5;
        HUDCanvas.instance = hud.gameObject.AddComponent<HUDCanvas>();
        HUDCanvas.instance.rect = (RectTransform)hud.transform;
        MenuHolder.instance = Under<MenuHolder>(hud.transform);
        MenuCursor.instance = Under<MenuCursor>(hud.transform);
        LoadingUI.instance = Loading = Make<LoadingUI>();
        Loading.stuckPrompt = GamePrompt;
        Loading.stuckText = Under<TextMeshProUGUI>(Loading.transform);
        Loading.StuckTextRefresh();
        OtherAvatar = Make<PlayerAvatar>();
        OtherAvatar.photonView = OtherAvatar.gameObject.AddComponent<PhotonView>();
        OtherAvatar.photonView.Owner = Other;
        Director.PlayerList.Add(OtherAvatar);
    }

    public MenuPage Page => Menu.currentMenuPage;
    public bool PageClosing => Page.currentPageState == MenuPage.PageState.Closing;
    public Canvas CursorCanvas => MenuCursor.instance.GetComponent<Canvas>();
    public MenuSliderPlayerMicGain Row => MenuPageEsc.instance.GetComponentInChildren<MenuSliderPlayerMicGain>(true);

    public bool Child(string name) => Page.transform.Find(name).gameObject.activeSelf;

    private T Make<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        _made.Add(go);
        return go.AddComponent<T>();
    }

    private static T Under<T>(Transform parent) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    public void Dispose()
    {
        var feature = LoadingPlayerListFeature.Instance;
        feature.Enabled.Value = true;
        LoadingPlayerListFeature.OpenAutomatically.Value = true;
        LoadingPlayerListFeature.HoldEscToLeave.Value = true;
        foreach (var go in _made) UnityEngine.Object.Destroy(go);
        // One frame lets the plugin see loading end.
        EngineLoop.RunFrame();
        PhotonNetwork.Reset();
        Time.unscaledDeltaTime = _deltaTime;
    }
}
