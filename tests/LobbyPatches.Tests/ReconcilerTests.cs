/*
 * Checks how Reconciler.Step walks a measured host error off over fixed 0.02 s steps. The helper
 * Measured records a body at rest, then measures a host state against it. Each test then calls
 * Step with the current body, whether the spring holds, and the host's velocity and spin. The
 * checks cover closing without overshoot, the slower rate while held, the dead zones, leaving
 * velocity to a holding spring, and the snap distance.
 */
using LobbyPatches.Features.ZeroPingPhysics;
using UnityEngine;
using Xunit;

namespace LobbyPatches.Tests;

/// <summary>Reconciler.Step's rules: how a measured error is walked off, one fixed step at a time.</summary>
public sealed class ReconcilerTests
{
    /// <summary>
    /// The expected fractions below are built on this step; for example, one free step closes 1 −
    /// e^(−15·0.02) ≈ 0.259 of a pending error.
    /// </summary>
    private const float Dt = 0.02f;
    private static readonly BodyState AtRest = new(Vector3.zero, Quaternion.identity, Vector3.zero, Vector3.zero);

    /// <summary>A reconciler that measured the host this far off our body at rest, with the spring not holding.</summary>
    private static Reconciler Measured(BodyState host)
    {
        var reconciler = new Reconciler();
        // The record and the measurement share time 1.0, so the host is measured against this rest
        // state. The assert stops the test here if Measure refuses, rather than letting it fail
        // later inside Step.
        reconciler.Record(1.0, AtRest, springHeld: false);
        Assert.True(reconciler.Measure(1.0, 0.0, host, false, 0.0, out _));
        return reconciler;
    }

    [Fact]
    public void Step_ClosesPendingErrorsOverSteps_WithoutPassingTheHost()
    {
        var host = new BodyState(new Vector3(1f, 0f, 0f), Quaternion.Euler(0f, 10f, 0f), new Vector3(0f, 0f, 1f), Vector3.zero);
        var reconciler = Measured(host);
        var position = Vector3.zero;
        var rotation = Quaternion.identity;
        var velocity = Vector3.zero;
        // Kept from step to step so the loop can prove the rotation never turns away from the
        // host. The 1e-3° slack absorbs float noise.
        float lastAngle = Quaternion.Angle(rotation, host.Rotation);

        for (int step = 0; step < 100; step++)
        {
            // The body passed in is the one built from the corrections so far, so each step sees
            // what is left of the error.
            var correction = reconciler.Step(Dt, new BodyState(position, rotation, velocity, Vector3.zero), false, host.Velocity, Vector3.zero);
            // A correction's flags must agree exactly with whether its step vectors are nonzero,
            // so a caller can trust either one.
            Assert.Equal(correction.PositionStep != Vector3.zero, correction.MovesPosition);
            Assert.Equal(correction.VelocityStep != Vector3.zero, correction.ChangesVelocity);
            if (correction.MovesPosition) position += correction.PositionStep;
            // The rotation step is left-multiplied, so it is applied in world space on top of the
            // current rotation.
            if (correction.Rotates) rotation = correction.RotationStep * rotation;
            if (correction.ChangesVelocity) velocity += correction.VelocityStep;

            // The host sits at x = 1 with a forward velocity of 1 m/s, so these ranges prove
            // position and velocity never pass it.
            Assert.InRange(position.x, 0f, 1f);
            Assert.InRange(velocity.z, 0f, 1f);
            float angle = Quaternion.Angle(rotation, host.Rotation);
            Assert.True(angle <= lastAngle + 1e-3f, $"the rotation moved away from the host at step {step}");
            lastAngle = angle;
        }

        // Left where the dead zones stop: 3 cm of position, 2° of rotation, under 0.2 m/s of velocity.
        Assert.InRange(position.x, 0.96f, 0.98f);
        // About 2° is left, so rotation also stops at its dead zone instead of closing all the
        // way.
        Assert.InRange(lastAngle, 1.9f, 2.2f);
        Assert.InRange(velocity.z, 0.8f, 0.85f);
        // Nothing stays pending once the error is inside its dead zone, so one more step leaves
        // position alone.
        Assert.Equal(Vector3.zero, reconciler.PendingPositionError);
        Assert.False(reconciler.Step(Dt, new BodyState(position, rotation, velocity, Vector3.zero), false, host.Velocity, Vector3.zero).MovesPosition);
    }

    [Fact]
    public void Step_ClosesSlowerWhileTheSpringHolds()
    {
        // A 0.33 m offset leaves 0.3 m pending once the 3 cm dead zone is taken off.
        var host = new BodyState(new Vector3(0.33f, 0f, 0f), Quaternion.identity, Vector3.zero, Vector3.zero);

        float free = Measured(host).Step(Dt, AtRest, false, Vector3.zero, Vector3.zero).PositionStep.x;
        float held = Measured(host).Step(Dt, AtRest, true, Vector3.zero, Vector3.zero).PositionStep.x;

        // 0.3 m pending: 1 − e^(−15·0.02) of it free, 1 − e^(−3·0.02) of it held, floored at 1 m/s.
        Assert.Equal(0.3f * (1f - Mathf.Exp(-15f * Dt)), free, 3);
        // Free: 0.3 × 0.259 ≈ 0.078 m. Held: 0.3 × (1 − e^(−0.06)) ≈ 0.0175 m, which is under the
        // 1 m/s × 0.02 s floor, so the step is 0.02 m.
        Assert.Equal(0.02f, held, 3);
    }

    [Theory]
    [InlineData(0.02f, 0f, 0f, 0f)] // position inside 3 cm
    [InlineData(0f, 1.5f, 0f, 0f)]  // rotation inside 2°
    [InlineData(0f, 0f, 0.15f, 0f)] // velocity inside 0.2 m/s
    [InlineData(0f, 0f, 0f, 0.4f)]  // spin inside 0.5 rad/s
    public void Step_LeavesAnErrorInsideItsDeadZone(float position, float degrees, float velocity, float spin)
    {
        // Each row puts one error just inside its own dead zone and leaves the others at zero.
        var host = new BodyState(new Vector3(position, 0f, 0f), Quaternion.Euler(0f, degrees, 0f),
            new Vector3(velocity, 0f, 0f), new Vector3(0f, spin, 0f));

        var correction = Measured(host).Step(Dt, AtRest, false, host.Velocity, host.AngularVelocity);

        Assert.False(correction.MovesPosition || correction.Rotates || correction.ChangesVelocity || correction.ChangesSpin);
    }

    [Fact]
    public void Step_LeavesVelocityAndSpinToTheHoldingSpring()
    {
        // Only velocity (1 m/s) and spin (2 rad/s) differ from the rest state, so any correction
        // must come from them.
        var host = new BodyState(Vector3.zero, Quaternion.identity, new Vector3(1f, 0f, 0f), new Vector3(0f, 2f, 0f));

        var held = Measured(host).Step(Dt, AtRest, true, host.Velocity, host.AngularVelocity);
        var free = Measured(host).Step(Dt, AtRest, false, host.Velocity, host.AngularVelocity);

        Assert.False(held.ChangesVelocity || held.ChangesSpin);
        Assert.True(free.ChangesVelocity && free.ChangesSpin);
        // The free step takes 0.259 of the whole 1 m/s error, not of the error less its 0.2 m/s
        // dead zone.
        Assert.Equal(1f - Mathf.Exp(-15f * Dt), free.VelocityStep.x, 3);
    }

    [Theory]
    [InlineData(3.99f, false)]
    [InlineData(4f, true)]
    public void TooFar_FromTheSnapDistance(float distance, bool tooFar)
    {
        // The offset runs along y, so its length is exactly the distance. The rows show that 4 m
        // counts as too far and 3.99 m does not.
        var measurement = new Measurement(new Vector3(0f, distance, 0f), Quaternion.identity, Vector3.zero, Vector3.zero,
            AtRest, false, true, false);

        Assert.Equal(tooFar, measurement.TooFar);
    }
}
