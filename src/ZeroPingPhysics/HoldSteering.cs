using System;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// How a body we are holding stays together while we and the host disagree.
///
/// Paying the gap out over the intervals between host states turns one correction
/// into a slow pull instead of a jump.
/// </summary>
internal sealed class HoldSteering
{
    /// <summary>
    /// The time constant with which the stored target moves toward each new host reading.
    /// </summary>
    private const float OffsetSmoothingSeconds = 0.30f;

    /// <summary>How fast the shown offset gains on its target, per second.</summary>
    private const float OffsetFollowRate = 10f;

    /// <summary>
    /// An error larger than this is corrected directly, by the part that exceeds it.
    /// </summary>
    internal const float DirectDistance = 0.6f;

    /// <summary>The largest offset that is steered.</summary>
    internal const float MaxOffset = 0.5f;

    /// <summary>The largest accumulated turn, in degrees, that may still grow.</summary>
    internal const float MaxTurnDrift = 40f;

    /// <summary>How fast the accumulated turn is handed back, in degrees per second.</summary>
    private const float TurnLeakRate = 20f;

    private Vector3 _offset;
    private Vector3 _target;
    internal Vector3 Offset => _offset;

    /// <summary>The smoothed target; equals Offset once the pull completes.</summary>
    internal Vector3 Target => _target;
    private Quaternion _turnDrift = Quaternion.identity;
    /// <summary>
    /// NaN means no reading since the last Clear, so the next one uses firstInterval.
    /// </summary>
    private double _lastHostTime = double.NaN;

    /// <summary>
    /// Whether a rotation is shown beyond our own mount turning with the camera.
    /// </summary>
    internal bool HasTurn => _turnDrift != Quaternion.identity;

    /// <summary>True when neither the position gap nor the turn is being steered.</summary>
    internal bool IsClear => _offset == Vector3.zero && _target == Vector3.zero && !HasTurn;

    /// <summary>If we are not holding, we are not steering.</summary>
    internal void Clear()
    {
        _offset         = Vector3.zero;
        _target         = Vector3.zero;
        _turnDrift      = Quaternion.identity;
        _lastHostTime   = Double.NaN;
    }

    /// <summary>
    /// Takes the error of one host reading, moves the steered target toward it, and
    /// returns what has to be corrected directly: either what the target cannot hold,
    /// or the part of the error beyond <see cref="DirectDistance"/>, whichever is larger.
    /// </summary>
    internal Vector3 OnHostError(double hostTime, Vector3 error, Vector3 offsetThen,
        Vector3 velocityThen, Vector3 hostVelocity, double firstInterval)
    {
        // What ordinary motion and noise account for is removed first.
        Vector3 window    = Reconciler.BeyondNoise(
            Reconciler.OutsideTimingZone(Reconciler.OutsideTimingZone(error, velocityThen), hostVelocity));
        float distance = window.magnitude;
        // The target is relative to the offset shown when the host state was dated.
        Vector3 target   = offsetThen + window;

        // Later gaps are clamped to 0..0.5 s. An out-of-order reading moves the target by nothing,
        // and a long silence by no more than a half-second gap would.
        double sinceLast = double.IsNaN(_lastHostTime) ? firstInterval
            : Math.Max(0d, Math.Min(0.5d, hostTime - _lastHostTime));
        _lastHostTime   = hostTime;
        // A 0.1 s gap moves the target 1 - exp(-0.1/0.3), about 28% of the way; the result is then
        // capped at 0.5.
        _target         = Vector3.ClampMagnitude(
            Vector3.Lerp(_target, target, 1f - Mathf.Exp(-(float)sinceLast / OffsetSmoothingSeconds)),
            MaxOffset);

        // What the steered target cannot hold is not discarded.
        Vector3 alignment = target - Vector3.ClampMagnitude(target, MaxOffset);
        // A 1.0 error beyond noise gives 0.4 of it directly.
        Vector3 direct = distance > DirectDistance ? window * ((distance - DirectDistance) / distance) : Vector3.zero;
        // The larger of the two is returned, never their sum.
        return alignment.sqrMagnitude > direct.sqrMagnitude ? alignment : direct;
    }

    /// <summary>
    /// Moves the shown offset toward the steered target.
    /// </summary>
    internal void Follow(float dt)
    {
        // At 10 per second, dt 0.02 closes about 18% of the gap.
        _offset = Vector3.Lerp(_offset, _target, 1f - Mathf.Exp(-OffsetFollowRate * dt));
    }

    /// <summary>
    /// Carries a turn the body only showed because we were looking elsewhere.
    ///
    /// Returns false for a turn that would grow the accumulated turn beyond
    /// <see cref="MaxTurnDrift"/>.
    /// </summary>
    internal bool TurnWith(Quaternion cameraRotation, Quaternion worldStep, out Quaternion localStep)
    {
        // Conjugating by the camera rotation expresses the world step in the camera's frame.
        localStep = QMath.Inverse(cameraRotation) * worldStep * cameraRotation;

        // A turn back toward where we were, or past it, is correction; growing beyond
        // the cap is refused.
        Quaternion candidate = localStep * _turnDrift;
        float angle  = Quaternion.Angle(Quaternion.identity, candidate);
        float before = Quaternion.Angle(Quaternion.identity, _turnDrift);

        // Past the cap, a turn may still shrink the drift. With 45° held, a candidate of 42° is
        // taken and one of 48° refused. localStep is set either way.
        if (angle > MaxTurnDrift && angle > before)
            return false;

        _turnDrift = candidate;
        return true;
    }

    /// <summary>
    /// Hands part of the accumulated turn back, and returns what was handed back so the
    /// caller can rotate by the same amount.
    /// </summary>
    internal Quaternion Leak(float dt)
    {
        if (!HasTurn)
        {
            return Quaternion.identity;
        }

        Quaternion target = QMath.RotateTowards(_turnDrift, Quaternion.identity,
            // An unbounded dt leaks the whole turn in one call.
            dt >= float.MaxValue ? 360f : TurnLeakRate * dt);

        // The rotation from the old drift to the new, for the caller to apply.
        Quaternion moved = target * QMath.Inverse(_turnDrift);
        _turnDrift = target;
        return moved;
    }

    /// <summary>
    /// Drops the accumulated turn without handing it back.
    /// </summary>
    internal void ForgetTurn()
    {
        _turnDrift = Quaternion.identity;
    }

    /// <summary>
    /// The twist of one step about the vertical axis, in degrees.
    /// </summary>
    internal static float MeleeTwist(Quaternion localStep)
        => Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(localStep.y, localStep.w) * Mathf.Rad2Deg);
}
