// Stand-in for TextMeshPro (TMPro): text components as plain data, with textBounds estimated
// from the visible characters (half the font size per character, one font size high).
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Real TMP values: horizontal flags in the low byte, vertical flags above.
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0 }
    public enum FontStyles { Normal = 0, Bold = 1 }

    public partial class TMP_FontAsset : UnityEngine.Object
    {
        public Material material { get; set; }
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public partial class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }

        // In local space: placed horizontally by the alignment inside rect, centred vertically;
        // empty text has zero size.
        public Bounds textBounds
        {
            get
            {
                int visible = Tags.Replace(text ?? "", "").Length;
                if (visible == 0) return new Bounds(Vector3.zero, Vector3.zero);
                float width = visible * fontSize * 0.5f;
                Rect r = rectTransform.rect;
                int horizontal = (int)alignment & 0xFF;
                float x = horizontal == 1 ? r.xMin + width / 2f : horizontal == 4 ? r.xMax - width / 2f : r.center.x;
                return new Bounds(new Vector3(x, r.center.y, 0f), new Vector3(width, fontSize, 0f));
            }
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
