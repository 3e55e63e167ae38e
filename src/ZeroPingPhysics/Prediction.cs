using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LobbyPatches.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Predicts the objects the local player is touching.
    ///
    /// The host still decides everything. This only keeps the objects moving here between host updates instead of waiting out the round trip.
    ///
    /// A grabbed object is predicted, and so is anything it or the local player has just touched (see MaxContactDepth).
    /// </summary>
    internal static class Prediction
    {
        /// <summary>
        /// Null outside a session. Start creates it and Stop drops it, so every member below treats
        /// null as "nothing predicted".
        /// </summary>
        private static PredictionSession _session;

        /// <summary>
        /// Counts every body still in the list. Ended bodies stay there until RemoveEnded runs, so
        /// this can be true for a frame with nothing actually live.
        /// </summary>
        internal static bool Any => _session?.Bodies is { Count: > 0 };

        /// <summary>
        /// Never null: an empty array stands in when there is no session.
        /// </summary>
        internal static IReadOnlyList<PredictedBody> All => _session?.Bodies ?? Array.Empty<PredictedBody>();

        internal static IgnoredPairs<Collider> CollisionPairs => _session?.CollisionPairs;

        /// <summary>
        /// Each read pushes the current connection figures into the shared clock before returning
        /// it. An actor number of -1 means there is no master client.
        /// </summary>
        internal static HostTimeline Timeline
        {
            get
            {
                Clock.SetConnection(
                    PhotonNetwork.MasterClient?.ActorNumber ?? -1,
                    PhotonNetwork.GetPing(),
                    HostPing(),
                    PhotonNetwork.SerializationRate);
                return Clock;
            }
        }

        /// <summary>
        /// Our estimate of the host's own ping, read from the host's player avatar. Zero when he can't be found.
        /// </summary>
        private static int HostPing()
        {
            // On the host itself there is no remote host to measure, so the result is 0.
            Player host = PhotonNetwork.MasterClient;
            if (host == null || host.IsLocal)
                return 0;

            // The cached avatar is thrown away when it was destroyed, lost its view or now belongs
            // to someone else, as after the master client changes.
            if (!_hostAvatar || !_hostAvatar.photonView || _hostAvatar.photonView.Owner != host)
            {
                _hostAvatar = null;
                List<PlayerAvatar> players = GameDirector.instance ? GameDirector.instance.PlayerList : null;
                if (players == null)
                    return 0;

                foreach (PlayerAvatar player in players)
                {
                    if (player && player.photonView && player.photonView.Owner == host)
                    {
                        _hostAvatar = player;
                        break;
                    }
                }
            }

            // Stays null when no avatar matches the host, so the next call searches the list
            // again.
            return _hostAvatar ? _hostAvatar.playerPing : 0;
        }

        private static PlayerAvatar _hostAvatar;

        internal static PredictedBody Get(PhysGrabObject physGrabObject) => _session?.Get(physGrabObject);

        internal static PredictedBody Get(PhotonTransformView view) => _session?.Get(view);

        internal static PredictedBody Get(Rigidbody rb) => _session?.Get(rb);

        /// <summary>
        /// Both the feature gate and at least one body are needed. Any alone is not enough, because
        /// the gate can close while bodies remain.
        /// </summary>
        internal static bool Active => ZeroPingPhysicsFeature.ShouldPredict && Any;

        internal static PredictionState StateOf(PhysGrabObject physGrabObject)
        {
            if (!Active)
                return PredictionState.None;

            // A missing body and any phase not listed both map to None.
            return Get(physGrabObject)?.Phase switch
            {
                Phase.Local => PredictionState.Local,
                Phase.Riding => PredictionState.Riding,
                Phase.Blending => PredictionState.Blending,
                _ => PredictionState.None
            };
        }

        /// <summary>Whether this object's motion is being decided here at all.</summary>
        internal static bool IsPredicting(PhysGrabObject physGrabObject)
        {
            PredictionState state = StateOf(physGrabObject);
            // Blending is left out on purpose: a blending object is on its way back to the host's
            // state, not being decided here.
            return state == PredictionState.Local || state == PredictionState.Riding;
        }

        /// <summary>The prediction a collider on this object is part of. Its own, or one of its compounds'.</summary>
        internal static PhysGrabObject FindPredicted(Component component)
        {
            if (!Active || !component)
                return null;

            Transform self = component.transform;
            // Only bodies in the local phase count, and the first one whose hierarchy contains the
            // collider wins. IsChildOf is also true for the object's own transform.
            foreach (PredictedBody body in _session.Bodies)
            {
                if (!body.IsLocal || !body.Object)
                    continue;

                if (self.IsChildOf(body.Object.transform))
                    return body.Object;
            }

            return null;
        }

        /// <summary>Whether another player is holding this.</summary>
        internal static bool HeldByRemotePlayer(PhysGrabObject physGrabObject)
        {
            List<PhysGrabber> grabbers = physGrabObject.playerGrabbing;
            for (int i = 0; i < grabbers.Count; i++)
            {
                // Destroyed or missing grabbers are skipped rather than counted.
                if (grabbers[i] && !grabbers[i].isLocal)
                    return true;
            }

            return false;
        }

        internal static bool CanPredict(PhysGrabObject o, bool ignoreRemoteHolders = false) =>
            CannotPredictReason(o, ignoreRemoteHolders) == null;

        /// <summary>
        /// Why an object we want won't be predicted right now, or null when it would be.
        /// </summary>
        internal static string CannotPredictReason(PhysGrabObject o, bool ignoreRemoteHolders = false)
        {
            if (!ZeroPingPhysicsFeature.ShouldPredict)
                return "not predicting at all (host, singleplayer or not in a room)";

            if (!o || !o.isActiveAndEnabled)
                return "object inactive";

            PhotonTransformView view = o.photonTransformView;
            Rigidbody rb = o.rb;
            if (!view || !rb)
                return "no transform view or rigidbody";

            if (o.isEnemy)
                return "enemy";

            if (o.isPlayer && !CanPredictPlayer(o))
                return "player that isn't tumbling, or is seated";

            if (o.isCart && (!ZeroPingPhysicsFeature.PredictCarts.Value || !o.physGrabCart))
                return "cart prediction is off";

            if (o.hasHinge && o.hinge && !o.hinge.broken && !o.hinge.dead)
                return "on a hinge";

            // Its rails only hold it on the host.
            if (o.GetComponent<MineCart>())
                return "mine cart (its rails only hold it on the host)";

            ItemVehicle vehicle = o.GetComponent<ItemVehicle>();
            if (vehicle)
            {
                string vehicleReason = VehicleInUse(vehicle);
                if (vehicleReason != null)
                    return vehicleReason;
            }

            if (o.dead)
                return "dead";

            if (!rb.detectCollisions)
                return "collisions off";

            if (o.timerAlterDeactivate > 0f)
                return $"deactivated for {o.timerAlterDeactivate:F2} s";

            if (o.overrideKinematicTimer > 0f)
                return $"kinematic override for {o.overrideKinematicTimer:F2} s";

            if (view.m_firstTake)
                return "no host state yet";

            if (view.teleport)
                return "teleport pending";

            if (view.kinematicClientForcedTimer > 0f)
                return $"forced kinematic for {view.kinematicClientForcedTimer:F2} s";

            // Vehicles are exempt from the game's extrapolation timer; every other object waits
            // for it to run out.
            if (view.overrideExtrapolateTimer > 0f && !vehicle)
                return $"game extrapolates it for {view.overrideExtrapolateTimer:F2} s";

            // Callers pass ignoreRemoteHolders to keep an object whose only blocker is another
            // player holding it.
            if (!ignoreRemoteHolders && HeldByRemotePlayer(o))
                return "held by another player";

            return null;
        }

        /// <summary>
        /// Why a vehicle is in use: driven, tumbled, or someone seated or getting in. Null when it is idle and empty.
        /// </summary>
        private static string VehicleInUse(ItemVehicle vehicle)
        {
            // Any state other than Idle or Driving is reported as tumbled.
            if (vehicle.currentState != ItemVehicle.State.Idle)
                return vehicle.currentState == ItemVehicle.State.Driving ? "vehicle being driven" : "vehicle tumbled";

            ItemVehicle.VehicleSeat[] seats = vehicle.seats;
            if (seats != null)
            {
                foreach (ItemVehicle.VehicleSeat seat in seats)
                {
                    if (seat is null)
                        continue;

                    if (seat.seatedPlayer)
                        return "vehicle being driven";

                    // Someone is grabbing the seat to get in, before a seated player appears.
                    if (seat.grabbedTimer > 0f)
                        return "someone is getting into the vehicle";
                }
            }

            return null;
        }

        /// <summary>
        /// Why we would not start predicting this object here and now, or null when we would.
        /// </summary>
        internal static string CannotBeginReason(PhysGrabObject o, bool toRide = false)
        {
            // Starting is stricter than continuing. Begin checks only CannotPredictReason for a
            // body that already exists, so the kinematic, steering and drone checks below apply
            // only to new bodies.
            string reason = CannotPredictReason(o);
            if (reason != null)
                return reason;

            // A body the host holds kinematic (equipped, locked, ...) isn't ours to move.
            if (o.photonTransformView.isKinematic)
                return "the host has it kinematic (equipped, locked, ...)";

            // A body started to ride skips the steering check.
            if (!toRide && o.isPlayer && SteeredByTumbler(o.GetComponent<PlayerTumble>(), o))
                return "tumbling player steering themselves";

            if (FlownByHost(o, o.GetComponent<ItemDrone>()))
                return "switched-on drone";

            return null;
        }

        /// <summary>Whether this player is a tumbling one we can predict, which differs from a standing one in what drives it.</summary>
        internal static bool CanPredictPlayer(PhysGrabObject o)
        {
            if (!ZeroPingPhysicsFeature.PredictTumblingPlayers.Value)
                return false;

            PlayerTumble tumble = o.GetComponent<PlayerTumble>();
            PlayerAvatar avatar = tumble ? tumble.playerAvatar : null;
            return avatar
                && !avatar.isLocal
                && tumble.isTumbling
                && avatar.isTumbling
                && !avatar.isDisabled
                && !avatar.deadSet
                // A seated player stays with the vehicle.
                && !ItemVehicle.GetVehicleForPlayer(avatar);
        }

        /// <summary>
        /// Whether the tumbling player is steering themselves.
        ///
        /// Either they are grabbing something themselves, or they have tumble wings and nobody is grabbing them.
        /// </summary>
        internal static bool SteeredByTumbler(PlayerTumble tumble, PhysGrabObject o)
        {
            PlayerAvatar avatar = tumble.playerAvatar;
            if (!avatar)
                return false;

            if (avatar.physGrabber && avatar.physGrabber.grabbed)
                return true;

            // Wings alone mean self-steering only while nobody, here or elsewhere, is grabbing the
            // player.
            return avatar.upgradeTumbleWings > 0f && o.playerGrabbing.Count == 0 && !o.grabbedLocal;
        }

        /// <summary>Whether a drone is going where the host's AI puts it: switched on and not held here.</summary>
        internal static bool FlownByHost(PhysGrabObject o, ItemDrone drone) =>
            drone && drone.currentState != ItemDrone.State.Idle && !o.grabbedLocal;

        /// <summary>
        /// Starts predicting the local grabber's object again when it is held here but no longer predicted.
        /// </summary>
        private static void ResumeHeld()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            PhysGrabber grabber = avatar ? avatar.physGrabber : null;
            if (!grabber || !grabber.grabbed)
                return;

            PhysGrabObject o = grabber.grabbedPhysGrabObject;
            // Nothing happens when the object is already predicted, is not in our grabber's list,
            // or is kinematic.
            if (!o || !o.grabbedLocal || Get(o) != null || !o.playerGrabbing.Contains(grabber) || !o.rb || o.rb.isKinematic)
                return;

            // Same depth and grace as a fresh grab in GrabStarted_Postfix.
            PredictedBody body = Begin(o, depth: 0, grace: 0f);
            if (body == null)
                return;

            body.OnLocalGrabStarted(grabber);
            if (ZeroPingPhysicsFeature.DebugLog.Value)
                DebugFile.Write($"[ZeroPingPhysics] {o.name}: held, predicting it again");
        }

        /// <summary>
        /// Returns null when there is no session or the object may not be predicted. An existing
        /// body is refreshed with the new depth and grace instead of being duplicated.
        /// </summary>
        internal static PredictedBody Begin(PhysGrabObject o, int depth, float grace, bool toRide = false)
        {
            PredictedBody body = Get(o);
            if (body is not null)
            {
                if (!CanPredict(o))
                    return null;

                body.Refresh(depth, grace);
                return body;
            }

            PredictionSession session = _session;
            if (session is null || CannotBeginReason(o, toRide) != null)
                return null;

            body = new PredictedBody(o, depth, grace);
            session.Add(body);
            return body;
        }

        /// <summary>
        /// Calling this again while a session exists keeps that session.
        /// </summary>
        internal static void Start() => _session ??= new PredictionSession();

        internal static void Stop()
        {
            PredictionSession session = _session;
            if (session is null)
                return;

            // The session hands its bodies back smoothly, without a snap. Errors are reported per step
            // and the session is dropped anyway.
            session.End((site, e) => ZeroPingPhysicsFeature.Instance.ReportError(site, e));
            _session = null;
        }

        internal static void FixedTick()
        {
            try
            {
                // Kept in its own try, so a failure here still lets the clock step below run.
                ResumeHeld();
            }
            catch (Exception e)
            {
                ZeroPingPhysicsFeature.Instance.ReportError(nameof(ResumeHeld), e);
            }

            float dt = Time.fixedDeltaTime;

            // Before the bodies step.
            Timeline.BeginStep(PhotonNetwork.Time, Time.frameCount, dt);

            PredictionSession session = _session;
            if (session is null)
                return;

            try
            {
                // Runs before the empty check, so pairs keep ticking after the last body is gone.
                session.CollisionPairs.Tick();
            }
            catch (Exception e)
            {
                ZeroPingPhysicsFeature.Instance.ReportError(nameof(CollisionPairs), e);
            }

            if (session.Bodies.Count == 0)
                return;

            // Snapshot before iterating: a callback may begin or end a body.
            Iteration.Clear();
            Iteration.AddRange(session.Bodies);

            // Cargo is boarded before anything steps.
            foreach (PredictedBody body in Iteration)
            {
                // One cart failing to board does not stop the others.
                try { body.Cargo?.Board(); }
                catch (Exception e) { ZeroPingPhysicsFeature.Instance.ReportError("BoardCart", e); }
            }

            // The same snapshot again, as boarding may have begun or ended bodies just now.
            Iteration.Clear();
            Iteration.AddRange(session.Bodies);
            foreach (PredictedBody body in Iteration)
            {
                // A body that throws is ended and told to the host. The remaining bodies still
                // step this tick.
                try { body.FixedTick(dt); }
                catch (Exception e)
                {
                    ZeroPingPhysicsFeature.Instance.ReportError(nameof(FixedTick), e);
                    SafeEnd(body);
                }
            }

            // Ended bodies leave the lookups here, once per step, after all the iteration.
            session.RemoveEnded();
        }

        internal static void LateTick()
        {
            if (!Any || !ZeroPingPhysicsFeature.ShowServerGhost.Value)
                return;

            // Clamped so a configured value outside 0..1 still gives a valid opacity.
            float opacity = Mathf.Clamp01(ZeroPingPhysicsFeature.GhostOpacity.Value);

            // Any being true means the session is not null here.
            foreach (PredictedBody body in _session.Bodies)
            {
                try { body.DrawGhost(opacity); }
                catch (Exception e) { ZeroPingPhysicsFeature.Instance.ReportError("Ghost", e); }
            }
        }

        private static readonly List<PredictedBody> Iteration = new();

        private static readonly HostTimeline Clock = new();

        /// <summary>How many bodies a touch can chain before the chain is cut.</summary>
        internal const int MaxContactDepth = 2;

        private const float PlayerPushSpeed = 0.3f;

        /// <summary>What passing through a body costs the chain's remaining grace.</summary>
        private const float GraceSpreadLoss = 0.05f;

        /// <summary>
        /// Starts predicting what the local player, or a body already predicted here, has just touched.
        ///
        /// Chains are cut after MaxContactDepth links, and each link gets a little less grace than the one before.
        /// </summary>
        internal static void OnContact(PhysGrabObject self, Collision collision)
        {
            if (!self || !ZeroPingPhysicsFeature.PredictContacts.Value)
                return;

            Rigidbody other = collision.rigidbody;
            if (!other)
                return;

            // The local player's own body is a source: touching something shoves it before the host's state arrives.
            PlayerController player = PlayerController.instance;
            if (player && other == player.rb)
            {
                // Speeds are compared squared. Below 0.3 m/s, that is 0.09 squared, for both the
                // contact and the player's own motion, a touch is only a rest and starts nothing.
                if (collision.relativeVelocity.sqrMagnitude < PlayerPushSpeed * PlayerPushSpeed &&
                    player.rb.linearVelocity.sqrMagnitude < PlayerPushSpeed * PlayerPushSpeed)
                    return;

                // A player touch starts the chain at depth 1 with the full 0.75 grace, as if the
                // player were a grabbed body.
                Begin(self, depth: 1, grace: Lifecycle.ContactGraceSeconds);
                return;
            }

            PredictedBody source = _session?.Get(other);
            // Only bodies in the local phase pass prediction on, and an object never chains off
            // itself.
            if (source is null || !source.IsLocal || source.Object == self)
                return;

            // Carts are not picked up through contact chains.
            if (self.isCart)
                return;

            // With MaxContactDepth 2, a grabbed body (depth 0) can reach depth 1 and then depth 2.
            // A depth-2 body starts nothing more, because 3 > 2.
            int depth = source.Depth + 1;
            if (depth > MaxContactDepth)
                return;

            // Each link breaks a bit earlier than the one before, so a chain peters out.
            float grace = Mathf.Min(Lifecycle.ContactGraceSeconds, source.GraceRemaining - GraceSpreadLoss);
            if (grace <= 0f)
                return;

            Begin(self, depth, grace);
        }

        private static void SafeEnd(PredictedBody body)
        {
            try
            {
                // Unlike ending a whole session, a single body ended on error snaps to the host.
                body.End(snap: true);
            }
            catch (Exception e)
            {
                ZeroPingPhysicsFeature.Instance.ReportError(nameof(PredictedBody.End), e);
            }
        }
    }

    /// <summary>
    /// Steps a predicted object before the game's own physics and keeps the physics from fighting it.
    ///
    /// Everything here is gated on whether anything is being predicted, which is never the case on a host, in singleplayer or with the feature off.
    /// </summary>
    [HarmonyPatch]
    internal static class PredictionPatches
    {
        /// <summary>
        /// The three-argument overload, so the transpiler matches exactly that call.
        /// </summary>
        private static readonly MethodInfo AddForceAtPosition = AccessTools.Method(typeof(Rigidbody), nameof(Rigidbody.AddForceAtPosition),
            new[] { typeof(Vector3), typeof(Vector3), typeof(ForceMode) });

        private static readonly MethodInfo GrabForceAtPosition = AccessTools.Method(typeof(HostEmulationGate), nameof(HostEmulationGate.GrabForceAtPosition));

        /// <summary>Routes the grabbing force through the host emulation gate.</summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
        private static IEnumerable<CodeInstruction> PhysicsGrabbingManipulation_Transpiler(IEnumerable<CodeInstruction> instructions) =>
            HostEmulation.ReplaceCall(instructions, AddForceAtPosition, GrabForceAtPosition, "PhysGrabObject.PhysicsGrabbingManipulation");

        /// <summary>Enters the grab forces scope for this object.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
        private static void PhysicsGrabbingManipulation_Prefix(PhysGrabObject __instance, out GrabForcesScope __state)
        {
            // Assigned before Enter, so the finalizer always has a state to exit, even when Enter
            // throws.
            __state = default;
            try { __state.Enter(__instance); }
            catch (Exception e) { Report("GrabForces", e); }
        }

        /// <summary>Always exits, even when the body threw.</summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(PhysGrabObject), "PhysicsGrabbingManipulation")]
        private static Exception PhysicsGrabbingManipulation_Finalizer(ref GrabForcesScope __state, Exception __exception)
        {
            __state.Exit();
            // Returning the same exception rethrows it unchanged. Returning null would swallow the
            // game's error.
            return __exception;
        }

        /// <summary>Starts the prediction the moment somebody grabs something.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
        private static void GrabStarted_Prefix(PhysGrabObject __instance, out bool __state)
        {
            // Records whether the object was already held here, so the postfix acts only when a
            // local hold has just started.
            __state = __instance.grabbedLocal;
        }

        /// <summary>
        /// Asked rather than assumed, because not every grabbed object can be predicted.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabStarted")]
        private static void GrabStarted_Postfix(PhysGrabObject __instance, PhysGrabber player, bool __state)
        {
            try
            {
                // Acts only on the change from not held here to held here, by a live grabber,
                // while prediction is on.
                if (__state || !__instance.grabbedLocal || !ZeroPingPhysicsFeature.ShouldPredict || !player)
                    return;

                PredictedBody body = Prediction.Begin(__instance, depth: 0, grace: 0f);
                if (body is not null)
                {
                    body.OnLocalGrabStarted(player);
                }
                else if (ZeroPingPhysicsFeature.DebugLog.Value)
                {
                    // CannotBeginReason can be null even though Begin failed, for instance when no
                    // session exists, hence the fallback text.
                    DebugFile.Write($"[ZeroPingPhysics] {__instance.name}: grabbed, not predicted: {Prediction.CannotBeginReason(__instance) ?? "unknown"}");
                }
            }
            catch (Exception e)
            {
                Report("GrabStarted", e);
            }
        }

        /// <summary>Whether it was held here before the release.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabEnded")]
        private static void GrabEnded_Prefix(PhysGrabObject __instance, out bool __state)
        {
            // Records whether the object was held here before the release, for the transition
            // check in the postfix.
            __state = __instance.grabbedLocal;
        }

        /// <summary>
        /// Acts only on the change from held here to released here.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabEnded")]
        private static void GrabEnded_Postfix(PhysGrabObject __instance, PhysGrabber player, bool __state)
        {
            try
            {
                if (!__state || __instance.grabbedLocal || !ZeroPingPhysicsFeature.ShouldPredict || !player)
                    return;

                PredictedBody body = Prediction.Get(__instance);
                body?.OnLocalGrabEnded(player);
            }
            catch (Exception e)
            {
                Report("GrabEnded", e);
            }
        }

        /// <summary>
        /// Hands the host's grab confirmation to the predicted body.
        ///
        /// GrabPlayerAddRPC is the host's answer to a grab.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabObject), "GrabPlayerAddRPC")]
        private static bool GrabPlayerAddRPC_Prefix(PhysGrabObject __instance, int photonViewID, PhotonMessageInfo _info)
        {
            try
            {
                // RPCs that did not come from the master client, or arrive while prediction is
                // off, run the game's code untouched.
                if (!ZeroPingPhysicsFeature.ShouldPredict || !SemiFunc.MasterOnlyRPC(_info))
                    return true;

                PredictedBody body = Prediction.Get(__instance);
                if (body is null)
                    return true;

                PhotonView view = PhotonView.Find(photonViewID);
                PhysGrabber grabber = view ? view.GetComponent<PhysGrabber>() : null;
                if (!grabber)
                    return true;

                // The body hears of the confirmation even when the game's add is skipped below.
                body.OnHostConfirmedGrab(grabber);

                // Our own grab, confirmed after we have already let go here, is not added again.
                if (grabber.isLocal && !__instance.grabbedLocal)
                    return false;

                // A grabber already listed is not added twice.
                return !__instance.playerGrabbing.Contains(grabber);
            }
            catch (Exception e)
            {
                Report("GrabPlayerAddRPC", e);
                return true;
            }
        }

        /// <summary>Hands every contact of a physics object to the prediction, which decides whether to start predicting it.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        private static void ImpactDetector_OnCollisionStay(PhysGrabObjectImpactDetector __instance, Collision collision)
        {
            // Checked outside the try because it runs on every collision stay.
            if (!ZeroPingPhysicsFeature.ShouldPredict)
                return;

            try
            {
                PhysGrabObject self = __instance.physGrabObject;
                if (!self)
                    return;

                Prediction.OnContact(self, collision);
            }
            catch (Exception e)
            {
                Report("Contact", e);
            }
        }

        /// <summary>
        /// Replaces Update for an object we are simulating.
        ///
        /// Only the view's timers are ticked; the rest of Update would move the rigidbody toward the host's state.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhotonTransformView), "Update")]
        private static bool PhotonTransformView_Update_Prefix(PhotonTransformView __instance)
        {
            try
            {
                // Returning true runs the game's Update for every object not predicted here.
                if (!Prediction.Any || Prediction.Get(__instance) is null)
                    return true;

                float dt = Time.deltaTime;

                if (__instance.throttleDisableTimer > 0f)
                    __instance.throttleDisableTimer -= dt;

                if (__instance.overrideExtrapolateTimer > 0f)
                    __instance.overrideExtrapolateTimer -= dt;

                // Only this timer is held at zero; the other two may end slightly below it, which
                // their > 0 checks treat the same.
                if (__instance.kinematicClientForcedTimer > 0f)
                    __instance.kinematicClientForcedTimer = Mathf.Max(0f, __instance.kinematicClientForcedTimer - dt);

                // Skips the game's Update, which would pull the rigidbody toward the host's state.
                return false;
            }
            catch (Exception e)
            {
                Report("ViewUpdate", e);
                return true;
            }
        }

        /// <summary>
        /// The rigidbody's state before the host's state was read into the view, and the view's receive timestamp at that moment.
        /// </summary>
        internal struct RigidbodySnapshot
        {
            public bool Valid;
            public bool IsKinematic;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
            public Vector3 AngularVelocity;
            public int ReceivedTimestamp;
        }

        /// <summary>
        /// Keeps the host's state from touching an object being simulated here, then tells the body that a new host state arrived.
        ///
        /// Whatever the serializer does to the rigidbody is written back to the state taken here.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.OnPhotonSerializeView))]
        private static void PhotonTransformView_Serialize_Prefix(PhotonTransformView __instance, PhotonStream stream, out RigidbodySnapshot __state)
        {
            __state = default;
            try
            {
                // Our own outgoing writes, and views not predicted here, get no snapshot, so the
                // postfix leaves them alone.
                if (stream.IsWriting || !Prediction.Any || Prediction.Get(__instance) is null)
                    return;

                Rigidbody rb = __instance.rb;
                if (!rb)
                    return;

                __state = new RigidbodySnapshot
                {
                    Valid = true,
                    IsKinematic = rb.isKinematic,
                    Position = rb.position,
                    Rotation = rb.rotation,
                    Velocity = rb.linearVelocity,
                    AngularVelocity = rb.angularVelocity,
                    ReceivedTimestamp = __instance.receivedServerTimestamp,
                };
            }
            catch (Exception e)
            {
                Report("ViewSerialize", e);
                // Reset so a half-filled snapshot is never treated as valid.
                __state = default;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhotonTransformView), nameof(PhotonTransformView.OnPhotonSerializeView))]
        private static void PhotonTransformView_Serialize_Postfix(PhotonTransformView __instance, ref PhotonMessageInfo info, ref RigidbodySnapshot __state)
        {
            if (!__state.Valid)
            {
                // Host states of objects not predicted here are only looked at for debugging.
                if (ZeroPingPhysicsFeature.DebugLog.Value && ZeroPingPhysicsFeature.ShouldPredict)
                {
                    try
                    {
                        CartLiftDebug.OnUnpredictedHostState(__instance, info.SentServerTime);
                    }
                    catch (Exception e)
                    {
                        Report("CartLiftDebug", e);
                    }
                }

                return;
            }

            try
            {
                Rigidbody rb = __instance.rb;
                if (rb)
                {
                    // Kinematic is restored first, so the velocities below are applied only when
                    // the body is not kinematic.
                    rb.isKinematic = __state.IsKinematic;
                    if (rb.position != __state.Position || rb.rotation != __state.Rotation)
                    {
                        rb.position = __state.Position;
                        rb.rotation = __state.Rotation;
                        // The transform is set too, so it agrees with the rigidbody at once rather
                        // than after the next physics step.
                        __instance.transform.SetPositionAndRotation(__state.Position, __state.Rotation);
                    }

                    if (!__state.IsKinematic)
                    {
                        rb.WakeUp();
                        rb.linearVelocity = __state.Velocity;
                        rb.angularVelocity = __state.AngularVelocity;
                    }
                }

                // Only a state that actually came in counts, read at the host's send time.
                if (__instance.receivedServerTimestamp != __state.ReceivedTimestamp)
                    Prediction.Get(__instance)?.OnHostState(info.SentServerTime);
            }
            catch (Exception e)
            {
                Report("ViewSerialize", e);
            }
        }

        private static void Report(string site, Exception e)
        {
            // Instance may be null, and then errors are dropped.
            ZeroPingPhysicsFeature.Instance?.ReportError(site, e);
        }
    }
}
