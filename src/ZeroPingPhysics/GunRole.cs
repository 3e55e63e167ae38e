/*
 * Wraps a gun item for prediction. Click reads the gun's state and its battery round count into a
 * GunState snapshot and asks a GunTrigger whether the press fires at the given time. Only when it
 * fires does Click push the body back with a recoil impulse. OnHostAnswer passes the host's reply
 * to the same GunTrigger instance, so the trigger carries state from a local click until the host
 * answers.
 */
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

// A predicted gun: decides locally whether a trigger press fires, and applies its recoil.
internal sealed class GunRole
{
    internal readonly ItemGun Gun;
    private readonly ItemGunRevolver _revolver;           // null for a gun that isn't a revolver
    /// <summary>
    /// This instance is kept for the gun's whole life, so it holds whatever the trigger remembers
    /// between clicks and host answers.
    /// </summary>
    private readonly GunTrigger _trigger = new GunTrigger();

    private GunRole(ItemGun gun)
    {
        Gun = gun;
        _revolver = gun.itemGunRevolver;
    }

    internal static GunRole For(PhysGrabObject o)
    {
        var gun = o.GetComponent<ItemGun>();
        return gun ? new GunRole(gun) : null;
    }

    internal bool Click(PhysGrabObject o, double now)
    {
        var battery = Gun.itemBattery;
        // Without a battery, rigidbody or muzzle, a press never fires here and applies no recoil.
        if (!battery || !o.rb || !Gun.gunMuzzle) return false;

        if (!_trigger.Click(now, State(o, battery.batteryLifeInt))) return false;

        // The impulse is applied opposite the muzzle's forward direction and at the muzzle's
        // position, so an off-centre muzzle also makes the body spin.
        o.rb.AddForceAtPosition(-Gun.gunMuzzle.forward * Gun.gunRecoilForce, Gun.gunMuzzle.position, ForceMode.Impulse);
        return true;
    }

    internal void OnHostAnswer() => _trigger.OnHostAnswer();

    // The state the trigger decides on: a plain gun's, or a revolver's chamber as well.
    private GunState State(PhysGrabObject o, int rounds)
    {
        bool kinematic = o.rb.isKinematic;
        // A plain gun decides from its one-shot flag, whether it is idle, and its charge. A
        // revolver sends its whole chamber state instead.
        if (!_revolver)
            return GunState.Gun(kinematic, Gun.hasOneShot, Gun.stateCurrent == ItemGun.State.Idle, rounds);

        var equippable = _revolver.itemEquippable;
        // && binds tighter than ||, so this reads as (equipped) or dead.
        bool blocked = equippable && equippable.isEquipped || o.dead;
        return GunState.Revolving(kinematic, new RevolverTrigger(
            _revolver.currentState, _revolver.chamberAngle, _revolver.chamberSpeed,
            _revolver.loadedChambers, _revolver.alignmentTolerance, _revolver.settlingSpeed,
            rounds, _revolver.shootCooldownTimer, blocked));
    }

    internal string Describe(PhysGrabObject o, Rigidbody rb, PhotonTransformView view, PhysGrabber holder)
    {
        if (!Gun.gunMuzzle) return "";

        var battery = Gun.itemBattery;
        string text = $", gun: state {Gun.stateCurrent}, charge {(battery ? battery.batteryLifeInt : -1)}, torque override " +
                      $"{o.overrideTorqueStrength:F2} for {o.overrideTorqueStrengthTimer:F2} s";
        if (_revolver)
            text += $", revolver {_revolver.currentState}, rounds {CountBits(_revolver.loadedChambers)}";

        if (!holder || !holder.playerAvatar || !holder.playerAvatar.localCamera) return text;

        var camera = holder.playerAvatar.localCamera.GetOverrideTransform();
        var aim = holder.physGrabPointPullerPosition - camera.position;
        // When the grab point lies on the camera, the aim falls back to the camera's forward
        // direction.
        if (aim.sqrMagnitude < 0.0001f) aim = camera.forward;

        // The muzzle direction is put in body space, so it can be rotated by both our rigidbody
        // rotation and the rotation received from the host.
        var muzzleLocal = Quaternion.Inverse(o.transform.rotation) * Gun.gunMuzzle.forward;
        return text + $", muzzle {Vector3.Angle(rb.rotation * muzzleLocal, aim):F0} deg off our aim here, " +
               $"{Vector3.Angle(view.receivedRotation * muzzleLocal, aim):F0} deg on the host{(holder.isRotating ? " (rotating it by hand)" : "")}";
    }

    private static int CountBits(int bits)
    {
        int count = 0;
        // Each pass clears the lowest set bit. For 0b1011 the value goes to 0b1010, then 0b1000,
        // then 0, giving a count of 3.
        for (; bits != 0; bits &= bits - 1) count++;
        return count;
    }
}
