// The engine's stand-in (UnityEngine): IMGUI - GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility, Event.
// Nothing is drawn. Controls answer the current Event (set by the host): a button clicks on a MouseUp inside
// its rect, a slider follows a mouse press or drag, a scroll view follows the wheel; otherwise every control
// returns the state it was given. Event.mousePosition is in GUI space: the screen point under GUI.matrix and
// the open groups/scroll views, as in the engine.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleToFit = 2 }
    public enum TextClipping { Overflow = 0, Clip = 1 }

    public sealed class Event
    {
        private static Event s_current = new Event { type = EventType.Repaint };
        internal Vector2 m_screenMouse;
        private EventType m_type;
        public Event() { }

        // The host sets the event of the frame; null stands for a plain repaint.
        public static Event current { get => s_current; set => s_current = value ?? new Event { type = EventType.Repaint }; }
        public EventType type { get => m_type; set { m_type = value; if (value != EventType.Used) rawType = value; } }
        public EventType rawType { get; private set; }
        public Vector2 mousePosition { get => GUI.ToGui(m_screenMouse); set => m_screenMouse = GUI.ToScreen(value); }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        internal char character { get; set; }
        public bool shift { get; set; }
        public bool isMouse => m_type == EventType.MouseDown || m_type == EventType.MouseUp || m_type == EventType.MouseDrag;
        public void Use() => m_type = EventType.Used;
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(string text, Texture image, string tooltip) : this(text, image) { this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(Texture image, string tooltip) : this(image) { this.tooltip = tooltip ?? ""; }
        public GUIContent(GUIContent src) { text = src.text; image = src.image; tooltip = src.tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    [Serializable]
    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    [Serializable]
    public class GUIStyle
    {
        internal const int DefaultFontSize = 13;
        private static GUIStyle s_none;
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public float lineHeight => 1.2f * Size;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
        }
        public static GUIStyle none => s_none ??= new GUIStyle { name = "none" };

        // A plain estimate of the text's size: 0.5 * fontSize per character, 1.2 * fontSize per line.
        private float Size => fontSize > 0 ? fontSize : DefaultFontSize;
        private string Plain(string t) => t == null ? "" : richText ? Regex.Replace(t, "<[^<>]+>", "") : t;
        private static string[] Lines(string t) => t.Split('\n');
        private float CharW => 0.5f * Size;
        private int WrappedLines(string line, float width)
        {
            if (!wordWrap || width <= 0f) return 1;
            int perLine = Math.Max(1, (int)(width / CharW));
            return Math.Max(1, (line.Length + perLine - 1) / perLine);
        }
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Lines(Plain(content?.text));
            float w = 0f;
            foreach (var l in lines) w = Math.Max(w, l.Length * CharW);
            float h = lines.Length * 1.2f * Size;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            w += padding.horizontal; h += (padding.top + padding.bottom);
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            int n = 0;
            foreach (var l in Lines(Plain(content?.text))) n += WrappedLines(l, width - padding.horizontal);
            return n * 1.2f * Size + (padding.top + padding.bottom);
        }
        /// <summary>
        /// Draws nothing; Unity renders the style's background and the content into position.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
    }

    public static class GUI
    {
        private static GUISkin s_skin;
        private static Matrix4x4 s_matrix = Matrix4x4.identity;
        // Each open group or scroll view moves the GUI origin; the stack holds the moves.
        private static readonly List<Vector2> s_clips = new List<Vector2>();
        private static string s_nextName, s_focused = "";

        public static GUISkin skin { get => s_skin ??= new GUISkin { name = "GameSkin" }; set => s_skin = value; }
        public static Matrix4x4 matrix { get => s_matrix; set => s_matrix = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        private static Vector2 Origin() { var o = Vector2.zero; foreach (var c in s_clips) o += c; return o; }
        internal static Vector2 ToGui(Vector2 screen) { var p = s_matrix.inverse.MultiplyPoint(new Vector3(screen.x, screen.y, 0f)); return new Vector2(p.x, p.y) - Origin(); }
        internal static Vector2 ToScreen(Vector2 gui) { var g = gui + Origin(); var p = s_matrix.MultiplyPoint(new Vector3(g.x, g.y, 0f)); return new Vector2(p.x, p.y); }
        // Each OnGUI call starts with no group open, the identity matrix and the GUI enabled, as in the engine.
        internal static void BeginOnGUI() { s_clips.Clear(); s_matrix = Matrix4x4.identity; enabled = true; GUILayout.ResetFrame(); }

        // The events of this frame, from the input the host set: a MouseDown/MouseUp for each button pressed or
        // let go, a ScrollWheel, a KeyDown for each key pressed, then the Repaint. The frame loop runs the OnGUI
        // pass once for each. The mouse is in GUI space (y down from the top of the screen).
        internal static List<Event> FrameEvents()
        {
            // Unlike the engine, no Layout event comes before the others, and no MouseDrag,
            // MouseMove or KeyUp is made, so in these frames sliders and repeat buttons answer
            // only a press.
            var list = new List<Event>();
            Shown.Clear(); Pictures.Clear();
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            Event Make(EventType t) { var e = new Event { type = t, shift = shift }; e.m_screenMouse = mouse; list.Add(e); return e; }
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b)) Make(EventType.MouseDown).button = b;
                if (Input.GetMouseButtonUp(b)) Make(EventType.MouseUp).button = b;
            }
            if (Input.mouseScrollDelta.y != 0f) Make(EventType.ScrollWheel).delta = new Vector2(0f, -Input.mouseScrollDelta.y);
            int ci = 0;
            foreach (var k in Input.s_down)
            {
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6) continue;
                var e = Make(EventType.KeyDown); e.keyCode = k;
                if (ci < Input.inputString.Length) e.character = Input.inputString[ci++];
            }
            Make(EventType.Repaint);
            return list;
        }

        internal static bool Over(Rect r) => r.Contains(Event.current.mousePosition);
        /// <summary>
        /// A MouseUp inside the rect counts as a click even when the press began elsewhere; Unity's
        /// controls need the press and the release on the same control, held through hotControl.
        /// </summary>
        internal static bool Clicked(Rect r)
        {
            var e = Event.current;
            if (!enabled || !Over(r)) return false;
            if (e.type == EventType.MouseDown) { e.Use(); return false; }
            if (e.type != EventType.MouseUp) return false;
            e.Use(); return true;
        }
        private static string Text(GUIContent c) => c?.text ?? "";

        // The texts drawn in this frame's repaint pass (labels, buttons and text fields), with where they are on
        // the screen (GUI space), as a player would read them.
        internal static readonly List<KeyValuePair<Rect, string>> Shown = new List<KeyValuePair<Rect, string>>();
        private static void Show(Rect r, string text)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            Vector2 a = ToScreen(r.position), b = ToScreen(r.position + r.size);
            Shown.Add(new KeyValuePair<Rect, string>(new Rect(a.x, a.y, b.x - a.x, b.y - a.y), text));
        }
        // The pictures drawn in this frame's repaint pass, with where they are on the screen (GUI space).
        internal static readonly List<KeyValuePair<Rect, Texture>> Pictures = new List<KeyValuePair<Rect, Texture>>();
        private static void Picture(Rect r, Texture image)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint || image == null) return;
            Vector2 a = ToScreen(r.position), b = ToScreen(r.position + r.size);
            Pictures.Add(new KeyValuePair<Rect, Texture>(new Rect(a.x, a.y, b.x - a.x, b.y - a.y), image));
        }
        public static void Label(Rect position, string text) => Show(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(position, text);
        public static void Label(Rect position, GUIContent content) => Show(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show(position, content?.text);
        /// <summary>
        /// Neither drawn nor added to Pictures, whereas Unity draws the image.
        /// </summary>
        public static void Label(Rect position, Texture image) { }
        /// <summary>
        /// Boxes record nothing in Shown or Pictures; Unity draws the box with its text or image.
        /// </summary>
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, float borderRadius) => Picture(position, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, Vector4 borderWidths, Vector4 borderRadiuses) => Picture(position, image);
        /// <summary>
        /// Not added to Pictures, unlike DrawTexture; Unity draws the given part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static bool Button(Rect position, string text) => ShownButton(position, text);
        public static bool Button(Rect position, string text, GUIStyle style) => ShownButton(position, text);
        public static bool Button(Rect position, GUIContent content) => ShownButton(position, content?.text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ShownButton(position, content?.text);
        private static bool ShownButton(Rect position, string text) { Show(position, text); return Clicked(position); }
        public static bool Button(Rect position, Texture image) => Clicked(position);
        public static bool Button(Rect position, Texture image, GUIStyle style) => Clicked(position);
        private static bool Repeat(Rect r)
        {
            var e = Event.current;
            if (!enabled || !Over(r) || (e.type != EventType.MouseDown && e.type != EventType.MouseDrag)) return false;
            e.Use(); return true;
        }
        public static bool RepeatButton(Rect position, string text) => Repeat(position);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => Repeat(position);
        public static bool RepeatButton(Rect position, GUIContent content, GUIStyle style) => Repeat(position);
        /// <summary>
        /// The text is not added to Shown, unlike a button's text; Unity draws the toggle with its
        /// label.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => Clicked(position) ? !value : value;

        // A text field keeps its text; a focused field takes the typed character or a backspace.
        private static string Field(Rect r, string text, int maxLength)
        {
            string myName = s_nextName; s_nextName = null;
            text ??= "";
            Show(r, text);
            var e = Event.current;
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && Over(r)) { s_focused = myName ?? ""; return text; }
            // Focus is kept only by name, so a field given no name through SetNextControlName
            // never takes keys here, while in Unity an unnamed field still gets keyboard focus;
            // there is no caret either, so keys change only the end of the text.
            if (e.type != EventType.KeyDown || myName == null || myName != s_focused) return text;
            if (e.keyCode == KeyCode.Backspace && text.Length > 0) { e.Use(); return text.Substring(0, text.Length - 1); }
            if (e.character >= ' ' && (maxLength <= 0 || text.Length < maxLength)) { e.Use(); return text + e.character; }
            return text;
        }
        public static string TextField(Rect position, string text) => Field(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength) => Field(position, text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Field(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Field(position, text, maxLength);

        // A slider takes the value under a press or drag inside its rect.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Slide(position, value, leftValue, rightValue);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb) => Slide(position, value, leftValue, rightValue);
        private static float Slide(Rect r, float value, float a, float b)
        {
            var e = Event.current;
            // The value comes from where the mouse sits across the whole rect, with the thumb's
            // width ignored, and a drag outside the rect changes nothing, whereas Unity's grabbed
            // thumb follows the mouse anywhere. For a rect at x 10 with width 100, a press at x 60
            // gives t 0.5, so a range of 0 to 10 returns 5.
            if (!enabled || r.width <= 0f || !Over(r) || (e.type != EventType.MouseDown && e.type != EventType.MouseDrag)) return value;
            float t = Mathf.Clamp01((e.mousePosition.x - r.x) / r.width);
            e.Use();
            return a + (b - a) * t;
        }

        /// <summary>
        /// Only the GUI origin moves: nothing is clipped to the group, and controls outside it
        /// still take mouse events, unlike in Unity.
        /// </summary>
        public static void BeginGroup(Rect position) => s_clips.Add(position.position);
        public static void EndGroup() { if (s_clips.Count > 0) s_clips.RemoveAt(s_clips.Count - 1); }

        // A scroll view follows the wheel inside it (20 px a notch), bounded by its content.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, false, false);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical);
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (enabled && e.type == EventType.ScrollWheel && Over(position))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            // No scrollbars are drawn or dragged, unlike in Unity. With content 500 high in a view
            // 200 high, y stays between 0 and 300; a notch with mouseScrollDelta.y of -1 gives a
            // delta of 1 and adds 20.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            s_clips.Add(position.position - scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();

        /// <summary>
        /// Only a text field reads and clears this name, so a name set before any other kind of
        /// control stays for the next text field; in Unity it names the next control of any kind.
        /// </summary>
        public static void SetNextControlName(string name) => s_nextName = name;
        public static void FocusControl(string name) => s_focused = name ?? "";
        public static string GetNameOfFocusedControl() => s_focused;
    }

    // Thrown to leave an OnGUI pass at once (the engine catches it).
    public sealed class ExitGUIException : Exception { }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    // GUILayout places its controls in a plain flow: down a vertical group (each control as wide as the
    // group), across a horizontal one (each as wide as its text); a Width/Height option fixes a size.
    // A control then acts as its GUI counterpart in the rect it got.
    public static class GUILayout
    {
        private sealed class Group { public Rect area; public Vector2 cursor; public bool horizontal; public float extent; }
        private static readonly List<Group> s_groups = new List<Group>();
        internal static Rect s_last;

        private static Group Top()
        {
            if (s_groups.Count == 0) s_groups.Add(new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) });
            return s_groups[s_groups.Count - 1];
        }
        internal static Rect Place(float w, float h, GUILayoutOption[] options)
        {
            var g = Top();
            float width = w, height = h;
            if (options != null)
                foreach (var o in options)
                {
                    // ExpandHeight options are read but change nothing; ExpandWidth widens a
                    // control only in a vertical group, out to the rest of that group's width.
                    if (o.kind == GUILayoutOption.Kind.Width) width = o.value;
                    else if (o.kind == GUILayoutOption.Kind.Height) height = o.value;
                    else if (o.kind == GUILayoutOption.Kind.ExpandWidth && o.value > 0f && !g.horizontal) width = g.area.width - g.cursor.x;
                }
            var r = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, width, height);
            if (g.horizontal) { g.cursor.x += width; g.extent = Math.Max(g.extent, height); }
            else { g.cursor.y += height; g.extent = Math.Max(g.extent, width); }
            return s_last = r;
        }
        private static Rect Place(GUIContent c, GUIStyle style, GUILayoutOption[] options)
        {
            var s = (style ?? GUIStyle.none).CalcSize(c);
            var g = Top();
            if (!g.horizontal) s.x = Math.Max(s.x, g.area.width - g.cursor.x);
            return Place(s.x, s.y, options);
        }
        private static void Open(bool horizontal, GUILayoutOption[] options)
        {
            var g = Top();
            var r = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, g.horizontal ? 0f : g.area.width - g.cursor.x, g.horizontal ? g.area.height - g.cursor.y : 0f);
            if (options != null) foreach (var o in options) { if (o.kind == GUILayoutOption.Kind.Width) r.width = o.value; if (o.kind == GUILayoutOption.Kind.Height) r.height = o.value; }
            s_groups.Add(new Group { area = r, horizontal = horizontal });
        }
        private static void Close()
        {
            if (s_groups.Count == 0) return;
            var g = s_groups[s_groups.Count - 1];
            s_groups.RemoveAt(s_groups.Count - 1);
            Place(g.horizontal ? g.cursor.x : Math.Max(g.extent, g.area.width), g.horizontal ? Math.Max(g.extent, g.area.height) : g.cursor.y, null);
        }
        internal static void ResetFrame() => s_groups.Clear();

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1f : 0f);

        public static void BeginArea(Rect screenRect) => s_groups.Add(new Group { area = screenRect });
        public static void EndArea() { if (s_groups.Count > 0) s_groups.RemoveAt(s_groups.Count - 1); }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Open(true, options);
        public static void EndHorizontal() => Close();
        public static void BeginVertical(params GUILayoutOption[] options) => Open(false, options);
        public static void EndVertical() => Close();
        /// <summary>
        /// Opens a plain vertical group and returns the position unchanged: the content is neither
        /// offset nor clipped, and the wheel does nothing, unlike Unity's layout scroll view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Open(false, options); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { Open(false, options); return scrollPosition; }
        public static void EndScrollView() => Close();
        public static void Space(float pixels) { var g = Top(); if (g.horizontal) g.cursor.x += pixels; else g.cursor.y += pixels; }
        /// <summary>
        /// Takes no room, whereas in Unity it absorbs the group's leftover space.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Place(new GUIContent(text), style, options), text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(Place(new GUIContent(text), style, options), text);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(Place(new GUIContent(text), style, options), text, maxLength);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUILayout.s_last;
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Place(width, height, options);
    }

    public static class GUIUtility
    {
        /// <summary>
        /// A stored value only: no control here reads or sets it, while Unity's controls hold their
        /// id in it during a press.
        /// </summary>
        public static int hotControl { get; set; }
        // Turns the GUI about a point: the matrix becomes T(pivot) R(angle) T(-pivot) M, as in the engine.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var p = GUI.matrix.MultiplyPoint(new Vector3(pivotPoint.x, pivotPoint.y, 0f));
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var p = GUI.matrix.MultiplyPoint(new Vector3(pivotPoint.x, pivotPoint.y, 0f));
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f)) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }
}
