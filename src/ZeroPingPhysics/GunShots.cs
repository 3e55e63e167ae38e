/*
 * When the local player presses the trigger on a predicted gun, the ToggleItem prefix plays the
 * press here at once and queues a Shot in a shared ShotTimer instead of sending the toggle RPC.
 * Tick sends one shot each time the timer says it is due. Flush sends all queued shots at once; it
 * runs when the player lets go, when timing is off, and at EndSession. The last shot sent is kept,
 * so that with debug logging the host's bullet can be compared with the muzzle at the click and
 * matched to one of the poses the aim track recorded. Host shots also feed the aim lag meter, and
 * a revolver's host answer goes on to its GunRole.
 */
using HarmonyLib;
using LobbyPatches.Core;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

[HarmonyPatch]
internal static class GunShots
{
    /// <summary>
    /// This is the tolerance in degrees for matching the host's bullet to a recorded pose. Half the
    /// gun's random spread is added to it, so a spread of 4 gives 2 + 2 = 4 degrees.
    /// </summary>
    private const float ShotMatchAngle = 2f;

    internal static AimLagMeter Lag => Timer.Lag;

    private static readonly ShotTimer<Shot> Timer = new ShotTimer<Shot>();

    // A held trigger press, with where the muzzle was at the click.
    private sealed class Shot
    {
        internal ItemToggle Toggle;
        internal bool State;
        internal int Player;
        internal ItemGun Gun;
        /// <summary>
        /// The planned delay in seconds; the log prints it as Hold * 1000 ms.
        /// </summary>
        internal double Hold;
        internal AimTrack Track;
        internal double ClickServerTime;
        internal Vector3 MuzzleOffset, MuzzleForwardLocal;    // muzzle, on the shooter's body
        internal Vector3 MuzzlePosition, MuzzleForward;       // muzzle in the world at the click
        /// <summary>
        /// The muzzle's direction one Hold before the click, valid only when HasForwardWithoutHold
        /// is set.
        /// </summary>
        internal Vector3 ForwardWithoutHold;
        internal bool HasForwardWithoutHold;
        /// <summary>
        /// This is game time, and a bullet arriving more than 2 s after it is not compared.
        /// </summary>
        internal float SentAt;
        /// <summary>
        /// Makes sure the pose match is worked out only for the first bullet after a press.
        /// </summary>
        internal bool Measured;
    }

    internal static void Tick()
    {
        if (Timer.Pending == 0) return;

        // Timing switched off: send whatever is held right away.
        if (!Enabled) { Flush(); return; }

        // At most one due shot is released per Tick.
        if (Timer.TryTakeDue(Time.unscaledTimeAsDouble, out var shot, out double heldFor))
            Send(shot, heldFor);
    }

    internal static void Flush()
    {
        // A heldFor of -1 tells Send that the shot went out before its planned time.
        while (Timer.TryTake(out var shot))
            Send(shot, -1d);
    }

    internal static void EndSession()
    {
        Flush();
        // Clearing this stops a later bullet from being compared with a shot from an earlier
        // session.
        _lastSent = null;
    }

    private static void Send(Shot shot, double heldFor)
    {
        try
        {
            // Outside a room, or once the toggle is gone, the shot is dropped without being sent.
            if (!PhotonNetwork.InRoom || !shot.Toggle) return;
            var view = shot.Toggle.photonView;
            if (!view || view.ViewID == 0) return;

            // The RPC goes only to the others because the prefix already ran the toggle logic on
            // this client.
            view.RPC(nameof(ItemToggle.ToggleItemRPC), RpcTarget.Others, shot.State, shot.Player);

            shot.SentAt = Time.time;
            _lastSent = shot;
            if (ZeroPingPhysicsFeature.DebugLog.Value)
                Debug(shot.Gun, heldFor >= 0
                    ? $"trigger sent after {heldFor * 1000:F0} ms (planned {shot.Hold * 1000:F0} ms)"
                    : "trigger sent early: let go of it, or timing switched off");
        }
        catch (System.Exception e) { Report("GunShots.Send", e); }
    }

    private static bool Enabled => ZeroPingPhysicsFeature.ShouldPredict && ZeroPingPhysicsFeature.TimeGunShots.Value;

    private static void Report(string site, System.Exception e) => ZeroPingPhysicsFeature.Instance?.ReportError(site, e);

    // A press on a predicted gun held by the local player is played here at once and its RPC to the
    // other clients is held back by the shot timer.
    [HarmonyPrefix, HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItem))]
    private static bool ToggleItem_Prefix(ItemToggle __instance, bool toggle, int player)
    {
        try
        {
            // Returning true lets the original ToggleItem run and send its RPC as usual.
            if (!Enabled || !GameManager.Multiplayer()) return true;

            var o = __instance.physGrabObject;
            // Only presses made by the local avatar on an object this client holds are held back.
            if (!o || !o.heldByLocalPlayer || player != SemiFunc.PhotonViewIDPlayerAvatarLocal()) return true;

            var pred = Prediction.Get(o);
            var slot = pred?.Gun;
            var gun = slot?.Gun;
            var view = __instance.photonView;
            if (pred == null || !pred.IsLocal || !gun || !gun.gunMuzzle || !view || view.ViewID == 0) return true;

            var track = pred.AimTrack;
            // Photon server time, so the click can be placed on the aim track and compared with
            // the host's fire time.
            double serverNow = PhotonNetwork.Time;
            var muzzle = gun.gunMuzzle;
            var muzzlePosition = muzzle.position;
            var muzzleForward = muzzle.forward;
            var shot = new Shot
            {
                Toggle = __instance,
                State = toggle,
                Player = player,
                Gun = gun,
                Track = track,
                ClickServerTime = serverNow,
                // Relative to the body, so the shot can be matched against its recorded poses.
                MuzzleOffset = Quaternion.Inverse(o.transform.rotation) * (muzzlePosition - o.transform.position),
                MuzzleForwardLocal = Quaternion.Inverse(o.transform.rotation) * muzzleForward,
                MuzzlePosition = muzzlePosition,
                MuzzleForward = muzzleForward,
            };

            // Plays the click locally: cooldown and recoil.
            bool played = slot.Click(o, Time.unscaledTimeAsDouble);

            // If the timer turns the shot down, the original ToggleItem runs and sends at once.
            if (!Timer.Click(Prediction.Timeline, track, serverNow, Time.unscaledTimeAsDouble, shot, out var plan))
                return true;

            shot.Hold = plan.Hold;
            // Where the gun pointed a hold before the click.
            if (track != null && track.Sample(serverNow - plan.Hold, out _, out var rotationThen))
            {
                // The rotation sampled at click time minus Hold, applied to the muzzle's
                // body-space direction.
                shot.ForwardWithoutHold = rotationThen * shot.MuzzleForwardLocal;
                shot.HasForwardWithoutHold = true;
            }

            // The toggle runs here now; the RPC goes out when the timer releases it.
            __instance.ToggleItemLogic(toggle, player);

            if (ZeroPingPhysicsFeature.DebugLog.Value) Debug(gun, plan.Describe(played));
            // Returning false skips the original method, which would otherwise send the RPC now.
            return false;
        }
        catch (System.Exception e)
        {
            Report("GunShots.ToggleItem", e);
            // On an error the original method runs, so the press still reaches the other clients.
            return true;
        }
    }

    // The host's answer to a revolver's trigger.
    [HarmonyPostfix, HarmonyPatch(typeof(ItemGunRevolver), nameof(ItemGunRevolver.TriggerRPC))]
    private static void TriggerRPC_Postfix(ItemGunRevolver __instance)
    {
        try
        {
            // Objects that aren't predicted, or aren't guns, are skipped by the null-conditionals.
            Prediction.Get(__instance.physGrabObject)?.Gun?.OnHostAnswer();
        }
        catch (System.Exception e) { Report("GunShots.RevolverAnswer", e); }
    }

    // Each shot the host fires from a predicted gun feeds the aim lag meter.
    [HarmonyPostfix, HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootRPC))]
    private static void ShootRPC_Postfix(ItemGun __instance, ref PhotonMessageInfo _info)
    {
        try
        {
            if (!ZeroPingPhysicsFeature.ShouldPredict || !SemiFunc.MasterOnlyRPC(_info) ||
                Prediction.Get(__instance.physGrabObject) == null) return;
            // The host's send time goes to the meter along with the prediction timeline.
            Lag.OnHostFired(Prediction.Timeline, _info.SentServerTime);
        }
        catch (System.Exception e) { Report("GunShots.Shoot", e); }
    }

    // Letting go sends any held press at once.
    [HarmonyPrefix, HarmonyPatch(typeof(PhysGrabber), nameof(PhysGrabber.ReleaseObject))]
    private static void ReleaseObject_Prefix(PhysGrabber __instance)
    {
        try
        {
            // Only the local player's release flushes, so any held press goes out before the
            // object leaves the hand.
            if (Timer.Pending > 0 && __instance.isLocal) Flush();
        }
        catch (System.Exception e)
        {
            Report("GunShots.Release", e);
        }
    }

    // The last press sent, for comparing with the host's bullet.
    private static Shot _lastSent;                        // sent, not yet reported back

    [HarmonyPostfix, HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootBulletRPC))]
    private static void ShootBulletRPC_Postfix(ItemGun __instance, Vector3 _endPosition,
                                               bool _surfaceHit, ref PhotonMessageInfo _info)
    {
        try
        {
            var shot = _lastSent;
            if (!ZeroPingPhysicsFeature.DebugLog.Value || !ZeroPingPhysicsFeature.ShouldPredict ||
                shot == null || shot.Gun != __instance || Time.time - shot.SentAt > 2) return;
            if (!SemiFunc.MasterOnlyRPC(_info)) return;

            float halfSpread = __instance.gunRandomSpread / 2f;

            // Once per press: which of our recorded poses the host's shot came from, relative to the
            // click.
            string against = "";
            if (!shot.Measured && shot.Track is { } track)
            {
                shot.Measured = true;
                var timeline = Prediction.Timeline;
                // The host's send time is converted to the local timeline before it is matched
                // against our recorded poses.
                double inputLegs = timeline.InputLegs, fireTime = timeline.ToLocal(_info.SentServerTime);
                // The search is limited to the lag range that ShotTiming gives for the timeline's
                // InputLegs, and it returns a negative value when no pose fits.
                double ourLag = track.ShotLag(fireTime, _endPosition, shot.MuzzleOffset, shot.MuzzleForwardLocal,
                    ShotTiming.MinLag(inputLegs), ShotTiming.MaxLag(inputLegs),
                    ShotMatchAngle + halfSpread, out float offTrack, out float speedAtIt);
                if (ourLag >= 0)
                {
                    // For example, with fireTime 10.30, a lag of 0.12 and a click at 10.15, the
                    // result is 0.03, reported as 30 ms after the click.
                    double poseAfterClick = fireTime - ourLag - shot.ClickServerTime;
                    against = $"; it came from our pose {System.Math.Abs(poseAfterClick) * 1000:F0} ms " +
                        $"{(poseAfterClick < 0 ? "before" : "after")} the click " +
                        $"(lag {ourLag * 1000:F0} ms at {speedAtIt:F0} deg/s, {offTrack:F1} deg off, " +
                        $"fired {(fireTime - shot.ClickServerTime) * 1000:F0} ms after the click)";
                }
                else
                {
                    against = "; can't tell which of our poses it came from " +
                        "(gun too still, or no pose aims at it)";
                }
            }

            var aim = _endPosition - shot.MuzzlePosition;
            // A bullet that ends at the muzzle has no direction to compare, so no line is logged.
            if (aim.sqrMagnitude < 0.0001f) return;

            // How far the host's shot strays from where ours pointed at the click.
            float along = Vector3.Dot(aim, shot.MuzzleForward);
            // along is the distance along our muzzle direction, and across is the perpendicular
            // miss. For example, an aim of (3, 0.4, 0) with forward (1, 0, 0) gives along 3 and
            // across 0.4 m.
            float across = (aim - shot.MuzzleForward * along).magnitude;
            string holdEffect = shot.HasForwardWithoutHold
                ? $", the gun pointed {Vector3.Angle(shot.ForwardWithoutHold, shot.MuzzleForward):F1} deg off that a hold earlier"
                : "";
            Debug(__instance,
                $"host's shot {Vector3.Angle(shot.MuzzleForward, aim):F1} deg, {across:F2} m from where ours pointed at the click " +
                $"({(_surfaceHit ? $"hit {aim.magnitude:F1} m away" : "no hit")}, spread up to {halfSpread:F1} deg)" +
                $"{holdEffect}{against}");
        }
        catch (System.Exception e) { Report("GunShots.Bullet", e); }
    }

    private static void Debug(ItemGun gun, string message)
    {
        // Messages for a gun that has been destroyed are dropped.
        if (gun) DebugFile.Write($"[ZeroPingPhysics] {gun.name}: {message}");
    }
}
