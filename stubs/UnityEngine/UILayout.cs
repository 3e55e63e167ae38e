// Stand-in for UnityEngine.UI's layout components: their settings as plain data (no layout pass).
namespace UnityEngine.UI
{
    public partial class LayoutGroup : MonoBehaviour
    {
        public TextAnchor childAlignment { get; set; }
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool reverseArrangement { get; set; }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class LayoutElement : MonoBehaviour
    {
        // -1: not set.
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public partial class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        /// <summary>
        /// Setting a fit mode here changes no size; Unity's fitter sets the rect's size from its
        /// layout's minimum or preferred size.
        /// </summary>
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }
}
