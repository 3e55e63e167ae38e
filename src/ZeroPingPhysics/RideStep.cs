using BepInEx.Logging;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// What riding one fixed step turned out to be.
/// </summary>
internal readonly struct RideStep
{
    internal readonly Kind What;
    /// <summary>Valid when <see cref="What"/> is Entered.</summary>
    internal readonly int  CartDepth;
    /// <summary>Valid when <see cref="What"/> is Entered or Riding.</summary>
    internal readonly float CartGrace;
    /// <summary>Valid when <see cref="What"/> is Left: whether we were holding the item.</summary>
    internal readonly bool  HeldLocally;

    private RideStep(Kind what, int cartDepth, float cartGrace, bool heldLocally)
    {
        What        = what;
        CartDepth   = cartDepth;
        CartGrace   = cartGrace;
        HeldLocally = heldLocally;
    }

    /// <summary>
    /// The default struct, so What is Kind.None, CartDepth 0, CartGrace 0 and HeldLocally false.
    /// </summary>
    internal static RideStep None => default;

    internal static RideStep Entered(int cartDepth, float cartGrace)
        => new(Kind.Entered, cartDepth, cartGrace, false);

    internal static RideStep Riding(float cartGrace)
        => new(Kind.Riding, 0, cartGrace, false);

    internal static RideStep Left(bool heldLocally)
        => new(Kind.Left, 0, 0f, heldLocally);

    /// <summary>
    /// None must stay the first member: a default RideStep depends on it being the zero value.
    /// </summary>
    internal enum Kind
    {
        None,

        /// <summary>Boarded on this step.</summary>
        Entered,

        /// <summary>Still riding.</summary>
        Riding,

        /// <summary>Stepped off or dismounted.</summary>
        Left,
    }
}
