namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>How one body sees the world before a step: what <see cref="Lifecycle.BeforeSimulation"/> checks.</summary>
internal struct LocalGates
{
    internal bool LocallyKinematic;
    internal bool AwaitingGrabConfirm;
    internal bool FlownByHost;
    internal bool SteeredByTumbler;
    internal bool HeldLocally;
    internal float GrabConfirmTimeout;
}
