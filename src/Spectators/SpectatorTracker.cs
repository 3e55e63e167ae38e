/*
 * Works out which player each dead player is spectating and offers that both per target and per
 * spectator. Update publishes the local spectate target's actor number every 0.2 s. Every 0.25 s
 * it rebuilds the maps from snapshots of all avatars, which SpectateGraph turns into index pairs.
 * Avatars and Snapshots are filled together, so a graph index maps straight back to an avatar.
 * Clear withdraws the published value and drops all gathered state.
 */
using System.Collections.Generic;
using LobbyPatches.Features.Spectators.Logic;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.Spectators;

internal static class SpectatorTracker
{
    private const float PublishInterval = 0.2f;

    private const float RefreshInterval = 0.25f;

    /// <summary>
    /// Network property carrying each player's spectate target as an actor number; Refresh reads it
    /// for every player.
    /// </summary>
    private static readonly PublishedProperty Property =
        new PublishedProperty("LobbyPatches.spectating");

    private static readonly Dictionary<int, List<PlayerAvatar>> SpectatorsByTarget = new();

    private static readonly Dictionary<PlayerAvatar, PlayerAvatar> TargetBySpectator = new();

    private static readonly SpectateGraph Graph = new SpectateGraph();

    // The graph works on per-player snapshots rather than avatars.
    private static readonly List<PlayerAvatar> Avatars = new List<PlayerAvatar>();

    private static readonly List<SpectatorSnapshot> Snapshots = new List<SpectatorSnapshot>();

    private static readonly List<PlayerAvatar> Dead = new List<PlayerAvatar>();

    /// <summary>
    /// Shared result for targets with no spectators, handed out read-only.
    /// </summary>
    private static readonly List<PlayerAvatar> Empty = new List<PlayerAvatar>();

    private static float _publishTimer;

    private static float _refreshTimer;

    internal static void Update(float deltaTime)
    {
        _publishTimer -= deltaTime;
        if (_publishTimer <= 0f)
        {
            _publishTimer = PublishInterval;
            // When not following a player this publishes NoActor (-1). The graph reads that as no
            // target rather than falling back to a guess.
            Property.Publish(ActorNumber(LocalSpectateTarget()));
        }

        _refreshTimer -= deltaTime;
        if (_refreshTimer <= 0f)
        {
            _refreshTimer = RefreshInterval;
            Refresh();
        }
    }

    internal static void Clear()
    {
        Property.Withdraw();
        SpectatorsByTarget.Clear();
        TargetBySpectator.Clear();
        Avatars.Clear();
        Snapshots.Clear();
        Dead.Clear();
    }

    internal static IReadOnlyList<PlayerAvatar> GetSpectators(PlayerAvatar target)
    {
        int actor = ActorNumber(target);
        // An avatar without a Photon owner has no actor number, so it never has spectators.
        if (actor == SpectateGraph.NoActor || !SpectatorsByTarget.TryGetValue(actor, out List<PlayerAvatar> list))
        {
            return Empty;
        }

        // This is the live list. Its contents are cleared and refilled by the next Refresh.
        return list;
    }

    internal static int CountFor(PlayerAvatar target)
    {
        return GetSpectators(target).Count;
    }

    internal static IReadOnlyList<PlayerAvatar> DeadPlayers
    {
        get
        {
            return Dead;
        }
    }

    // Who a spectator is following right now.
    internal static PlayerAvatar TargetOf(PlayerAvatar spectator)
    {
        if (!spectator || !TargetBySpectator.TryGetValue(spectator, out PlayerAvatar target))
        {
            return null;
        }

        // A destroyed target is returned as a real null rather than a destroyed Unity object.
        return target ? target : null;
    }

    internal static PlayerAvatar LocalSpectateTarget()
    {
        SpectateCamera camera = SpectateCamera.instance;
        // Only a camera in the player-following state counts; any other state gives null.
        if (!camera || !camera.CheckState(SpectateCamera.State.Player))
        {
            return null;
        }

        return camera.player ? camera.player : null;
    }

    private static int ActorNumber(PlayerAvatar avatar)
    {
        if (!avatar || !avatar.photonView || avatar.photonView.Owner == null)
        {
            return SpectateGraph.NoActor;
        }

        return avatar.photonView.Owner.ActorNumber;
    }

    private static void Refresh()
    {
        // Lists are emptied but kept per actor, so each target's list object is reused across
        // refreshes.
        foreach (List<PlayerAvatar> list in SpectatorsByTarget.Values)
        {
            list.Clear();
        }

        TargetBySpectator.Clear();
        Dead.Clear();

        Avatars.Clear();
        Snapshots.Clear();

        // Outside a room or without a GameDirector all results stay empty.
        if (!PhotonNetwork.InRoom || !GameDirector.instance)
        {
            return;
        }

        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            if (!avatar || !avatar.photonView)
            {
                continue;
            }

            Avatars.Add(avatar);
            // isDisabled stands for dead. The death-head flag makes the graph skip a player who
            // publishes nothing instead of guessing.
            Snapshots.Add(new SpectatorSnapshot(
                ActorNumber(avatar),
                avatar.isLocal,
                avatar.isDisabled,
                Property.Read(avatar.photonView.Owner),
                avatar.playerDeathHead && avatar.playerDeathHead.spectated));
        }

        // The graph guesses targets for players who publish nothing only when the config allows
        // it.
        Graph.Build(Snapshots, SpectatorsFeature.GuessUnmodded.Value);

        foreach (int index in Graph.Dead)
        {
            Dead.Add(Avatars[index]);
        }

        for (int spectatorIndex = 0; spectatorIndex < Avatars.Count; spectatorIndex++)
        {
            int targetIndex = Graph.TargetOf(spectatorIndex);
            // A negative index means this player follows no one.
            if (targetIndex < 0)
            {
                continue;
            }

            TargetBySpectator[Avatars[spectatorIndex]] = Avatars[targetIndex];

            // Keyed by actor number so GetSpectators finds the list from the target's owner.
            int actor = Snapshots[targetIndex].Actor;
            if (!SpectatorsByTarget.TryGetValue(actor, out List<PlayerAvatar> list))
            {
                SpectatorsByTarget[actor] = list = new List<PlayerAvatar>();
            }

            list.Add(Avatars[spectatorIndex]);
        }
    }
}
