using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// One world body the local player can pick up and throw: loot, props, carts and their turrets.
///
/// The host owns the real thing. Until the host answers, this object simulates the body locally
/// through the prediction core, corrects it toward the host's latest state, and hands it back to
/// the normal network sync when prediction ends. Remote-held bodies are only blended toward the
/// host's state, never simulated.
/// </summary>
internal sealed class PredictedBody : IGameBody
{
    internal readonly PhysGrabObject Object;
    internal readonly PhotonTransformView View;
    internal readonly Rigidbody Rb;
    private readonly BodyPrediction _core;
    private readonly HoldAim _holdAim;
    private readonly CollisionDetectionMode _savedCollisionMode;
    private readonly PlayerTumble _tumble;
    private readonly ItemDrone _drone;
    private readonly PlayerDeathHead _deathHead;
    private readonly CartTurret _turret;
    private readonly CartRole _cartRole;
    private CargoRide _ride;
    private ServerGhost _ghost;
    private PhysGrabber _localGrabber;
    private bool _awaitingGrabConfirm;
    private PhysGrabber _holder;

    // Slack added to the round trip while the cart waits for the host to confirm a grab
    private const float CartModeConfirmMargin = 0.25f;
    internal readonly GunRole Gun;
    private double _hostTime;

    // Below half a metre brushing past the host's position reads as contact noise rather than a decision
    private const float SnapTeleportDistance = 0.5f;
    internal bool Ended => _core.Ended;
    internal bool IsLocal => _core.IsLocal;
    internal Phase Phase => _core.Phase;
    internal int Depth => _core.Depth;
    internal float GraceRemaining => _core.Grace;
    internal Vector3 HoldOffset => _core.HoldOffset;
    internal bool Alive => Object && View && Rb;

    internal CartCargo Cargo => _cartRole?.Cargo;
    internal CartSteerDebug CartDebug => _cartRole?.Debug;

    // The core's own tracker, so test harnesses read the same steps the core takes
    internal AimTrack AimTrack => _core.AimTrack;

    internal PredictedBody(PhysGrabObject physGrabObject, int depth, float grace)
    {
        Object = physGrabObject;
        View = physGrabObject.photonTransformView;
        Rb = physGrabObject.rb;
        // Only player bodies look for a PlayerTumble.
        _tumble = physGrabObject.isPlayer ? physGrabObject.GetComponent<PlayerTumble>() : null;
        _drone = physGrabObject.GetComponent<ItemDrone>();
        _deathHead = physGrabObject.GetComponent<PlayerDeathHead>();
        Gun = GunRole.For(physGrabObject);
        _turret = CartTurret.For(physGrabObject);
        // The gun lag is passed only for bodies with a GunRole. Every other body gets null.
        _core = new BodyPrediction(this, Prediction.Timeline, depth, grace, Gun != null ? GunShots.Lag : null);
        _holdAim = new HoldAim(physGrabObject, _core.Hold);
        _cartRole = CartRole.For(this, _turret);
        // This is read before _core.Start, so HandBack restores the mode the body had when this
        // object was made, not the ContinuousSpeculative that StartLocal sets.
        _savedCollisionMode = Rb.collisionDetectionMode;
        _core.Start();
    }

    internal void FixedTick(float dt) => _core.FixedStep(dt);

    /// <summary>
    /// Every host state about this body goes through the shared timeline first, then on to the
    /// core as local time, so the core compares states by when the host sent them.
    /// </summary>
    internal void OnHostState(double sentServerTime)
    {
        var timeline = Prediction.Timeline;
        // The sample is observed before converting, so ToLocal already accounts for this state's
        // timing.
        timeline.Observe(PhotonNetwork.Time, sentServerTime);
        _hostTime = timeline.ToLocal(sentServerTime);
        _core.OnHostState(_hostTime);
    }

    internal void Refresh(int depth, float grace) => _core.Refresh(depth, grace);

    internal void End(bool snap) => _core.End(snap);

    void IGameBody.StartLocal(bool fromNetwork)
    {
        Rb.isKinematic = false;
        if (fromNetwork)
        {
            // A network start carries over the host's last received velocities instead of the
            // body's own.
            Rb.linearVelocity = View.receivedVelocity;
            Rb.angularVelocity = View.receivedAngularVelocity;
        }

        Rb.interpolation = RigidbodyInterpolation.Interpolate;
        Rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        Rb.WakeUp();
    }

    void IGameBody.Carry(in Verdict verdict)
    {
        switch (verdict.Transition)
        {
            case Transition.RejectGrab:
                // The claim is dropped before the body turns kinematic, so a rejected grab leaves
                // no local grabber listed.
                ReleaseLocalGrabClaim();
                Rb.isKinematic = true;
                return;

            case Transition.Blend: Rb.isKinematic = true; return;

            case Transition.EndSnap:
            case Transition.EndSmooth:
            case Transition.EndTeleport:
                // EndSnap and EndTeleport both hand back with a snap. EndTeleport also forces a
                // teleport after HandBack, even when the drift is under SnapTeleportDistance.
                HandBack(snap: verdict.Transition != Transition.EndSmooth);
                if (verdict.Transition == Transition.EndTeleport && Alive) View.teleport = true;
                return;
        }
    }

    /// <summary>
    /// Hands this body back over. The local body is not snapped to the server unless the drift is big:
    /// it is already nearly where the server is, so a small difference is what lets the two blend together
    /// instead of popping.
    /// </summary>
    private void HandBack(bool snap)
    {
        _ghost?.Reset();
        ReleaseLocalGrabClaim();
        _ride?.Detach();
        _ride = null;
        _cartRole?.HandBack();
        // The ghost, the claim, the ride and the cart are released even when the body is already
        // destroyed. Only the Rigidbody restore below needs it alive.
        if (!Alive) return;

        Rb.collisionDetectionMode = _savedCollisionMode;

        Object.ResetMass();
        Rb.linearDamping = Object.dragOriginal;
        Rb.angularDamping = Object.angularDragOriginal;

        // Clear any zero-gravity state left on the local body
        if (Object.timerZeroGravity != -123f)
        {
            Object.timerZeroGravity = -123f;
            Rb.useGravity = true;
        }

        // On the master client PhysGrabObject.Update already did all this
        if (PhotonNetwork.IsMasterClient || !SemiFunc.IsMultiplayer()) return;

        // The body stays kinematic if the host reports it kinematic or asleep. Only then are the
        // host's velocities skipped.
        Rb.isKinematic = View.isKinematic || View.isSleeping;
        if (!Rb.isKinematic)
        {
            Rb.linearVelocity = View.receivedVelocity;
            Rb.angularVelocity = View.receivedAngularVelocity;
        }
        // Align the sync target so OnPhotonSerializeView reports from here
        View.smoothedPosition = Rb.position;
        View.smoothedRotation = Rb.rotation;

        // A snapping handback far from the host's position teleports there instead of lerping across
        if (snap)
        {
            // Squared distances avoid a square root. With 0.5 m the threshold is 0.25, so a drift
            // of 0.6 m (0.36) teleports and 0.4 m (0.16) does not.
            if ((Rb.position - View.receivedPosition).sqrMagnitude > SnapTeleportDistance * SnapTeleportDistance) View.teleport = true;
        }
    }

    internal void OnLocalGrabStarted(PhysGrabber grabber)
    {
        _core.OnLocalGrabStarted();
        // The grabber is added only when it is not already listed. A grabber that was already
        // there is never flagged as awaiting, so a rejected grab never removes an entry this
        // object did not add.
        _awaitingGrabConfirm = !Object.playerGrabbing.Contains(grabber);
        if (_awaitingGrabConfirm) Object.playerGrabbing.Add(grabber);
        _localGrabber = grabber;
        _cartRole?.OnGrabStarted();
    }

    internal void OnLocalGrabEnded(PhysGrabber grabber)
    {
        _localGrabber = null;
        _awaitingGrabConfirm = false;
        _holdAim.Release(grabber);

        // When the core declines the release, the body stays listed as grabbed, the cart keeps its
        // state and no throw happens.
        if (!_core.OnLocalGrabEnded()) return;

        Object.playerGrabbing.Remove(grabber);
        _cartRole?.Release(grabber, evenIfHostAdded: true);

        // This is captured before the scope is entered, so the log can show our own strength
        // beside the one in effect during the throw.
        float ownThrowStrength = grabber.throwStrength;
        var scope = default(HostStrength.Scope);
        scope.Enter(grabber);
        try
        {
            if (ZeroPingPhysicsFeature.DebugLog.Value)
                Debug($"released: {DescribeThrow(grabber, ownThrowStrength)}");
            Object.Throw(grabber);
        }
        finally
        {
            // Exiting in finally means the scope is left even when Throw or the log line throws.
            scope.Exit();
        }
    }

    /// <summary>
    /// Called from the PhysGrabber.GrabStarted confirm patch. When the confirm is for the grab we
    /// are waiting on, the claim is no longer ours to release.
    /// </summary>
    internal void OnHostConfirmedGrab(PhysGrabber grabber)
    {
        if (grabber == _localGrabber) _awaitingGrabConfirm = false;
    }

    private void ReleaseLocalGrabClaim()
    {
        // The Unity checks cover a grabber or object destroyed while the confirm was pending.
        if (_awaitingGrabConfirm && _localGrabber && Object)
        {
            Object.playerGrabbing.Remove(_localGrabber);
            _cartRole?.Release(_localGrabber, evenIfHostAdded: false);
        }

        _awaitingGrabConfirm = false;
        _localGrabber = null;
    }

    /// <summary>
    /// The local client's own grabber if it is currently holding this body
    /// </summary>
    private PhysGrabber LocalHolder()
    {
        var grabbing = Object.playerGrabbing;
        for (int i = 0; i < grabbing.Count; i++)
        {
            var grabber = grabbing[i];
            if (grabber && grabber.isLocal) return grabber;
        }

        return null;
    }

    // IGameBody: the core's one door into Unity
    bool IGameBody.Alive => Alive;

    bool IGameBody.Logging => ZeroPingPhysicsFeature.DebugLog.Value;

    void IGameBody.Log(string message) => Debug(message);

    BodyState IGameBody.State => new BodyState(Rb.position, Rb.rotation, Rb.linearVelocity, Rb.angularVelocity);

    BodyState IGameBody.Host => new BodyState(
        View.receivedPosition, View.receivedRotation, View.receivedVelocity, View.receivedAngularVelocity);

    string IGameBody.CannotPredictReason => Prediction.CannotPredictReason(Object, ignoreRemoteHolders: true);

    bool IGameBody.HeldByRemotePlayer => Prediction.HeldByRemotePlayer(Object);

    bool IGameBody.HostKinematic => View.isKinematic;

    bool IGameBody.HostAsleep => View.isSleeping;

    /// <summary>
    /// The body counts as settled only when both our body and the host's are asleep.
    /// </summary>
    bool IGameBody.Settled => Rb.IsSleeping() && View.isSleeping;

    bool IGameBody.Teleported => View.teleport;

    bool IGameBody.FindHolder()
    {
        _holder = LocalHolder();
        return _holder != null;
    }

    Grip IGameBody.Grip => new Grip(
        held: _holder != null,
        isCart: Object.isCart,
        forcesDisabled: _holder != null && _holder.physGrabForcesDisabledTimer > 0f,
        strengthToNothing: Object.overrideGrabStrengthTimer > 0f && Object.overrideGrabStrength <= 0f);

    LocalGates IGameBody.Gates() => new LocalGates
    {
        LocallyKinematic = Rb.isKinematic,
        AwaitingGrabConfirm = _awaitingGrabConfirm,
        FlownByHost = Prediction.FlownByHost(Object, _drone),
        SteeredByTumbler = _tumble
            && Prediction.SteeredByTumbler(_tumble, Object),
    };

    bool IGameBody.CartDisagrees() => CartCargo.Disagrees(this);

    void IGameBody.RunHostCode(float dt, bool heldLocally)
    {
        HostCopies.MatchCollisionDetection(Object, Rb);

        if (_tumble) HostCopies.TumbleGravity(_tumble, Object, Rb, dt);

        // The confirm window is twice the timeline delay plus CartModeConfirmMargin. For example,
        // a delay of 0.08 s gives 2 × 0.08 + 0.25 = 0.41 s.
        _cartRole?.Step(dt, heldLocally, _localGrabber, 2f * (float)Prediction.Timeline.Delay + CartModeConfirmMargin);

        // The turret after the cart's own step, so it follows this step's chassis
        _turret?.Step();

        HostCopies.ClampVelocity(Rb);
    }

    void IGameBody.LeakTurn(float dt) => _holdAim.Leak(_holder, dt);

    void IGameBody.Apply(in Correction c, bool springHeld)
    {
        if (c.MovesPosition) Rb.position += c.PositionStep;
        if (c.Rotates)
        {
            var before = Rb.rotation;
            // Pre-multiplying applies the correction in world space. The rotation before the step
            // is kept for the hold aim.
            Rb.rotation = c.RotationStep * before;

            // While a spring holds the body, its aim follows the correction
            if (springHeld) _holdAim.FollowCorrection(_holder, c.RotationStep, before);
        }
        if (c.ChangesVelocity)
        {
            Rb.linearVelocity += c.VelocityStep;
            _cartRole?.Debug?.OnCorrected(c.VelocityStep);
        }
        if (c.ChangesSpin) Rb.angularVelocity += c.AngularVelocityStep;
    }

    bool IGameBody.Blend(float dt)
    {
        // Keep a blended body kinematic so it only follows the host's state
        if (!Rb.isKinematic) Rb.isKinematic = true;

        // A sleeping host body is held at its network pose; any other is extrapolated from the
        // last received state by the time since it arrived
        bool idle = View.isSleeping;
        // This is the seconds elapsed since the last host state arrived, used to extrapolate it.
        float sinceReceived = Time.time - View.receivedLocalTime;
        var target = idle
            ? View.m_NetworkPosition
            : BlendMotion.HostPosition(View.receivedPosition, View.receivedVelocity, asleep: false, sinceReceived);
        var targetRotation = idle
            ? View.m_NetworkRotation
            : BlendMotion.HostRotation(View.receivedRotation, View.receivedAngularVelocity, asleep: false, sinceReceived);
        Vector3 targetVelocity = idle ? Vector3.zero : BlendMotion.HostMotion(
            View.receivedVelocity, asleep: false, sinceReceived);
        Vector3 targetSpin = idle ? Vector3.zero : BlendMotion.HostMotion(
            View.receivedAngularVelocity, asleep: false, sinceReceived);

        bool settled = BlendMotion.Step(
            Rb.position, Rb.rotation, target, targetRotation, targetVelocity, targetSpin,
            idle, dt, out var nextPosition, out var nextRotation);
        // MovePosition and MoveRotation keep a kinematic body interpolated instead of jumping.
        Rb.MovePosition(nextPosition);
        Rb.MoveRotation(nextRotation);

        return settled;
    }

    /// <summary>
    /// The local ride, if this body is cargo in a predicted cart: the body follows the cart
    /// through CargoRide until it leaves.
    /// </summary>
    RideStep IGameBody.Ride(float dt)
    {
        var cart = CartCargo.FindCartFor(this, _ride?.Cart);
        if (cart == null)
        {
            return _ride == null ? RideStep.None : StopRide();
        }

        // A new ride starts when there was none or the cart changed. The old ride is detached
        // first.
        bool entered = _ride == null || _ride.Cart != cart;
        if (entered)
        {
            _ride?.Detach();
            _ride = new CargoRide(this, cart, Prediction.CollisionPairs);
            var player = _ride.Player;
            Debug($"riding in {cart.Object.name}{(player ? $" (tumbling player {player.playerName})" : "")}");
        }

        _ride.Step(dt);
        // Only entering reports the cart's depth. Riding passes on just the cart's remaining
        // grace.
        return entered ? RideStep.Entered(cart.Depth, cart.GraceRemaining) : RideStep.Riding(cart.GraceRemaining);
    }

    /// <summary>
    /// Leaves the cart. When the local player still holds the body, it becomes non-kinematic
    /// again and keeps the cart's velocity.
    /// </summary>
    private RideStep StopRide()
    {
        var ride = _ride;
        _ride = null;
        ride.Detach();

        // A body nobody local holds is left as it is when it leaves the cart.
        bool heldLocally = LocalHolder() != null;
        if (heldLocally)
        {
            // The body keeps the cart's linear velocity but loses any spin.
            Rb.isKinematic = false;
            Rb.linearVelocity = ride.CartVelocity;
            Rb.angularVelocity = Vector3.zero;
        }

        return RideStep.Left(heldLocally);
    }

    internal void DrawGhost(float opacity)
    {
        if (Ended || !Alive) return;
        // The ghost is created on the first draw. HandBack only resets it.
        _ghost ??= new ServerGhost(Object.transform);
        _ghost.Draw(View.receivedPosition, View.receivedRotation, opacity);
    }

    private void Debug(string message)
    {
        if (!ZeroPingPhysicsFeature.DebugLog.Value || !Object) return;
        LobbyPatches.Core.DebugFile.Write($"[ZeroPingPhysics] {Object.name}: {message}");
    }

    string IGameBody.Describe() =>
        WeightDebug(_holder)
        + _cartRole?.Describe(Rb, _holder, ((IGameBody)this).Host, _hostTime, Prediction.Timeline.Delay)
        + DeathHeadDebug() + Gun?.Describe(Object, Rb, View, _holder) + _turret?.Describe(View.receivedRotation);

    /// <summary>
    /// The spectated state of a death head: how far its look target is from our rotation and
    /// from the host's.
    /// </summary>
    private string DeathHeadDebug()
    {
        var head = _deathHead;
        if (!head) return "";
        if (!head.spectated) return ", death head: not spectated";

        string text = $", death head: spectated (override {head.overrideSpectated}), " +
                      $"look-at lerp {head.spectatedLookAtLerp:F2}, " +
                      $"cooldown {head.spectatedLookAtCooldown:F2}, " +
                      $"torque override {Object.overrideTorqueStrength:F2} for {Object.overrideTorqueStrengthTimer:F2} s";

        var player = head.playerAvatar;
        if (!player || !player.localCamera) return text;

        var target = player.localCamera.GetOverrideTransform();
        var voice = player.voiceChat;
        float loudness = voice ? voice.clipLoudnessNoTTS + voice.clipLoudnessTTS * 0.2f : 0f;
        var euler = target.rotation.eulerAngles;
        // Pitch is lifted by loudness × 100 degrees, capped at 40, and TTS loudness counts at a
        // fifth. For example, loudness 0.25 lifts it by 25 degrees, and 0.4 or more lifts it by
        // 40.
        var look = Quaternion.Euler(euler.x - Mathf.Min(loudness * 100f, 40f), euler.y, euler.z);

        return text + $", look target {Quaternion.Angle(Rb.rotation, look):F0} deg from ours, " +
               $"{Quaternion.Angle(View.receivedRotation, look):F0} deg from the host's " +
               $"(camera override {player.localCamera.GetOverrideActive()})";
    }

    /// <summary>
    /// At the moment of release: the body's own velocity against what this throw could add to it,
    /// horizontal and vertical apart.
    /// </summary>
    private string DescribeThrow(PhysGrabber grabber, float ownThrowStrength)
    {
        Vector3 v = Rb.linearVelocity;
        var offset = Vector3.ClampMagnitude(
            grabber.physGrabPointPullerPosition - grabber.physGrabPoint.position, grabber.forceMax);
        var throwVelocity = offset
            * (Mathf.Max(Rb.mass * 1.5f, 1f) * (0.5f + grabber.throwStrength) / Rb.mass);

        return $"velocity {Horizontal(v):F2} m/s horizontal {v.y:+0.00;-0.00} vertical, " +
               $"spin {Rb.angularVelocity.magnitude:F2} rad/s, " +
               $"throw offset {offset.magnitude:F2} m, throw strength {grabber.throwStrength:F2} (ours {ownThrowStrength:F2}), " +
               $"the throw adds {Horizontal(throwVelocity):F2} m/s horizontal {throwVelocity.y:+0.00;-0.00} vertical";
    }

    private static float Horizontal(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    /// <summary>
    /// The local mass against its original, and the holder's grab strength against what its
    /// upgrades and the host's recorded strength say it should be.
    /// </summary>
    private string WeightDebug(PhysGrabber holder)
    {
        string text = $", mass {Rb.mass:F2} (original {Object.massOriginal:F2})";
        if (!holder) return text;

        var avatar = holder.playerAvatar;
        var stats = StatsManager.instance;

        // Unknown reads as -1, so it cannot masquerade as the strongest upgrade level
        int upgrades = avatar && stats && !string.IsNullOrEmpty(avatar.steamID)
            ? stats.playerUpgradeStrength.GetValueOrDefault(avatar.steamID, 0) : -1;

        // The expected strength is 1 + 0.2 per upgrade, so 3 upgrades expect 1.60 and an unknown
        // -1 shows 0.80.
        text += $", grab strength {holder.grabStrength:F2} (upgrades {upgrades}, expect {1f + UpgradeStrength.GrabPerUpgrade * upgrades:F2})";

        // The note appears only when the host's recorded strength differs from the holder's.
        if (HostStrength.TryGet(holder, out float host, out float hostThrow) && !Mathf.Approximately(host, holder.grabStrength))
            text += $" (ours missed upgrades; our spring uses the host's {host:F2})";

        return text;
    }
}
