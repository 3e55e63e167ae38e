global using CartModeKind = PhysGrabCart.State;
global using RevolverPhase = ItemGunRevolver.State;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>Where a body's prediction stands.</summary>
internal enum Phase
{
    Local,
    Riding,
    Blending,
    Ended,
}

/// <summary>What a <see cref="Verdict"/> asks the game to carry out.</summary>
internal enum Transition
{
    None = 0,
    Skip,
    Blend,
    RejectGrab,
    EndSnap,
    EndSmooth,
    EndTeleport,
}

/// <summary>A body's prediction as the rest of the plugin sees it.</summary>
internal enum PredictionState
{
    None,
    Local,
    Riding,
    Blending,
}
