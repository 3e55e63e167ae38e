using UnityEngine;

namespace LobbyPatches.Features.ZeroPingPhysics;

/// <summary>
/// The quaternion maths the snap and blend share (<c>ZeroPingPhysics.md</c>, "The dead zone").
/// </summary>
internal static class QMath
{
    internal static Quaternion Inverse(Quaternion q)
    {
        // Conjugate divided by the squared length, so a non-unit quaternion still inverts. An
        // all-zero quaternion gives identity instead of a division by zero.
        var lengthSq = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (lengthSq <= 0f)
            return Quaternion.identity;
        var s = 1f / lengthSq;
        return new Quaternion(-q.x * s, -q.y * s, -q.z * s, q.w * s);
    }

    /// <summary>
    /// t is clamped to [0, 1], so this never extrapolates.
    /// </summary>
    internal static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

    internal static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        var dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        // q and -q are the same rotation; flipping b onto a's hemisphere takes the shorter arc.
        if (dot < 0f)
        {
            b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            dot = -dot;
        }

        float wa, wb;
        if (dot > 0.9995f)
        {
            // Nearly parallel: the formula's sine tends to zero, and the straight
            // line between two such quaternions is what it converges to anyway.
            wa = 1f - t;
            wb = t;
        }
        else
        {
            var theta = Mathf.Acos(dot);
            var sin = Mathf.Sin(theta);
            wa = Mathf.Sin((1f - t) * theta) / sin;
            wb = Mathf.Sin(t * theta) / sin;
        }

        // The result is normalised, so the near-parallel linear branch still returns a unit
        // quaternion.
        return Normalize(new Quaternion(
            wa * a.x + wb * b.x,
            wa * a.y + wb * b.y,
            wa * a.z + wb * b.z,
            wa * a.w + wb * b.w));
    }

    /// <summary><c>Quaternion.RotateTowards</c>, which lives in UnityEngine.CoreModule and so can't run under BepInEx 5's mono CLR.</summary>
    internal static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
    {
        var angle = Quaternion.Angle(from, to);
        // A zero angle returns the target directly, which avoids dividing by zero. Otherwise t is
        // capped at 1: a 30° gap with a 10° step gives t = 1/3.
        if (angle == 0f)
            return to;
        return SlerpUnclamped(from, to, Mathf.Min(1f, maxDegreesDelta / angle));
    }

    /// <summary><c>Quaternion.AngleAxis</c>, which lives in UnityEngine.CoreModule and so can't run under BepInEx 5's mono CLR.</summary>
    internal static Quaternion AngleAxis(float degrees, Vector3 axis)
    {
        var magnitude = axis.magnitude;
        // A zero axis has no direction, so it gives identity.
        if (magnitude < 1e-6f)
            return Quaternion.identity;

        var half = degrees * Mathf.Deg2Rad * 0.5f;
        // Dividing by the magnitude normalises the axis inside the sine factor, so a non-unit axis
        // works.
        var s = Mathf.Sin(half) / magnitude;
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
    }

    /// <summary>
    /// The twist component of a rotation about an axis (<c>Quaternion.ToSwingTwist</c>, which lives in
    /// UnityEngine.CoreModule and so can't run under BepInEx 5's mono CLR). The swing is
    /// `q * Inverse(twist)`, so their product is `q`.
    /// </summary>
    internal static void SwingTwist(Quaternion q, Vector3 axis, out Quaternion swing, out Quaternion twist)
    {
        // Project the vector part onto the axis, and take it up on the scalar part:
        // that's the twist; the rest of the rotation is the swing.
        var projection = Vector3.Dot(new Vector3(q.x, q.y, q.z), axis) * axis;
        // The projection is only correct for a unit axis. When the length is near zero (a
        // half-turn purely across the axis), the twist is identity and the swing takes it all.
        var length = Mathf.Sqrt(projection.sqrMagnitude + q.w * q.w);
        twist = length < 1e-6f
            ? Quaternion.identity
            : new Quaternion(projection.x / length, projection.y / length, projection.z / length, q.w / length);
        swing = q * QMath.Inverse(twist);
    }

    private static Quaternion Normalize(Quaternion q)
    {
        var length = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
        return length < Mathf.Epsilon
            ? Quaternion.identity
            : new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
    }
}
