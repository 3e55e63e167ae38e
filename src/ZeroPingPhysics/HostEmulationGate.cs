using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The predicted branch every host copy checks.
/// </summary>
public static class HostEmulationGate
{
    /// <summary>
    /// Set while a held item's host code runs locally for a predicted object.
    /// </summary>
    internal static bool Impersonating;

    private static void Report(System.Exception e)
    {
        ZeroPingPhysicsFeature.Instance?.ReportError("HostEmulation", e);
    }

    public static bool WhilePredicted(bool isHost, Component self)
    {
        // On the host its own answer passes through. With prediction off, a client keeps its
        // false.
        if (isHost || !Prediction.Active) return isHost;
        // Any exception returns false, so the branch then runs only where the game's own check
        // passed.
        try
        {
            // The instance is resolved to its grab object through a cart or vehicle. Any other
            // type reaches IsPredicting as null.
            var po = self as PhysGrabObject;
            if (po is null)
            {
                var pc = self as PhysGrabCart;
                po = pc ? pc!.physGrabObject : null;
                if (po is null)
                {
                    var vehicle = self as ItemVehicle;
                    po = vehicle ? vehicle!.physGrabObject : null;
                }
            }
            return Prediction.IsPredicting(po);
        }
        catch (System.Exception e) { Report(e); return false; }   // fail to the host
    }

    /// <summary>
    /// True for a predicted object this client is holding; marks the call as impersonating.
    /// </summary>
    public static bool WhileHeldPredicted(bool isHost, Component self)
    {
        if (isHost || !Prediction.Active) return isHost;
        try
        {
            var po = Prediction.FindPredicted(self);
            // Only an object this client grabbed qualifies. Impersonating stays set until the
            // patched method's finalizer restores it, so later RPCs in that method are blocked
            // too.
            if (!po || !po!.grabbed || !po.grabbedLocal) return false;
            Impersonating = true;
            return true;
        }
        catch (System.Exception e) { Report(e); return false; }
    }

    /// <summary>
    /// The cart's rotation taken from its rigidbody while the cart is predicted.
    /// </summary>
    public static Quaternion CartRotation(Transform transform, PhysGrabCart cart)
    {
        try
        {
            // Only the cart's own transform is redirected. Other transforms read in the same
            // method keep their real rotation.
            if (cart && cart.rb && transform == cart.transform
                && Prediction.IsPredicting(cart.physGrabObject))
                return cart.rb.rotation;
        }
        catch (System.Exception e) { Report(e); }

        return transform.rotation;
    }

    /// <summary>
    /// Lets a predicted cart's cargo take the spring force first; otherwise applies it.
    /// </summary>
    public static void GrabForceAtPosition(Rigidbody rb, Vector3 force, Vector3 position, ForceMode mode)
    {
        try
        {
            // The cargo gets first claim. With no cargo, a false from TakeSpring or an exception,
            // the force goes to the rigidbody.
            if (Prediction.Any && Prediction.Get(rb)?.Cargo is { } cargo
                && cargo.TakeSpring(force, position, mode))
                return;
        }
        catch (System.Exception e) { Report(e); }

        rb.AddForceAtPosition(force, position, mode);
    }

    /// <summary>
    /// The cart's forward taken from its rigidbody while the cart is predicted.
    /// </summary>
    public static Vector3 CartForward(Transform transform, PhysGrabCart cart)
    {
        try
        {
            // Same rule as CartRotation: forward comes from the rigidbody's rotation.
            if (cart && cart.rb && transform == cart.transform
                && Prediction.IsPredicting(cart.physGrabObject))
                return cart.rb.rotation * Vector3.forward;
        }
        catch (System.Exception e) { Report(e); }
        return transform.forward;
    }
}
