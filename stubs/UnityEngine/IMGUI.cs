// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle...): records what OnGUI draws as text lines and lets the host click buttons (written from the mod's calls).
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public partial class Font : Object
    {
        public Material material;
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public partial class GUIContent
    {
        public string text = "", tooltip = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public partial class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public int fontSize;
        public FontStyle fontStyle;
        public Font font;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            fontSize = other.fontSize; fontStyle = other.fontStyle; font = other.font;
        }

        // Text metrics of the stand-in: a glyph is 0.55 of the font size wide, a line 1.2 of it tall (size 0 = 14).
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 14f, glyph = size * 0.55f, room = width - padding.horizontal;
            int lines = 0;
            foreach (string paragraph in GUI.Plain(content.text, richText).Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float x = 0f;
                foreach (string word in paragraph.Split(' '))
                {
                    if (x > 0f && x + word.Length * glyph > room) { lines++; x = 0f; }
                    x += (word.Length + 1) * glyph;
                }
            }
            return System.MathF.Ceiling(lines * size * 1.2f) + padding.vertical;
        }
    }

    public partial class GUISkin
    {
        public GUIStyle label = new GUIStyle(), button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3) },
            window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
    }

    public partial class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static partial class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        public static string tooltip = "";
        public static GUISkin skin = new GUISkin();

        // Host API: what the last frame's OnGUI drew, one line per control, and the click for the next frame.
        public static readonly List<string> Drawn = new List<string>();
        static readonly List<string> controls = new List<string>();
        static string click, clickTarget;
        static int clickNth = 1, clickSeen;
        static bool clickDisabled;
        static readonly Stack<string> groups = new Stack<string>();
        static string indent = "";
        static int window;
        static Rect windowRect;
        static int? dragged;
        static Vector2 dragFrom;

        // "label #n" clicks the n-th control with that label (e.g. the second "Изменить").
        public static void Click(string label) { Match m = Regex.Match(label, @"^(.*) #(\d+)$"); click = m.Success ? m.Groups[1].Value : label; clickNth = m.Success ? int.Parse(m.Groups[2].Value) : 1; }
        public static string Screen() => string.Join("\n", Drawn);

        internal static void BeginFrame()
        {
            // The clicked label names the last frame's control with that text, or failing that the first starting with it.
            clickTarget = click == null ? null : controls.Find(t => t == click) ?? controls.Find(t => t.StartsWith(click));
            controls.Clear(); Drawn.Clear(); groups.Clear(); clickSeen = 0;
            color = Color.white; enabled = true; depth = 0; tooltip = ""; indent = "";
        }

        internal static void EndFrame()
        {
            if (click != null) Host.Print((clickDisabled ? "[gui] button is disabled: " : "[gui] nothing to click: ") + click);
            click = clickTarget = null; clickDisabled = false;
            if (groups.Count > 0) Host.Print("[gui] error: " + groups.Count + " layout group(s) left open");
        }

        internal static string Plain(string text, bool rich)
        {
            text = text ?? "";
            return rich ? Regex.Replace(text, "</?(b|i|size|color)(=[^>]*)?>", "") : text;
        }

        internal static string Line(string text, GUIStyle style) => Plain(text, style != null && style.richText).Replace("\n", " / ").Trim();

        internal static void Record(string line) { Drawn.Add(indent + line); }

        // A button (toggle null) or toggle: true when the host's pending click names it; the line shows the state after the click.
        internal static bool Control(bool? toggle, GUIContent content, GUIStyle style)
        {
            string text = Line(content.text, style);
            controls.Add(text);
            bool hit = click != null && (clickTarget != null ? text == clickTarget : text == click || text.StartsWith(click)) && ++clickSeen >= clickNth;
            if (hit && !enabled) { clickDisabled = true; hit = false; }
            else if (hit)
            {
                click = clickTarget = null;
                // The pointer rests on the clicked control, so its tooltip shows.
                if (!string.IsNullOrEmpty(content.tooltip)) tooltip = content.tooltip;
            }
            Record((toggle == null ? "[button] " : toggle.Value != hit ? "[toggle] [x] " : "[toggle] [ ] ") + text + (enabled ? "" : " (off)"));
            return hit;
        }

        internal static void Open(string kind) { groups.Push(kind); }

        internal static void Close(string kind)
        {
            if (groups.Count == 0 || groups.Peek() != kind) { Host.Print("[gui] error: End" + kind + " without Begin" + kind); return; }
            groups.Pop();
        }

        /// <summary>
        /// The position is ignored and only a text line is recorded. Unity draws the text inside
        /// that rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record("[label] " + Line(text, style)); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Record("[label] " + Line(content.text, style)); }

        public static void DrawTexture(Rect position, Texture image)
        {
            string name = image == null ? "" : image.name;
            Record("[texture] " + (string.IsNullOrEmpty(name) ? "" : name + " ") + (int)System.MathF.Round(position.width) + "x" + (int)System.MathF.Round(position.height));
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Record(string.IsNullOrEmpty(text) ? "[window " + id + "]" : "[window] " + Line(text, style));
            int outerWindow = window; Rect outerRect = windowRect; string outerIndent = indent; int outerGroups = groups.Count;
            window = id; windowRect = clientRect; indent += "  ";
            try { func(id); }
            finally
            {
                if (groups.Count != outerGroups) Host.Print("[gui] error: window " + id + " left its layout groups unbalanced");
                while (groups.Count > outerGroups) groups.Pop();
                clientRect = windowRect; window = outerWindow; windowRect = outerRect; indent = outerIndent;
            }
            return clientRect;
        }

        // Dragging with the left mouse button held, from a press inside position (relative to the window).
        public static void DragWindow(Rect position)
        {
            Vector3 mouse = Input.mousePosition;
            Vector2 at = new Vector2(mouse.x, UnityEngine.Screen.height - mouse.y);
            Rect area = new Rect(windowRect.x + position.x, windowRect.y + position.y, position.width, position.height);
            if (Input.GetKeyDown(KeyCode.Mouse0) && area.Contains(at)) { dragged = window; dragFrom = at; }
            if (dragged != window) return;
            if (!Input.GetKey(KeyCode.Mouse0)) { dragged = null; return; }
            windowRect.x += at.x - dragFrom.x; windowRect.y += at.y - dragFrom.y;
            dragFrom = at;
        }
    }

    public static partial class GUILayout
    {
        /// <summary>
        /// The GUILayout calls below take these options but never read them. In Unity, options such
        /// as Width and Height size the control.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("[label] " + GUI.Line(text, style)); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(null, new GUIContent(text), style);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Control(null, content, style);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Control(value, new GUIContent(text), style) != value;

        /// <summary>
        /// Space and FlexibleSpace do nothing in this stub, while Unity inserts empty room into the
        /// current layout group.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.Open("Horizontal"); }
        public static void EndHorizontal() { GUI.Close("Horizontal"); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUI.Open("Vertical"); }
        public static void EndVertical() { GUI.Close("Vertical"); }
        /// <summary>
        /// This returns the position it was given, so the view never scrolls. Unity returns the
        /// position as the user has scrolled it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { GUI.Open("ScrollView"); return scrollPosition; }
        public static void EndScrollView() { GUI.Close("ScrollView"); }
    }
}
