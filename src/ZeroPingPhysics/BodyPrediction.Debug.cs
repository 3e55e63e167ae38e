using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

// BodyPrediction's debug line for each host state, written while DebugLog is on.
internal sealed partial class BodyPrediction
{
    /// <summary>
    /// The start of a host state's line: when the host had it and how late it is here, what the
    /// comparison measured, what is still to walk off, and how the spring held the body. The
    /// body's Describe and the aim reading follow, each beginning ", ".
    /// </summary>
    private string DescribeHostState(in Measurement measurement, bool springHeld, bool heldHere,
        double hostTime, double delay, in BodyState host)
    {
        // Velocity errors are only walked off when CorrectsVelocity; otherwise they are the holder's.
        string text = $"host state at {hostTime:F3} ({delay * 1000d:F0} ms delay): " +
                      $"off {measurement.PositionError.magnitude:F3} m, " +
                      $"{Quaternion.Angle(Quaternion.identity, measurement.RotationError):F1} deg, " +
                      $"velocity {measurement.VelocityError.magnitude:F2} m/s, " +
                      $"spin {measurement.AngularVelocityError.magnitude:F2} rad/s " +
                      $"(host at {host.Velocity.magnitude:F2} m/s, ours then {measurement.Then.Velocity.magnitude:F2}), " +
                      $"pending {_reconciler.PendingPositionError.magnitude:F3} m, " +
                      $"{_reconciler.PendingVelocityError.magnitude:F2} m/s" +
                      (measurement.CorrectsVelocity ? "" : " (velocity left to the holder)") +
                      $", spring held then {measurement.SpringHeldThen}, now {springHeld}" +
                      (measurement.SpringOverwhelmed ? " (overwhelmed)" : "");

        // Where it is held: by our grabber here, with the hold point shifted by the steering.
        return text + (heldHere
            ? $", held here, hold offset {_reconciler.Hold.Offset.magnitude:F2} m (target {_reconciler.Hold.Target.magnitude:F2} m)"
            : ", not held here");
    }
}
