using System.Collections.Generic;

namespace LobbyPatches.Features.Spectators.Logic;

/// <summary>
/// Plain per-player values, so the graph never touches avatars.
/// </summary>
internal readonly struct SpectatorSnapshot
{
    internal readonly int Actor;

    internal readonly bool IsLocal;

    internal readonly bool Dead;

    // The published target, null when nothing is published for this player.
    internal readonly object Published;

    // Whether this player's death head is being spectated.
    internal readonly bool SteeringHead;

    internal SpectatorSnapshot(int actor, bool isLocal, bool dead, object published = null, bool steeringHead = false)
    {
        Actor = actor;
        IsLocal = isLocal;
        Dead = dead;
        Published = published;
        SteeringHead = steeringHead;
    }
}

// Who is spectating whom. Players are given by index; an actor number of
// SpectateGraph.NoActor means there is none.
internal sealed class SpectateGraph
{
    internal const int NoActor = -1;

    private readonly List<int> _dead = new List<int>();

    private readonly Dictionary<int, int> _targetBySpectator = new Dictionary<int, int>();

    private readonly Dictionary<int, int> _indexByActor = new Dictionary<int, int>();

    // Remote dead players.
    internal IReadOnlyList<int> Dead
    {
        get
        {
            return _dead;
        }
    }

    /// <summary>
    /// Returns -1 when the spectator has no known target.
    /// </summary>
    internal int TargetOf(int spectator)
    {
        return _targetBySpectator.TryGetValue(spectator, out int target) ? target : -1;
    }

    /// <summary>
    /// Rebuilds all results. A dead remote player without an actor number still counts in Dead but
    /// gets no target.
    /// </summary>
    internal void Build(IReadOnlyList<SpectatorSnapshot> players, bool guessUnmodded)
    {
        _dead.Clear();
        _targetBySpectator.Clear();
        _indexByActor.Clear();

        int alive = 0;
        int lastAlive = NoActor;
        for (int i = 0; i < players.Count; i++)
        {
            SpectatorSnapshot player = players[i];
            if (player.Actor == NoActor)
            {
                continue;
            }

            // If two players share an actor number, the later index wins.
            _indexByActor[player.Actor] = i;
            if (!player.Dead)
            {
                alive++;
                lastAlive = player.Actor;
            }
        }

        // A guess needs the alive side to be unambiguous: one alive player, and dead
        // bodies to implicate. Several alive modded players can't be told apart.
        int guess = alive == 1 && guessUnmodded ? lastAlive : NoActor;
        for (int i = 0; i < players.Count; i++)
        {
            SpectatorSnapshot player = players[i];
            if (!player.Dead)
            {
                continue;
            }

            if (!player.IsLocal)
            {
                _dead.Add(i);
            }

            if (player.Actor == NoActor)
            {
                continue;
            }

            int target;
            // A published int always beats a guess. Publishing NoActor therefore means watching no
            // one, and is never guessed over.
            if (player.Published is int published)
            {
                target = published;
            }
            else if (player.SteeringHead)
            {
                continue;
            }
            else
            {
                target = guess;
            }

            // Unknown actors and self-targets are dropped.
            if (target == NoActor || target == player.Actor || !_indexByActor.TryGetValue(target, out int index))
            {
                continue;
            }

            _targetBySpectator[i] = index;
        }
    }
}
