// Stand-in for UnityEngine.Object: every live engine object is registered here, so the Find
// queries, Destroy and EngineLoop.Reset can see it. A destroyed object tests false and == null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        // Every object created and not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();

        private string _name = "";
        internal bool destroyed, destroying;

        public Object() { Live.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
            set
            {
                if (this is Component c && c.gameObject is not null) c.gameObject.name = value;
                else _name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        // Unity's equality: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives the bare type name, while Unity includes the namespace, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        // Destroys at once (the stand-in does not wait for the end of the frame); OnDestroy runs here.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroying) return;
            obj.destroying = true;
            switch (obj)
            {
                case GameObject go:
                    foreach (Component c in go.components.ToArray()) Destroy(c);
                    foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                    go.transform.Detach();
                    go.transform.destroyed = true;
                    Live.Remove(go.transform);
                    break;
                // Unity logs an error when asked to destroy a Transform, but here the call just
                // returns.
                case Transform:
                    // A transform goes only with its GameObject.
                    obj.destroying = false;
                    return;
                case Component c:
                    // Only OnDestroy is sent, while Unity first sends OnDisable to a behaviour
                    // that was enabled on an active object.
                    if (c is MonoBehaviour mb && mb.awoken) EngineLoop.Send(mb, "OnDestroy");
                    c.gameObject?.components.Remove(c);
                    break;
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // There are no scenes to unload in the stand-in.
        public static void DontDestroyOnLoad(Object target) { }

        // Components on active GameObjects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().Where(o => o is not Component c || (c.gameObject && c.gameObject.activeInHierarchy)).ToArray();

        // Copies the GameObject (or the component's GameObject) with its children and components.
        // Fields of the copied components that point into the original hierarchy are pointed at the
        // copies, as Unity does.
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source) throw new ArgumentException("The Object to instantiate is null.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            // Copies keep the source's name, while Unity appends "(Clone)" to the root copy's
            // name.
            GameObject copy = CloneTree(source, map);
            foreach (Object clone in map.Values)
                if (clone is Component && clone is not Transform)
                    RemapFields(clone, map);
            Transform t = copy.transform;
            if (instantiateInWorldSpace)
            {
                t.localPosition = source.transform.position;
                t.localRotation = source.transform.rotation;
                t.localScale = source.transform.lossyScale;
            }
            t.SetParent(parent, instantiateInWorldSpace);
            copy.RefreshActive();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.CloneObject();
            copy.components = new List<Component>();
            map[source] = copy;
            foreach (Component c in source.components)
            {
                var cc = (Component)c.CloneObject();
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) mb.ResetLifecycle();
                copy.components.Add(cc);
                map[c] = cc;
            }
            Transform t = copy.transform;
            t.parent = null;
            t.children = new List<Transform>();
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.parent = t;
                t.children.Add(childCopy.transform);
            }
            return copy;
        }

        private Object CloneObject()
        {
            // Copies every field shallowly, so lists, arrays not of Object and other references
            // stay shared with the original, while Unity copies only serialized fields, by value,
            // and leaves the rest at the values a new instance starts with.
            var clone = (Object)MemberwiseClone();
            clone.destroyed = clone.destroying = false;
            Live.Add(clone);
            return clone;
        }

        // Object fields and Object arrays are remapped.
        private static void RemapFields(Object clone, Dictionary<Object, Object> map)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.DeclaredOnly;
            for (Type type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(flags))
                {
                    object value = field.GetValue(clone);
                    if (value is Object o && map.TryGetValue(o, out Object mapped))
                        field.SetValue(clone, mapped);
                    else if (value is Object[] array && field.FieldType.IsArray)
                    {
                        var copied = (Object[])array.Clone();
                        for (int i = 0; i < copied.Length; i++)
                            if (copied[i] is not null && map.TryGetValue(copied[i], out Object m)) copied[i] = m;
                        field.SetValue(clone, copied);
                    }
                }
            }
        }
    }
}
