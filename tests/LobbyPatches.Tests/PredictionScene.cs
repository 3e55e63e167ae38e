using BepInEx.Configuration;
using ExitGames.Client.Photon;
using LobbyPatches.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Zpp = LobbyPatches.Features.ZeroPingPhysics.ZeroPingPhysicsFeature;

namespace LobbyPatches.Tests;

/// <summary>
/// A room where we (actor 2) are a client and Host (actor 1) is the master, with ZeroPingPhysics on:
/// the game's manager, our avatar with its local grabber (view 2001, base strengths 1 and 0, steam id
/// "me") and our player body (PlayerController's rigidbody, with a collider). Bodies are made with
/// <see cref="Body"/>; the host's states, answers and grabbers with the methods below. Every step runs
/// one frame with one fixed step, the network clock advancing with it. Dispose leaves the room (the
/// plugin hands everything back), destroys what the scene made and puts the settings back.
/// </summary>
internal sealed class PredictionScene : IDisposable
{
    public readonly Player Me = new(2, "Me", "me"), Host = new(1, "Host", "host");
    public readonly PhysGrabber Grabber;
    public readonly PlayerAvatar Avatar;
    public readonly Rigidbody PlayerBody;
    private readonly List<GameObject> _objects = new();
    private readonly ConfigEntryBase[] _settings = [Zpp.Instance.Enabled, Zpp.PredictCarts, Zpp.PredictTumblingPlayers, Zpp.PredictContacts,
        Zpp.TimeGunShots, Zpp.ShowServerGhost, Zpp.GhostOpacity, Zpp.DebugLog, Zpp.MaxPing];
    private readonly object[] _values;
    private int _nextView = 3000;

    public PredictionScene()
    {
        _values = _settings.Select(s => s.BoxedValue).ToArray();
        PhotonNetwork.EnterRoom("room", Me, Host);
        GameManager.instance = Add<GameManager>("GameManager");
        Avatar = PlayerAvatar.instance = Add<PlayerAvatar>("Me");
        Avatar.isLocal = true;
        Avatar.steamID = "me";
        Avatar.photonView = Avatar.gameObject.AddComponent<PhotonView>();
        Avatar.photonView.Owner = Me;
        Grabber = Avatar.physGrabber = Avatar.gameObject.AddComponent<PhysGrabber>();
        Grabber.isLocal = true;
        Grabber.playerAvatar = Avatar;
        Grabber.forceMax = 1f;
        Grabber.springConstant = 1f;
        Grabber.forceConstant = 1f;
        Grabber.physGrabPoint = new GameObject("GrabPoint").transform;
        _objects.Add(Grabber.physGrabPoint.gameObject);
        Avatar.photonView.ViewID = 2001;
        PlayerController.instance = Add<PlayerController>("PlayerBody");
        PlayerBody = PlayerController.instance.rb = PlayerController.instance.gameObject.AddComponent<Rigidbody>();
        PlayerController.instance.gameObject.AddComponent<BoxCollider>();
        PlayerBody.position = new Vector3(0f, 0f, -50f);
        Step();
    }

    public T Add<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        _objects.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>A grabbable body the host has sent one state for (at rest at <paramref name="position"/>).</summary>
    public PhysGrabObject Body(string name, Vector3 position)
    {
        var o = Add<PhysGrabObject>(name);
        var go = o.gameObject;
        o.rb = go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        o.photonTransformView = go.AddComponent<PhotonTransformView>();
        o.photonTransformView.rb = o.rb;
        go.AddComponent<PhotonView>().ViewID = _nextView++;
        go.AddComponent<PhysGrabObjectImpactDetector>().physGrabObject = o;
        o.rb.position = position;
        HostState(o, position);
        Step();
        return o;
    }

    /// <summary>The host's state for the body, sent now: read by the body's view as Photon delivers it.</summary>
    public void HostState(PhysGrabObject o, Vector3 position, Vector3 velocity = default, Quaternion? rotation = null,
        bool kinematic = false, bool sleeping = false, bool teleport = false)
    {
        var view = o.photonTransformView;
        var stream = new PhotonStream(false, [position, rotation ?? Quaternion.identity, velocity, Vector3.zero, kinematic, sleeping, teleport]);
        view.OnPhotonSerializeView(stream, new PhotonMessageInfo(Host, (int)Math.Round(PhotonNetwork.Time * 1000), view.GetComponent<PhotonView>()));
    }

    /// <summary>Our grabber takes hold of the body, its grab point on it and its puller <paramref name="pull"/> from it.</summary>
    public void Grab(PhysGrabObject o, Vector3 pull = default)
    {
        Grabber.grabbed = true;
        Grabber.grabbedPhysGrabObject = o;
        Grabber.physGrabPoint.position = o.rb.position;
        Grabber.physGrabPointPullerPosition = o.rb.position + pull;
        o.GrabStarted(Grabber);
    }

    public void Release() => Grabber.ReleaseObject();

    /// <summary>The host's GrabPlayerAddRPC for the body: it lists the grabber (ours by default).</summary>
    public void HostAdds(PhysGrabObject o, PhysGrabber grabber = null) => PhotonNetwork.ExecuteRpc(new Hashtable
    {
        [(byte)0] = o.GetComponent<PhotonView>().ViewID,
        [(byte)3] = "GrabPlayerAddRPC",
        [(byte)4] = new object[] { (grabber ?? Grabber).GetComponent<PhotonView>().ViewID },
    }, Host);

    /// <summary>Another player's grabber, on a view of its own.</summary>
    public PhysGrabber Remote()
    {
        var remote = Add<PhysGrabber>("Remote");
        remote.gameObject.AddComponent<PhotonView>().ViewID = _nextView++;
        return remote;
    }

    public static void Step(int count = 1)
    {
        for (int i = 0; i < count; i++)
        {
            PhotonNetwork.Time += Time.fixedDeltaTime;
            EngineLoop.RunFrame();
        }
    }

    /// <summary>The plugin's debug file as it stands (the plugin keeps it open).</summary>
    public static string DebugText()
    {
        if (!File.Exists(DebugFile.FilePath)) return "";
        using var stream = new FileStream(DebugFile.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }

    public void Dispose()
    {
        PhotonNetwork.LeaveRoom();
        Step();
        for (int i = 0; i < _settings.Length; i++) _settings[i].BoxedValue = _values[i];
        foreach (var go in _objects) UnityEngine.Object.Destroy(go);
        GameManager.instance = null;
        PlayerAvatar.instance = null;
        PlayerController.instance = null;
        StatsManager.instance = null;
        EngineLoop.RunFrame();
    }
}
