using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Collision queries against Unity's physics: whether a collider still exists, whether
    /// a pair ignores each other, and how deep two colliders currently overlap.
    /// </summary>
    internal sealed class PhysicsCollisions : ICollisionWorld<Collider>
    {
        /// <summary>
        /// Unity's bool conversion is false for a destroyed collider as well as for null.
        /// </summary>
        public bool Exists(Collider collider) { return collider; }
        public bool Ignored(Collider a, Collider b) { return Physics.GetIgnoreCollision(a, b); }
        public void SetIgnored(Collider a, Collider b, bool ignored) { Physics.IgnoreCollision(a, b, ignored); }

        public float Overlap(Collider a, Collider b)
        {
            // Disabled or inactive colliders count as not overlapping, and are never passed to the
            // physics query.
            if (!a.enabled || !b.enabled || !a.gameObject.activeInHierarchy || !b.gameObject.activeInHierarchy) return 0f;
            Transform ta = a.transform;
            Transform tb = b.transform;
            float distance;
            Vector3 unused;
            // Penetration uses the transforms' current poses. Colliders that do not overlap give
            // 0.
            return Physics.ComputePenetration(a, ta.position, ta.rotation, b, tb.position, tb.rotation, out unused, out distance)
                ? distance
                : 0f;
        }
    }
}
