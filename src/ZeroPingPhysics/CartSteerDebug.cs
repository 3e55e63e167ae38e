using System;
using System.Collections.Generic;
using LobbyPatches.Core;
using Photon.Pun;
using UnityEngine;

// Whether the prediction moves the cart less than the host's code, read per FixedUpdate:
// how far CartSteer moved our copy against what was there before it, what pushed it,
// where the beam and the puller were, and how the host's copy follows.
namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// How much of CartSteer's work the prediction lets go. BeforeSteer and AfterSteer
    /// sum the horizontal speed around each steer, OnCorrected the catch-up
    /// correction's part along the velocity the steer left.
    /// </summary>
    internal sealed partial class CartSteerDebug
    {
        /// <summary>
        /// Written by the cart body's own collision callbacks: what each contact pushed
        /// the cart by.
        /// </summary>
        internal sealed class ContactProbe : MonoBehaviour
        {
            /// <summary>
            /// Null after Detach, and then contacts are ignored.
            /// </summary>
            internal CartSteerDebug Owner;
            private Rigidbody _rb;

            private void Awake()
            {
                _rb = GetComponent<Rigidbody>();
            }

            private void OnCollisionEnter(Collision collision)
            {
                Record(collision);
            }

            private void OnCollisionStay(Collision collision)
            {
                Record(collision);
            }

            private void Record(Collision collision)
            {
                // The mass check keeps the division below from dividing by zero.
                if (Owner == null || !_rb || _rb.mass <= 0f)
                {
                    return;
                }

                // The horizontal impulse of the contact turned into the velocity it gave
                // this body.
                float speed = Flat(collision.impulse).magnitude / _rb.mass;
                // Example: a 3 N·s horizontal impulse on a 60 kg cart gives 0.05 m/s. Anything
                // under 0.01 m/s is dropped.
                if (speed >= 0.01f)
                {
                    Owner.OnPushed(collision.collider, speed);
                }
            }
        }

        /// <summary>
        /// Where the beam end is after each fixed physics step.
        /// </summary>
        private readonly struct BeamSample
        {
            /// <summary>
            /// Start of the fixed step, on the prediction timeline's clock.
            /// </summary>
            internal readonly double Time;
            internal readonly Vector3 Puller;
            /// <summary>
            /// In the cart's local frame, so it can be put onto the host's pose later.
            /// </summary>
            internal readonly Vector3 LocalGrabPoint;
            /// <summary>
            /// Distance from the puller to the beam end.
            /// </summary>
            internal readonly float Stretch;

            internal BeamSample(double time, Vector3 puller, Vector3 localGrabPoint, float stretch)
            {
                Time = time;
                Puller = puller;
                LocalGrabPoint = localGrabPoint;
                Stretch = stretch;
            }
        }

        private readonly PhysGrabCart _cart;
        private readonly Rigidbody _rb;
        private readonly CartCargo _cargo;
        private readonly ContactProbe _probe;
        private readonly Dictionary<string, float> _pushes = new();
        /// <summary>
        /// Cached per collider. The riding and standing notes change over time, so they are added
        /// fresh on each lookup.
        /// </summary>
        private readonly Dictionary<Collider, (string Label, PhysGrabObject Object, PlayerAvatar Avatar)> _labels = new();
        private int _steps;
        /// <summary>
        /// Running sums over steers: speed left by each steer, speed found at the next one, and the
        /// drop between them.
        /// </summary>
        private float _leftAt;
        private float _foundAt;
        private float _lost;
        private float _corrected;
        private bool _hasLeft;
        private Vector3 _left;
        /// <summary>
        /// At a 0.02 s step, 40 poses span the 0.8 s the host-follow line names when the history is
        /// full.
        /// </summary>
        private const int PullerHistory = 40;
        private const int BeamHistory = 50;

        // Wheel contact: whether the copy's wheels are on the ground, how often that
        // switched and for how many steps they were off.
        private bool _wasOff;
        private int _groundSteps;
        private int _offSteps;
        private int _groundSwitches;
        /// <summary>
        /// False until the first pair, which is stored without a log line.
        /// </summary>
        private bool _modesLogged;
        private CartModeKind _oursLogged;
        private CartModeKind _hostLogged;

        internal CartSteerDebug(PhysGrabCart cart, Rigidbody rb, CartCargo cargo)
        {
            _cart = cart;
            _rb = rb;
            _cargo = cargo;
            // An existing probe is reused so a body never gets two. The newest debug takes it
            // over.
            _probe = rb.GetComponent<ContactProbe>();
            if (!_probe)
            {
                _probe = rb.gameObject.AddComponent<ContactProbe>();
            }

            _probe.Owner = this;
        }

        internal void Detach()
        {
            // Only clears the owner if it is still us, so a newer debug on the same body keeps its
            // probe.
            if (_probe && _probe.Owner == this)
            {
                _probe.Owner = null;
            }
        }

        private readonly Queue<(float Time, Vector3 Puller, Vector3 Forward)> _puller = new();
        private readonly Queue<BeamSample> _beam = new();

        /// <summary>
        /// Whether the copy's wheels are off the ground, as the cargo simulation reads it.
        /// </summary>
        private bool OffTheGround => _cargo.OffTheGround;

        /// <summary>
        /// The horizontal part of a vector.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        internal void Step(float dt, PhysGrabber grabber, CartModeKind ours, CartModeKind host)
        {
            bool off = OffTheGround;
            // The first step only sets the baseline and counts no switch.
            if (_groundSteps > 0 && off != _wasOff)
            {
                _groundSwitches++;
            }
            _wasOff = off;
            _groundSteps++;
            if (off)
            {
                _offSteps++;
            }

            LogModes(ours, host);

            // The beam end's track, while the beam applies force.
            if (grabber && grabber.physGrabPoint && grabber.physGrabForcesDisabledTimer <= 0f)
            {
                Vector3 end = grabber.physGrabPoint.position;
                Vector3 puller = grabber.physGrabPointPullerPosition;
                _beam.Enqueue(new BeamSample(Prediction.Timeline.StepTime - dt, puller,
                    Quaternion.Inverse(_rb.rotation) * (end - _rb.position),
                    (puller - end).magnitude));
                while (_beam.Count > BeamHistory)
                {
                    _beam.Dequeue();
                }
            }
            else
            {
                // Cleared while the beam is off, so a match can never come from before a break in
                // the track.
                _beam.Clear();
            }
        }

        /// <summary>
        /// The two modes that decide how the cart runs, ours and the host's, logged on
        /// each change after the first.
        /// </summary>
        private void LogModes(CartModeKind ours, CartModeKind host)
        {
            if (_modesLogged && ours == _oursLogged && host == _hostLogged)
            {
                return;
            }
            if (_modesLogged)
            {
                DebugFile.Write($"[ZeroPingPhysics] {_cart.name}: wheels {ours} (host's mode {host}" +
                    (ours != host ? ", ours not confirmed yet" : "") + ")");
            }
            _modesLogged = true;
            _oursLogged = ours;
            _hostLogged = host;
        }

        internal void BeforeSteer()
        {
            Vector3 now = Flat(_rb.linearVelocity);
            if (_hasLeft)
            {
                // The first BeforeSteer has no earlier AfterSteer to compare against. Left 3 m/s,
                // found 2.5 m/s adds 0.5 to _lost.
                _foundAt += now.magnitude;
                _lost += _left.magnitude - now.magnitude;
            }
        }

        internal void AfterSteer()
        {
            _left = Flat(_rb.linearVelocity);
            _hasLeft = true;
            _leftAt += _left.magnitude;
            _steps++;

            // The puller's pose per update, for finding which of them the host's copy
            // steers by.
            PhysGrabObjectGrabArea handle = _cart.physGrabObjectGrabArea;
            // The handle's first grabber is taken as the puller.
            PhysGrabber puller = handle && handle.listOfAllGrabbers.Count > 0 ? handle.listOfAllGrabbers[0] : null;
            if (puller && puller.playerAvatar)
            {
                // Timed by Time.fixedTime, the clock HostFollows measures against.
                _puller.Enqueue((Time.fixedTime, puller.playerAvatar.transform.position,
                    puller.transform.forward));
                while (_puller.Count > PullerHistory)
                {
                    _puller.Dequeue();
                }
            }
        }

        internal void OnCorrected(Vector3 step)
        {
            // Along the left velocity when there is one: against it as negative.
            if (_hasLeft && _left.sqrMagnitude > 0.0001f)
            {
                // Example: a step of (0.1, 0, 0) against a leftover velocity along +x adds 0.1;
                // against -x it adds -0.1. Speeds under 0.01 m/s are skipped.
                _corrected += Vector3.Dot(Flat(step), _left.normalized);
            }
        }

        private void OnPushed(Collider other, float speed)
        {
            string label = Label(other);
            _pushes[label] = _pushes.TryGetValue(label, out float sum) ? sum + speed : speed;
        }

        private string Label(Collider other)
        {
            if (!_labels.TryGetValue(other, out var cached))
            {
                Rigidbody rb = other.attachedRigidbody;
                PlayerController player = PlayerController.instance;
                string name;
                // A tumbling body is a PlayerTumble's - no avatar by itself.
                PlayerTumble tumble = other.GetComponentInParent<PlayerTumble>();
                // Checked before the avatar, so a tumbling player's collider is never labelled as
                // an upright avatar.
                PlayerAvatar avatar = !tumble
                    ? other.GetComponentInParent<PlayerAvatar>()
                    : null;
                if (player && rb == player.rb)
                {
                    name = "our body";
                }
                else if (tumble)
                {
                    name = $"{(tumble.playerAvatar ? tumble.playerAvatar.playerName : "?")}'s tumbling body";
                }
                else if (avatar)
                {
                    name = $"{avatar.playerName}'s avatar ({other.name})";
                }
                else
                {
                    // Without "(Clone)" all instances of one prefab share a label, and their
                    // pushes add up.
                    name = (rb ? rb.name : other.name).Replace("(Clone)", "");
                }

                cached = (name + " [" + LayerMask.LayerToName(other.gameObject.layer) + "]",
                    other.GetComponentInParent<PhysGrabObject>(), avatar);
                _labels[other] = cached;
            }

            string label = cached.Label;
            if (Prediction.StateOf(cached.Object) == PredictionState.Riding)
            {
                label += " (riding)";
            }

            // A player the host lets stand on this cart.
            if (StandsOnThis(cached.Avatar))
            {
                label += " (standing on this cart)";
            }

            return label;
        }

        /// <summary>
        /// A remote, upright player the host has riding on this cart.
        /// </summary>
        private bool StandsOnThis(PlayerAvatar avatar)
        {
            // Our own avatar is never counted.
            return avatar && !avatar.isLocal && !avatar.isTumbling && avatar.clientPhysRiding
                && avatar.clientPhysRidingObject == _cart.physGrabObject;
        }

        private string StandingPlayers()
        {
            List<PlayerAvatar> players = GameDirector.instance ? GameDirector.instance.PlayerList : null;
            if (players == null)
            {
                return "";
            }

            string names = null;
            foreach (PlayerAvatar avatar in players)
            {
                if (StandsOnThis(avatar))
                {
                    names = (names == null ? "" : names + ", ") + avatar.playerName;
                }
            }

            return names != null ? $", players standing on it: {names}" : "";
        }

        /// <summary>
        /// The host's velocity and ours, each horizontal and vertical.
        /// </summary>
        private string Velocities(Vector3 host)
        {
            Vector3 ours = _rb.linearVelocity;
            return $", velocity host {Flat(host).magnitude:F2} m/s horizontal {host.y:+0.00;-0.00} vertical, " +
                $"ours now {Flat(ours).magnitude:F2} horizontal {ours.y:+0.00;-0.00} vertical";
        }

        /// <summary>
        /// Where our beam end was when the host simulated this state, and how far the
        /// host's copy was from it.
        /// </summary>
        private string Beam(in BodyState host, double hostTime, double hostDelay)
        {
            if (_beam.Count == 0)
            {
                return "";
            }

            // The local time at which the host simulated this state.
            double target = hostTime - hostDelay;
            BeamSample then = default;
            BeamSample now = default;
            double best = double.MaxValue;
            // The queue runs oldest first, so now ends on the newest sample.
            foreach (BeamSample sample in _beam)
            {
                now = sample;
                double gap = Math.Abs(sample.Time - target);
                if (gap < best)
                {
                    best = gap;
                    then = sample;
                }
            }

            // No sample within 50 ms means there is no pull of ours to set against the host's
            // pose.
            if (best > 0.05)
            {
                return $", beam: stretched {now.Stretch:F2} m now (no pull of ours from when the host " +
                    "simulated this)";
            }

            Vector3 hostEnd = host.Position + host.Rotation * then.LocalGrabPoint;
            Vector3 hostStretch = then.Puller - hostEnd;
            return $", beam: stretched {then.Stretch:F2} m here then, the host's {hostStretch.magnitude:F2} m " +
                $"({Flat(hostStretch).magnitude:F2} horizontal {hostStretch.y:+0.00;-0.00} vertical), " +
                $"{now.Stretch:F2} m here now";
        }

        /// <summary>
        /// The puller's motion against the cart's facing, the follow distance CartSteer
        /// works out from it, and the cart's distance to the puller.
        /// </summary>
        private string Steer(PhysGrabObjectGrabArea handle)
        {
            if (!handle || handle.listOfAllGrabbers.Count == 0 || !handle.listOfAllGrabbers[0])
            {
                return "";
            }

            PhysGrabber puller = handle.listOfAllGrabbers[0];
            PlayerAvatar avatar = puller.playerAvatar;
            if (!avatar)
            {
                return "";
            }

            // The puller's motion against the cart's facing.
            Vector3 pullerVel = puller.isLocal && PlayerController.instance
                ? PlayerController.instance.rb.linearVelocity
                : avatar.rbVelocityRaw;
            // Forward when the puller moves along the cart's facing.
            bool forward = Vector3.Dot(pullerVel, _rb.rotation * Vector3.forward) > 0f;

            // A small cart follows at 1.5 to 2 m, a big one at 2 to 2.5 m. Sprinting forwards
            // widens both to 3 to 4 m.
            float midSize = _cart.isSmallCart ? 1.5f : 2f;
            float bigSize = _cart.isSmallCart ? 2f : 2.5f;
            float boost = avatar.isSprinting ? 7f : 5f;
            if (avatar.isSprinting && forward)
            {
                midSize = 3f;
                bigSize = 4f;
            }

            // Example: the cart at 3.5 m/s along the puller's facing, walking (boost 5), gives
            // 0.7. A big cart then follows at 2.35 m.
            float speedMod = Mathf.Clamp(Vector3.Dot(_rb.linearVelocity, puller.transform.forward) / boost, 0f, 1f);
            float followDistance = Mathf.Lerp(midSize, bigSize, speedMod);

            return $", steer: sprinting {avatar.isSprinting}, forward {forward}, " +
                $"follow distance {followDistance:F2} m, cart {Flat(_rb.position - avatar.transform.position).magnitude:F2} m from the puller";
        }

        /// <summary>
        /// Which of the puller's recent poses the host's copy steers by: the one whose
        /// follow point lies closest to the host's position.
        /// </summary>
        private string HostFollows(PhysGrabObjectGrabArea handle, Vector3 hostPosition, Vector3 hostVelocity)
        {
            if (_puller.Count == 0 || !handle || handle.listOfAllGrabbers.Count == 0
                || !handle.listOfAllGrabbers[0] || !handle.listOfAllGrabbers[0].playerAvatar)
            {
                return "";
            }

            PhysGrabber puller = handle.listOfAllGrabbers[0];
            bool sprinting = puller.playerAvatar.isSprinting;
            // As in Steer, only sprinting along the cart's facing widens the sizes.
            Vector3 pullerVel = puller.isLocal && PlayerController.instance
                ? PlayerController.instance.rb.linearVelocity
                : puller.playerAvatar.rbVelocityRaw;
            bool widened = sprinting && Vector3.Dot(pullerVel, _rb.rotation * Vector3.forward) > 0f;

            // Each recorded pose's follow point at the host's speed, against the host's
            // position; ours from the latest pose at our speed.
            float now = Time.fixedTime;
            // The oldest recorded pose.
            float oldest = _puller.Peek().Time;
            float usedAt = now;
            float closest = float.MaxValue;
            Vector3 ourTarget = default;
            foreach ((float time, Vector3 pos, Vector3 forward) in _puller)
            {
                Vector3 target = pos + forward * FollowDistance(hostVelocity, forward, sprinting, widened);
                float gap = Flat(hostPosition - target).magnitude;
                if (gap < closest)
                {
                    closest = gap;
                    usedAt = time;
                }

                // Only the last pass counts, so ourTarget comes from the newest pose.
                ourTarget = pos + forward * FollowDistance(_rb.linearVelocity, forward, sprinting, widened);
            }

            // With the history full and the oldest pose the best match, the host may steer by an
            // older pose still, so only a lower bound is given.
            string used = _puller.Count >= PullerHistory && usedAt <= oldest
                ? "0.8 s or more"
                : $"{(now - usedAt) * 1000:F0} ms";
            return $", host's cart steers by where we were {used} ago ({closest:F2} m from that point; " +
                $"ours {Flat(_rb.position - ourTarget).magnitude:F2} m from its point now, host speed " +
                $"{Flat(hostVelocity).magnitude:F2} m/s)";
        }

        /// <summary>
        /// The same lerp CartSteer runs, with this cart's own sizes.
        /// </summary>
        private float FollowDistance(Vector3 velocity, Vector3 forward, bool sprinting, bool widened)
        {
            float midSize = _cart.isSmallCart ? 1.5f : 2f;
            float bigSize = _cart.isSmallCart ? 2f : 2.5f;
            if (widened)
            {
                midSize = 3f;
                bigSize = 4f;
            }

            float boost = sprinting ? 7f : 5f;
            // Example: 8.4 m/s along the facing while sprinting (boost 7) clamps to 1, giving the
            // full 4 m.
            float speedMod = Mathf.Clamp01(Vector3.Dot(velocity, forward) / boost);
            return Mathf.Lerp(midSize, bigSize, speedMod);
        }
    }

    /// <summary>
    /// Hooks CartSteer on predicted carts, before and after it runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class CartSteerDebugPatches
    {
        private static CartSteerDebug For(PhysGrabCart cart)
        {
            // Carts that aren't predicted get no debug calls.
            return cart && Prediction.IsPredicting(cart.physGrabObject)
                ? Prediction.Get(cart.physGrabObject)?.CartDebug
                : null;
        }

        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(PhysGrabCart), "CartSteer")]
        private static void CartSteer_Prefix(PhysGrabCart __instance)
        {
            // A failure in this log is reported and swallowed, so it never reaches CartSteer
            // itself.
            try
            {
                For(__instance)?.BeforeSteer();
            }
            catch (Exception e)
            {
                ZeroPingPhysicsFeature.Instance?.ReportError("CartSteerDebug.Before", e);
            }
        }

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(PhysGrabCart), "CartSteer")]
        private static void CartSteer_Postfix(PhysGrabCart __instance)
        {
            try
            {
                For(__instance)?.AfterSteer();
            }
            catch (Exception e)
            {
                ZeroPingPhysicsFeature.Instance?.ReportError("CartSteerDebug.After", e);
            }
        }
    }
}
