// Stand-in for the game's NetworkManager: the room-level actions src/ patches or calls, recorded for a test to read.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;
    // Set by the example or a test once a level has been loading too long.
    public bool stuckInLoading;
    // True once the local player has left the room (kicked, or leaving a stuck load).
    public bool leftRoom;
    public List<Player> kickedPlayers = new();
    public List<Player> bannedPlayers = new();

    public bool StuckInLoading() => stuckInLoading;

    // Esc while stuck loading leaves the room.
    public void Update()
    {
        if (StuckInLoading() && Input.GetKeyDown(KeyCode.Escape)) TriggerLeavePhotonRoomForcedStuckInLoading();
    }

    public void TriggerLeavePhotonRoomForcedStuckInLoading() => leftRoom = true;

    // Event 199 is the host's kick: the local player leaves the room.
    public void OnEventReceivedCustom(EventData photonEvent)
    {
        if (photonEvent.Code == 199) leftRoom = true;
    }

    public void KickPlayer(Player _player) => kickedPlayers.Add(_player);

    public void BanPlayer(Player _player) => bannedPlayers.Add(_player);
}
