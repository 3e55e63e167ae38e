using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>How far off the reconciler read an issue's answer as a state, and what it did about it.</summary>
internal readonly struct Measurement
{
    /// <summary>
    /// The raw host-minus-local errors, before any dead zone or hold handling.
    /// </summary>
    internal readonly Vector3 PositionError;
    internal readonly Quaternion RotationError;
    internal readonly Vector3 VelocityError;
    internal readonly Vector3 AngularVelocityError;
    /// <summary>Our result at the corrected issue, which the blend scale is judged by; empty if there was no history to measure against.</summary>
    internal readonly BodyState Then;
    /// <summary>
    /// Whether the spring held the body at the matched past sample, as opposed to now.
    /// </summary>
    internal readonly bool SpringHeldThen;
    internal readonly bool CorrectsVelocity;
    internal readonly bool SpringOverwhelmed;

    /// <summary>The raw position error reaches <see cref="Reconciler.SnapDistance"/>: this copy is gone.</summary>
    internal bool TooFar => PositionError.magnitude >= Reconciler.SnapDistance;

    internal Measurement(
        Vector3 positionError,
        Quaternion rotationError,
        Vector3 velocityError,
        Vector3 angularVelocityError,
        BodyState then,
        bool springHeldThen,
        bool correctsVelocity,
        bool springOverwhelmed)
    {
        SpringOverwhelmed = springOverwhelmed;
        PositionError = positionError;
        RotationError = rotationError;
        VelocityError = velocityError;
        AngularVelocityError = angularVelocityError;
        Then = then;
        SpringHeldThen = springHeldThen;
        CorrectsVelocity = correctsVelocity;
    }
}

/// <summary>One update's share of a standing error.</summary>
internal readonly struct Correction
{
    /// <summary>
    /// Each step comes with a flag saying whether to apply it at all.
    /// </summary>
    internal readonly bool MovesPosition;
    internal readonly Vector3 PositionStep;
    internal readonly bool Rotates;
    internal readonly Quaternion RotationStep;
    internal readonly bool ChangesVelocity;
    internal readonly Vector3 VelocityStep;
    internal readonly bool ChangesSpin;
    internal readonly Vector3 AngularVelocityStep;

    internal Correction(
        bool movesPosition,
        Vector3 positionStep,
        bool rotates,
        Quaternion rotationStep,
        bool changesVelocity,
        Vector3 velocityStep,
        bool changesSpin,
        Vector3 angularVelocityStep)
    {
        MovesPosition = movesPosition;
        PositionStep = positionStep;
        Rotates = rotates;
        RotationStep = rotationStep;
        ChangesVelocity = changesVelocity;
        VelocityStep = velocityStep;
        ChangesSpin = changesSpin;
        AngularVelocityStep = angularVelocityStep;
    }
}

/// <summary>
/// Pulls a copy toward the host's, a fraction each update, instead of landing it all on one frame
/// (<c>ZeroPingPhysics.md</c>, "Walking the error", overview bullet 3). Pure maths over descriptions,
/// so the part that decides every motion visibly doesn't depend on any Unity type: a type whose
/// methods all throw in the harness's mono CLR can't be exercised there.
/// </summary>
internal sealed class Reconciler
{
    /// <summary>How fast a position error closes, per second, while the spring is holding it.</summary>
    private const float HeldCorrectionRate = 3f;

    /// <summary>
    /// How fast a position error closes, per second, freely: once a hold or a shove lets go, and for
    /// the second issue that hasn't answered yet, when a measurement is there whether or not the
    /// first issue has been corrected for. Picking something up carries it 3 m in a few seconds, and
    /// crawling back that far at 3/s would read as the carry lagging even though the state it walks
    /// toward is the right one.
    /// </summary>
    private const float FreeCorrectionRate = 15f;

    /// <summary>
    /// How far a position error may run three updates of its own speed before it counts as the timing
    /// and is kept rather than walked off, as a fraction of that speed. What's inside it arrived just
    /// late or just early, which the holder who kept driving the body through the delay wants kept.
    /// </summary>
    internal const float SpeedDeadZoneFactor = 0.08f;

    /// <summary>
    /// Degrees. Rotation error left at or under 2° is dropped, and a larger error loses its first
    /// 2°.
    /// </summary>
    private const float RotationDeadZone = 2f;
    private const float RotationErrorScale = 30f;

    /// <summary>
    /// How far a velocity error may be before it's walked off, m/s, floor of
    /// <see cref="SpeedDeadZoneFactor"/>: it's the rate that was going to close the position error
    /// over the next second or so, so a large one behind it means the packet landed mid-motion and
    /// will be overwritten before it arrives, which is what makes it a timing.
    /// </summary>
    private const float VelocityDeadZone = 0.2f;

    /// <summary>
    /// How far a spin error may be before it's walked off: rad/s, yaw around up. Held floating in a
    /// lobby, the gap between the host's clocks lands the local spin far behind the host's, and
    /// walking that off freezes the copy mid-torque; what's inside arrived with the state it was
    /// computed against, and stays.
    /// </summary>
    private const float AngularVelocityDeadZone = 0.5f;

    /// <summary>The largest the spin's dead zone grows to, degrees.</summary>
    private const float MaxRotationDeadZone = 90f;

    /// <summary>
    /// What of a rotation error lies past the swing dead zone, rather than the whole error: the
    /// timing is the part about the object's own spin, so only the part of the error that isn't would
    /// be walked off (<c>ZeroPingPhysics.md</c>, "Walking the error"). A large spin swings the part it
    /// can move past the dead zone for the same amount of actual lag as a small one would swing past
    /// it, so the dead zone is set so its angle covers <see cref="SpeedDeadZoneFactor"/> of the spin's
    /// own angle per tick: the fraction stays the same at every speed, and the dead zone stops
    /// growing with it.
    /// </summary>
    internal static Quaternion BeyondAngularDeadZone(Quaternion error, Vector3 angularVelocity)
    {
        var beyond = error;
        var speed = angularVelocity.magnitude;
        // Below 0.1 rad/s there is no spin axis to split on, so only the fixed 2° dead zone
        // applies.
        if (speed > 0.1f)
        {
            QMath.SwingTwist(error, angularVelocity / speed, out var swing, out var twist);
            var turn = Quaternion.Angle(Quaternion.identity, twist);
            // 5 rad/s gives 0.08 × 5 × 57.3 ≈ 22.9°. The 90° cap is reached from about 19.6 rad/s.
            var deadZone = Mathf.Min(MaxRotationDeadZone, SpeedDeadZoneFactor * speed * Mathf.Rad2Deg);
            // Only the twist past the dead zone survives, about the same axis: a 30° twist against
            // a 22.9° zone keeps about 7.1°.
            var overflow = turn > deadZone
                ? QMath.Slerp(Quaternion.identity, twist, (turn - deadZone) / turn)
                : Quaternion.identity;
            // The swing, the part not about the spin axis, is kept whole.
            beyond = swing * overflow;
        }

        var left = Quaternion.Angle(Quaternion.identity, beyond);
        return left <= RotationDeadZone
            ? Quaternion.identity
            : QMath.Slerp(Quaternion.identity, beyond, (left - RotationDeadZone) / left);
    }

    /// <summary>
    /// What's left of a position error after the dead zone: the rest is the timing, the part of it
    /// laid along the body's own velocity (<c>ZeroPingPhysics.md</c>, "Walking the error").
    /// </summary>
    internal static Vector3 BeyondDeadZone(Vector3 error, Vector3 velocityThen) =>
        BeyondNoise(OutsideTimingZone(error, velocityThen));

    /// <summary>What's left of a position error past <see cref="PositionDeadZone"/>.</summary>
    internal static Vector3 BeyondNoise(Vector3 error)
    {
        // A 0.05 m error keeps 0.02 m in the same direction; 0.03 m or less becomes zero.
        var magnitude = error.magnitude;
        if (magnitude <= PositionDeadZone)
            return Vector3.zero;

        return error * ((magnitude - PositionDeadZone) / magnitude);
    }

    /// <summary>
    /// How far a position error may sit off along the body's own motion before it's walked off:
    /// <see cref="SpeedDeadZoneFactor"/> of that speed, so roughly where the next few updates will
    /// carry the body before the correction lands (<c>ZeroPingPhysics.md</c>, "Walking the error").
    /// </summary>
    internal static Vector3 OutsideTimingZone(Vector3 error, Vector3 velocity)
    {
        var speed = velocity.magnitude;
        // Below 0.1 m/s there is no direction of motion, so the whole error passes.
        if (speed <= 0.1f)
            return error;

        var along = velocity / speed;
        var slid = Vector3.Dot(error, along);
        var deadZone = SpeedDeadZoneFactor * speed;
        // Only the component along the motion shrinks, by the dead zone, keeping its sign;
        // sideways components pass whole. At 5 m/s the zone is 0.4 m: 0.5 m ahead keeps 0.1 m, and
        // 0.3 m is dropped.
        var kept = Mathf.Abs(slid) <= deadZone ? 0f : slid - Mathf.Sign(slid) * deadZone;
        return error - along * slid + along * kept;
    }

    /// <summary>
    /// Dead zone to snap a position error beyond, m (<c>ZeroPingPhysics.md</c>, "The dead zone"): 3
    /// cm clears the spring's and the grab's own distance settling around zero, which pulling that
    /// error off only chased in a loop.
    /// </summary>
    internal const float PositionDeadZone = 0.03f;

    /// <summary>
    /// A copy this far off the host is gone (<c>ZeroPingPhysics.md</c>, "The dead zone").
    /// </summary>
    internal const float SnapDistance = 4f;

    /// <summary>Fastest a comparison pulls a copy toward the host's state, m/s.</summary>
    internal const float MaxCorrectionSpeed = 5f;

    /// <summary>Slowest a comparison does, m/s, for a copy close to the host's state.</summary>
    internal const float MinCorrectionSpeed = 1f;

    /// <summary>A comparison spins a body by at most this share of what the error needs (<c>TicksPerSecond</c>).</summary>
    internal const float CorrectionSpeedShare = 0.5f;

    /// <summary>Fastest a comparison spins a body, degrees/s.</summary>
    private const float MaxCorrectionSpin = 540f;

    private readonly StateHistory _history = new();

    private Vector3 _positionError;
    /// <summary>
    /// Identity rather than default: an all-zero quaternion isn't a rotation.
    /// </summary>
    private Quaternion _rotationError = Quaternion.identity;
    private Vector3 _velocityError;
    private Vector3 _angularVelocityError;
    private bool _springOverwhelmed;

    /// <summary>
    /// Whether a pending velocity error was measured while the spring was holding the body
    /// (<c>ZeroPingPhysics.md</c>, "The velocity gap (its own measurement)"): such an error is the
    /// holder's feedback rather than a packet's absolute velocity, so the blend judges it against
    /// the speed the host says the body moves at - a sprung body isn't at the host's speed by
    /// design, and walking it off only fights the hold.
    /// </summary>
    private bool _velocityErrorWhileHeld;

    private Vector3 _heading;
    private bool _headingSet;

    /// <summary>The position error still to walk off, for the log.</summary>
    internal Vector3 PendingPositionError => _positionError;

    /// <summary>The velocity error still to walk off, for the log; see <see cref="PendingPositionError"/>.</summary>
    internal Vector3 PendingVelocityError => _velocityError;

    /// <summary>Which way to the host's held body at that issue, for <see cref="KeepHeading"/>'s sign.</summary>
    internal readonly HoldSteering Hold = new();

    /// <summary>Forgets everything: a released body's copy isn't correcting toward its own pose.</summary>
    internal void Reset()
    {
        // Rotation goes back to identity here too, not to default.
        _history.Clear();
        _positionError = Vector3.zero;
        _rotationError = Quaternion.identity;
        _velocityError = Vector3.zero;
        _angularVelocityError = Vector3.zero;
        _springOverwhelmed = false;
        _velocityErrorWhileHeld = false;
        Hold.Clear();
    }

    /// <summary>
    /// The hold offset in force at the time is stored with each state, so a later Measure compares
    /// against that offset.
    /// </summary>
    internal void Record(double time, in BodyState state, bool springHeld) =>
        _history.Record(time, state, springHeld, Hold.Offset);

    /// <summary>
    /// Compares the host's newest state against our state at the matching point in our own
    /// simulation, subtracting the interpolation delay so the move up the buffer is still time
    /// passed (<c>ZeroPingPhysics.md</c>, "Comparing").
    /// </summary>
    internal bool Measure(
        double hostTime,
        double hostDelay,
        in BodyState host,
        bool springHeldNow,
        double firstHeldInterval,
        out Measurement measurement)
    {
        // Our state is sampled at hostTime − hostDelay. With no history there, nothing is measured
        // and the pending errors stay as they were.
        if (!_history.Sample(hostTime - hostDelay, out var local))
        {
            measurement = default;
            return false;
        }

        var positionError = host.Position - local.State.Position;

        // While held, the hold steering decides the pending position error; otherwise the timing
        // and noise dead zones do.
        _positionError = springHeldNow
            ? Hold.OnHostError(hostTime, positionError, local.HoldOffset, local.State.Velocity, host.Velocity, firstHeldInterval)
            : BeyondDeadZone(positionError, local.State.Velocity);
        // host × inverse(local), so applying this on the left of the local rotation gives the
        // host's.
        _rotationError = host.Rotation * QMath.Inverse(local.State.Rotation);

        var velocityError = host.Velocity - local.State.Velocity;
        var angularVelocityError = host.AngularVelocity - local.State.AngularVelocity;

        // Overwhelmed means the hold target is at least 0.499 m away and a position error still
        // remains.
        _springOverwhelmed = springHeldNow &&
                             Hold.Target.magnitude >= 0.499f &&
                             _positionError != Vector3.zero;

        // Velocity is walked off only if the spring held neither now nor at the matched sample, or
        // if it's overwhelmed. Otherwise velocity and spin errors are the holder's, and zeroed.
        var correctsVelocity = (!springHeldNow && !local.SpringHeld) || _springOverwhelmed;
        _velocityError = correctsVelocity ? velocityError : Vector3.zero;
        _angularVelocityError = correctsVelocity ? angularVelocityError : Vector3.zero;
        _velocityErrorWhileHeld = springHeldNow;
        // A new measurement invalidates the heading so it's rebuilt for this error.
        _headingSet = false;

        measurement = new Measurement(
            positionError,
            _rotationError,
            velocityError,
            angularVelocityError,
            local.State,
            local.SpringHeld,
            correctsVelocity,
            _springOverwhelmed);
        return true;
    }

    /// <summary>
    /// Walks one fixed step's share of the pending errors off, takes it off them and moves the
    /// recorded history by the same amount, so the next <see cref="Measure"/> doesn't count it again
    /// (<c>ZeroPingPhysics.md</c>, "Walking the error"). No step passes the host.
    /// </summary>
    internal Correction Step(float dt, BodyState current, bool springHeld, Vector3 hostVelocity, Vector3 hostAngularVelocity)
    {
        // The same share of a position, velocity or spin error closes each step: at 15/s and
        // dt 0.02 about 26%, at 3/s about 6%.
        var share = 1f - Mathf.Exp(-(springHeld ? HeldCorrectionRate : FreeCorrectionRate) * dt);

        // The heading is the way to the host as this error was measured.
        if (!_headingSet)
        {
            _heading = _positionError.normalized;
            _headingSet = true;
        }

        // The position's share moves at 1 to 5 m/s: a 0.5 m error at 15/s and dt 0.02 moves
        // 0.1 m (the 5 m/s cap), and one of 1 cm is closed in that step. The heading is given
        // from the host toward us, so nothing carries the body past the host along it.
        var positionStep = Vector3.zero;
        var distance = _positionError.magnitude;
        if (distance > 0f)
        {
            var length = Mathf.Clamp(distance * share, MinCorrectionSpeed * dt, MaxCorrectionSpeed * dt);
            positionStep = KeepHeading(-_positionError, _positionError * (length / distance), -_heading);
            positionStep = StepTowardHost(current.Position, positionStep, current.Position + _positionError);
        }

        // Only the rotation past the dead zones turns, at up to MaxCorrectionSpin from 30° on and
        // proportionally below, and never more than half of it a step: 10° at dt 0.02 turns 3.6°.
        var rotationStep = Quaternion.identity;
        var beyond = BeyondAngularDeadZone(_rotationError, hostAngularVelocity);
        var angle = Quaternion.Angle(Quaternion.identity, beyond);
        var turn = 0f;
        if (angle > 0f)
        {
            turn = Mathf.Min(MaxCorrectionSpin * Mathf.Min(1f, angle / RotationErrorScale) * dt, angle * CorrectionSpeedShare);
            rotationStep = QMath.Slerp(Quaternion.identity, beyond, turn / angle);
        }

        // Velocity and spin are the holder's while the spring holds the body, unless it's
        // overwhelmed. Otherwise each is walked off only while past its dead zone; a velocity
        // error measured while held is judged against the host's speed: 0.4 m/s at 5 m/s.
        var velocityStep = Vector3.zero;
        var angularVelocityStep = Vector3.zero;
        if (!springHeld || _springOverwhelmed)
        {
            var velocityDeadZone = _velocityErrorWhileHeld
                ? Mathf.Max(VelocityDeadZone, SpeedDeadZoneFactor * hostVelocity.magnitude)
                : VelocityDeadZone;
            if (_velocityError.magnitude > velocityDeadZone)
                velocityStep = _velocityError * share;
            if (_angularVelocityError.magnitude > AngularVelocityDeadZone)
                angularVelocityStep = _angularVelocityError * share;
        }

        // The body turns on the left (world axes), so the error left is host × inverse(step × local).
        _positionError -= positionStep;
        _rotationError = _rotationError * QMath.Inverse(rotationStep);
        _velocityError -= velocityStep;
        _angularVelocityError -= angularVelocityStep;
        _history.Shift(positionStep, rotationStep, velocityStep, angularVelocityStep);

        return new Correction(
            positionStep.sqrMagnitude > 0f,
            positionStep,
            turn > 0f,
            rotationStep,
            velocityStep.sqrMagnitude > 0f,
            velocityStep,
            angularVelocityStep.sqrMagnitude > 0f,
            angularVelocityStep);
    }

    /// <summary>
    /// Removes the part of the step that would carry the body off its held heading, measured from the
    /// <i>current</i> body rather than the corrected one: the corrected one is off its heading only
    /// because the error accumulated while the heading was wrong (<c>ZeroPingPhysics.md</c>,
    /// "Held"). <paramref name="heading"/> zero means "always allow it" - a puppeted body's target
    /// swings through the floor and climbs back, and only the straight moves between those are
    /// wanted.
    /// </summary>
    internal static Vector3 KeepHeading(Vector3 current, Vector3 step, Vector3 heading)
    {
        // Zero heading lets every step through unchanged.
        if (heading == Vector3.zero)
            return step;
        // Allowed when current + step stays on or in front of the plane through the origin normal
        // to heading. The subtraction below only lands on that plane if heading is unit length.
        var after = Vector3.Dot(current + step, heading);
        if (after >= 0f)
            return step;

        // Only the part past the heading's plane comes off: what's left is what
        // brings a vertical error down without swinging a horizontal heading
        // around, which is what picked the body up and walked it into the floor.
        // The part already behind the plane isn't cancelled with its own
        // magnitude: a body that's fallen as far as a puppet's target ball is carries the ball in
        // past the same plane, and everything removed was then the error's whole worth - the
        // positions never met.
        var before = Vector3.Dot(current, heading);
        // With heading (0,0,1): at current z 0.2 with step z −0.5, the step becomes −0.2 and lands
        // on the plane. At current z −0.1 with step −0.2, the step becomes 0 and the body stays
        // where it was.
        return step - heading * (after - Mathf.Min(0f, before));
    }

    /// <summary>The host-minus-local gap over the recent past, to estimate what lag the issue that's
    /// pending now is behind it (<c>ZeroPingPhysics.md</c>, "Holding steady").</summary>
    internal double BestMatchDelay(double time, Vector3 position) =>
        _history.BestMatchDelay(time, position, 1.0);

    /// <summary>
    /// The step, cut down to what isn't unmoving the position error: a step carries the copy from
    /// behind the host's position to past it, overshooting each tick, and a copy behind a moving
    /// host moves forward instead, so the step is held inside the interval between where the copy
    /// is and the host's position (<c>ZeroPingPhysics.md</c>, "The dead zone").
    /// </summary>
    internal static Vector3 StepTowardHost(Vector3 current, Vector3 step, Vector3 host)
    {
        // Per axis, the copy lands between where it is and the host. With current x 0 and host x
        // 1, a step of 1.5 becomes 1, and a step of −0.5 becomes 0, since moving away is cut
        // entirely.
        for (var axis = 0; axis < 3; axis++)
        {
            var after = current[axis] + step[axis];
            after = Mathf.Clamp(after, Mathf.Min(current[axis], host[axis]), Mathf.Max(current[axis], host[axis]));
            step[axis] = after - current[axis];
        }

        return step;
    }
}
