// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, styles, Event). Nothing is drawn: each
// frame's OnGUI passes (a layout pass, then the event's) record every control drawn (its kind, text and a rough
// place) in the event's pass, and a host or a test can
// click a control by its text, type into a text field, or send a mouse or key event for the next frame.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Not part of the engine: what the last OnGUI pass drew, and the clicks and typing queued for the next.</summary>
    public static class IMGUI
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public Rect Rect;
            public string Name;
            public override string ToString() => Kind + " \"" + Text + "\"";
        }

        private static List<Control> drawing = new List<Control>();
        private static readonly List<string> clicks = new List<string>();
        private static readonly Dictionary<string, string> typing = new Dictionary<string, string>();
        private static Event queued;

        /// <summary>Whether this pass took a click or typing, which is an event of its own in the engine, not a repaint.</summary>
        internal static bool Acted { get; private set; }

        /// <summary>The controls the last frame's OnGUI pass drew, in order.</summary>
        public static IReadOnlyList<Control> Drawn { get; private set; } = new List<Control>();

        /// <summary>Clicks the first button or toggle whose text is <paramref name="text"/> on the next frame.</summary>
        public static void Click(string text) => clicks.Add(text);

        /// <summary>Sets the text of the field named (GUI.SetNextControlName) or showing <paramref name="field"/> on the next frame.</summary>
        public static void Type(string field, string text) => typing[field] = text;

        /// <summary>Makes <paramref name="e"/> the event of the next frame's OnGUI pass, in place of a repaint.</summary>
        public static void Send(Event e) => queued = e;

        /// <summary>Whether the last frame drew a control of that text, or containing it with <paramref name="part"/>.</summary>
        public static bool Shows(string text, bool part = false)
            => Drawn.Any(c => c.Text != null && (part ? c.Text.Contains(text) : c.Text == text));

        /// <summary>The layout pass before each event: controls are placed, nothing is clicked or typed.</summary>
        internal static void BeginLayout()
        {
            drawing = new List<Control>();
            Event.current = new Event { type = EventType.Layout };
            GUILayout.Restart();
            GUI.changed = false;
            GUI.matrix = Matrix4x4.identity;
        }

        internal static void Begin()
        {
            drawing = new List<Control>();
            Event.current = queued ?? new Event { type = EventType.Repaint };
            queued = null;
            GUILayout.Restart();
            Acted = false;
            GUI.changed = false;
            GUI.matrix = Matrix4x4.identity;
        }

        internal static void End()
        {
            Drawn = drawing;
            clicks.Clear();
            typing.Clear();
            Event.current = new Event { type = EventType.Layout };
        }

        internal static Rect Add(string kind, string text, Rect rect)
        {
            drawing.Add(new Control { Kind = kind, Text = text, Rect = rect, Name = GUI.nextName });
            GUI.nextName = null;
            return rect;
        }

        internal static bool Clicked(string text)
        {
            if (Event.current.type == EventType.Layout || !GUI.enabled || text == null || !clicks.Remove(text)) return false;
            GUI.changed = Acted = true;
            return true;
        }

        internal static string Typed(string current)
        {
            if (Event.current.type == EventType.Layout) return current;
            string name = drawing.Count > 0 ? drawing[drawing.Count - 1].Name : null;
            if (name != null && typing.TryGetValue(name, out string byName)) { typing.Remove(name); GUI.changed = Acted = true; return byName; }
            if (current != null && typing.TryGetValue(current, out string byText)) { typing.Remove(current); GUI.changed = Acted = true; return byText; }
            return current;
        }
    }

    /// <summary>Thrown to end the rest of a GUI pass on purpose.</summary>
    public sealed class ExitGUIException : Exception { }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        /// <summary>The event's type even after it was used.</summary>
        public EventType rawType => type == EventType.Used ? usedType : type;
        private EventType usedType;
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; } = 1;
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public void Use() { if (type != EventType.Used) usedType = type; type = EventType.Used; }
        /// <summary>The event's type as one control sees it: every control sees every event in the stand-in.</summary>
        public EventType GetTypeForControl(int controlID) => type;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public sealed class GUIContent
    {
        public string text;
        public string tooltip;
        public Texture image;
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public RectOffset padding = new RectOffset(2, 2, 2, 2), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(), overflow = new RectOffset();
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public Vector2 contentOffset;
        public Font font;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = other.border; overflow = other.overflow; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; clipping = other.clipping; contentOffset = other.contentOffset; font = other.font;
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Unity looks the name up among the current skin's styles; this stub makes a new style
        /// that keeps only the name and otherwise has default settings.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle { name = name };
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        /// <summary>An estimate: each letter half as wide as the font is tall, each line 1.2 times its height.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (content?.text ?? "").Split('\n');
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(lines.Max(l => l.Length) * size * 0.5f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (size * 0.5f)));
            int lines = (content?.text ?? "").Split('\n').Sum(l => wordWrap ? Math.Max(1, (l.Length + perLine - 1) / perLine) : 1);
            return lines * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) => minWidth = maxWidth = CalcSize(content).x;
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle = new GUIStyle { name = "toggle" };
        public GUIStyle textField = new GUIStyle { name = "textfield" };
        public GUIStyle textArea = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle box = new GUIStyle { name = "box" };
        public GUIStyle window = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle horizontalScrollbar = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle scrollView = new GUIStyle { name = "scrollview" };
        public Font font;
    }

    /// <summary>
    /// Holds a translation, rotation and scale in place of Unity's sixteen matrix entries, so only
    /// transforms built from those three parts can be held.
    /// </summary>
    public struct Matrix4x4
    {
        public Vector3 translation;
        public Quaternion rotation;
        public Vector3 scale;
        public static Matrix4x4 identity => new Matrix4x4 { rotation = Quaternion.identity, scale = Vector3.one };
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4 { translation = pos, rotation = q, scale = s };
        public static Matrix4x4 Scale(Vector3 s) => TRS(Vector3.zero, Quaternion.identity, s);
        public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);
        public Vector3 MultiplyPoint(Vector3 p) => translation + rotation * Vector3.Scale(scale, p);
        public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyPoint(p);
        public Vector3 MultiplyVector(Vector3 v) => rotation * Vector3.Scale(scale, v);
        public Vector3 lossyScale => scale;
        public Matrix4x4 inverse
        {
            get
            {
                Quaternion r = Quaternion.Inverse(rotation);
                Vector3 s = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
                return new Matrix4x4 { rotation = r, scale = s, translation = Vector3.Scale(s, r * -translation) };
            }
        }
        /// <summary>Composes two transforms; exact where the scale is uniform, as every caller's is.</summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
            => new Matrix4x4 { translation = a.MultiplyPoint(b.translation), rotation = a.rotation * b.rotation, scale = Vector3.Scale(a.scale, b.scale) };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUIUtility
    {
        private static int ids;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// Each call gives a new, ever larger ID and ignores hint, focus and rectangle; Unity
        /// restarts its count for each event, so a control keeps the same ID across the passes of a
        /// frame.
        /// </summary>
        public static int GetControlID(FocusType focus) => ++ids;
        public static int GetControlID(int hint, FocusType focus) => ++ids;
        public static int GetControlID(int hint, FocusType focus, Rect position) => ++ids;
        /// <summary>
        /// Both conversions return the point unchanged and ignore GUI.matrix and any group offset,
        /// which Unity would apply.
        /// </summary>
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
    }

    public enum FocusType { Keyboard = 1, Passive = 2 }

    public static class GUILayoutUtility
    {
        public static Rect GetLastRect() => GUILayout.last;
        public static Rect GetRect(float width, float height) => GUILayout.Place(width, height, null);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUILayout.Place(style.CalcSize(content).x, style.CalcSize(content).y, options);
    }

    public static class GUI
    {
        internal static string nextName;
        private static string focused;
        private static GUISkin skinValue;
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get => skinValue ??= ScriptableObject.CreateInstance<GUISkin>(); set => skinValue = value; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        public static void Label(Rect position, string text) => IMGUI.Add("Label", text, position);
        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Add("Label", text, position);
        public static void Label(Rect position, GUIContent content) => IMGUI.Add("Label", content?.text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => IMGUI.Add("Label", content?.text, position);
        public static void Box(Rect position, string text) => IMGUI.Add("Box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => IMGUI.Add("Box", text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => IMGUI.Add("Box", content?.text, position);
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// Returns true only when a click queued by IMGUI.Click names this button's text, not on
        /// mouse events as in Unity; the queued click is used up by the first matching button, so a
        /// second button with the same text in that pass stays false.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            IMGUI.Add("Button", content?.text, position);
            return IMGUI.Clicked(content?.text);
        }
        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, new GUIContent(text), skin.toggle);
        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            IMGUI.Add("Toggle", content?.text, position);
            return IMGUI.Clicked(content?.text) ? !value : value;
        }
        public static string TextField(Rect position, string text) => TextField(position, text, skin.textField);
        /// <summary>
        /// The text changes only when IMGUI.Type queued a value for this field's control name or
        /// for its current text, where Unity edits it from key events; a queued value is used once,
        /// and never in a layout pass.
        /// </summary>
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            IMGUI.Add("TextField", text, position);
            return IMGUI.Typed(text);
        }
        /// <summary>
        /// The maxLength is ignored in this stub, whereas Unity cuts the text to that length.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => TextField(position, text, style);
        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, skin.textField);
        public static void DrawTexture(Rect position, Texture image) => IMGUI.Add("Texture", image?.name, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => IMGUI.Add("Texture", image?.name, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => IMGUI.Add("Texture", image?.name, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => IMGUI.Add("Texture", image?.name, position);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => IMGUI.Add("Texture", image?.name, position);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => IMGUI.Add("Texture", image?.name, position);
        /// <summary>
        /// Groups do nothing here: Unity clips to the group and makes positions inside it relative
        /// to its corner, while this stub keeps every rectangle as given.
        /// </summary>
        public static void BeginGroup(Rect position) { }
        public static void BeginGroup(Rect position, GUIStyle style) { }
        public static void EndGroup() { }
        /// <summary>
        /// Always gives the value back unchanged; Unity's scrollbar moves it when dragged.
        /// </summary>
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue) => value;
        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue, GUIStyle style) => value;
        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => focused ?? "";
        public static void FocusControl(string name) => focused = name;
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text, skin.window);
        /// <summary>
        /// Returns the rectangle as given, and DragWindow below has an empty body, so a window
        /// never moves the way a dragged Unity window does.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            IMGUI.Add("Window", text, clientRect);
            func(id);
            return clientRect;
        }
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text) => Window(id, clientRect, func, text);
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text, style);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        private sealed class Group
        {
            internal bool Horizontal;
            internal Vector2 At;
            internal Vector2 Start;
            internal float Extent;
            /// <summary>The controls placed in it so far, and how many the layout pass placed in it (-1: not known).</summary>
            internal int Placed;
            internal int Laid = -1;
        }

        private static readonly Stack<Group> groups = new Stack<Group>();
        internal static Rect last;
        /// <summary>This pass's groups, and the last layout pass's, in the order they began.</summary>
        private static List<Group> begun = new List<Group>();
        private static List<Group> laidOut = new List<Group>();

        internal static void Restart()
        {
            // An event pass is held to the groups of the layout pass just before it.
            if (Event.current.type != EventType.Layout) laidOut = begun;
            begun = new List<Group>();
            groups.Clear();
            last = default;
            Push(new Group());
        }

        private static void Push(Group g)
        {
            g.Laid = Event.current.type != EventType.Layout && begun.Count < laidOut.Count ? laidOut[begun.Count].Placed : -1;
            begun.Add(g);
            groups.Push(g);
        }

        /// <summary>Places a control of that size after the last one of its group, down a column or along a row.</summary>
        internal static Rect Place(float width, float height, GUILayoutOption[] options)
        {
            if (groups.Count == 0) Restart();
            // Only Width, Height, MinWidth and MinHeight change the size; MaxWidth, MaxHeight and
            // the Expand options are ignored, unlike Unity, so a control never stretches to fill
            // its group.
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
            {
                if (o.Kind == "Width" || (o.Kind == "MinWidth" && width < o.Value)) width = o.Value;
                if (o.Kind == "Height" || (o.Kind == "MinHeight" && height < o.Value)) height = o.Value;
            }
            Group g = groups.Peek();
            // As the engine does, a repaint that places more controls in a group than its layout pass did fails.
            if (++g.Placed > g.Laid && g.Laid >= 0 && Event.current.type == EventType.Repaint && !IMGUI.Acted)
                throw new ArgumentException("Getting control " + (g.Placed - 1) + "'s position in a group with only " + g.Laid + " controls when doing repaint");
            Rect r = new Rect(g.At.x, g.At.y, width, height);
            if (g.Horizontal) { g.At.x += width; g.Extent = Math.Max(g.Extent, height); }
            else { g.At.y += height; g.Extent = Math.Max(g.Extent, width); }
            last = r;
            return r;
        }

        private static Rect PlaceText(string kind, string text, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = (style ?? GUI.skin.label).CalcSize(new GUIContent(text));
            return IMGUI.Add(kind, text, Place(size.x, Math.Max(size.y, 20f), options));
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float width) => new GUILayoutOption("MinWidth", width);
        public static GUILayoutOption MaxWidth(float width) => new GUILayoutOption("MaxWidth", width);
        public static GUILayoutOption MinHeight(float height) => new GUILayoutOption("MinHeight", height);
        public static GUILayoutOption MaxHeight(float height) => new GUILayoutOption("MaxHeight", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => PlaceText("Label", text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => PlaceText("Label", text, style, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => PlaceText("Label", content?.text, GUI.skin.label, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => PlaceText("Label", content?.text, style, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => IMGUI.Add("Texture", image?.name, Place(image != null ? image.width : 0, image != null ? image.height : 0, options));
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => Label(image, options);
        public static void Box(string text, params GUILayoutOption[] options) => PlaceText("Box", text, GUI.skin.box, options);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => PlaceText("Box", text, style, options);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            PlaceText("Button", content?.text, style, options);
            return IMGUI.Clicked(content?.text);
        }
        public static bool Button(Texture image, params GUILayoutOption[] options) => Button(new GUIContent(image != null ? image.name : ""), GUI.skin.button, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(image != null ? image.name : ""), style, options);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, new GUIContent(text), style, options);
        public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options) => Toggle(value, content, GUI.skin.toggle, options);
        public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            PlaceText("Toggle", content?.text, style, options);
            return IMGUI.Clicked(content?.text) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            PlaceText("TextField", text, style, options);
            return IMGUI.Typed(text);
        }
        /// <summary>
        /// The maxLength is ignored here too, whereas Unity cuts the text to that length.
        /// </summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, GUI.skin.textField, options);
        public static string TextArea(string text, params GUILayoutOption[] options) => TextArea(text, GUI.skin.textArea, options);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            PlaceText("TextArea", text, style, options);
            return IMGUI.Typed(text);
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            IMGUI.Add("Slider", value.ToString(System.Globalization.CultureInfo.InvariantCulture), Place(100f, 20f, options));
            string typed = IMGUI.Typed(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // The slider changes only when IMGUI.Type names its control or its value's text, not
            // by dragging as in Unity; typed text that is not a number leaves the value as it was,
            // and a number is clamped to the range in either direction, so typing 5 with leftValue
            // 10 and rightValue 0 gives 5.
            return float.TryParse(typed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? Mathf.Clamp(v, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue)) : value;
        }

        /// <summary>
        /// Takes the same number of pixels in both directions, so in a column it also widens the
        /// group's extent, while Unity adds space only along the group's direction.
        /// </summary>
        public static void Space(float pixels) => Place(pixels, pixels, null);
        /// <summary>
        /// Takes no room here; Unity's flexible space fills the room left over in its group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Begin(false);
        public static void EndHorizontal() => End();
        public static void EndVertical() => End();
        /// <summary>
        /// Each overload returns the scroll position as given and neither clips nor scrolls the
        /// controls inside, unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Begin(false); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) { Begin(false); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { Begin(false); return scrollPosition; }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) { Begin(false); return scrollPosition; }
        public static void EndScrollView() => End();
        public static void BeginArea(Rect screenRect) { Begin(false); groups.Peek().At = screenRect.position; groups.Peek().Start = screenRect.position; }
        public static void EndArea() => End();

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            IMGUI.Add("Window", text, screenRect);
            Begin(false);
            groups.Peek().At = groups.Peek().Start = screenRect.position;
            func(id);
            End();
            return screenRect;
        }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
            => Window(id, screenRect, func, text, options);

        private static void Begin(bool horizontal)
        {
            if (groups.Count == 0) Restart();
            Group parent = groups.Peek();
            Push(new Group { Horizontal = horizontal, At = parent.At, Start = parent.At });
        }

        private static void End()
        {
            if (groups.Count <= 1) return;
            Group g = groups.Pop();
            Vector2 size = g.Horizontal ? new Vector2(g.At.x - g.Start.x, g.Extent) : new Vector2(g.Extent, g.At.y - g.Start.y);
            Place(size.x, size.y, null);
        }
    }
}
