// Stand-in for UnityEngine.Bounds: an axis-aligned box (only TMP_Text.textBounds returns one).
namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 max => center + size / 2f;
    }
}
