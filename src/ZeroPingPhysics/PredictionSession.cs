using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Every object this client is simulating: lookup, iteration and the end of a round.
    ///
    /// Lookups run often, so they are dictionary hits rather than scans.
    /// </summary>
    internal sealed class PredictionSession
    {
        /// <summary>The same bodies, keyed by object, view and rigidbody.</summary>
        private readonly Dictionary<PhysGrabObject, PredictedBody> _byObject = new();
        /// <summary>
        /// All three maps hold the same bodies. Add writes all three and RemoveEnded clears all
        /// three.
        /// </summary>
        private readonly Dictionary<PhotonTransformView, PredictedBody> _byView = new();
        private readonly Dictionary<Rigidbody, PredictedBody> _byRigidbody = new();

        /// <summary>Enumerated every fixed step, so held in a list rather than read out of the dictionaries.</summary>
        private readonly List<PredictedBody> _bodies = new();

        /// <summary>Which collider pairs have their collisions ignored.</summary>
        internal readonly IgnoredPairs<Collider> CollisionPairs = new(new PhysicsCollisions());

        /// <summary>Snapshot before iterating and mutating.</summary>
        internal IReadOnlyList<PredictedBody> Bodies => _bodies;

        /// <summary>
        /// Ended bodies stay in the maps until RemoveEnded, so every lookup filters them out.
        /// </summary>
        internal PredictedBody Get(PhysGrabObject o) =>
            o is not null && _byObject.TryGetValue(o, out PredictedBody body) && !body.Ended ? body : null;

        internal PredictedBody Get(PhotonTransformView view) =>
            view is not null && _byView.TryGetValue(view, out PredictedBody body) && !body.Ended ? body : null;

        internal PredictedBody Get(Rigidbody rb) =>
            rb is not null && _byRigidbody.TryGetValue(rb, out PredictedBody body) && !body.Ended ? body : null;

        internal void Add(PredictedBody body)
        {
            // A newer body for the same object, view or rigidbody replaces the mapping. The older
            // body stays in the list until it ends.
            _byObject[body.Object] = body;
            _byView[body.View] = body;
            _byRigidbody[body.Rb] = body;
            _bodies.Add(body);
        }

        /// <summary>Removes ended bodies from the list and from the dictionaries in one pass.</summary>
        internal void RemoveEnded()
        {
            // Walked backwards, so RemoveAt does not shift entries that are still to be visited.
            for (int i = _bodies.Count - 1; i >= 0; i--)
            {
                PredictedBody body = _bodies[i];
                if (!body.Ended)
                    continue;

                _bodies.RemoveAt(i);
                // A mapping is removed only while it still points to this body, so a newer body
                // that replaced it keeps its entry. The is not null checks compare by reference,
                // so a destroyed object's key is still found.
                if (body.Object is not null && _byObject.TryGetValue(body.Object, out PredictedBody byObject) && byObject == body)
                    _byObject.Remove(body.Object);
                if (body.View is not null && _byView.TryGetValue(body.View, out PredictedBody byView) && byView == body)
                    _byView.Remove(body.View);
                if (body.Rb is not null && _byRigidbody.TryGetValue(body.Rb, out PredictedBody byRigidbody) && byRigidbody == body)
                    _byRigidbody.Remove(body.Rb);
            }
        }

        /// <summary>
        /// Ends everything, each step of it independent of the others.
        ///
        /// GunShots are cleared before the bodies.
        /// </summary>
        internal void End(Action<string, Exception> report)
        {
            Try(nameof(GunShots), GunShots.EndSession, report);

            foreach (PredictedBody body in _bodies)
                Try(nameof(PredictedBody.End), () => body.End(snap: false), report);

            _bodies.Clear();
            _byObject.Clear();
            _byView.Clear();
            _byRigidbody.Clear();

            // After the bodies.
            Try(nameof(CollisionPairs), CollisionPairs.Clear, report);
        }

        /// <summary>
        /// A failing step is reported, and the steps after it still run.
        /// </summary>
        private static void Try(string site, Action action, Action<string, Exception> report)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                report(site, e);
            }
        }
    }
}
