using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Ignore-collision claims on pairs of colliders, shared among owners. A pair goes
/// back to colliding once its last owner releases it and the two no longer overlap.
/// </summary>
/// <typeparam name="T">The collider handle of the collision world.</typeparam>
internal sealed class IgnoredPairs<T> where T : class
{
    /// <summary>
    /// An overlap at or below this counts as cleared and lets the pair collide again.
    /// </summary>
    internal const float MaxDepth = 0.02f;
    private readonly ICollisionWorld<T> _world;
    private readonly Dictionary<Pair, List<object>> _owners = new(PairComparer.Instance);
    private readonly Dictionary<object, List<Pair>> _claims = new();
    private readonly List<Pair> _scratch = new();

    internal IgnoredPairs(ICollisionWorld<T> world)
    {
        _world = world;
    }

    internal int Count => _owners.Count;

    /// <summary>Pairs with no owner left that still wait for their overlap to clear.</summary>
    internal int Waiting
    {
        get
        {
            int waiting = 0;
            foreach (List<object> owners in _owners.Values) { if (owners.Count == 0) { waiting++; } }
            return waiting;
        }
    }

    /// <summary>
    /// Claims the pair for this owner; the first claimant turns their collision off.
    /// Returns false when either collider is gone, or when the pair was already ignored
    /// by something else.
    /// </summary>
    internal bool Claim(object owner, T a, T b)
    {
        if (!_world.Exists(a) || !_world.Exists(b)) { return false; }

        Pair pair = new(a, b);
        if (!_owners.TryGetValue(pair, out List<object> owners))
        {
            if (_world.Ignored(a, b)) { return false; } // a pair ignored by the scene itself is never restored here

            _world.SetIgnored(a, b, true);
            // The list starts empty and gets its owner below. Only TryRestore removes the pair
            // from _owners.
            owners = new List<object>(1);
            _owners.Add(pair, owners);
        }

        // Claiming twice as the same owner changes nothing and still succeeds.
        if (owners.Contains(owner)) { return true; }

        owners.Add(owner);
        if (!_claims.TryGetValue(owner, out List<Pair> mine)) { _claims[owner] = mine = new List<Pair>(); }

        mine.Add(pair);
        return true;
    }

    /// <summary>Drops what this owner claimed. Returns how many pairs still overlap and wait to be restored.</summary>
    internal int Release(object owner)
    {
        if (!_claims.TryGetValue(owner, out List<Pair> mine)) { return 0; }

        // The owner's claims are dropped before its pairs are walked.
        _claims.Remove(owner);
        int deferred = 0;
        foreach (Pair pair in mine)
        {
            if (!_owners.TryGetValue(pair, out List<object> others)) { continue; }

            others.Remove(owner);
            // A deferred pair stays in _owners with an empty list until Tick restores it.
            if (others.Count == 0 && !TryRestore(pair)) { deferred++; }
        }
        return deferred;
    }

    /// <summary>Restores every unowned pair whose overlap has cleared.</summary>
    internal void Tick()
    {
        _scratch.Clear();
        // Collected first because TryRestore removes entries from _owners, which cannot change
        // while it is enumerated.
        foreach (KeyValuePair<Pair, List<object>> entry in _owners) { if (entry.Value.Count == 0) { _scratch.Add(entry.Key); } }

        foreach (Pair pair in _scratch) { TryRestore(pair); }
    }

    /// <summary>Restores every pair that still exists and forgets all claims.</summary>
    internal void Clear()
    {
        foreach (Pair pair in _owners.Keys)
        {
            // Unlike TryRestore, this restores pairs that still overlap.
            if (_world.Exists(pair.A) && _world.Exists(pair.B)) { _world.SetIgnored(pair.A, pair.B, false); }
        }

        _owners.Clear();
        _claims.Clear();
    }

    private bool TryRestore(Pair pair)
    {
        bool exists = _world.Exists(pair.A) && _world.Exists(pair.B);
        // A pair with a vanished collider is forgotten without touching the world.
        if (exists && _world.Overlap(pair.A, pair.B) > MaxDepth) { return false; }

        if (exists) { _world.SetIgnored(pair.A, pair.B, false); }

        _owners.Remove(pair);
        return true;
    }

    private readonly struct Pair
    {
        internal readonly T A, B;
        internal Pair(T a, T b) { A = a; B = b; }
    }

    // Unordered and reference-identity.
    private sealed class PairComparer : IEqualityComparer<Pair>
    {
        internal static readonly PairComparer Instance = new();
        /// <summary>
        /// Either order of the same two references matches.
        /// </summary>
        public bool Equals(Pair x, Pair y) => ReferenceEquals(x.A, y.A) && ReferenceEquals(x.B, y.B)
            || ReferenceEquals(x.A, y.B) && ReferenceEquals(x.B, y.A);

        /// <summary>
        /// XOR hashes both orders the same, and identity hashes agree with the reference
        /// comparison.
        /// </summary>
        public int GetHashCode(Pair p) => RuntimeHelpers.GetHashCode(p.A) ^ RuntimeHelpers.GetHashCode(p.B);
    }
}
