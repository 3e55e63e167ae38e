// Stand-in for UnityEngine.RectTransform and RectTransformUtility: the UI rectangle on top of the
// Transform. anchoredPosition is read from and written to localPosition, so the two stay one
// position as in Unity; rect is computed from the anchors, the parent's rect and sizeDelta.
namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Changing anchors or pivot keeps anchoredPosition, as Unity does.
        public Vector2 anchorMin { get => _anchorMin; set { Vector2 p = anchoredPosition; _anchorMin = value; anchoredPosition = p; } }
        public Vector2 anchorMax { get => _anchorMax; set { Vector2 p = anchoredPosition; _anchorMax = value; anchoredPosition = p; } }
        public Vector2 pivot { get => _pivot; set { Vector2 p = anchoredPosition; _pivot = value; anchoredPosition = p; } }

        // The pivot's position relative to the anchor reference point.
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorReference();
            set
            {
                Vector2 r = AnchorReference();
                localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        // In local space, with the pivot at the origin.
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect().size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : default;

        private Vector2 AnchorReference()
        {
            Rect p = ParentRect();
            Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
            return p.position + Vector2.Scale(p.size, anchor);
        }
    }

    public static class RectTransformUtility
    {
        // The screen point's ray (along +z, as for an overlay canvas, cam null) meets the rect's
        // plane; false when the ray runs parallel to it.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            Vector3 normal = rect.rotation * Vector3.forward;
            Vector3 origin = new Vector3(screenPoint.x, screenPoint.y, 0f);
            float facing = Vector3.Dot(Vector3.forward, normal);
            if (Mathf.Abs(facing) < 1e-6f) return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / facing;
            localPoint = rect.InverseTransformPoint(origin + Vector3.forward * distance);
            return true;
        }
    }
}
