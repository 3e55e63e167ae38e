// Stand-in for Photon PUN: first-layer type skeleton, filled in by the files beside it.
namespace Photon.Pun
{
    public static class PhotonNetwork { public static void ExecuteRpc() { } /*SIGNATURE?*/ }
    public class PhotonView : UnityEngine.MonoBehaviour { }
    public class MonoBehaviourPun : UnityEngine.MonoBehaviour { }
    public struct PhotonMessageInfo { }
    public class PhotonStream { }
}
namespace Photon.Realtime
{
    public class Player { }
    public class Room { }
    public interface IInRoomCallbacks { }
}
namespace ExitGames.Client.Photon
{
    public class EventData { }
    public class Hashtable : System.Collections.Generic.Dictionary<object, object> { }
}
/// <summary>Stand-in for the game's PhotonTransformView.</summary>
public class PhotonTransformView : Photon.Pun.MonoBehaviourPun { public void OnPhotonSerializeView() { } /*SIGNATURE?*/ }
