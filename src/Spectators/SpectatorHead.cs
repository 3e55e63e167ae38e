/*
 * Builds a stripped-down copy of the game's menu player head inside a spectator slot and animates
 * it every frame. Create finds a template head through FindSource and clones it into the slot
 * while the slot is inactive. It then removes the focus points, the mute icon and the non-Graphic
 * behaviours, and wraps the clone with its right and left sides. SetPlayer binds a player, and
 * Update then fades the top and jaw images towards that player's cosmetic colours, darkens them
 * while the player's death head is spectated, and opens the mouth with voice loudness. Template
 * and sprite lookups are throttled, and their results are cached in static fields that all
 * instances share.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Spectators;

internal sealed class SpectatorHead
{
    /// <summary>
    /// Seconds to wait before retrying a failed sprite or template search, so the costly
    /// all-objects scan runs at most once per interval.
    /// </summary>
    private const float LookupInterval = 5f;
    /// <summary>
    /// Loudness is turned into a mouth angle and capped: 0.2 gives 40 degrees, while 0.5 would give
    /// 100 and is clamped to 60.
    /// </summary>
    private const float MouthDegreesPerLoudness = 200f;
    private const float MaxMouthDegrees = 60f;
    private const float ColorFadeSpeed = 10f;
    private const float ColorRefreshInterval = 2f;
    /// <summary>
    /// The head is moved down by this amount times the scale, so size 200 (scale 2) puts it at y =
    /// -13.
    /// </summary>
    private const float VisualCenterOffset = 6.5f;
    private const string MuteSpriteName = "icon toggle mute";

    private static MenuPlayerHead _source;
    private static float _nextSourceLookup;
    /// <summary>
    /// Static, so after one failed clone every later Create returns null without trying again.
    /// </summary>
    private static bool _copyFailed;
    private static Sprite _muteSprite;
    private static float _nextSpriteLookup;
    private static Texture2D _deadEyes;

    private readonly RectTransform _rect;
    private readonly Transform _right;
    private readonly Transform _left;
    private readonly List<RawImage> _topImages = new();
    private readonly List<RawImage> _jawImages = new();

    private PlayerAvatar _player;
    private float _colorTimer;
    private Color _topColor = Color.white;
    private Color _bottomColor = Color.white;
    /// <summary>
    /// When set, the next Update applies the target colours at once instead of fading towards them.
    /// </summary>
    private bool _snapColors = true;

    internal static AnimationCurve MuteIntroCurve => _source ? _source.muteIntroCurve : null;
    internal static AnimationCurve MuteOutroCurve => _source ? _source.muteOutroCurve : null;
    internal static Sprite MuteSprite
    {
        get
        {
            // Searches only while nothing is cached and the throttle has run out.
            if (!_muteSprite && Time.unscaledTime >= _nextSpriteLookup)
            {
                _nextSpriteLookup = Time.unscaledTime + LookupInterval;
                foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sprite && sprite.name == MuteSpriteName)
                    {
                        _muteSprite = sprite;
                        break;
                    }
            }
            // Falls back to the template's own mute icon sprite when no sprite with the expected
            // name has been found.
            return _muteSprite ? _muteSprite : FindSource() && _source.muteIcon ? _source.muteIcon.sprite : null;
        }
    }

    private SpectatorHead(RectTransform rect, Transform right, Transform left)
    {
        _rect = rect;
        _right = right;
        _left = left;
        // Inactive children are included. The crown keeps its own colour, the jaw takes the bottom
        // colour and every other image takes the top colour.
        foreach (var image in rect.GetComponentsInChildren<RawImage>(true))
        {
            image.raycastTarget = false;
            switch (image.name)
            {
                case "Arena Crown":
                    break;
                case "Jaw Sprite":
                    _jawImages.Add(image);
                    break;
                default:
                    _topImages.Add(image);
                    break;
            }
        }
        UseDeadEyes(right);
        UseDeadEyes(left);
    }

    internal static SpectatorHead Create(RectTransform slot)
    {
        if (_copyFailed || !FindSource())
            return null;

        var restore = slot.gameObject.activeSelf;
        // The clone is created under an inactive parent, so its behaviours do not wake up before
        // they are destroyed below.
        slot.gameObject.SetActive(false);
        GameObject copy = null;
        try
        {
            copy = UnityEngine.Object.Instantiate(_source.gameObject, slot, false);
            copy.name = "LobbyPatches_SpectatorHead";
            var head = copy.GetComponent<MenuPlayerHead>();
            // The side references are read before the MenuPlayerHead component that holds them is
            // destroyed.
            var right = head.headRight;
            var left = head.headLeft;
            DestroyObject(head.focusPoint);
            DestroyObject(head.myFocusPoint);
            DestroyObject(head.muteIconTransform);
            UnityEngine.Object.DestroyImmediate(head);
            // Whole child objects that carry any non-Graphic behaviour are removed, but the root
            // is kept. The null check skips components already destroyed together with an earlier
            // parent.
            foreach (var component in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (component && component is not Graphic && component.gameObject != copy)
                    UnityEngine.Object.DestroyImmediate(component.gameObject);

            var rect = (RectTransform)copy.transform;
            // Centred anchors make the anchoredPosition set in SetSize relative to the centre of
            // the slot.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.localRotation = Quaternion.identity;
            return new SpectatorHead(rect, right, left);
        }
        catch (Exception exception)
        {
            if (copy)
                UnityEngine.Object.Destroy(copy);
            // The partial copy is discarded and further attempts are blocked.
            _copyFailed = true;
            SpectatorsFeature.Instance?.ReportError("Head", exception);
            return null;
        }
        finally
        {
            // Restores the slot's earlier active state on success and on failure alike.
            slot.gameObject.SetActive(restore);
        }
    }

    internal void SetPlayer(PlayerAvatar player)
    {
        _player = player;
        _colorTimer = 0;
        _snapColors = true;
    }

    internal void FaceLeft(bool left)
    {
        _right.gameObject.SetActive(!left);
        _left.gameObject.SetActive(left);
    }

    internal void SetSize(float size)
    {
        // Size is a percentage, so 100 keeps the template's scale of 1.
        var scale = size / 100;
        _rect.localScale = new Vector3(scale, scale, 1);
        _rect.anchoredPosition = new Vector2(0, -VisualCenterOffset * scale);
    }

    internal void Update(float deltaTime)
    {
        // Colours are read again every two seconds. SetPlayer zeroes the timer, so a new player is
        // read on the next frame.
        _colorTimer -= deltaTime;
        if (_colorTimer <= 0)
        {
            _colorTimer = ColorRefreshInterval;
            GetColors(_player, out _topColor, out _bottomColor);
        }

        var dead = _player && _player.playerDeathHead && _player.playerDeathHead.spectated;
        // A spectated death head takes a top colour 90% of the way to black, and the jaw uses that
        // same colour.
        var top = dead ? Color.Lerp(_topColor, Color.black, 0.9f) : _topColor;
        var bottom = dead ? top : _bottomColor;
        // At 60 fps the blend is about 0.17 per frame. Color.Lerp clamps the factor, so a long
        // frame just snaps to the target.
        var blend = _snapColors ? 1 : deltaTime * ColorFadeSpeed;
        _snapColors = false;
        foreach (var image in _topImages)
            image.color = Color.Lerp(image.color, top, blend);
        foreach (var image in _jawImages)
            image.color = Color.Lerp(image.color, bottom, blend);

        var mouth = !dead && _player && _player.voiceChatFetched && _player.voiceChat
            ? Mathf.Min(_player.voiceChat.clipLoudness * MouthDegreesPerLoudness, MaxMouthDegrees)
            : 0;
        // Both sides open by the same angle, with the left side rotated by the negated value.
        _right.localEulerAngles = new Vector3(0, 0, mouth);
        _left.localEulerAngles = new Vector3(0, 0, -mouth);
    }

    internal static void GetColors(PlayerAvatar player, out Color top, out Color bottom)
    {
        top = bottom = Color.white;
        var colors = MetaManager.instance ? MetaManager.instance.colors : null;
        if (colors == null || colors.Count == 0)
            return;

        var equipped = player && player.playerCosmetics ? player.playerCosmetics.colorsEquipped : null;
        // Both indices need an array longer than 6, and index 0 is used otherwise.
        var topIndex = equipped != null && equipped.Length > 6 ? equipped[5] : 0;
        var bottomIndex = equipped != null && equipped.Length > 6 ? equipped[6] : 0;
        if (topIndex < 0 || topIndex >= colors.Count || bottomIndex < 0 || bottomIndex >= colors.Count)
            topIndex = bottomIndex = 0;
        top = colors[topIndex].color;
        bottom = colors[bottomIndex].color;
    }

    private static bool FindSource()
    {
        if (_source)
            return true;
        // While throttled the method reports failure without scanning.
        if (Time.unscaledTime < _nextSourceLookup)
            return false;
        _nextSourceLookup = Time.unscaledTime + LookupInterval;

        // Uses the first listed-player prefab whose head has both sides.
        foreach (var list in Resources.FindObjectsOfTypeAll<MenuSpectateList>())
        {
            var listed = list && list.menuPlayerListedPrefab
                ? list.menuPlayerListedPrefab.GetComponent<MenuPlayerListed>()
                : null;
            if (listed && listed.playerHead && listed.playerHead.headRight && listed.playerHead.headLeft)
            {
                _source = listed.playerHead;
                return true;
            }
        }
        return false;
    }

    private static void DestroyObject(Component component)
    {
        if (component)
            UnityEngine.Object.DestroyImmediate(component.gameObject);
    }

    private static void UseDeadEyes(Transform side)
    {
        var eyesObject = side.Find("Eyes");
        var eyes = eyesObject ? eyesObject.GetComponentInChildren<RawImage>(true) : null;
        var headSprite = side.Find("Head Sprite") as RectTransform;
        // A side without an "Eyes" image or a "Head Sprite" RectTransform is left unchanged.
        if (!eyes || !headSprite)
            return;

        eyes.texture = DeadEyesTexture;
        var original = headSprite.GetComponent<RawImage>();
        if (original)
            eyes.uvRect = original.uvRect;
        // Centres the eyes on the head sprite's rectangle in world space.
        eyes.rectTransform.position = headSprite.TransformPoint(headSprite.rect.center);
    }

    /// <summary>
    /// Generated once and cached. HideAndDontSave keeps the texture out of scene saving and
    /// unloading.
    /// </summary>
    private static Texture2D DeadEyesTexture => _deadEyes ? _deadEyes : _deadEyes = CreateDeadEyes();

    private static Texture2D CreateDeadEyes()
    {
        const int size = 256;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "LobbyPatches_DeadEyes",
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave
        };
        var pixels = new Color32[size * size];
        // Centres of the two marks, in pixel coordinates.
        var bases = new[] { new Vector2(73.5f, 156), new Vector2(182.5f, 156) };
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            var distance = float.PositiveInfinity;
            foreach (var center in bases)
            {
                var dx = x + 0.5f - center.x;
                var dy = y + 0.5f - center.y;
                // Projecting onto each diagonal and clamping gives the nearest point on two
                // crossing segments, so each centre draws an X with arms 16.64 pixels long on each
                // side.
                var arm = Mathf.Clamp((dx + dy) * 0.5f, -16.64f, 16.64f);
                var stem = Mathf.Clamp((dx - dy) * 0.5f, -16.64f, 16.64f);
                distance = Mathf.Min(distance, new Vector2(dx - arm, dy - arm).magnitude,
                    new Vector2(dx - stem, dy + stem).magnitude);
            }
            // This gives an edge about one pixel wide: a distance of 7 yields coverage 0.668,
            // which is alpha 170.
            var coverage = Mathf.Clamp01(7.668f - distance);
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)(coverage * 255));
        }
        texture.SetPixels32(pixels);
        // Builds the mipmaps and then drops the CPU copy of the pixels, leaving the texture
        // unreadable.
        texture.Apply(true, true);
        return texture;
    }
}
