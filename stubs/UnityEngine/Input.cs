// Stand-in for UnityEngine.Input and KeyCode. A test or the example holds keys and buttons down
// with the Press/Release methods below; "down this frame" lasts until the end of the next
// EngineLoop.RunFrame.
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's values for the keys the plugin uses.
    public enum KeyCode { None = 0, Escape = 27, H = 104, F8 = 289 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>();
        private static readonly HashSet<int> MouseHeld = new HashSet<int>(), MouseDown = new HashSet<int>(), MouseUp = new HashSet<int>();

        // Pixels, origin at the bottom left, as in Unity.
        public static Vector3 mousePosition { get; set; }

        // The characters typed this frame; a test sets it, RunFrame clears it.
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => MouseDown.Contains(button);

        // Stand-in only: the player presses or releases a key or mouse button (0 left, 1 right, 2 middle).
        public static void PressKey(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        public static void ReleaseKey(KeyCode key)
        {
            Held.Remove(key);
        }

        public static void PressMouse(int button)
        {
            if (MouseHeld.Add(button)) MouseDown.Add(button);
        }

        public static void ReleaseMouse(int button)
        {
            if (MouseHeld.Remove(button)) MouseUp.Add(button);
        }

        // What this frame pressed and released, for the GUI events EngineLoop builds.
        internal static IEnumerable<KeyCode> KeysDown => Down;
        internal static IEnumerable<int> ButtonsDown => MouseDown;
        internal static IEnumerable<int> ButtonsUp => MouseUp;

        internal static void EndFrame()
        {
            inputString = "";
            Down.Clear();
            MouseDown.Clear();
            MouseUp.Clear();
        }

        internal static void Reset()
        {
            EndFrame();
            Held.Clear();
            MouseHeld.Clear();
            mousePosition = Vector3.zero;
        }
    }
}
