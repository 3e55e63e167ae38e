// Stand-in for Photon PUN's PhotonNetwork: the local client's view of the room, in one process.
//
// Stand-in-only API (the example and tests play the network with it):
//   EnterRoom(string name, Player local, Player master = null)  local client is in a new room with `local` (master: `master` ?? `local`); no callbacks
//   AddPlayer(Player player)                   a remote player joins: OnPlayerEnteredRoom
//   RemovePlayer(Player player)                a player leaves: OnPlayerLeftRoom, then if it was the master the lowest actor left becomes master (OnMasterClientSwitched)
//   SwitchMasterClient(Player newMaster)       the server makes `newMaster` the master: OnMasterClientSwitched
//   LeaveRoom()                                the local client is out of the room
//   ReceivePlayerProperties(Player, Hashtable) a player's property change arrives: merged (null removes), OnPlayerPropertiesUpdate
//   ReceiveRoomProperties(Hashtable)           a room property change arrives: merged (null removes), OnRoomPropertiesUpdate
//   ExecuteRpc(Hashtable rpcData, Player sender)  an RPC arrives (Photon's own entry point, see there for the keys)
//   Ping, Time, SerializationRate, PhotonServerSettings   settable
//   SentRpcs, SentPlayerProperties             what the local client sent (PhotonView.RPC, Player.SetCustomProperties)
//   Reset()                                    out of the room, clock and records cleared, views forgotten; callback targets stay
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static partial class PhotonNetwork
{
    public static Room CurrentRoom { get; private set; }
    public static Player LocalPlayer { get; private set; } = new(1);
    public static bool InRoom => CurrentRoom != null;
    public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
    public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
    public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : Array.Empty<Player>();
    public static Player[] PlayerListOthers => PlayerList.Where(p => p != LocalPlayer).ToArray();
    public static double Time { get; set; }
    public static int SerializationRate { get; set; } = 10;
    public static ServerSettings PhotonServerSettings { get; set; } = new();
    public static int Ping;
    public static int GetPing() => Ping;

    public static readonly List<SentRpc> SentRpcs = new();
    public static readonly List<(Player Player, Hashtable Properties)> SentPlayerProperties = new();

    private static readonly List<object> CallbackTargets = new();
    internal static readonly Dictionary<int, PhotonView> Views = new();

    public static void AddCallbackTarget(object target)
    {
        if (!CallbackTargets.Contains(target)) CallbackTargets.Add(target);
    }

    public static void RemoveCallbackTarget(object target) => CallbackTargets.Remove(target);

    public static PhotonView GetPhotonView(int viewID) => Views.TryGetValue(viewID, out var view) ? view : null;

    // rpcData as Photon sends it: view id under key 0 (int), send time under key 2 (int ms, else now),
    // method name under key 3 or its index in PhotonServerSettings.RpcList under key 5 (byte), parameters under key 4.
    // Invokes the method on every component of the view's object that has one; a trailing PhotonMessageInfo is filled in.
    // An index that isn't in the list is dropped, as Photon does.
    public static void ExecuteRpc(Hashtable rpcData, Player sender)
    {
        if (rpcData == null || rpcData[(byte)0] is not int viewId) return;
        PhotonView view = GetPhotonView(viewId);
        if (!view) return;
        string name = rpcData[(byte)3] as string;
        if (rpcData[(byte)5] is byte index)
        {
            if (index >= PhotonServerSettings.RpcList.Count) return;
            name = PhotonServerSettings.RpcList[index];
        }
        object[] args = rpcData[(byte)4] as object[] ?? Array.Empty<object>();
        int sent = rpcData[(byte)2] is int stamp ? stamp : (int)(long)(Time * 1000);
        var info = new PhotonMessageInfo(sender, sent, view);
        // The view's own object only (the engine stand-in offers GetComponentsInChildren, not GetComponents).
        foreach (MonoBehaviour component in view.GetComponentsInChildren<MonoBehaviour>(true).Where(c => c.gameObject == view.gameObject))
        {
            foreach (MethodInfo method in component.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (method.Name != name) continue;
                ParameterInfo[] ps = method.GetParameters();
                if (ps.Length == args.Length) method.Invoke(component, args);
                else if (ps.Length == args.Length + 1 && ps[^1].ParameterType == typeof(PhotonMessageInfo)) method.Invoke(component, args.Append(info).ToArray());
                else continue;
                break;
            }
        }
    }

    public static Room EnterRoom(string name, Player local, Player master = null)
    {
        LocalPlayer = local;
        CurrentRoom = new Room(name);
        CurrentRoom.Players[local.ActorNumber] = local;
        if (master != null) CurrentRoom.Players[master.ActorNumber] = master;
        CurrentRoom.MasterClientId = (master ?? local).ActorNumber;
        return CurrentRoom;
    }

    public static void AddPlayer(Player player)
    {
        CurrentRoom.Players[player.ActorNumber] = player;
        Callbacks(c => c.OnPlayerEnteredRoom(player));
    }

    public static void RemovePlayer(Player player)
    {
        CurrentRoom.Players.Remove(player.ActorNumber);
        Callbacks(c => c.OnPlayerLeftRoom(player));
        if (player.ActorNumber == CurrentRoom.MasterClientId && CurrentRoom.Players.Count > 0)
            SwitchMasterClient(PlayerList[0]);
    }

    public static void SwitchMasterClient(Player newMaster)
    {
        CurrentRoom.MasterClientId = newMaster.ActorNumber;
        Callbacks(c => c.OnMasterClientSwitched(newMaster));
    }

    public static void LeaveRoom() => CurrentRoom = null;

    public static void ReceivePlayerProperties(Player player, Hashtable changed)
    {
        Merge(player.CustomProperties, changed);
        Callbacks(c => c.OnPlayerPropertiesUpdate(player, changed));
    }

    public static void ReceiveRoomProperties(Hashtable changed)
    {
        Merge(CurrentRoom.CustomProperties, changed);
        Callbacks(c => c.OnRoomPropertiesUpdate(changed));
    }

    public static void Reset()
    {
        CurrentRoom = null;
        LocalPlayer = new Player(1);
        Time = 0;
        Ping = 0;
        SerializationRate = 10;
        PhotonServerSettings = new ServerSettings();
        SentRpcs.Clear();
        SentPlayerProperties.Clear();
        Views.Clear();
    }

    internal static void Merge(Hashtable into, Hashtable changed)
    {
        foreach (var pair in changed)
        {
            if (pair.Value == null) into.Remove(pair.Key);
            else into[pair.Key] = pair.Value;
        }
    }

    // A copy, so a callback may add or remove targets.
    private static void Callbacks(Action<IInRoomCallbacks> call)
    {
        foreach (var target in CallbackTargets.ToArray())
            if (target is IInRoomCallbacks callbacks) call(callbacks);
    }
}
