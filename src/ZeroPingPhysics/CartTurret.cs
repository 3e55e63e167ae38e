using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

// Steers the cart cannon's turret while it is switched on and sits in a cart. While its handle is
// grabbed, the first grabber's camera yaw sets the turret's aim; otherwise it keeps its aim relative
// to the cart.
internal sealed class CartTurret
{
    private readonly ItemCartCannonMain _main;
    private readonly PhysGrabObject _object;
    private readonly Rigidbody _rb;
    private readonly PhysGrabObjectGrabArea _area;          // the small box on the turret's handle

    private PhysGrabCart _cart;
    private BoxCollider _cartBox;
    private Quaternion _correctorLocal = Quaternion.identity;

    private CartTurret(ItemCartCannonMain main, PhysGrabObject o)
    {
        _main = main;
        _object = o;
        _rb = o.rb;
        _area = main.GetComponent<PhysGrabObjectGrabArea>();
    }

    internal static CartTurret For(PhysGrabObject o)
    {
        var main = o.GetComponent<ItemCartCannonMain>();
        return main ? new CartTurret(main, o) : null;
    }

    internal PhysGrabObjectGrabArea Handle => _area;

    private bool Switched => _main.stateCurrent != ItemCartCannonMain.States.Idle;

    internal void Step()
    {
        // Only a switched-on turret in a cart is steered, and nothing here overrides a player who is
        // turning it by hand.
        if (!Switched || !_area || !FindCart()) return;

        var grabbing = _object.playerGrabbing;
        bool turning = false;
        foreach (var grabber in grabbing)
            if (grabber && grabber.isRotating) { turning = true; break; }

        // Steering by aim needs a live first grabber and at least one grabber on the handle area;
        // a grab elsewhere on the body only gets the hold-relative-to-cart branch.
        bool aimedByGrabber = grabbing.Count > 0 && grabbing[0] &&
                           _area.listOfAllGrabbers.Count > 0;
        var cartRotation = CartRotation;

        Vector3 target = Vector3.zero;
        if (aimedByGrabber)
        {
            var avatar = grabbing[0].playerAvatar;
            var cam = avatar && avatar.localCamera ? avatar.localCamera.GetOverrideTransform() : null;
            if (!cam) return;
            var eye = Quaternion.Euler(0f, cam.rotation.eulerAngles.y, 0f);
            // Stored relative to the cart, so once the handle is let go the turret keeps this aim
            // as the cart turns.
            _correctorLocal = Quaternion.Inverse(cartRotation) * eye;

            // Half a metre ahead of the camera, flattened to the turret's own height, so the
            // position pull below stays horizontal.
            var point = cam.position + cam.rotation * Vector3.forward * 0.5f;
            target = new Vector3(point.x, _rb.position.y, point.z);

            // Every override here gets a 0.1 timer and is renewed each step, so it holds only
            // while this branch keeps running.
            if (!turning) _object.OverrideTorqueStrength(0f, 0.1f);
            _object.OverrideGrabStrength(0f, 0.1f);
            _object.OverrideMass(2f, 0.1f);
            _rb.AddForce(Vector3.down * 2f, ForceMode.Force);
        }

        if (!turning)
        {
            // Pulled harder toward its aim while a grabber sets it.
            var turretRotation = cartRotation * _correctorLocal;
            // With a grabber, a 10 deg error gives 8, or 0.5 × 10 = 5 without; a 30 deg error
            // gives 24 or 15, both capped to 12, so the torque cap is at most 1.2.
            float error = (aimedByGrabber ? 0.8f : 0.5f) * Quaternion.Angle(turretRotation, _rb.rotation);
            _object.OverrideAngularDrag(5f, 0.1f);
            error = Mathf.Min(error, 12f);
            _rb.AddTorque(FollowRotation(turretRotation, error * 0.1f), ForceMode.Impulse);
        }

        if (aimedByGrabber)
            _rb.AddForce(SemiFunc.PhysFollowPosition(_rb.position, target, _rb.linearVelocity, 5f) * 0.1f,
                         ForceMode.Impulse);
    }

    private bool FindCart()
    {
        var center = _rb.worldCenterOfMass;
        // Keeps the cached cart while the centre of mass is within 0.15 m of its box (0.15² =
        // 0.0225); a point inside the box is at distance zero.
        if (_cart && _cartBox && (_cartBox.ClosestPoint(center) - center).sqrMagnitude <= 0.0225f)
            return true;

        PhysGrabCart found = CartCargo.CartAt(center);
        var box = found && found.inCart ? found.inCart.GetComponent<BoxCollider>() : null;
        // Cleared so that Describe reports no cart and the next cart found counts as new and
        // resets the aim.
        if (!box) { _cart = null; return false; }

        if (found != _cart)
        {
            // A new cart: keep the turret's current aim relative to it.
            _cart = found;
            _correctorLocal = Quaternion.Inverse(CartRotation) * _rb.rotation;
        }
        _cartBox = box;
        return true;
    }

    private Quaternion CartRotation => _cart.rb ? _cart.rb.rotation : _cart.transform.rotation;

    internal string Describe(Quaternion hostRotation)
    {
        if (!Switched) return $", turret: {_main.stateCurrent} (not steered)";
        if (!_cart) return $", turret: {_main.stateCurrent}, no cart found here (not steered)";

        var turret = CartRotation * _correctorLocal;
        return $", turret: {_main.stateCurrent} in {_cart.name}, handle grabbers {(_area ? _area.listOfAllGrabbers.Count : -1)}, " +
               $"aim {Quaternion.Angle(turret, _rb.rotation):F0} deg from ours, {Quaternion.Angle(turret, hostRotation):F0} deg from the host's";
    }

    // PD control toward a rotation, capped at maxSpeed so a far-off corrector doesn't come out as a
    // single-frame spin.
    private Vector3 FollowRotation(Quaternion target, float maxSpeed)
    {
        var self = _rb.rotation;
        (target * Quaternion.Inverse(self)).ToAngleAxis(out float angle, out Vector3 axis);
        // ToAngleAxis gives 0-360 degrees; past 180 the short way round is the other direction.
        if (angle > 180f) angle -= 360f;
        axis.Normalize();

        // The angular velocity that would close the whole angle in one fixed step, minus the
        // current spin, so the result also damps the spin.
        var speed = axis * angle * Mathf.Deg2Rad / Time.fixedDeltaTime - _rb.angularVelocity;
        // Into the inertia frame, scaled by the principal moments and back to world, which turns
        // the speed change into an angular impulse.
        var torque = Quaternion.Inverse(_rb.inertiaTensorRotation) * (Quaternion.Inverse(self) * speed);
        torque.Scale(_rb.inertiaTensor);
        return Vector3.ClampMagnitude(self * (_rb.inertiaTensorRotation * torque), maxSpeed);
    }
}
