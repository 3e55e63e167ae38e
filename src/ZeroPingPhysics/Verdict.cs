using BepInEx.Logging;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// What one step of a simulation decided, for the game to carry out.
/// </summary>
internal readonly struct Verdict
{
    internal readonly Transition Transition;

    /// <summary>Why, for the log; null when there is nothing to say.</summary>
    internal readonly string Reason;

    internal Verdict(Transition transition, string reason)
    {
        Transition = transition;
        Reason     = reason;
    }

    internal bool IsNone => Transition == Transition.None;
    /// <summary>
    /// BodyPrediction logs EndTeleport with the snapped message, as it does anything that is not
    /// EndSmooth.
    /// </summary>
    internal bool Ends => Transition == Transition.EndSnap || Transition == Transition.EndSmooth || Transition == Transition.EndTeleport;

    /// <summary>The caller stops this step without anything to carry out.</summary>
    internal static readonly Verdict Skip = new(Transition.Skip, null);

    /// <summary>Nothing happened this step; the simulation carries on as before.</summary>
    internal static readonly Verdict None = new(Transition.None, null);
}
