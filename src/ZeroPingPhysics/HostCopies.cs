/*
 * Host-side rules re-run locally for predicted bodies: a speed cap on linear and angular velocity,
 * a collision mode chosen from value and speed, tumble gravity gated by a timer and by nobody
 * grabbing, and registering a grabber with the grab area around its grab point.
 */
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Local copies of physics rules the game applies on the host only, for objects this
/// client predicts.
/// </summary>
internal static class HostCopies
{
    private const float MaxLinearVelocity = 40f;
    private const float MaxAngularVelocity = 30f;
    private const float DiscreteCollisionMaxSpeed = 5f;

    internal static void ClampVelocity(Rigidbody rb)
    {
        // Squared magnitudes are compared to skip a square root. A speed of 50 gives 2500 > 1600,
        // so the velocity is cut to length 40 in the same direction.
        if (rb.linearVelocity.sqrMagnitude > MaxLinearVelocity * MaxLinearVelocity)
            rb.linearVelocity = Vector3.ClampMagnitude(rb.linearVelocity, MaxLinearVelocity);
        if (rb.angularVelocity.sqrMagnitude > MaxAngularVelocity * MaxAngularVelocity)
            rb.angularVelocity = Vector3.ClampMagnitude(rb.angularVelocity, MaxAngularVelocity);
    }

    /* Slow valuables use discrete detection; everything else stays speculative. */
    internal static void MatchCollisionDetection(PhysGrabObject o, Rigidbody rb)
    {
        // A valuable at speed 4 (16 ≤ 25) gets Discrete. At speed 6 (36 > 25), or for any
        // non-valuable, the mode is ContinuousSpeculative.
        var mode = o.isValuable && rb.linearVelocity.sqrMagnitude <= DiscreteCollisionMaxSpeed * DiscreteCollisionMaxSpeed
            ? CollisionDetectionMode.Discrete
            : CollisionDetectionMode.ContinuousSpeculative;
        // Assigned only on change, so a body already in the chosen mode is left untouched.
        if (rb.collisionDetectionMode != mode)
            rb.collisionDetectionMode = mode;
    }

    internal static void TumbleGravity(PlayerTumble tumble, PhysGrabObject o, Rigidbody rb, float dt)
    {
        if (tumble.customGravityOverrideTimer > 0f)
            tumble.customGravityOverrideTimer -= dt;
        // The extra downward force applies only after the override timer has run out, while the
        // body uses gravity and no player holds it.
        if (rb.useGravity && o.playerGrabbing.Count <= 0 && tumble.customGravityOverrideTimer <= 0f)
            rb.AddForce(-Vector3.up * tumble.customGravity, ForceMode.Force);
    }

    /// <summary>
    /// Registers the grabber with the grab area whose collider contains its grab point.
    /// </summary>
    internal static bool ClaimHandle(PhysGrabObjectGrabArea area, PhysGrabber grabber)
    {
        if (!area || !grabber || !grabber.physGrabPoint || area.listOfAllGrabbers.Contains(grabber))
            return false;

        var point = grabber.physGrabPoint.position;
        foreach (var grabArea in area.grabAreas)
        {
            if (grabArea?.grabAreaColliders is null) continue;
            foreach (var collider in grabArea.grabAreaColliders)
            {
                // ClosestPoint returns the query point itself when it lies inside the collider, so
                // equality means containment. The first containing collider registers the grabber.
                if (collider && collider.ClosestPoint(point) == point)
                {
                    area.listOfAllGrabbers.Add(grabber);
                    return true;
                }
            }
        }
        return false;
    }
}
