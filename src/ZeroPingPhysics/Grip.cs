using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The grip the local player has on something, stated as facts rather than asked
/// of the game at each test site.
/// </summary>
internal readonly struct Grip
{
    /// <summary>
    /// Held alone never engages the hold spring. SpringHeld also needs IsCart, ForcesDisabled and
    /// StrengthToNothing all false.
    /// </summary>
    internal readonly bool Held;
    internal readonly bool IsCart;
    internal readonly bool ForcesDisabled;
    internal readonly bool StrengthToNothing;

    internal Grip(bool held, bool isCart, bool forcesDisabled, bool strengthToNothing)
    {
        Held              = held;
        IsCart            = isCart;
        ForcesDisabled    = forcesDisabled;
        StrengthToNothing = strengthToNothing;
    }

    /// <summary>
    /// Whether the hold spring should be answered.
    ///
    /// A cart is never run through it, nor a grip with its forces disabled or its
    /// strength at zero.
    /// </summary>
    internal bool SpringHeld => Held && !IsCart && !ForcesDisabled && !StrengthToNothing;
}
