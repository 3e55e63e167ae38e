using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// Where a point would stand on our copy of the cart, given its host pose.
/// </summary>
internal static class CargoGeometry
{
    /// <summary>The margin before we begin to predict: an item that is not riding yet.</summary>
    internal const float EnterMargin = 0.02f;

    /// <summary>The margin before we give up: an item that has really left.</summary>
    internal const float ExitMargin = 0.15f;

    /// <summary>
    /// Pushes the host's footprint offset back onto our copy of the cart.
    /// </summary>
    internal static Vector3 OnOurCart(Vector3 hostPoint, Vector3 hostCartPosition,
        Quaternion hostCartRotation, Vector3 cartPosition, Quaternion cartRotation)
    {
        // The host point is expressed in the host cart's frame, then placed in ours. A point 1 m
        // ahead of the host's cart lands 1 m ahead of our cart, whatever our cart's pose.
        return cartPosition + cartRotation * (QMath.Inverse(hostCartRotation) * (hostPoint - hostCartPosition));
    }

    /// <summary>
    /// The deadband that decides between <see cref="EnterMargin"/> and
    /// <see cref="ExitMargin"/>, so an item hovering on a hairline does not flicker.
    /// </summary>
    internal static float Margin(bool alreadyIn) => alreadyIn ? ExitMargin : EnterMargin;
}
