using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// When a rider's mass loads a cart, and how the cart spring's force grows with it.
/// </summary>
internal static class RiderLoad
{
    /// <summary>
    /// A rider loads the cart only once they have mass, and, while standing on it, only once the
    /// spring's lift carries both the cart and the rider.
    /// </summary>
    /// <param name="riderMass">The rider's mass; none, and nothing is loaded.</param>
    /// <param name="springLift">The spring's upward force.</param>
    internal static bool OnCartMass(float riderMass, float cartMass, bool standing, float springLift, float gravity)
    {
        // Standing, the lift must carry cart and rider together. With a 10 kg cart, a 50 kg rider
        // and g = 9.81, that needs at least 588.6 N. Not standing, any mass loads the cart.
        if (riderMass <= 0f)
            return false;

        // Standing on it, the spring they sent is what carries them, so the spring's own numbers answer
        // for the load.
        return !standing || springLift >= (cartMass + riderMass) * gravity;
    }

    /// <summary>
    /// The spring's force on a rigidbody of <paramref name="cartMass"/>, grown on the horizontal axes
    /// by the rider's mass: (mass + riderMass) / mass.
    /// </summary>
    internal static Vector3 SpringForce(Vector3 force, float cartMass, float riderMass)
    {
        // cartMass must be non-zero. With a cart of 20 and a rider of 10 the share is 1.5: x and z
        // scale by 1.5, and y is untouched.
        var share = (cartMass + riderMass) / cartMass;
        return new Vector3(force.x * share, force.y, force.z * share);
    }
}
