using HarmonyLib;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Blends a predicted body toward where the host's body is.
/// </summary>
internal static class BlendMotion
{
    private const float Speed = 10f;
    private const float MinSpeed = 0.15f;
    private const float MinAngularSpeed = 15f;

    private const float MaxExtrapolationSeconds = 0.2f;

    /// <summary>Where the host's body should be now, extrapolated from the last received
    /// state for at most <see cref="MaxExtrapolationSeconds"/>.</summary>
    internal static Vector3 HostPosition(Vector3 received, Vector3 velocity, bool asleep, float sinceReceived)
        => asleep ? received : received + velocity * Mathf.Clamp(sinceReceived, 0f, MaxExtrapolationSeconds);

    /// <summary>
    /// Extrapolation is capped at 0.2 s, and a negative age counts as 0. For example, 2 rad/s for
    /// 0.1 s turns about 11.5° around the velocity axis.
    /// </summary>
    internal static Quaternion HostRotation(Quaternion received, Vector3 angularVelocity, bool asleep, float sinceReceived)
        => asleep ? received
            : QMath.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg
                              * Mathf.Clamp(sinceReceived, 0f, MaxExtrapolationSeconds), angularVelocity) * received;

    /// <summary>
    /// The host body's velocity, or zero once it sleeps or the received state is stale.
    /// </summary>
    internal static Vector3 HostMotion(Vector3 velocity, bool asleep, float sinceReceived)
        => asleep || sinceReceived >= MaxExtrapolationSeconds ? Vector3.zero : velocity;

    /// <summary>
    /// One frame of closing on the target, exponentially and in both position and
    /// rotation at once, with a minimum step so it cannot stall short of the target.
    /// </summary>
    /// <param name="exact">
    /// Whether arrival requires landing exactly on the target rather than close to it.
    /// </param>
    internal static bool Step(
        Vector3 position, Quaternion rotation,
        Vector3 targetPosition, Quaternion targetRotation,
        Vector3 targetVelocity, Vector3 targetAngularVelocity,
        bool exact, float dt,
        out Vector3 nextPosition, out Quaternion nextRotation)
    {
        // A frame-rate independent fraction. At dt 0.02, t = 1 − e^−0.2 ≈ 0.18 of the remaining
        // gap closes.
        var t = 1f - Mathf.Exp(-Speed * dt);
        // The gap is measured before both move by the target's step, which shifts them equally.
        var distance = Vector3.Distance(position, targetPosition);
        var angle = Quaternion.Angle(rotation, targetRotation);

        /* Advance the target by its own motion for this step, and the body with it. */
        var positionStep = targetVelocity * dt;
        var rotationStep = QMath.AngleAxis(
            targetAngularVelocity.magnitude * dt * Mathf.Rad2Deg, targetAngularVelocity);
        targetPosition += positionStep;
        targetRotation = rotationStep * targetRotation;

        // The floor keeps the body moving once the gap is tiny. At dt 0.02 it is 0.15 × 0.02 =
        // 0.003 units, and 15 × 0.02 = 0.3° for rotation.
        nextPosition = Vector3.MoveTowards(position + positionStep, targetPosition,
            Mathf.Max(distance * t, MinSpeed * dt));
        nextRotation = QMath.RotateTowards(rotationStep * rotation, targetRotation,
            Mathf.Max(angle * t, MinAngularSpeed * dt));

        // Close enough means under 0.02 units (0.0004 squared) and under 1.5°.
        if (!exact)
            return (nextPosition - targetPosition).sqrMagnitude < 0.0004f
                   && Quaternion.Angle(nextRotation, targetRotation) < 1.5f;

        // Vector3.MoveTowards lands exactly on the target once within one step. Unity's == for
        // both types compares within a small tolerance.
        return nextPosition == targetPosition && nextRotation == targetRotation;
    }
}
