using BepInEx.Logging;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// One body we move on the host's behalf.
///
/// This class learns nothing about Photon, Unity's physics, or which kind of body
/// it is. A body is a <see cref="IGameBody"/>, and every question the class asks
/// the game comes back through that.
/// </summary>
internal sealed partial class BodyPrediction
{
    private readonly IGameBody       _game;
    private readonly HostTimeline     _timeline;
    private readonly Reconciler       _reconciler = new();

    /// <summary>
    /// How this body measures its own gun's aim lag. Null when this body has nothing that fires.
    /// </summary>
    private readonly AimLagMeter _gunLag;

    /// <summary>
    /// The recorded aim history of a gun. Present exactly when <see cref="_gunLag"/> is.
    /// </summary>
    private readonly AimTrack _aimTrack;
    private readonly Lifecycle _life;

    internal BodyPrediction(IGameBody game, HostTimeline timeline, int depth, float grace,
        AimLagMeter gunLag = null)
    {
        _game     = game;
        _timeline = timeline;
        _gunLag   = gunLag;
        // The track exists exactly when a meter does, so the null test on _aimTrack when a host
        // state arrives also guards _gunLag.
        _aimTrack = gunLag != null ? new AimTrack() : null;
        _life     = new Lifecycle(depth, grace);
    }

    internal Phase Phase => _life.Phase;
    internal bool Ended => _life.Ended;
    internal bool IsLocal => _life.IsLocal;

    /// <summary>Which Z-drive joint carts travel on, or -1.</summary>
    internal int Depth => _life.Depth;

    internal float Grace => _life.Grace;

    /// <summary>
    /// How a held item is steered while we and the host disagree about where it is.
    /// </summary>
    internal HoldSteering Hold => _reconciler.Hold;

    /// <summary>
    /// Reported only while we predict locally; otherwise zero, whatever the steering still holds.
    /// </summary>
    internal Vector3 HoldOffset => IsLocal ? _reconciler.Hold.Offset : Vector3.zero;

    /// <summary>Null for a body that predicts no firing.</summary>
    internal AimTrack AimTrack => _aimTrack;

    /// <summary>The correction still owed to the body. Zero once it has met the host.</summary>
    internal Vector3 PendingPositionError => _reconciler.PendingPositionError;

    /// <summary>
    /// Four times the ping, in seconds, never under one second: a 400 ms ping gives 1.6 s, and a
    /// 100 ms ping gives 1 s.
    /// </summary>
    private float GrabConfirmTimeout => Mathf.Max(1f, _timeline.PingMs * 0.004f);

    // ---------------------------------------------------------------- starting

    internal void Start() => Restart(fromNetwork: true);

    /// <summary>
    /// Only a Resumed result restarts the body; any other result changes nothing here.
    /// </summary>
    internal void Refresh(int depth, float grace) => OnRefresh(_life.Refresh(depth, grace));

    internal void OnLocalGrabStarted() => OnRefresh(_life.OnLocalGrabStarted());

    internal bool OnLocalGrabEnded() => _life.OnLocalGrabEnded();

    /// <summary>No further predicting. <paramref name="snap"/> snaps back to the host, teleporting when far off, instead of handing back smoothly.</summary>
    internal void End(bool snap)
    {
        Verdict verdict = _life.End(snap, null);
        Carry(in verdict);
    }

    /// <summary>
    /// Restarts local prediction when the lifecycle resumed it.
    /// </summary>
    private void OnRefresh(Lifecycle.RefreshResult result)
    {
        if (result == Lifecycle.RefreshResult.Resumed)
        {
            Restart(fromNetwork: false);
        }
    }

    private void Restart(bool fromNetwork)
    {
        _game.StartLocal(fromNetwork);
        // Forgets the reconciler's state and any recorded aim, so nothing from before this start
        // is compared with later host states.
        _reconciler.Reset();
        _aimTrack?.Clear();
    }

    // ------------------------------------------------------------- simulating

    internal void FixedStep(float dt)
    {
        if (_life.Ended) return;

        if (!_game.Alive)
        {
            // Unlike End, this verdict is not carried, so nothing is logged and nothing is applied
            // to the body.
            _life.End(false, null);
            return;
        }

        // A body that cannot be predicted, is held by someone else or is moved
        // kinematically by the host is handed back here.
        Verdict guard = _life.Guard(dt, _game.CannotPredictReason, _game.HeldByRemotePlayer, _game.HostKinematic);
        if (Carry(in guard))
        {
            return;
        }

        // Boarding and riding a cart end the step here; leaving falls through to the
        // ordinary simulation.
        RideStep rideStep = _game.Ride(dt);
        // Kind.None matches no case and goes on to the ordinary simulation.
        switch (rideStep.What)
        {
            case RideStep.Kind.Entered:
                // The depth is taken before the first ride tick, which then runs as on any later
                // riding step.
                _life.EnterRide(rideStep.CartDepth);
                _life.RideTick(rideStep.CartGrace);
                return;

            case RideStep.Kind.Riding:
                _life.RideTick(rideStep.CartGrace);
                return;

            case RideStep.Kind.Left:
                // Riding steps record nothing, so any history left dates from before boarding. It
                // is dropped when we carry the item off, before the lifecycle rules on leaving.
                if (rideStep.HeldLocally) _reconciler.Reset();
                Verdict left = _life.LeaveRide(rideStep.HeldLocally);
                // Leaving never ends the step here: Carry's result is ignored and the simulation
                // below still runs.
                Carry(in left);
                break;
        }

        // While blending, the blend replaces host code, steering and recording for the whole step.
        if (_life.Phase == Phase.Blending)
        {
            Verdict blending = _life.BlendTick(dt, _game.Blend(dt));
            Carry(in blending);
            return;
        }

        bool held = _game.FindHolder();

        LocalGates gates    = _game.Gates();
        // The game fills the gates first; the holder and the grab timeout from this class then
        // overwrite its values.
        gates.HeldLocally   = held;
        gates.GrabConfirmTimeout = GrabConfirmTimeout;

        Verdict flow        = _life.BeforeSimulation(dt, in gates);
        if (Carry(in flow))
        {
            return;
        }

        _game.RunHostCode(dt, held);

        // Read after the host code has run, so it reflects this step's grip.
        bool holding = _game.Grip.SpringHeld;
        if (holding)
        {
            _reconciler.Hold.Follow(dt);
            _game.LeakTurn(dt);
        }
        else if (!_reconciler.Hold.IsClear)
        {
            _reconciler.Hold.Clear();
        }

        BodyState host      = _game.Host;
        Correction correct  = _reconciler.Step(dt, _game.State, holding, host.Velocity, host.AngularVelocity);
        _game.Apply(in correct, holding);

        BodyState after     = _game.State;
        // States are stamped one step before StepTime: with StepTime 10.02 and dt 0.02, the stamp
        // is 10.00.
        double time  = _timeline.StepTime - dt;
        _reconciler.Record(time, after, holding);
        _aimTrack?.Record(time, after.Position, after.Rotation);

        // This takes the holder found before the simulation, not the spring grip.
        Verdict flowAfter   = _life.AfterSimulation(dt, held, _game.Settled, _game.HostAsleep, _timeline.Delay);
        Carry(in flowAfter);
    }

    // -------------------------------------------------------------- receiving

    internal void OnHostState(double hostTime)
    {
        // A dead body ignores host states and produces no verdict.
        if (!_game.Alive)
        {
            return;
        }

        Verdict hostVerdict = _life.OnHostState(_game.Teleported, _game.HeldByRemotePlayer);
        if (Carry(in hostVerdict))
        {
            return;
        }

        bool heldHere      = _game.FindHolder();
        BodyState host     = _game.Host;
        double delay = _timeline.Delay;

        // A disagreeing cart counts only when we are not holding the item. The distance passed is
        // the gap between the host position and ours.
        Verdict placement = _life.OnCartPlacement(hostTime, !heldHere && _game.CartDisagrees(), delay,
            (host.Position - _game.State.Position).magnitude);
        if (Carry(in placement))
        {
            return;
        }

        bool springHeld    = _game.Grip.SpringHeld;

        Measurement measurement;
        // A failed measurement logs and stops before OnCompared, so nothing about this state
        // reaches the lifecycle.
        if (!_reconciler.Measure(hostTime, delay, in host, springHeld, _timeline.SendInterval, out measurement))
        {
            Log($"host state at {hostTime:F3} predates the history; not compared");
            return;
        }

        // Without a gun the reading is the default, and its Describe is still called when logging.
        AimLagReading reading = _aimTrack == null
            ? default
            : _gunLag.OnHostState(_timeline, _aimTrack, hostTime, host.Rotation, springHeld);

        // Built only when logging is on: the description is assembled for every host state.
        if (_game.Logging)
            _game.Log(DescribeHostState(in measurement, springHeld, heldHere,
                hostTime, delay, in host)
                + _game.Describe() + reading.Describe());

        Verdict flow = _life.OnCompared(hostTime, measurement.TooFar, _reconciler.PendingPositionError.magnitude,
            heldHere);
        Carry(in flow);
    }

    /// <summary>
    /// Returns true when the caller must stop this step.
    /// </summary>
    private bool Carry(in Verdict verdict)
    {
        // Skip stops the caller without logging or telling the game anything.
        if (verdict.Transition == Transition.Skip) { return true; }

        if (verdict.Reason != null) { Log(verdict.Reason); }

        if (verdict.Ends)
        {
            Log(verdict.Transition == Transition.EndSmooth
                ? "ended (handed back to the host)"
                : "ended (snapped to the host)");
        }

        // A None verdict with a reason has already been logged but still lets the caller continue.
        if (verdict.IsNone) { return false; }

        // Every other transition goes to the game and stops the caller.
        _game.Carry(in verdict);
        return true;
    }

    private void Log(string message) { if (_game.Logging) { _game.Log(message); } }
}

/// <summary>
/// A body's pose and velocities, in whatever frame the caller is working in.
/// </summary>
internal readonly struct BodyState
{
    internal readonly Vector3    Position;
    internal readonly Quaternion Rotation;
    internal readonly Vector3    Velocity;
    internal readonly Vector3    AngularVelocity;

    internal BodyState(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
    {
        Position        = position;
        Rotation        = rotation;
        Velocity        = velocity;
        AngularVelocity = angularVelocity;
    }
}
