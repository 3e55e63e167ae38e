/*
 * Shows one centred HUD message at full opacity, holds it 1.2 s, then fades it out. Show creates
 * the single instance under the HUD canvas on first use. Each call resets text, colour, alpha and
 * timer, so a new message replaces the old one and restarts the hold. Timing uses unscaled time,
 * so the game's time scale does not change it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LobbyPatches.Features.Spectators;

internal sealed class SpectatorVoiceToast : MonoBehaviour
{
    private const float ShowTime = 1.2f;

    private const float FadeSpeed = 4f;

    private const float FontSize = 14f;

    private static SpectatorVoiceToast _instance;

    private TextMeshProUGUI _text;

    private CanvasGroup _group;

    private float _timer;

    internal static void Show(string message, Color color)
    {
        // If there is no HUD canvas yet, the message is dropped.
        if (!_instance && !TryCreate())
        {
            return;
        }

        _instance._text.text = message;
        _instance._text.color = color;
        _instance._group.alpha = 1f;
        _instance._timer = ShowTime;
    }

    internal static void DestroyInstance()
    {
        if (_instance)
        {
            Destroy(_instance.gameObject);
        }

        // Set to null even if already destroyed, so the next Show builds a new toast.
        _instance = null;
    }

    private static bool TryCreate()
    {
        if (!HUDCanvas.instance)
        {
            return false;
        }

        RectTransform parent = HUDCanvas.instance.rect
            ? HUDCanvas.instance.rect
            : (RectTransform)HUDCanvas.instance.transform;

        GameObject root = new GameObject(
            "LobbyPatches_SpectatorVoiceToast",
            typeof(RectTransform),
            typeof(CanvasGroup),
            typeof(TextMeshProUGUI))
        {
            layer = parent.gameObject.layer,
        };

        RectTransform rect = (RectTransform)root.transform;
        rect.SetParent(parent, false);
        // Pivot and anchors sit at the horizontal centre, 38% up the canvas, below mid-screen.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.38f);
        rect.sizeDelta = new Vector2(400f, 30f);

        CanvasGroup group = root.GetComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;

        TextMeshProUGUI text = root.GetComponent<TextMeshProUGUI>();
        TMP_FontAsset font = SpectatorsFeature.FindFont();
        if (font)
        {
            text.font = font;
            text.fontSharedMaterial = font.material;
        }

        text.fontSize = FontSize;
        text.fontStyle = FontStyles.Bold;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.raycastTarget = false;

        _instance = root.AddComponent<SpectatorVoiceToast>();
        _instance._text = text;
        _instance._group = group;
        return true;
    }

    private void Update()
    {
        if (Menus.Overlay.MenuOpen)
        {
            // Opening a menu ends the toast at once, so it does not come back when the menu
            // closes.
            _timer = 0f;
            _group.alpha = 0f;
            return;
        }

        if (_timer > 0f)
        {
            _timer -= Time.unscaledDeltaTime;
            return;
        }

        // At FadeSpeed 4 a fade from full opacity takes 0.25 s.
        _group.alpha = Mathf.MoveTowards(_group.alpha, 0f, Time.unscaledDeltaTime * FadeSpeed);
    }
}
