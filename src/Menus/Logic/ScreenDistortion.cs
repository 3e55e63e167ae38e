using System;
using UnityEngine;

namespace LobbyPatches.Features.Menus.Logic;

/// <summary>
/// The lens distortion settings in effect on the overlay camera. Inactive when the intensity
/// is zero, both axis multipliers are off, or the scale is not positive.
/// </summary>
internal readonly struct LensSettings
{
    internal readonly float Intensity, IntensityX, IntensityY, CenterX, CenterY, Scale;

    internal static LensSettings None => new LensSettings(0f);

    internal LensSettings(
        float intensity, float intensityX = 1f, float intensityY = 1f,
        float centerX = 0f, float centerY = 0f, float scale = 1f)
    {
        Intensity = intensity;
        IntensityX = intensityX;
        IntensityY = intensityY;
        CenterX = centerX;
        CenterY = centerY;
        Scale = scale;
    }

    /// <summary>
    /// Intensity counts as zero below 1e-6.
    /// </summary>
    internal bool Active => Math.Abs(Intensity) > 1e-6f && (IntensityX > 0f || IntensityY > 0f) && Scale > 0f;
}

internal static class ScreenDistortion
{
    private static readonly Vector2 Half = new Vector2(0.5f, 0.5f);

    /// <summary>Where an undistorted position lands after the effect.</summary>
    internal static Vector2 Distort(Vector2 uv, in LensSettings s)
    {
        if (!s.Active) return uv;

        // The opening angle grows with intensity, capped at 160 degrees.
        float angle = 1.6f * Math.Max(Math.Abs(s.Intensity), 1f);
        float radians = Mathf.Deg2Rad * Math.Min(160f, angle);
        float c = 2f * Mathf.Tan(radians * 0.5f);
        // Positive intensity uses the angle and negative uses its reciprocal.
        float e = s.Intensity >= 0f ? radians : 1f / radians;

        // Zooms about the centre by 1/Scale. Active ensures Scale is positive.
        uv = (uv - Half) * (1f / s.Scale) + Half;

        Vector2 p = Vector2.Scale(
            new Vector2(Mathf.Max(s.IntensityX, 0.0001f), Mathf.Max(s.IntensityY, 0.0001f)),
            uv - Half - new Vector2(s.CenterX, s.CenterY));
        float r0 = p.magnitude;
        // The formulas below divide by r0, so the centre point is returned as it is.
        if (r0 < 1e-6f) return uv;

        float r;
        if (s.Intensity > 0f)
            r = Mathf.Tan(r0 * e) / (r0 * c);
        else
            r = 1f / r0 * e * Mathf.Atan(r0 * c);

        return uv + p * (r - 1f);
    }

    /// <summary>The inverse of <see cref="Distort"/>: where an on-screen position sampled from,
    /// by Newton's method over finite differences of <see cref="Distort"/> itself, starting
    /// from the position itself. Where the iteration fails or does not land close enough,
    /// the position is returned unchanged.</summary>
    internal static Vector2 Undistort(Vector2 source, in LensSettings settings)
    {
        if (!settings.Active) return source;

        // Newton's method starts from the source position itself.
        Vector2 estimate = source;
        for (int i = 0; i < 20; i++)
        {
            Vector2 at = Distort(estimate, settings);
            Vector2 missBy = source - at;
            // A squared miss of 1e-12 means within 1e-6 in uv.
            if (missBy.sqrMagnitude < 1e-12f) return estimate;

            // Forward differences with a step of 1e-3 give the columns of the Jacobian.
            Vector2 byX = (Distort(estimate + new Vector2(1e-3f, 0f), settings) - at) / 1e-3f;
            Vector2 byY = (Distort(estimate + new Vector2(0f, 1e-3f), settings) - at) / 1e-3f;
            float determinant = byX.x * byY.y - byY.x * byX.y;
            // A singular or non-finite Jacobian gives up and returns the source.
            if (!IsFinite(determinant) || Math.Abs(determinant) < 1e-6f) return source;

            // Inverse of the 2×2 Jacobian applied to the miss.
            Vector2 step = new Vector2(
                byY.y * missBy.x - byY.x * missBy.y,
                byX.x * missBy.y - byX.y * missBy.x) / determinant;

            estimate += step;
            if (!IsFinite(estimate.x) || !IsFinite(estimate.y)) return source;
        }

        // After the last step, accept the estimate only if it maps back close to the source.
        return (source - Distort(estimate, settings)).sqrMagnitude < 1e-8f ? estimate : source;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
