// Stand-in for UnityEngine.Transform: a real hierarchy; world pose is computed through the parent
// chain from each level's local position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// Settable only inside the stub; in Unity, parent has a public setter that works like
        /// SetParent(value, true).
        /// </summary>
        public Transform parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value);
        }

        public Vector3 forward => rotation * Vector3.forward;

        // The product of the scales up the chain (exact while no parent is rotated against a
        // non-uniform scale, as in Unity).
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                if (parent is not null) s.Scale(parent.lossyScale);
                return s;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent is null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScale;
                Matrix4x4 inverse = Matrix4x4.Scale(new Vector3(1f / s.x, 1f / s.y, 1f / s.z))
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one)
                    * Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
                return parent is null ? inverse : inverse * parent.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 scaled = point;
            scaled.Scale(localScale);
            Vector3 inParent = localPosition + localRotation * scaled;
            return parent is null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent is null ? point : parent.InverseTransformPoint(point);
            Vector3 local = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            Detach();
            if (parent is not null)
            {
                this.parent = parent;
                parent.children.Add(this);
            }
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = parent is null ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            gameObject.RefreshActive();
        }

        // A direct child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.Find(c => c.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.parent)
                if (t == parent) return true;
            return false;
        }

        // The children, as foreach over a transform gives them.
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal void Detach()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        // Adding a RectTransform swaps it in for the plain Transform, keeping the place in the tree.
        internal void ReplaceWith(Transform replacement)
        {
            replacement.localPosition = localPosition;
            replacement.localRotation = localRotation;
            replacement.localScale = localScale;
            replacement.parent = parent;
            if (parent is not null) parent.children[parent.children.IndexOf(this)] = replacement;
            replacement.children = children;
            foreach (Transform child in children) child.parent = replacement;
            gameObject.components[0] = replacement;
            destroyed = true;
            Live.Remove(this);
        }
    }
}
