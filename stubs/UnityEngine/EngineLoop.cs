// Stand-in only: the engine's player loop. RunFrame runs one frame in Unity's order; the
// messages (Awake, Update, OnGUI, OnCollisionEnter...) are the behaviours' own, usually private,
// methods, found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private const double MaximumDeltaTime = 1.0 / 3.0;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        // Exceptions thrown by messages. Unity logs them and carries on with the frame; so does this.
        public static readonly List<Exception> Exceptions = new List<Exception>();

        // One frame: clocks advance, Start for new behaviours, FixedUpdate steps (each followed by
        // the rigidbodies' step and the contacts' OnCollisionEnter/Stay), Update, LateUpdate, OnGUI for Layout, the frame's
        // input events and Repaint; then this frame's key and button presses are cleared.
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.frameClock += Time.deltaTime;
            Time.unscaledTimeAsDouble += Time.unscaledDeltaTime;
            Time.realtimeSinceStartup += Time.unscaledDeltaTime;

            foreach (MonoBehaviour mb in Running()) Start(mb);

            // Fixed steps until the fixed clock catches up with the frame clock (to within a
            // microsecond), at most a third of a second's worth, as Unity's maximumDeltaTime allows.
            if (Time.frameClock - Time.fixedClock > MaximumDeltaTime) Time.fixedClock = Time.frameClock - MaximumDeltaTime;
            while (Time.fixedDeltaTime > 0f && Time.fixedClock + Time.fixedDeltaTime <= Time.frameClock + 1e-6)
            {
                Time.fixedClock += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    SendAll("FixedUpdate");
                    Rigidbody.Simulate();
                    Physics.DeliverContacts();
                }
                finally { Time.inFixedStep = false; }
            }

            SendAll("Update");
            SendAll("LateUpdate");
            GUI.RunEvents();
            Input.EndFrame();
        }

        // Destroys every object and puts Time, Input, Screen, Cursor, GUI and Physics back to their start.
        public static void Reset()
        {
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToArray())
                Object.Destroy(go);
            foreach (Object o in Object.Live.ToArray()) Object.Destroy(o);
            Object.Live.Clear();
            Time.Reset();
            Input.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUI.Reset();
            Physics.Reset();
            Exceptions.Clear();
        }

        // Behaviours that receive per-frame messages: enabled, on an active object, not destroyed.
        internal static IEnumerable<MonoBehaviour> Running()
            => Object.Live.OfType<MonoBehaviour>().ToArray().Where(mb => mb && mb.awoken && mb.isActiveAndEnabled);

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour mb in Running())
            {
                if (!mb || !mb.isActiveAndEnabled) continue;
                Start(mb);
                if (mb && mb.isActiveAndEnabled) Send(mb, message);
            }
        }

        private static void Start(MonoBehaviour mb)
        {
            if (mb.started) return;
            mb.started = true;
            Send(mb, "Start");
        }

        internal static void Send(MonoBehaviour target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Length);
            if (method is null) return;
            try
            {
                method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Exceptions.Add(e.InnerException);
                Console.Error.WriteLine(e.InnerException);
            }
        }

        // The most derived method of that name, public or not, taking no argument or the message's one.
        private static MethodInfo Find(Type type, string message, int argCount)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; found is null && t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= argCount && !m.IsGenericMethodDefinition);
                return Methods[(type, message)] = found;
            }
        }
    }
}
