using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// An item riding a cart, kept as an offset and turn in the cart's own frame and
/// eased toward where the host places it on the cart.
/// </summary>
internal sealed class CargoRiding
{
    /// <summary>
    /// The share of the gap closed per step is 1 - exp(-10 dt); at dt 0.02 that is about 18%.
    /// </summary>
    private const float FollowRate = 10f;

    /// <summary>How far apart the item's and the cart's host stamps may be for the pair to be read together.</summary>
    internal const int MaxTimestampSkew = 10;

    private Vector3    _offset;
    private Quaternion _turn;
    private Vector3    _hostOffset;
    private bool       _hostOffsetValid;
    private Quaternion _hostTurn = Quaternion.identity;

    internal CargoRiding(Vector3 itemPosition, Quaternion itemRotation, Vector3 cartPosition, Quaternion cartRotation)
    {
        Quaternion toCart = QMath.Inverse(cartRotation);
        _offset     = toCart * (itemPosition - cartPosition);
        _turn       = toCart * itemRotation;
        // The host target starts at our own pose, so nothing is pulled before a host pair arrives.
        _hostOffset = _offset;
        _hostTurn   = _turn;
    }

    internal Vector3 Offset => _offset;

    /// <summary>How far the shown offset is from the host's.</summary>
    internal float OffHostSpot => (_hostOffset - _offset).magnitude;

    /// <summary>
    /// Takes the host's item and cart poses. Once one pair has been read, a pair whose
    /// stamps are too far apart is ignored.
    /// </summary>
    internal void OnHostPoses(Vector3 itemPosition, Quaternion itemRotation, int itemStamp,
        Vector3 cartPosition, Quaternion cartRotation, int cartStamp)
    {
        // The first pair is always taken, even when skewed. After that, stamps of 3 and 15 differ
        // by 12, which is over 10, and the pair is ignored.
        if (_hostOffsetValid && System.Math.Abs(itemStamp - cartStamp) > MaxTimestampSkew) { return; }

        Quaternion toCart = QMath.Inverse(cartRotation);
        _hostOffset      = toCart * (itemPosition - cartPosition);
        _hostTurn        = toCart * itemRotation;
        _hostOffsetValid = true;
    }

    /// <summary>
    /// Where the item stands on the cart after this step, with the cart carried one step
    /// ahead when it moves.
    /// </summary>
    internal void Place(Vector3 cartPosition, Quaternion cartRotation, Vector3 cartVelocity, Vector3 cartSpin,
        bool cartMoves, float dt, out Vector3 position, out Quaternion rotation)
    {
        if (cartMoves)
        {
            cartPosition += cartVelocity * dt;
            // Spin below 1e-4 rad/s (squared, 1e-8) is skipped rather than normalised near zero.
            if (cartSpin.sqrMagnitude > 1e-08f)
            {
                // Spin is in radians per second and becomes degrees for AngleAxis. It is applied
                // on the left, in world axes.
                cartRotation = QMath.AngleAxis(cartSpin.magnitude * dt * Mathf.Rad2Deg, cartSpin.normalized) * cartRotation;
            }
        }

        // An exponential share, so the ease does not depend on the step length.
        float follow = 1f - Mathf.Exp(-FollowRate * dt);
        _offset  = Vector3.Lerp(_offset, _hostOffset, follow);
        _turn    = QMath.Slerp(_turn, _hostTurn, follow);

        position = cartPosition + cartRotation * _offset;
        rotation = cartRotation * _turn;
    }
}
