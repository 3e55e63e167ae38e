// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour: the component
// model, active state and the lifecycle messages (Awake/OnEnable when a behaviour goes live).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class GameObject : Object
    {
        // components[0] is always the Transform.
        internal List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            this.components.Add(new Transform { gameObject = this });
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is kept, while Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            RefreshActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, nonPublic: true);
            component.gameObject = this;
            if (component is Transform replacement)
                transform.ReplaceWith(replacement);
            else
                components.Add(component);
            if (component is MonoBehaviour mb) mb.GoLive();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first, this object first; inactive objects are skipped unless asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (Component c in t.gameObject.components)
                        if (c is T match) return match;
            return default;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }

        // Brings every behaviour in this hierarchy in line with whether it is now active.
        internal void RefreshActive()
        {
            bool active = activeInHierarchy;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    // No OnDisable is sent on deactivation, unlike Unity; clearing the flag only
                    // lets OnEnable be sent again when the object comes back.
                    if (active) mb.GoLive();
                    else mb.onEnableSent = false;
                }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.RefreshActive();
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                // Disabling sends no OnDisable here, unlike Unity; the flag is cleared so that
                // enabling again sends OnEnable.
                if (this is MonoBehaviour mb)
                {
                    if (value) mb.GoLive();
                    else mb.onEnableSent = false;
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool awoken, onEnableSent, started;

        // Awake once the object is active, then OnEnable while enabled, as Unity does.
        internal void GoLive()
        {
            if (destroyed || !gameObject.activeInHierarchy) return;
            if (!awoken)
            {
                awoken = true;
                EngineLoop.Send(this, "Awake");
            }
            if (enabled && !onEnableSent && !destroyed && gameObject.activeInHierarchy)
            {
                onEnableSent = true;
                EngineLoop.Send(this, "OnEnable");
            }
        }

        internal void ResetLifecycle() => awoken = onEnableSent = started = false;
    }
}
