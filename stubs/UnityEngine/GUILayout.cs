// Stand-in for UnityEngine.GUILayout: a plain one-pass flow layout. Controls stack down a
// vertical group or along a horizontal one; a control is 20 high (or its Height), as wide as its
// Width, else the group's width in a vertical group, else 7 per character + 8. Flexible space and
// ExpandWidth controls share the room a horizontal group had left in the previous pass (the Layout
// event measures it). Scroll views shift their content by the scroll position and never clip.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind kind;
        internal readonly float value;

        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUILayout
    {
        private const float Spacing = 4f, LineHeight = 20f;

        private sealed class Group
        {
            public Rect Area;
            public bool Horizontal;
            public float X, Y, Extent, Share, Used;
            public int Index, Flex;
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();
        // Per group, in the order groups are begun: the fixed width used and the flexible count.
        private static readonly Dictionary<int, (float used, int flex)> Measured = new Dictionary<int, (float, int)>();
        private static int _groupCount;
        // The screen rect (pixels, origin bottom left) of the controls drawn this frame, by text.
        internal static readonly Dictionary<string, Rect> Placed = new Dictionary<string, Rect>();

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        // Stand-in only: where the control showing this text was drawn in the last frame, in screen
        // pixels with the origin at the bottom left, as Input.mousePosition takes them. GUI.Label and
        // GUIStyle.Draw note theirs too.
        public static Rect ScreenRectOf(string text) => Placed[text];

        internal static void Record(string text, Rect r) => Placed[text] = ScreenRect(r);

        public static void BeginArea(Rect screenRect) => Groups.Push(NewGroup(screenRect, false));
        public static void EndArea() => Groups.Pop();

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, options);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, options);
        public static void EndVertical() => End();

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Begin(false, options);
            Group g = Groups.Peek();
            g.X -= scrollPosition.x;
            g.Y -= scrollPosition.y;
            return scrollPosition;
        }

        public static void EndScrollView() => End();

        public static void Space(float pixels)
        {
            Group g = Current;
            if (g.Horizontal) Place(g, pixels, 0f);
            else Place(g, 0f, pixels);
        }

        public static void FlexibleSpace()
        {
            Group g = Current;
            if (!g.Horizontal) return;
            g.Flex++;
            g.X += g.Share;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Control(text, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Control(text, options);

        public static bool Button(string text, params GUILayoutOption[] options) => Clicked(Control(text, options));

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
            => Clicked(Control(text, options)) ? !value : value;

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            Rect all = Control(string.Join(" ", texts), options);
            float w = all.width / texts.Length;
            for (int i = 0; i < texts.Length; i++)
            {
                var part = new Rect(all.x + i * w, all.y, w, all.height);
                Placed[texts[i]] = ScreenRect(part);
                if (Clicked(part)) selected = i;
            }
            return selected;
        }

        // Clicking it takes the keyboard; the frame's typed characters (Input.inputString) then
        // arrive as KeyDown events and are added, '\b' deleting the last one.
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            Rect r = Control(text, options);
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                if (GUI.enabled && r.Contains(e.mousePosition))
                {
                    GUIUtility.keyboardControl = id;
                    e.Use();
                }
                else if (GUIUtility.keyboardControl == id) GUIUtility.keyboardControl = 0;
            }
            else if (e.type == EventType.KeyDown && e.character != '\0' && GUIUtility.keyboardControl == id)
            {
                if (e.character == '\b') text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                else if (text.Length < maxLength) text += e.character;
                e.Use();
            }
            return text;
        }

        internal static void BeginEvent()
        {
            Groups.Clear();
            _groupCount = 0;
        }

        internal static void Reset()
        {
            BeginEvent();
            Measured.Clear();
            Placed.Clear();
        }

        // Without BeginArea, layout starts at the top left of the screen.
        private static Group Current
        {
            get
            {
                if (Groups.Count == 0) Groups.Push(NewGroup(new Rect(0f, 0f, Screen.width, Screen.height), false));
                return Groups.Peek();
            }
        }

        private static Group NewGroup(Rect area, bool horizontal)
        {
            var g = new Group { Area = area, Horizontal = horizontal, X = area.x, Y = area.y, Index = _groupCount++ };
            if (Measured.TryGetValue(g.Index, out var m) && m.flex > 0) g.Share = Mathf.Max(0f, (area.width - m.used) / m.flex);
            return g;
        }

        private static void Begin(bool horizontal, GUILayoutOption[] options)
        {
            Group parent = Current;
            float width = Option(options, GUILayoutOption.Kind.Width)
                ?? (parent.Horizontal ? parent.Area.xMax - parent.X : parent.Area.width);
            float height = Option(options, GUILayoutOption.Kind.ExpandHeight) == 1f ? Mathf.Max(0f, parent.Area.y + parent.Area.height - parent.Y) : 0f;
            Group g = NewGroup(new Rect(parent.X, parent.Y, width, height), horizontal);
            Groups.Push(g);
        }

        private static void End()
        {
            Group g = Groups.Pop();
            Measured[g.Index] = (g.Used, g.Flex);
            float height = g.Horizontal ? g.Extent : (g.Y - g.Area.y) - Spacing;
            if (g.Area.height > 0f) height = g.Area.height;
            Place(Current, g.Area.width, Mathf.Max(0f, height));
        }

        private static Rect Control(string text, GUILayoutOption[] options)
        {
            Group g = Current;
            float height = Option(options, GUILayoutOption.Kind.Height) ?? LineHeight;
            float? width = Option(options, GUILayoutOption.Kind.Width);
            Rect r;
            if (width is null && g.Horizontal && Option(options, GUILayoutOption.Kind.ExpandWidth) == 1f)
            {
                g.Flex++;
                r = Place(g, g.Share, height, flexible: true);
            }
            else
                r = Place(g, width ?? (g.Horizontal ? 7f * text.Length + 8f : g.Area.width), height);
            Placed[text] = ScreenRect(r);
            return r;
        }

        private static Rect Place(Group g, float width, float height, bool flexible = false)
        {
            var r = new Rect(g.X, g.Y, width, height);
            if (g.Horizontal)
            {
                g.X += width + Spacing;
                g.Used += (flexible ? 0f : width) + Spacing;
                g.Extent = Mathf.Max(g.Extent, height);
            }
            else
            {
                g.Y += height + Spacing;
                g.Extent = Mathf.Max(g.Extent, width);
            }
            return r;
        }

        // Left press and release both inside the rect, as GUI buttons answer.
        private static bool Clicked(Rect r)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            bool inside = GUI.enabled && r.Contains(e.mousePosition);
            if (e.type == EventType.MouseDown && e.button == 0 && inside)
            {
                GUIUtility.hotControl = id;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
                return inside;
            }
            return false;
        }

        private static Rect ScreenRect(Rect r)
        {
            Vector3 a = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = GUI.matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.y + r.height, 0f));
            return new Rect(a.x, Screen.height - b.y, b.x - a.x, b.y - a.y);
        }

        private static float? Option(GUILayoutOption[] options, GUILayoutOption.Kind kind)
            => options.LastOrDefault(o => o.kind == kind)?.value;
    }
}
