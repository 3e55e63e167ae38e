// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider, MeshCollider and PhysicsMaterial:
// shapes held as data; ClosestPoint and the world bounds are computed from them and the transform.
using System;

namespace UnityEngine
{
    public partial class PhysicsMaterial : Object { }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // The point itself when inside, else the nearest point of the shape. A MeshCollider has no
        // shape in the stand-in and counts as a point at its transform.
        public Vector3 ClosestPoint(Vector3 position)
        {
            Transform t = transform;
            switch (this)
            {
                case BoxCollider box:
                    Vector3 local = t.InverseTransformPoint(position) - box.center, half = box.size / 2f;
                    local = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y),
                        Mathf.Clamp(local.z, -half.z, half.z));
                    return t.TransformPoint(local + box.center);
                case SphereCollider sphere:
                    Vector3 centre = t.TransformPoint(sphere.center), offset = position - centre;
                    float radius = sphere.WorldRadius(t.lossyScale);
                    return offset.magnitude <= radius ? position : centre + offset.normalized * radius;
                default:
                    return t.position;
            }
        }

        // World axis-aligned bounds with the transform's scale, at the given pose.
        internal void Bounds(Vector3 position, Quaternion rotation, out Vector3 min, out Vector3 max)
        {
            Vector3 scale = transform.lossyScale;
            min = max = position;
            if (this is SphereCollider sphere)
            {
                Vector3 c = position + rotation * Scaled(sphere.center, scale);
                float r = sphere.WorldRadius(scale);
                min = c - Vector3.one * r;
                max = c + Vector3.one * r;
            }
            else if (this is BoxCollider box)
            {
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    corner.Scale(box.size);
                    Vector3 p = position + rotation * Scaled(box.center + corner, scale);
                    if (i == 0) min = max = p;
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
            }
        }

        private static Vector3 Scaled(Vector3 v, Vector3 scale)
        {
            v.Scale(scale);
            return v;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        // Scaled by the largest axis of the scale, as Unity does.
        internal float WorldRadius(Vector3 scale)
            => radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z)));
    }

    public partial class MeshCollider : Collider
    {
        public bool convex { get; set; }
    }
}
