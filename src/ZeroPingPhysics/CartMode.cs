namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The mode we predict a cart to be in, falling back to the host's mode when the
/// host has not confirmed the prediction in time.
/// </summary>
internal sealed class CartMode
{
    /// <summary>How long a grab has to last before the cart counts as dragged.</summary>
    internal const float DraggedAfter = 0.25f;

    private float        _draggedTimer;
    private CartModeKind _predicted;
    private float        _unconfirmedFor;

    internal CartMode(CartModeKind hostMode)
    {
        _predicted    = hostMode;
        // A cart the host already has dragged starts past DraggedAfter, so a continuing grab
        // predicts Dragged from the first step.
        _draggedTimer = hostMode == CartModeKind.Dragged ? 1.25f : 0f;
    }

    internal CartModeKind Step(float dt, bool active, bool grabbed, CartModeKind hostMode, float confirmWithin)
    {
        _draggedTimer = grabbed ? _draggedTimer + dt : 0f;

        // Active wins over any grab.
        CartModeKind predicted = active
            ? CartModeKind.Handled
            : _draggedTimer > DraggedAfter ? CartModeKind.Dragged : CartModeKind.Locked;

        // A new prediction restarts its confirmation clock.
        if (predicted != _predicted)
        {
            _predicted      = predicted;
            _unconfirmedFor = 0f;
        }

        if (predicted == hostMode)
        {
            _unconfirmedFor = 0f;
            return hostMode;
        }

        _unconfirmedFor += dt;
        // With confirmWithin 0.5 and dt 0.02, an unconfirmed prediction is shown for about 25
        // steps, then the host's mode is.
        return _unconfirmedFor <= confirmWithin ? predicted : hostMode;
    }
}
