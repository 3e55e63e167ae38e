using System;
using System.Collections.Generic;
using LobbyPatches.Core;
using Photon.Pun;
using UnityEngine;

// Why a cart's suspension dies when someone lifts it onto another cart: sampled at
// lift time instead of reading the log afterwards.
namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// Tracks an unpredicted cart held by our own beam. It samples our puller each fixed step, and
    /// on each host state it logs the sample closest in time to when the host simulated that state.
    /// </summary>
    internal static class CartLiftDebug
    {
        /// <summary>
        /// How many pull samples are kept, one per fixed step. A sample is only used when
        /// a host state lands within 50 ms of it.
        /// </summary>
        private const int PullHistory = 50;

        /// <summary>
        /// Oldest first. Times are on the prediction timeline's step clock. At most PullHistory
        /// entries, which is one second at a 0.02 s step.
        /// </summary>
        private static readonly Queue<(double Time, Vector3 Puller)> Pulls = new();
        private static PhysGrabObject _held;
        /// <summary>
        /// The receivedServerTimestamp already reported, so a state seen twice is logged once.
        /// </summary>
        private static int _loggedStamp;

        /// <summary>
        /// Force the host's beam force code can put into a body holding it, at this
        /// strength: the smaller of forceMax and its spring-constant weighted value,
        /// times 2, times the grab strength the force code takes, times forceConstant.
        /// </summary>
        internal static float Capacity(PhysGrabObject o, PhysGrabber grabber, float strength)
        {
            // With forceMax 10 and springConstant 0.5 the first factor is min(5, 10) = 5. Any
            // springConstant of 1 or more caps it at forceMax.
            return Mathf.Min(grabber.forceMax * grabber.springConstant, grabber.forceMax)
                * 2f * o.GrabStrengthGet(strength, 30f) * grabber.forceConstant;
        }

        /// <summary>
        /// What the beam can lift against what it has to lift, and what takes the lift
        /// away, both on our cart and at the host's pose.
        /// </summary>
        internal static string Describe(PhysGrabObject o, Rigidbody cartRb, PhysGrabber grabber,
            Vector3 hostPosition, Quaternion hostRotation, float lifting, float weight)
        {
            if (!o || !grabber || !grabber.playerAvatar)
            {
                // Empty rather than null, so callers can append the result as it is.
                return "";
            }

            // The host's strength when a state from it is around, else ours.
            bool hostStrengthKnown = HostStrength.TryGet(grabber, out float hostStrength, out _);
            float strength = hostStrengthKnown ? hostStrength : grabber.grabStrength;

            string lift = $", lift: can pull {Capacity(o, grabber, strength):F0} N (strength {strength:F2}, " +
                $"{o.GrabStrengthGet(strength, 30f):F2} as the force code takes it), " +
                $"has to lift {weight:F0} N";
            // NaN means no measured lift; the host-state log always passes NaN.
            if (!float.IsNaN(lifting))
            {
                lift += $", pulled up with {lifting:F0} N";
            }

            // At our pose the stander's own list says whether we stand on the body. At the host's
            // pose only the sphere test can tell.
            string onOurs = Blocks(o, cartRb, grabber.playerAvatar,
                cartRb.position, cartRb.rotation, standingKnown: true);
            string onHosts = Blocks(o, cartRb, grabber.playerAvatar,
                hostPosition, hostRotation, standingKnown: false);
            // A null from Blocks means nothing takes the lift away.
            return lift + $", lift taken away here: {onOurs ?? "no"}, on the host: {onHosts ?? "no"}";
        }

        /// <summary>
        /// What takes the lift away, against a cart box at one pose: the avatar being
        /// inside the cart, or standing on the body.
        /// </summary>
        private static string Blocks(PhysGrabObject o, Rigidbody cartRb, PlayerAvatar avatar,
            Vector3 cartPosition, Quaternion cartRotation, bool standingKnown)
        {
            string cause = null;

            PhysGrabCart cart = o.physGrabCart;
            BoxCollider box = cart && cart.inCart ? cart.inCart.GetComponent<BoxCollider>() : null;
            // A tumbling avatar is checked at its tumble body's centre, an upright one 0.25 m
            // above its transform.
            Vector3 check = OnOurCart(avatar.isTumbling && avatar.tumble
                ? avatar.tumble.physGrabObject.centerPoint
                : avatar.transform.position + Vector3.up * 0.25f, cartPosition, cartRotation, cartRb);

            // ClosestPoint returns the point itself when it lies inside the box, so under 1 cm
            // means inside or on its surface.
            if (box && Vector3.Distance(box.ClosestPoint(check), check) < 0.01f)
            {
                cause = "we're inside it";
            }

            PlayerPhysObjectStander stander = avatar.physObjectStander;
            if (!stander)
            {
                // Without a stander only the inside-the-cart cause can apply.
                return cause;
            }

            bool standing;
            if (standingKnown)
            {
                standing = stander.physGrabObjects.Contains(o);
            }
            else
            {
                // The stander's own sphere, moved onto the cart at the given pose.
                SphereCollider under = stander.GetComponent<SphereCollider>();
                standing = under && Touches(o, OnOurCart(stander.transform.position,
                    cartPosition, cartRotation, cartRb), under.radius, stander.layerMask);
            }

            if (standing)
            {
                // Both causes are joined with a comma when both hold.
                cause = cause == null ? "we stand on it" : $"{cause}, we stand on it";
            }

            return cause;
        }

        private static Vector3 OnOurCart(Vector3 point, Vector3 cartPosition, Quaternion cartRotation,
            Rigidbody cartRb)
        {
            return CargoGeometry.OnOurCart(point, cartPosition, cartRotation, cartRb.position, cartRb.rotation);
        }

        /// <summary>
        /// Whether any of this body's colliders that the stander's check sees (enabled,
        /// on one of its layers, not a concave mesh) lies within a sphere of that reach
        /// around a point. On closest points, not centres.
        /// </summary>
        private static bool Touches(PhysGrabObject o, Vector3 center, float radius, LayerMask layers)
        {
            foreach (Collider collider in o.GetComponentsInChildren<Collider>())
            {
                // Layer bit test: a collider on layer 8 needs bit 256 set in the mask.
                if (!collider || !collider.enabled || (layers.value & (1 << collider.gameObject.layer)) == 0)
                {
                    continue;
                }

                // ClosestPoint is not supported on a non-convex MeshCollider.
                if (collider is MeshCollider { convex: false })
                {
                    continue;
                }

                // Squared distances spare the square root: a radius of 0.3 m compares against
                // 0.09.
                if ((collider.ClosestPoint(center) - center).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called once per fixed step with that step's length. Each sample is dated to the start of
        /// the step.
        /// </summary>
        internal static void Sample(float dt)
        {
            PhysGrabber hand = PhysGrabber.instance;
            PhysGrabObject held = hand && hand.grabbed ? hand.grabbedPhysGrabObject : null;
            // Only a cart held by our beam that isn't predicted and whose beam applies force.
            if (!held || !held.isCart || Prediction.Get(held) != null || hand.physGrabForcesDisabledTimer > 0f)
            {
                // Clearing here means a later state can never match pulls from a cart that is no
                // longer held this way.
                Pulls.Clear();
                _held = null;
                return;
            }

            // A different cart: the queued pulls belong to the other body.
            if (held != _held)
            {
                Pulls.Clear();
            }
            _held = held;

            Pulls.Enqueue((Prediction.Timeline.StepTime - dt, hand.physGrabPointPullerPosition));
            while (Pulls.Count > PullHistory)
            {
                Pulls.Dequeue();
            }
        }

        /// <summary>
        /// The host's copy of this body has now simulated a state that said where this
        /// beam was. Reports the pull and what has become of it since, once per state.
        /// </summary>
        internal static void OnUnpredictedHostState(PhotonTransformView view, double sentServerTime)
        {
            PhysGrabObject obj = _held;
            // Nothing to report unless the state is for the cart we sampled, is new, and there is
            // a pull to match it against.
            if (!obj || obj.photonTransformView != view || view.receivedServerTimestamp == _loggedStamp
                || Pulls.Count == 0)
            {
                return;
            }
            _loggedStamp = view.receivedServerTimestamp;

            PhysGrabber hand = PhysGrabber.instance;
            HostTimeline timeline = Prediction.Timeline;
            // The timeline is updated with this state before its send time is converted.
            timeline.Observe(PhotonNetwork.Time, sentServerTime);
            double hostTime = timeline.ToLocal(sentServerTime) - timeline.Delay;
            (double Time, Vector3 Puller) pull = default;
            double best = double.MaxValue;
            // Nearest by absolute gap. On a tie the older sample stays.
            foreach ((double Time, Vector3 Puller) sample in Pulls)
            {
                double gap = Math.Abs(sample.Time - hostTime);
                if (gap < best)
                {
                    best = gap;
                    pull = sample;
                }
            }

            // Our grab offset placed on the host's pose, giving where the host's copy holds the
            // beam end.
            Vector3 hostPoint = view.receivedPosition + view.receivedRotation * hand.localGrabPosition;
            Vector3 stretch = pull.Puller - hostPoint;
            Vector3 velocity = view.receivedVelocity;
            // The cart and what's in it, to the weight the host's force code lifts: the
            // grabbed body plus the contents that are separate bodies.
            float weight = 0f;
            int loaded = 0;
            if (obj.physGrabCart)
            {
                foreach (PhysGrabObject stowed in obj.physGrabCart.itemsInCart)
                {
                    // The cart itself and contents without a rigidbody add no weight.
                    if (stowed && stowed != obj && stowed.rb)
                    {
                        loaded++;
                        weight += stowed.rb.mass;
                    }
                }
            }
            // Newtons: a 20 kg cart with 10 kg inside under gravity -9.81 gives 294 N.
            float cartWeight = (obj.rb.mass + weight) * -Physics.gravity.y;

            // The pull is only dated when one lies within 50 ms of the host's time; otherwise it
            // is marked as none from then.
            DebugFile.Write($"[ZeroPingPhysics] {obj.name}: not predicted, held by our beam: " +
                $"host velocity {new Vector2(velocity.x, velocity.z).magnitude:F2} m/s horizontal " +
                $"{velocity.y:+0.00;-0.00} vertical, the host's spring stretched {stretch.magnitude:F2} m " +
                $"({new Vector2(stretch.x, stretch.z).magnitude:F2} horizontal {stretch.y:+0.00;-0.00} " +
                $"vertical) for our pull " +
                $"{(best < 0.05 ? $"{timeline.Delay * 1000:F0} ms before" : "(none from then)")}, " +
                $"cart mass {obj.rb.mass:F1}, in it {loaded} items {weight:F1} kg" +
                Describe(obj, obj.rb, hand, view.receivedPosition, view.receivedRotation,
                    float.NaN, cartWeight));
        }
    }
}
