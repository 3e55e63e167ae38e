using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace LobbyPatches.Tests;

/// <summary>
/// A round in a room of Me, Bob, Carol and Dave, all alive: avatars with voice chats (routed as the
/// game does), cosmetics, death heads and world-space name tags; the HUD and its canvas; the game's
/// spectate list with its listed-player prefab and head; a palette; a main camera. Dispose takes it
/// all away and puts back every setting changed through Set.
/// </summary>
internal sealed class SpectatorScene : IDisposable
{
    public const string Spectating = "LobbyPatches.spectating", Access = "LobbyPatches.spectatorAccess";
    /// <summary>
    /// Index order matters: the constructor copies these colors into MetaManager in this order, so
    /// a cosmetic color index picks the same entry here.
    /// </summary>
    public static readonly Color[] Palette = [Color.white, new(1f, 0f, 0f, 1f), new(0f, 1f, 0f, 1f), new(0f, 0f, 1f, 1f), new(1f, 1f, 0f, 1f), new(0f, 1f, 1f, 1f), new(1f, 0f, 1f, 1f), new(0.5f, 0.5f, 0.5f, 1f)];
    /// <summary>
    /// Actor numbers 1 to 4 feed avatar positions and equipped colors in AddAvatar.
    /// </summary>
    public readonly Player Me = new(1, "Me", "me-id"), Bob = new(2, "Bob", "bob-id"), Carol = new(3, "Carol", "carol-id"), Dave = new(4, "Dave", "dave-id");
    public readonly Dictionary<Player, PlayerAvatar> Avatars = new();
    public readonly RectTransform Canvas;
    public readonly Camera Camera;
    /// <summary>
    /// Only roots and non-GameObject assets are listed here; children are destroyed along with
    /// their root.
    /// </summary>
    private readonly List<UnityEngine.Object> _objects = new();
    private readonly List<Action> _undo = new();

    public SpectatorScene()
    {
        // Runs before any AddAvatar call, which registers each player and reads IsLocal.
        PhotonNetwork.EnterRoom("room", Me);
        GameDirector.instance = Add<GameDirector>("GameDirector");
        HUD.instance = Add<HUD>("HUD");
        HUDCanvas.instance = Add<HUDCanvas>("HUDCanvas");
        // Canvas is the HUD canvas rect, and List searches directly under it.
        Canvas = HUDCanvas.instance.rect = HUDCanvas.instance.gameObject.AddComponent<RectTransform>();
        WorldSpaceUIParent.instance = Add<WorldSpaceUIParent>("WorldSpaceUI");
        WorldSpaceUIParent.instance.gameObject.AddComponent<RectTransform>();
        MetaManager.instance = Add<MetaManager>("MetaManager");
        foreach (Color color in Palette) MetaManager.instance.colors.Add(new PlayerColor { color = color });
        Camera.main = Camera = Add<Camera>("Main Camera");
        AddSpectateList();
        foreach (Player player in new[] { Me, Bob, Carol, Dave }) AddAvatar(player);
        // Set after the loop, because Avatars[Me] exists only once AddAvatar has run for Me.
        PlayerAvatar.instance = Avatars[Me];
        PlayerVoiceChat.instance = Avatars[Me].voiceChat;
        // The head and mute icon lookups wait five seconds after a miss; the game has run that long.
        Time.unscaledTime += 5f;
    }

    public PlayerVoiceChat Voice(Player player) => Avatars[player].voiceChat;

    /// <summary>The player dies: the game disables the avatar and moves its voice to the spectate mixer groups.</summary>
    public void Die(Player player)
    {
        // This undoes the routing that AddAvatar sets up, moving both sources from the normal
        // groups to the spectate groups.
        Avatars[player].isDisabled = true;
        PlayerVoiceChat voice = Voice(player);
        voice.inLobbyMixer = true;
        voice.audioSource.outputAudioMixerGroup = voice.mixerMicrophoneSpectate;
        voice.ttsAudioSource.outputAudioMixerGroup = voice.mixerTTSSpectate;
    }

    /// <summary>A remote player's client publishes a property (null withdraws it).</summary>
    public static void Publish(Player player, string key, object value)
        => PhotonNetwork.ReceivePlayerProperties(player, new Hashtable { [key] = value });

    /// <summary>The local player, dead, spectates this player (null: their own death head).</summary>
    public void SpectateAs(Player? target)
    {
        // Created on the first call and reused after that; Dispose nulls the instance so the next
        // scene makes a new one.
        SpectateCamera.instance ??= Add<SpectateCamera>("SpectateCamera");
        SpectateCamera.instance.currentState = target == null ? SpectateCamera.State.Head : SpectateCamera.State.Player;
        // A null target leaves player null with State.Head; otherwise it points at that player's
        // avatar.
        SpectateCamera.instance.player = target == null ? null : Avatars[target];
    }

    public void OpenMenu()
    {
        MenuManager.instance ??= Add<MenuManager>("MenuManager");
        // Each call adds a fresh page object, and earlier pages stay alive until Dispose.
        MenuManager.instance.currentMenuPage = Add<MenuPage>("Page");
    }

    /// <summary>The lobby page, opened as the game opens it, with its rows for the room's players.</summary>
    public MenuPageLobby OpenLobby()
    {
        MenuManager.instance ??= Add<MenuManager>("MenuManager");
        // The opened page's object is tracked for Dispose. The method returns the static instance,
        // so the result is null if opening did not set it.
        _objects.Add(MenuManager.instance.PageOpen(MenuPageIndex.Lobby).gameObject);
        return MenuPageLobby.instance;
    }

    public void Set<T>(ConfigEntry<T> entry, T value)
    {
        // The old value is captured before the change. If Set is called twice on one entry, say 3
        // to 5 and then 5 to 7, the undos run in reverse and restore 5 and then 3.
        T old = entry.Value;
        _undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>
    /// Null until the code under test has built a child with this exact name under the HUD canvas.
    /// </summary>
    public Transform? List => Canvas.Find("LobbyPatches_SpectatorList");
    /// <summary>
    /// A missing or destroyed component counts as false and gives 0; a live component must carry a
    /// CanvasGroup.
    /// </summary>
    public static float Alpha(Component? ui) => ui ? ui!.GetComponent<CanvasGroup>().alpha : 0f;
    /// <summary>
    /// The path is relative to parent and may use slashes, for example "Eyes/Eye Sprite" under a
    /// head half.
    /// </summary>
    public static TextMeshProUGUI Text(Transform parent, string path) => parent.Find(path).GetComponent<TextMeshProUGUI>();

    /// <summary>The row objects of the list, shown ones only.</summary>
    public List<Transform> Rows() => List!.Cast<Transform>().Where(t => t.name == "Row" && t.gameObject.activeSelf).ToList();

    /// <summary>
    /// With a parent, the new object becomes its child and keeps local values (worldPositionStays
    /// false), so it is not listed on its own. Without a parent, it is a root tracked for Dispose.
    /// </summary>
    public T Add<T>(string name, Transform? parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        else _objects.Add(go);
        return go.AddComponent<T>();
    }

    private void AddAvatar(Player player)
    {
        PhotonNetwork.AddPlayer(player);
        var avatar = Avatars[player] = Add<PlayerAvatar>("Avatar " + player.NickName);
        GameDirector.instance.PlayerList.Add(avatar);
        avatar.playerName = player.NickName;
        avatar.steamID = player.UserId;
        avatar.isLocal = player.IsLocal;
        // The avatars are spaced 10 units apart on x: Me is at 10 and Dave at 40.
        avatar.transform.position = new Vector3(10f * player.ActorNumber, 0f, 0f);
        avatar.photonView = avatar.gameObject.AddComponent<PhotonView>();
        avatar.photonView.Owner = player;
        avatar.playerDeathHead = avatar.gameObject.AddComponent<PlayerDeathHead>();
        avatar.playerCosmetics = avatar.gameObject.AddComponent<PlayerCosmetics>();
        // The last two slots take the actor number and the next one. Dave (4) gets Palette entries
        // 4 and 5, yellow and cyan, and the highest index used, 5, stays inside the 8 colors.
        avatar.playerCosmetics.colorsEquipped = [0, 0, 0, 0, 0, player.ActorNumber, player.ActorNumber + 1];
        // Name tags sit under the world-space UI root rather than under the avatar.
        avatar.worldSpaceUIPlayerName = Add<WorldSpaceUIPlayerName>("Name " + player.NickName, WorldSpaceUIParent.instance.transform);
        avatar.worldSpaceUIPlayerName.text = Add<TextMeshProUGUI>("Text", avatar.worldSpaceUIPlayerName.transform);
        avatar.worldSpaceUIPlayerName.text.text = player.NickName;

        var voice = avatar.voiceChat = avatar.gameObject.AddComponent<PlayerVoiceChat>();
        avatar.voiceChatFetched = true;
        voice.photonView = avatar.photonView;
        voice.playerAvatar = avatar;
        voice.audioSource = avatar.gameObject.AddComponent<AudioSource>();
        voice.ttsAudioSource = Add<AudioSource>("TTS", avatar.transform);
        voice.lowPassLogic = avatar.gameObject.AddComponent<AudioLowPassLogic>();
        voice.lowPassLogicTTS = voice.ttsAudioSource.gameObject.AddComponent<AudioLowPassLogic>();
        voice.mixerMicrophoneSound = new AudioMixerGroup { name = "Microphone" };
        voice.mixerTTSSound = new AudioMixerGroup { name = "TTS" };
        voice.mixerMicrophoneSpectate = new AudioMixerGroup { name = "Microphone Spectate" };
        voice.mixerTTSSpectate = new AudioMixerGroup { name = "TTS Spectate" };
        // Mixer groups are not GameObjects, so they are listed here on their own to be destroyed.
        _objects.AddRange([voice.mixerMicrophoneSound, voice.mixerTTSSound, voice.mixerMicrophoneSpectate, voice.mixerTTSSpectate]);
        // Alive players start on the normal groups; Die switches them.
        voice.audioSource.outputAudioMixerGroup = voice.mixerMicrophoneSound;
        voice.ttsAudioSource.outputAudioMixerGroup = voice.mixerTTSSound;
    }

    // The game's spectate list, whose listed-player prefab holds the menu head: a right and a left
    // half, each with its head, eyes and jaw images, plus focus points and the mute icon.
    private void AddSpectateList()
    {
        var prefab = new GameObject("Menu Player Listed");
        // Kept inactive as a template, so only copies made from it take part in the scene.
        prefab.SetActive(false);
        _objects.Add(prefab);
        var listed = prefab.AddComponent<MenuPlayerListed>();
        var head = listed.playerHead = Add<MenuPlayerHead>("Player Head", prefab.transform);
        head.gameObject.AddComponent<RectTransform>();
        head.headRight = Half("Right", head.transform);
        head.headLeft = Half("Left", head.transform);
        head.focusPoint = Add<RectTransform>("Focus Point", head.transform);
        head.myFocusPoint = Add<RectTransform>("My Focus Point", head.transform);
        head.muteIcon = Add<Image>("Mute Icon", head.transform);
        head.muteIconTransform = head.muteIcon.transform;
        var sprite = new Sprite { name = "icon toggle mute" };
        _objects.Add(sprite);
        head.muteIcon.sprite = sprite;
        head.muteIntroCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        head.muteOutroCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
        // The list is created as a root object, so Dispose destroys it along with the prefab it
        // refers to.
        Add<MenuSpectateList>("Menu Spectate List").menuPlayerListedPrefab = prefab;
    }

    private Transform Half(string name, Transform head)
    {
        var half = Add<RectTransform>(name, head);
        Add<RawImage>("Head Sprite", half).gameObject.AddComponent<RectTransform>();
        // The eye image is nested one level deeper, under "Eyes", than the head and jaw images.
        Add<RawImage>("Eye Sprite", Add<RectTransform>("Eyes", half));
        Add<RawImage>("Jaw Sprite", half);
        return half;
    }

    public void Dispose()
    {
        // Running the undos in reverse means an entry set more than once ends on its value from
        // before the first Set.
        for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        // Destroying the roots also removes every child created with a parent.
        foreach (UnityEngine.Object o in _objects) UnityEngine.Object.Destroy(o);
        GameDirector.instance = null;
        HUD.instance = null;
        HUDCanvas.instance = null;
        WorldSpaceUIParent.instance = null;
        MetaManager.instance = null;
        // Several of these are never set by the constructor, because the code under test can
        // create them; clearing them all keeps the next scene from seeing stale instances.
        SpectateCamera.instance = null;
        SpectateNameUI.instance = null;
        MenuManager.instance = null;
        MenuPageLobby.instance = null;
        InputManager.instance = null;
        PlayerAvatar.instance = null;
        PlayerVoiceChat.instance = null;
        Camera.main = null;
        // The static hear list is emptied so entries do not carry over to the next scene.
        LobbyPatches.Features.HearPlayers.HearList.Clear();
        PhotonNetwork.Reset();
        PluginHost.Frames();
    }
}
