/*
 * When a held object's rotation is corrected by a world step, FollowCorrection turns the holder's
 * camera-relative grab forward and up by the turn that HoldSteering works out from the camera.
 * This keeps the grab from pulling the object back to its old orientation. The same step, put into
 * the object's frame, is added to a melee weapon's turn angles. HoldSteering can keep a turn
 * outstanding: Leak applies it over dt, and Release applies all of it before clearing. Neither
 * path acts while the object is being rotated by hand.
 */
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

// Carries corrections of a held object's rotation over to the holder's grab orientation, and to a
// melee weapon's turn.
internal sealed class HoldAim
{
    private readonly PhysGrabObject _object;
    private readonly HoldSteering _steering;
    private readonly ItemMelee _melee;

    internal HoldAim(PhysGrabObject o, HoldSteering steering)
    {
        _object = o;
        _steering = steering;
        _melee = o.GetComponent<ItemMelee>();
    }

    internal void FollowCorrection(PhysGrabber holder, Quaternion worldStep, Quaternion before)
    {
        // The grab is turned only when there is a target camera and HoldSteering produces a turn
        // for it.
        if (TargetCamera(holder, out var camera) && _steering.TurnWith(camera, worldStep, out var turn))
            Turn(holder, turn);
        // Conjugating by before turns the world step into a step in the object's frame before the
        // correction.
        FollowWithMeleeTurn(Quaternion.Inverse(before) * worldStep * before);
    }

    internal void Release(PhysGrabber grabber)
    {
        // Passing float.MaxValue makes Leak hand over everything still outstanding before Clear
        // wipes it.
        Leak(grabber, float.MaxValue);
        _steering.Clear();
    }

    internal void Leak(PhysGrabber holder, float dt)
    {
        if (!_steering.HasTurn) return;

        // With no camera, for example while the object is rotated by hand, the outstanding turn is
        // forgotten rather than held back.
        if (!TargetCamera(holder, out _))
        {
            _steering.ForgetTurn();
            return;
        }

        Turn(holder, _steering.Leak(dt));
    }

    // Turns the grab's camera-relative orientation.
    private static void Turn(PhysGrabber holder, Quaternion localStep)
    {
        // Forward and up are both rotated so the grab's whole orientation turns together.
        holder.cameraRelativeGrabbedForward = localStep * holder.cameraRelativeGrabbedForward;
        holder.cameraRelativeGrabbedUp = localStep * holder.cameraRelativeGrabbedUp;
    }

    private bool TargetCamera(PhysGrabber holder, out Quaternion rotation)
    {
        rotation = Quaternion.identity;
        // Hand rotation, a missing holder, a missing avatar or a missing camera each give no
        // target.
        if (_object.isRotating || !holder || !holder.playerAvatar || !holder.playerAvatar.localCamera)
            return false;

        var target = holder.playerAvatar.localCamera.GetOverrideTransform();
        if (!target) return false;

        rotation = target.rotation;
        return true;
    }

    // The melee weapon's turn, following the same step.
    private void FollowWithMeleeTurn(Quaternion localStep)
    {
        if (!_melee || !_melee.turnWeapon || !_melee.usesForceRotation || _object.isRotating) return;

        // The twist goes into both the current and the target angle, so the weapon doesn't swing
        // back to its old target. currentYRotation is then rebuilt from the new angle.
        float twist = HoldSteering.MeleeTwist(localStep);
        _melee.currentTurnAngle += twist;
        _melee.targetTurnAngle += twist;
        _melee.currentYRotation = Quaternion.Euler(0f, _melee.currentTurnAngle, 0f);
    }
}
