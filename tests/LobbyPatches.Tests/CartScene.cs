/*
 * Builds a small room for the cart tests, where we are player Me and Host is the other player. The
 * constructor enters the room and sets up the GameManager, PlayerAvatar and PhysGrabber singletons
 * on objects it makes, then runs one frame. Body and Cart build networked rigid bodies and give
 * each a first host state. HostState, Grab and Confirm then act as network traffic and player
 * input between calls to Steps, which moves the network clock and the engine forward one fixed
 * step at a time. Everything Make creates is kept in Made, and Dispose leaves the room, runs one
 * more frame, destroys those objects and clears the singletons and Photon's state.
 */
using LobbyPatches.Features.ZeroPingPhysics;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Tests;

/// <summary>A room we are in but don't host: our avatar and grabber, and bodies and carts as the host syncs them.</summary>
internal sealed class CartScene : IDisposable
{
    /// <summary>
    /// Host is the sender of every PhotonMessageInfo this class builds, and Me is the local player.
    /// </summary>
    public readonly Player Host = new(1, "host"), Me = new(2, "me");
    public readonly PlayerAvatar Avatar;
    public readonly PhysGrabber Grabber;
    /// <summary>
    /// Holds what Make creates and the cart's three physics materials, so Dispose can destroy them
    /// all; objects made by Child are not added here.
    /// </summary>
    public readonly List<UnityEngine.Object> Made = new();

    public CartScene()
    {
        PhotonNetwork.EnterRoom("carts", Me, Host);
        GameManager.instance = Make("GameManager").AddComponent<GameManager>();
        var me = Make("me");
        PlayerAvatar.instance = Avatar = me.AddComponent<PlayerAvatar>();
        (Avatar.isLocal, Avatar.photonView) = (true, me.AddComponent<PhotonView>());
        Avatar.photonView.ViewID = 901;
        // One component serves as PhysGrabber.instance, as the avatar's grabber and as the Grabber
        // field.
        PhysGrabber.instance = Avatar.physGrabber = Grabber = me.AddComponent<PhysGrabber>();
        (Grabber.isLocal, Grabber.playerAvatar, Grabber.physGrabPoint) = (true, Avatar, Make("grab point").transform);
        Avatar.localCamera = Make("camera").AddComponent<PlayerLocalCamera>();
        Steps(1);
    }

    public static Vector3 V(float x, float y, float z) => new(x, y, z);

    /// <summary>
    /// Yaw(90) turns forward (+z) into +x and +x into -z, and the cargo test's expected positions
    /// rely on that.
    /// </summary>
    public static Quaternion Yaw(float degrees) => Quaternion.Euler(0f, degrees, 0f);

    public GameObject Make(string name)
    {
        var go = new GameObject(name);
        Made.Add(go);
        return go;
    }

    /// <summary>Frames of one fixed step, the network clock running.</summary>
    public static void Steps(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // The network clock moves before each frame, so every frame sees a later
            // PhotonNetwork.Time; the tests count each step as 0.02 s.
            PhotonNetwork.Time += Time.fixedDeltaTime;
            EngineLoop.RunFrame();
        }
    }

    /// <summary>
    /// Makes a 2 kg body with a 0.3 m box at the given point, its PhotonTransformView sharing the
    /// same Rigidbody, then sends a host state at that same point so the host and the local copy
    /// start together.
    /// </summary>
    public PhysGrabObject Body(string name, Vector3 at)
    {
        var go = Make(name);
        go.transform.position = at;
        var o = go.AddComponent<PhysGrabObject>();
        o.photonTransformView = go.AddComponent<PhotonTransformView>();
        o.photonTransformView.rb = o.rb = go.AddComponent<Rigidbody>();
        o.massOriginal = o.rb.mass = 2f;
        go.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
        HostState(o, at);
        return o;
    }

    /// <summary>Another player's body, tumbling.</summary>
    public PlayerTumble Tumbling(PhysGrabObject body)
    {
        // The tumbling PlayerTumble gets its own avatar on a separate object, and that avatar is
        // tumbling too.
        body.isPlayer = true;
        var tumble = body.gameObject.AddComponent<PlayerTumble>();
        tumble.isTumbling = true;
        tumble.playerAvatar = Make("them").AddComponent<PlayerAvatar>();
        (tumble.playerAvatar.isTumbling, tumble.playerAvatar.playerName) = (true, "them");
        return tumble;
    }

    public PhysGrabCart Cart(Vector3 at)
    {
        var o = Body("cart", at);
        o.isCart = true;
        // Cart is built on Body, so it starts at 2 kg and is raised to 20 here; the tests' 22 kg
        // is this plus one 2 kg crate.
        o.massOriginal = o.rb.mass = 20f;
        var cart = o.physGrabCart = o.gameObject.AddComponent<PhysGrabCart>();
        (cart.physGrabObject, cart.rb) = (o, o.rb);
        // Body's box also serves as the cart's only capsule collider, and the tests read its
        // sharedMaterial to tell the cart's mode.
        cart.capsuleColliders.Add(o.GetComponent<BoxCollider>());
        Made.AddRange([cart.physMaterialNormal = new(), cart.physMaterialSlippery = new(), cart.physMaterialALilSlippery = new()]);
        // inCart is a 1 × 1 × 1.5 m box centred 0.5 m up, so it spans x from -0.5 to 0.5 around
        // the cart.
        cart.inCart = Child(o, "in cart", new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 1.5f)).transform;
        cart.cartInside.Add(Child(o, "floor", Vector3.zero, new Vector3(1f, 0.1f, 1.5f)));
        // The handle sits 1 m up and 1 m back, at the point V(0, 1, -1) where the tests grab the
        // cart.
        var handle = Child(o, "handle", new Vector3(0f, 1f, -1f), new Vector3(1f, 0.2f, 0.2f));
        cart.physGrabObjectGrabArea = handle.gameObject.AddComponent<PhysGrabObjectGrabArea>();
        cart.physGrabObjectGrabArea.grabAreas.Add(new PhysGrabObjectGrabArea.GrabArea { grabAreaColliders = { handle } });
        return cart;
    }

    public static BoxCollider Child(Component parent, string name, Vector3 local, Vector3 size)
    {
        var go = new GameObject(name);
        // The object is parented with worldPositionStays false before localPosition is set, so the
        // given position is taken in the parent's frame.
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    /// <summary>The host's state of a body arriving, sent now on the network's clock.</summary>
    public void HostState(PhysGrabObject o, Vector3 position, Quaternion? rotation = null)
    {
        // A reading stream (write false) over the host's values in order: position, rotation
        // (identity when none is given), two zero vectors and three false flags.
        var stream = new PhotonStream(false, [position, rotation ?? Quaternion.identity, Vector3.zero, Vector3.zero, false, false, false]);
        // The stamp is network time in milliseconds, but always at least one above the last stamp:
        // two calls at 1.000 s give 1000 and then 1001, so both states keep their order.
        _stamp = Math.Max(_stamp + 1, (int)(PhotonNetwork.Time * 1000));
        o.photonTransformView.OnPhotonSerializeView(stream, new PhotonMessageInfo(Host, _stamp, null));
    }

    private int _stamp;

    /// <summary>Our grabber takes hold of a body at a point.</summary>
    public void Grab(PhysGrabObject o, Vector3 point)
    {
        // The puller and the grab point start at the same spot, so there is no pull until a test
        // moves the puller.
        Grabber.physGrabPointPullerPosition = Grabber.physGrabPoint.position = point;
        (Grabber.grabbed, Grabber.grabbedPhysGrabObject) = (true, o);
        // Only our side of the grab happens here; the host's answer comes from Confirm.
        o.GrabStarted(Grabber);
    }

    /// <summary>The host's answer to our grab.</summary>
    public void Confirm(PhysGrabObject o) => o.GrabPlayerAddRPC(Avatar.photonView.ViewID, new PhotonMessageInfo(Host, 0, null));

    private static string DebugPath => LobbyPatches.Core.DebugFile.FilePath;

    /// <summary>
    /// Gives 0 when the log file does not exist yet.
    /// </summary>
    public static long DebugLength() => File.Exists(DebugPath) ? new FileInfo(DebugPath).Length : 0;

    /// <summary>What the debug log has had written to it since it was this long.</summary>
    public static string DebugSince(long length)
    {
        // FileShare.ReadWrite lets this open succeed while another handle still has the file open
        // for writing.
        using var file = new FileStream(DebugPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = length };
        return new StreamReader(file).ReadToEnd();
    }

    public void Dispose()
    {
        // The room is left and one frame runs before anything is destroyed; Photon's static state
        // is reset last.
        PhotonNetwork.LeaveRoom();
        Steps(1);
        foreach (var made in Made) UnityEngine.Object.Destroy(made);
        GameManager.instance = null;
        PlayerAvatar.instance = null;
        PhysGrabber.instance = null;
        PhotonNetwork.Reset();
    }
}
