/*
 * Builds the eye sprite on first access and caches it. Create decides each pixel of a 32x20 RGBA
 * texture: it is opaque white if it lies in the band just inside the almond outline, or inside the
 * pupil disc within the almond, and transparent white otherwise. The texture is then wrapped in a
 * sprite with a centred pivot.
 */
using UnityEngine;

namespace LobbyPatches.Features.Spectators;

/// <summary>
/// The spectator badge's icon: a white almond eye with a pupil, drawn in code
/// rather than shipped as an asset. Drawn white so it can be tinted.
/// </summary>
internal static class EyeIcon
{
    private const int Width = 32;
    private const int Height = 20;
    private const float OutlineThickness = 2.4f;
    private const float PupilRadius = 5.2f;

    private static Sprite? _sprite;

    /// <summary>
    /// The test uses Unity's object truthiness, so a destroyed sprite counts as missing and is
    /// built again.
    /// </summary>
    internal static Sprite Sprite => _sprite ? _sprite! : _sprite = Create();

    private static Sprite Create()
    {
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, mipChain: false)
        {
            name = "LobbyPatches_EyeIcon",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };

        var centreX = Width / 2f;
        var centreY = Height / 2f;
        var halfHeight = centreY - 0.5f;
        var pixels = new Color32[Width * Height];

        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var dx = x + 0.5f - centreX;
                var dy = y + 0.5f - centreY;
                // profile runs from about -1 to 1 across the width, so lidHalf is a parabola: at
                // the middle column (dx 0.5) it is about 9.5, and at the first column (dx -15.5,
                // profile -0.969) it is about 0.58.
                var profile = dx / centreX;
                var lidHalf = (1f - profile * profile) * halfHeight;
                var inLid = Mathf.Abs(dy) <= lidHalf;
                // Only the outermost 2.4 units of the lid are the outline: where lidHalf is 9.5,
                // rows with |dy| from 7.1 to 9.5 are drawn.
                var onEdge = inLid && Mathf.Abs(dy) > lidHalf - OutlineThickness;
                // The pupil only counts where it is also inLid, so the lid clips it near the
                // narrow ends.
                var inPupil = dx * dx + dy * dy <= PupilRadius * PupilRadius;
                pixels[y * Width + x] = onEdge || (inLid && inPupil)
                    ? new Color32(255, 255, 255, 255)
                    : new Color32(255, 255, 255, 0);
            }
        }

        texture.SetPixels32(pixels);
        // Dropping the CPU copy means the pixels can't be changed after this.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        var sprite = Sprite.Create(texture, new Rect(0, 0, Width, Height), new Vector2(0.5f, 0.5f), pixelsPerUnit: 100f);
        sprite.name = texture.name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>Width over height, for sizing the icon next to the count.</summary>
    internal static float AspectRatio => (float)Width / Height;
}
