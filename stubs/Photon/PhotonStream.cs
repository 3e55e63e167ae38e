// Stand-in for Photon PUN's PhotonStream, PhotonMessageInfo and ServerSettings: what a serialized
// state or an RPC arrives with. A reading stream hands out the values it was made with, in order.
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun;

public partial class PhotonStream
{
    private readonly Queue<object> data;

    public PhotonStream(bool write, object[] incomingData)
    {
        IsWriting = write;
        data = new Queue<object>(incomingData ?? new object[0]);
    }

    public bool IsWriting { get; }
    public void SendNext(object obj) => data.Enqueue(obj);
    public object ReceiveNext() => data.Dequeue();
    public object[] ToArray() => data.ToArray();
}

public struct PhotonMessageInfo
{
    public readonly Player Sender;
    public readonly PhotonView photonView;
    public readonly int SentServerTimestamp;

    public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
    {
        Sender = player;
        SentServerTimestamp = timestamp;
        photonView = view;
    }

    // The timestamp is milliseconds on the server's wrapping clock.
    public double SentServerTime => (uint)SentServerTimestamp / 1000.0;
}

// The RPC names a method index (key 5 of an RPC) stands for.
public class ServerSettings
{
    public List<string> RpcList = new();
}
