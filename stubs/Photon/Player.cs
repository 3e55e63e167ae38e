// Stand-in for Photon Realtime's Player, Room and IInRoomCallbacks: who is in the room, their
// custom properties, and the room callbacks PhotonNetwork's stand-in helpers raise.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime;

public partial class Player
{
    public Player(int actorNumber, string nickName = "", string userId = null)
    {
        ActorNumber = actorNumber;
        NickName = nickName;
        UserId = userId;
    }

    public int ActorNumber { get; }
    public string NickName { get; set; }
    public string UserId { get; set; }
    public Hashtable CustomProperties { get; } = new();
    public bool IsLocal => PhotonNetwork.LocalPlayer == this;
    public bool IsMasterClient => PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;

    // In a room: recorded in PhotonNetwork.SentPlayerProperties, then applied as the server's echo
    // would be (merged, OnPlayerPropertiesUpdate). Out of a room only merged.
    public bool SetCustomProperties(Hashtable propertiesToSet)
    {
        if (!PhotonNetwork.InRoom)
        {
            PhotonNetwork.Merge(CustomProperties, propertiesToSet);
            return true;
        }
        var sent = new Hashtable();
        foreach (var pair in propertiesToSet) sent[pair.Key] = pair.Value;
        PhotonNetwork.SentPlayerProperties.Add((this, sent));
        PhotonNetwork.ReceivePlayerProperties(this, sent);
        return true;
    }
}

public partial class Room
{
    public Room(string name) => Name = name;

    public string Name { get; }
    public Dictionary<int, Player> Players { get; } = new();
    public int PlayerCount => Players.Count;
    public int MasterClientId { get; set; }
    public Hashtable CustomProperties { get; } = new();

    public Player GetPlayer(int id) => Players.TryGetValue(id, out var player) ? player : null;
}

public interface IInRoomCallbacks
{
    void OnPlayerEnteredRoom(Player newPlayer);
    void OnPlayerLeftRoom(Player otherPlayer);
    void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
    void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
    void OnMasterClientSwitched(Player newMasterClient);
}
