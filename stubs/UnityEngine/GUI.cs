// Stand-in for the immediate-mode GUI (UnityEngine.GUI, GUIUtility, Event, GUIStyle, GUISkin,
// GUIContent). Drawing only notes where each text went (GUILayout.ScreenRectOf); what is real is
// the event flow EngineLoop runs (Layout, the frame's mouse and key events, Repaint) and the
// controls' answers to those events.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        // Where the mouse was, in GUI pixels (origin top left).
        internal Vector2 rawMouse;

        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        // In the space of the current GUI.matrix, as in Unity.
        public Vector2 mousePosition
        {
            get
            {
                Matrix4x4 m = GUI.matrix;
                float det = m.m00 * m.m11 - m.m01 * m.m10;
                float x = rawMouse.x - m.m03, y = rawMouse.y - m.m13;
                return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det);
            }
        }

        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text) { this.text = text; }

        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset { left = other.padding.left, right = other.padding.right, top = other.padding.top, bottom = other.padding.bottom };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }

        /// <summary>
        /// Ignores the state flags and renders nothing, only recording the text and its rect, while
        /// Unity draws the style.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUILayout.Record(content.text, position);
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUIUtility
    {
        private static int _nextId;
        internal static int keyboardControl;

        public static int hotControl { get; set; }

        // Numbered in call order within each event, so the same control gets the same id in every event.
        public static int GetControlID(FocusType focus) => ++_nextId;

        internal static void BeginEvent() => _nextId = 0;

        internal static void Reset() => hotControl = keyboardControl = _nextId = 0;
    }

    public static class GUI
    {
        /// <summary>
        /// Unity lets code assign GUI.skin, but here only Reset replaces it.
        /// </summary>
        public static GUISkin skin { get; private set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text, GUIStyle style) => GUILayout.Record(text, position);
        /// <summary>
        /// Draws and records nothing, so a box's text leaves no rect to look up, while Unity draws
        /// the box with its content.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        /// <summary>
        /// Empty here, while Unity draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

        // Called by EngineLoop: each event of the frame goes to every running behaviour's OnGUI.
        internal static void RunEvents()
        {
            GUILayout.Placed.Clear();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event> { new Event { type = EventType.Layout } };
            events.AddRange(Input.ButtonsDown.Select(b => new Event { type = EventType.MouseDown, button = b }));
            events.AddRange(Input.ButtonsUp.Select(b => new Event { type = EventType.MouseUp, button = b }));
            events.AddRange(Input.KeysDown.Select(k => new Event { type = EventType.KeyDown, keyCode = k }));
            events.AddRange(Input.inputString.Select(c => new Event { type = EventType.KeyDown, character = c }));
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                e.rawMouse = mouse;
                Event.current = e;
                GUIUtility.BeginEvent();
                GUILayout.BeginEvent();
                foreach (MonoBehaviour mb in EngineLoop.Running())
                {
                    if (!mb || !mb.isActiveAndEnabled) continue;
                    matrix = Matrix4x4.identity;
                    enabled = true;
                    color = Color.white;
                    EngineLoop.Send(mb, "OnGUI");
                }
            }
            Event.current = null;
        }

        internal static void Reset()
        {
            skin = new GUISkin();
            matrix = Matrix4x4.identity;
            enabled = true;
            color = Color.white;
            GUIUtility.Reset();
            GUILayout.Reset();
        }
    }
}
