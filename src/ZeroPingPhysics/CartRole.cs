using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics
{
    /// <summary>
    /// What a predicted cart needs over and above plain prediction of its body: our own
    /// grabbers on its handle, our own mode machine, cargo simulation, and telling the
    /// host we let go. Also covers the turret part, whose handle is the turret's own.
    /// </summary>
    internal sealed class CartRole
    {
        private readonly PhysGrabObject _object;
        private readonly PhysGrabCart _cart;
        private readonly CartTurret _turret;
        private readonly CartMode _mode;
        private CartModeKind _modeNow;

        internal readonly CartCargo Cargo;

        internal readonly CartSteerDebug Debug;

        /// <summary>
        /// Set only when ClaimHandle succeeded, so Release by default removes only a grabber we
        /// added ourselves.
        /// </summary>
        private bool _claimed;

        /// <summary>
        /// A role for a body that is a cart or a turret part, or null for a body that's
        /// neither.
        /// </summary>
        internal static CartRole For(PredictedBody body, CartTurret turret)
        {
            // Null for a body that is neither cart nor turret part, so callers must check.
            return body.Object.physGrabCart || turret != null ? new CartRole(body, turret) : null;
        }

        /// <summary>
        /// Whichever of a cart or a turret the body is - only a cart gets cargo, a mode
        /// machine and the debug log.
        /// </summary>
        private CartRole(PredictedBody body, CartTurret turret)
        {
            _object = body.Object;
            _cart = body.Object.physGrabCart;
            _turret = turret;
            Cargo = _cart ? new CartCargo(body) : null;
            if (!_cart)
            {
                // A turret part leaves _mode and Debug null and never reads HostMode.
                return;
            }

            // The machine starts in the host's mode, so the first step has no switch to make.
            _modeNow = HostMode;
            _mode = new CartMode(_modeNow);
            if (ZeroPingPhysicsFeature.DebugLog.Value)
            {
                // Read once here: switching the setting later doesn't add or remove the log on a
                // role that already exists.
                Debug = new CartSteerDebug(_cart, body.Rb, Cargo);
            }
        }

        /// <summary>
        /// The mode the host's copy of the cart is in.
        /// </summary>
        private CartModeKind HostMode => _cart.currentState;

        private PhysGrabObjectGrabArea Handle
        {
            get
            {
                return _cart
                    ? _cart.physGrabObjectGrabArea
                    // A turret's handle is the turret's own.
                    : _turret?.Handle;
            }
        }

        /// <summary>
        /// Our hand just went on it. A cart is put into idle at once. Only the first
        /// grabber: a body two hands drag is still being held by one of them.
        /// </summary>
        internal void OnGrabStarted()
        {
            // A second hand arriving would otherwise reset a cart the first hand is already
            // driving.
            if (_cart && _object.playerGrabbing.Count == 1)
            {
                _cart.cartActive = false;
            }
        }

        /// <summary>
        /// Claims the handle while we hold it and runs the cart's mode machine for one
        /// step; the predicted mode may only diverge from the host's while someone is
        /// grabbing the cart.
        /// </summary>
        internal void Step(float dt, bool heldLocally, PhysGrabber localGrabber, float confirmWithin)
        {
            // A turret part also claims its handle, before the cart-only steps below.
            if (heldLocally && HostCopies.ClaimHandle(Handle, localGrabber))
            {
                _claimed = true;
            }

            if (!_cart)
            {
                return;
            }

            // The cart switches itself off when nothing has been holding it for a while;
            // while we hold it, it doesn't.
            if (!heldLocally)
            {
                // Called only while our hand is off, so our own grip never lets the cart switch
                // itself off.
                _cart.AutoTurnOff();
            }

            bool mayDiverge = _object.playerGrabbing.Count > 0;

            // Materials follow the predicted mode every step, not the host's.
            PutOnMaterials(_modeNow = _mode.Step(dt, _cart.cartActive, mayDiverge, HostMode, confirmWithin));
            Debug?.Step(dt, heldLocally ? localGrabber : null, _modeNow, HostMode);
        }

        /// <summary>
        /// Puts the materials for this mode on the cart's capsule and inside colliders.
        /// </summary>
        private void PutOnMaterials(CartModeKind mode)
        {
            (PhysicsMaterial capsules, PhysicsMaterial inside) = mode switch
            {
                CartModeKind.Dragged => (_cart.physMaterialALilSlippery, _cart.physMaterialALilSlippery),
                CartModeKind.Handled => (_cart.physMaterialSlippery, SemiFunc.PhysicMaterialPhysGrabObject()),
                _ => (_cart.physMaterialNormal, _cart.physMaterialNormal),
            };
            // Writes only on a change, so a steady mode leaves the colliders untouched. Handled
            // mode gives the inside colliders the generic grab-object material.
            foreach (Collider collider in _cart.capsuleColliders)
            {
                if (collider && collider.sharedMaterial != capsules)
                {
                    collider.sharedMaterial = capsules;
                }
            }

            foreach (Collider collider in _cart.cartInside)
            {
                if (collider && collider.sharedMaterial != inside)
                {
                    collider.sharedMaterial = inside;
                }
            }
        }

        /// <summary>
        /// The body we predicted is no longer ours: takes our grabber off the handle if
        /// we claimed it, or in any case when evenIfHostAdded is set.
        /// </summary>
        internal void Release(PhysGrabber grabber, bool evenIfHostAdded)
        {
            // Without a claim, our grabber on the handle was put there by the host's copy, and is
            // only taken off when asked.
            if (!_claimed && !evenIfHostAdded)
            {
                return;
            }

            // Reset before the handle check, so a second Release without evenIfHostAdded does
            // nothing.
            _claimed = false;
            PhysGrabObjectGrabArea handle = Handle;
            if (handle)
            {
                handle.listOfAllGrabbers.Remove(grabber);
            }
        }

        /// <summary>
        /// The job is done and the body belongs to the host's copy again: stop predicting
        /// the cargo and go back to the host's mode.
        /// </summary>
        internal void HandBack()
        {
            if (!_cart)
            {
                // A turret has no cargo and no mode machine of its own: nothing to hand back.
                return;
            }

            // Cargo is handed back before the host's materials go on.
            Cargo?.HandBack();
            _modeNow = HostMode;
            PutOnMaterials(_modeNow);
            // The probe stays on the body; detaching only stops it feeding this log.
            Debug?.Detach();
        }

        /// <summary>
        /// The cart's part of the debug line.
        /// </summary>
        internal string Describe(Rigidbody rb, PhysGrabber holder, in BodyState host, double hostTime,
            double hostDelay)
        {
            // Turret parts have no cart line.
            if (!_cart || Cargo == null)
            {
                return "";
            }

            PhysGrabObjectGrabArea handle = Handle;
            // -1 marks a missing handle or holder. The lift part is only added while the holder's
            // beam applies force.
            return $", cart: mass {rb.mass:F1}, {Cargo.Describe()}, active {_cart.cartActive}, " +
                $"pulled {_cart.cartBeingPulled}, " +
                $"handle grabbers {(handle ? handle.listOfAllGrabbers.Count : -1)}, beam suppressed for " +
                $"{(holder ? holder.physGrabForcesDisabledTimer : -1f):F2} s" +
                Debug?.Describe(handle, _modeNow, in host, hostTime, hostDelay) +
                (holder && holder.physGrabForcesDisabledTimer <= 0f
                    ? CartLiftDebug.Describe(_object, rb, holder, host.Position, host.Rotation,
                        Cargo.SpringLift, Cargo.Weight)
                    : "");
        }
    }
}
