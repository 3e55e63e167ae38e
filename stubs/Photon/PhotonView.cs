// Stand-in for Photon PUN's PhotonView: a networked object's id and owner, and the RPCs it sends.
// RPC only records the send in PhotonNetwork.SentRpcs; delivering it anywhere is the test's part.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public enum RpcTarget { All, Others, MasterClient }

public sealed record SentRpc(PhotonView View, string MethodName, RpcTarget Target, object[] Parameters);

public partial class PhotonView : MonoBehaviour
{
    private int viewId;

    // Setting the id registers the view, as PUN does, so PhotonView.Find and ExecuteRpc reach it.
    public int ViewID
    {
        get => viewId;
        set
        {
            if (PhotonNetwork.Views.TryGetValue(viewId, out var old) && old == this) PhotonNetwork.Views.Remove(viewId);
            viewId = value;
            if (value != 0) PhotonNetwork.Views[value] = this;
        }
    }

    // Null for an object of the room (no owner); the master client controls those.
    public Player Owner { get; set; }
    public int OwnerActorNr => Owner?.ActorNumber ?? 0;
    // Out of a room everything is the local client's.
    public bool IsMine => !PhotonNetwork.InRoom || (Owner ?? PhotonNetwork.MasterClient) == PhotonNetwork.LocalPlayer;

    public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

    public void RPC(string methodName, RpcTarget target, params object[] parameters)
        => PhotonNetwork.SentRpcs.Add(new SentRpc(this, methodName, target, parameters));

    public void OnDestroy() => ViewID = 0;
}
