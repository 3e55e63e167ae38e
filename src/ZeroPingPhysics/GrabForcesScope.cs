using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// While the grab forces of a predicted object run, makes this client its master, applies
/// the local grabber's upgraded strength and hold offset, and hands the cart's spring to
/// its cargo; <see cref="Exit"/> restores all of it.
/// </summary>
internal struct GrabForcesScope
{
    private PhysGrabObject? _master;
    private bool _wasMaster;
    private PhysGrabber? _aimed;
    private Vector3 _aimedFrom;
    private HostStrength.Scope _strength;
    private CartCargo? _cargo;

    /// <summary>
    /// For an object not predicted nothing is set, so the scope keeps its defaults and Exit does
    /// nothing.
    /// </summary>
    internal void Enter(PhysGrabObject o)
    {
        var predicted = Prediction.IsPredicting(o) ? Prediction.Get(o) : null;
        if (predicted is null) return;

        _master = o;
        _wasMaster = o.isMaster;
        o.isMaster = true;
        _cargo = predicted.Cargo;
        _cargo?.SpringEnter();

        // Only the first live local grabber is used.
        foreach (var grabber in o.playerGrabbing)
        {
            if (!grabber || !grabber.isLocal) continue;

            _strength.Enter(grabber);
            var offset = predicted.HoldOffset;
            // Without an offset the upgraded strength stays applied, but no pull position moves.
            if (offset == Vector3.zero) break;

            _aimed = grabber;
            _aimedFrom = grabber.physGrabPointPullerPosition;
            grabber.physGrabPointPullerPosition += offset;
            return;
        }
    }

    /// <summary>
    /// Must run on the same variable Enter ran on. A copy taken before Enter restores nothing.
    /// </summary>
    internal readonly void Exit()
    {
        if (_master is not null)
            _master.isMaster = _wasMaster;
        if (_aimed)
            _aimed!.physGrabPointPullerPosition = _aimedFrom;
        _strength.Exit();
        _cargo?.SpringExit();
    }
}
