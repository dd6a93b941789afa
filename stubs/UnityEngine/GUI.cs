// Stands in for the Unity engine: immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent, Event, GUIUtility).
// Nothing is rendered: each frame's Repaint pass records what is drawn (kind, screen rect, text) into StandIn.Screen, and the
// button whose text StandIn.Click named (or that was drawn at the place "X,Y" it named, as printed) returns true in the frame's
// MouseUp pass; a text field clicked takes the keyboard focus.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FocusType { Native, Keyboard, Passive }

    public sealed partial class Event
    {
        static Event cur = new Event { type = EventType.Layout };
        public static Event current { get { return cur; } set { cur = value ?? cur; } }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        internal Vector2 mouse;
        public Vector2 mousePosition { get { return mouse - GUI.offset; } set { mouse = value + GUI.offset; } }
        public Vector2 delta { get; set; }
        public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
        public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
        public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } }
        public bool command { get { return (modifiers & EventModifiers.Command) != 0; } }
        public bool numeric { get { return false; } }
        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }
        public bool isMouse { get { return type <= EventType.MouseDrag || type == EventType.ContextClick; } }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
        public override string ToString() { return "Event:" + type; }
    }

    public partial class GUIContent
    {
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(Texture image) : this("", image, "") { }
        public GUIContent(string text, Texture image) : this(text, image, "") { }
        public GUIContent(string text, string tooltip) : this(text, null, tooltip) { }
        public GUIContent(Texture image, string tooltip) : this("", image, tooltip) { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text; this.image = image; this.tooltip = tooltip; }
        public GUIContent(GUIContent src) : this(src.text, src.image, src.tooltip) { }
        public static GUIContent none { get { return new GUIContent(""); } }
        internal static GUIContent Of(string t) { return new GUIContent(t); }
        internal static GUIContent Of(Texture t) { return new GUIContent(t); }
        public override string ToString() { return text; }
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() { return (GUIStyleState)MemberwiseClone(); }
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
        public Rect Add(Rect r) { return new Rect(r.x - left, r.y - top, r.width + horizontal, r.height + vertical); }
        public Rect Remove(Rect r) { return new Rect(r.x + left, r.y + top, r.width - horizontal, r.height - vertical); }
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
        public override string ToString() { return string.Format("RectOffset (l:{0} r:{1} t:{2} b:{3})", left, right, top, bottom); }
    }

    public partial class GUIStyle
    {
        public string name { get; set; }
        public GUIStyleState normal { get; set; }
        public GUIStyleState hover { get; set; }
        public GUIStyleState active { get; set; }
        public GUIStyleState focused { get; set; }
        public GUIStyleState onNormal { get; set; }
        public GUIStyleState onHover { get; set; }
        public GUIStyleState onActive { get; set; }
        public GUIStyleState onFocused { get; set; }
        public RectOffset border { get; set; }
        public RectOffset margin { get; set; }
        public RectOffset padding { get; set; }
        public RectOffset overflow { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public GUIStyle()
        {
            name = ""; normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState(); focused = new GUIStyleState();
            onNormal = new GUIStyleState(); onHover = new GUIStyleState(); onActive = new GUIStyleState(); onFocused = new GUIStyleState();
            border = new RectOffset(); margin = new RectOffset(4, 4, 2, 2); padding = new RectOffset(); overflow = new RectOffset();
            richText = true; stretchWidth = true; normal.textColor = Color.black;
        }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) other = new GUIStyle();
            name = other.name; normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy(); overflow = other.overflow.Copy();
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }
        public static GUIStyle none { get { return new GUIStyle { name = "none", margin = new RectOffset() }; } }
        public static implicit operator GUIStyle(string name) { return GUI.skin.GetStyle(name); }
        public float lineHeight { get { return Mathf.Round((fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13) * 1.2f); } }
        internal float CharWidth { get { return (fontSize > 0 ? fontSize : font != null && font.fontSize > 0 ? font.fontSize : 13) * 0.55f; } }
        internal static string Plain(string s) { return s == null ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<[^>]*>", ""); }
        public Vector2 CalcSize(GUIContent c)
        {
            string[] lines = Plain(c == null ? "" : c.text).Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth + padding.horizontal, h = lines.Length * lineHeight + padding.vertical;
            if (c != null && c.image != null) { w += c.image.width; h = Math.Max(h, c.image.height + padding.vertical); }
            return new Vector2(fixedWidth > 0 ? fixedWidth : w, fixedHeight > 0 ? fixedHeight : h);
        }
        public float CalcHeight(GUIContent c, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            int per = Math.Max(1, (int)((width - padding.horizontal) / CharWidth)), n = 0;
            foreach (string l in Plain(c == null ? "" : c.text).Split('\n')) n += wordWrap ? Math.Max(1, (l.Length + per - 1) / per) : 1;
            return n * lineHeight + padding.vertical;
        }
        public void Draw(Rect r, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { GUI.Draw("Style", r, name); }
        public void Draw(Rect r, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { GUI.Draw("Style", r, text); }
        public void Draw(Rect r, GUIContent c, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { GUI.Draw("Style", r, c == null ? "" : c.text); }
        public void Draw(Rect r, GUIContent c, int controlID) { GUI.Draw("Style", r, c == null ? "" : c.text); }
        public void Draw(Rect r, GUIContent c, int controlID, bool on) { GUI.Draw("Style", r, c == null ? "" : c.text); }
        public override string ToString() { return "GUIStyle '" + name + "'"; }
    }

    public sealed partial class GUISettings
    {
    }

    public sealed partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle window { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }
        public GUIStyle verticalSlider { get; set; }
        public GUIStyle verticalSliderThumb { get; set; }
        public GUIStyle horizontalScrollbar { get; set; }
        public GUIStyle horizontalScrollbarThumb { get; set; }
        public GUIStyle horizontalScrollbarLeftButton { get; set; }
        public GUIStyle horizontalScrollbarRightButton { get; set; }
        public GUIStyle verticalScrollbar { get; set; }
        public GUIStyle verticalScrollbarThumb { get; set; }
        public GUIStyle verticalScrollbarUpButton { get; set; }
        public GUIStyle verticalScrollbarDownButton { get; set; }
        public GUIStyle scrollView { get; set; }
        public GUIStyle[] customStyles { get; set; }
        public GUISettings settings { get; set; }
        public GUISkin()
        {
            Func<string, TextAnchor, int, GUIStyle> s = (n, a, p) => new GUIStyle { name = n, alignment = a, padding = new RectOffset(p, p, p / 2 + 1, p / 2 + 1) };
            box = s("box", TextAnchor.UpperCenter, 4); label = s("label", TextAnchor.UpperLeft, 2); label.wordWrap = true;
            textField = s("textfield", TextAnchor.UpperLeft, 3); textArea = s("textarea", TextAnchor.UpperLeft, 3); textArea.wordWrap = true;
            button = s("button", TextAnchor.MiddleCenter, 6); toggle = s("toggle", TextAnchor.UpperLeft, 2); toggle.padding.left = 15; window = s("window", TextAnchor.UpperCenter, 8);
            horizontalSlider = s("horizontalslider", 0, 0); horizontalSlider.fixedHeight = 12; horizontalSliderThumb = s("horizontalsliderthumb", 0, 0);
            verticalSlider = s("verticalslider", 0, 0); verticalSliderThumb = s("verticalsliderthumb", 0, 0);
            horizontalScrollbar = s("horizontalscrollbar", 0, 0); horizontalScrollbarThumb = s("horizontalscrollbarthumb", 0, 0);
            horizontalScrollbarLeftButton = s("horizontalscrollbarleftbutton", 0, 0); horizontalScrollbarRightButton = s("horizontalscrollbarrightbutton", 0, 0);
            verticalScrollbar = s("verticalscrollbar", 0, 0); verticalScrollbarThumb = s("verticalscrollbarthumb", 0, 0);
            verticalScrollbarUpButton = s("verticalscrollbarupbutton", 0, 0); verticalScrollbarDownButton = s("verticalscrollbardownbutton", 0, 0);
            scrollView = s("scrollview", 0, 0); customStyles = new GUIStyle[0]; settings = new GUISettings();
            foreach (GUIStyle x in All()) x.normal.textColor = Color.white;
        }
        IEnumerable<GUIStyle> All()
        {
            return new[] { box, label, textField, textArea, button, toggle, window, horizontalSlider, horizontalSliderThumb, verticalSlider, verticalSliderThumb,
                horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton, verticalScrollbar, verticalScrollbarThumb,
                verticalScrollbarUpButton, verticalScrollbarDownButton, scrollView }.Concat(customStyles ?? new GUIStyle[0]).Where(x => x != null);
        }
        internal Texture2D blank;   // set on a placeholder skin (StandIn.BlankSkin): it holds a blank style under every name asked
        public GUIStyle FindStyle(string name)
        {
            GUIStyle s = All().FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (s != null || blank == null || name == null) return s;
            s = new GUIStyle { name = name, font = font }; s.normal.background = blank;
            customStyles = (customStyles ?? new GUIStyle[0]).Concat(new[] { s }).ToArray();
            return s;
        }
        public GUIStyle GetStyle(string name)
        {
            GUIStyle s = FindStyle(name); if (s != null) return s;
            Debug.LogWarning("Unable to find style '" + name + "' in skin '" + this.name + "' " + Event.current.type);
            return GUIStyle.none;
        }
        public IEnumerator<GUIStyle> GetEnumerator() { return All().GetEnumerator(); }
    }

    public sealed partial class GUILayoutOption
    {
        internal enum Type { fixedWidth, fixedHeight, minWidth, maxWidth, minHeight, maxHeight, stretchWidth, stretchHeight, alignStart, alignMiddle, alignEnd, alignJustify, equalSize, spacing }
        internal Type type; internal object value;
        internal GUILayoutOption(Type type, object value) { this.type = type; this.value = value; }
    }

    public static partial class GUIUtility
    {
        static int ids;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; }
        public static int GetControlID(FocusType f) { return ++ids; }
        public static int GetControlID(int hint, FocusType f) { return ++ids; }
        public static int GetControlID(FocusType f, Rect r) { return ++ids; }
        public static int GetControlID(int hint, FocusType f, Rect r) { return ++ids; }
        public static int GetControlID(GUIContent c, FocusType f) { return ++ids; }
        public static object GetStateObject(Type t, int id)
        {
            object o;
            if (!GUIStateObjects.s_StateCache.TryGetValue(id, out o) || o.GetType() != t) GUIStateObjects.s_StateCache[id] = o = Activator.CreateInstance(t);
            if (o is TextEditor) ((TextEditor)o).controlID = id;
            return o;
        }
        internal static void CheckOnGUI() { }
        public static void ExitGUI() { throw new ExitGUIException(); }
        public static Vector2 GUIToScreenPoint(Vector2 p) { return p + GUI.offset; }
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) { }
        internal static void Reset() { ids = 0; }
    }
    public sealed partial class ExitGUIException : Exception { }
    // IMGUI's per-control state (a TextEditor per focused text field), keyed by control id, as the parts find it by reflection.
    internal static class GUIStateObjects { internal static Dictionary<int, object> s_StateCache = new Dictionary<int, object>(); }

    public partial class TextEditor
    {
        public string text { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public int controlID { get; set; }
        public bool multiline { get; set; }
        public Rect position { get; set; }
        public GUIStyle style { get; set; }
        public string SelectedText { get { string t = text ?? ""; int a = Math.Min(cursorIndex, selectIndex), b = Math.Max(cursorIndex, selectIndex); return b <= t.Length ? t.Substring(a, b - a) : ""; } }
        public GUIContent content { get { return new GUIContent(text); } set { text = value == null ? "" : value.text; } }
        public TextEditor() { text = ""; }
        public void MoveTextEnd() { cursorIndex = selectIndex = (text ?? "").Length; }
        public void Copy() { GUIUtility.systemCopyBuffer = SelectedText; }
    }

    public partial class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin skinV, defaultSkin;
        public static GUISkin skin { get { return skinV ?? (skinV = Default); } set { skinV = value ?? Default; } }
        internal static GUISkin Default { get { return defaultSkin ?? (defaultSkin = new GUISkin { name = "GameSkin" }); } }
        public static Color color { get; set; }
        public static Color backgroundColor { get; set; }
        public static Color contentColor { get; set; }
        public static bool enabled { get; set; }
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; }
        public static string tooltip { get; set; }
        internal static Vector2 offset;
        internal static Rect clip;
        static Stack<KeyValuePair<Vector2, Rect>> groups = new Stack<KeyValuePair<Vector2, Rect>>();
        // Groups, scroll views and windows clip what they hold: a control outside the clip is neither drawn nor clickable.
        static void Push(Rect r, Vector2 scroll)
        {
            groups.Push(new KeyValuePair<Vector2, Rect>(offset, clip));
            Rect a = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height);
            clip = Rect.MinMaxRect(Math.Max(a.xMin, clip.xMin), Math.Max(a.yMin, clip.yMin), Math.Min(a.xMax, clip.xMax), Math.Min(a.yMax, clip.yMax));
            offset += r.position - scroll;
        }
        internal static bool Visible(Rect r)
        {
            float x = r.x + offset.x, y = r.y + offset.y;
            return clip.width > 0 && clip.height > 0 && x + r.width >= clip.xMin && x <= clip.xMax && y + r.height >= clip.yMin && y <= clip.yMax;
        }
        static string nextName, focusName;
        internal static bool typedUsed;
        internal static Rect last;
        static GUI() { Clear(); }
        internal static void DoTextField(Rect r, int id, GUIContent content, bool multiline, int maxLength, GUIStyle style) { content.text = Edit(multiline ? "TextArea" : "TextField", r, content.text, maxLength); }
        internal static void Clear() { wheeled.Clear(); skinV = null; defaultSkin = null; focusName = nextName = null; GUIStateObjects.s_StateCache.Clear(); GUIUtility.keyboardControl = 0; Begin(); }
        static void Begin()
        {
            color = backgroundColor = contentColor = Color.white; enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity; tooltip = "";
            skinV = null; offset = Vector2.zero; clip = new Rect(0, 0, Screen.width, Screen.height); groups.Clear(); GUILayout.Reset();
        }

        internal static void Frame()
        {
            MonoBehaviour[] mbs = Loop.behaviours.Where(b => Loop.Method(b.GetType(), "OnGUI", 0) != null).ToArray();
            List<Event> evs = new List<Event>();
            foreach (KeyCode k in Input.pendingDown) if (k < KeyCode.Mouse0) evs.Add(new Event { type = EventType.KeyDown, keyCode = k, character = k >= KeyCode.A && k <= KeyCode.Z || k == KeyCode.Space || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 ? (char)k : k == KeyCode.Return ? '\n' : '\0' });
            foreach (KeyCode k in Input.pendingUp) if (k < KeyCode.Mouse0) evs.Add(new Event { type = EventType.KeyUp, keyCode = k });
            if (StandIn.typed.Length > 0) evs.Add(new Event { type = EventType.KeyDown, character = StandIn.typed[0] });
            bool clickedLabel = false;
            if (StandIn.click != null)
            {
                Vector2 p; bool placed = Place(StandIn.click, out p);
                StandIn.Drawn d = StandIn.Screen.FirstOrDefault(x => placed ? Controls.Contains(x.Kind) && x.Rect.xMin - 0.01f <= p.x && p.x < x.Rect.xMax && x.Rect.yMin - 0.01f <= p.y && p.y < x.Rect.yMax
                    : x.Text == StandIn.click || GUIStyle.Plain(x.Text) == StandIn.click);
                clickedLabel = !placed && d.Kind == "Label" && StandIn.Screen.All(x => x.Kind == "Label" || x.Text != StandIn.click && GUIStyle.Plain(x.Text) != StandIn.click);
                Vector2 at = d.Kind == null ? placed ? p : new Vector2(Screen.width / 2, Screen.height / 2) : d.Rect.center;
                Input.mouse = new Vector3(at.x, Screen.height - at.y, 0);
                evs.Add(new Event { type = EventType.MouseDown, mouse = at, clickCount = 1 });
                evs.Add(new Event { type = EventType.MouseUp, mouse = at, clickCount = 1 });
            }
            if (Input.scroll != 0) evs.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0, -Input.scroll * 30f) });
            evs.Add(new Event { type = EventType.Repaint });
            EventModifiers mods = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? EventModifiers.Shift : 0)
                | (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? EventModifiers.Control : 0)
                | (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? EventModifiers.Alt : 0);
            foreach (Event e in evs) { e.modifiers = mods; if (e.type != EventType.MouseDown && e.type != EventType.MouseUp) e.mouse = new Vector2(Input.mouse.x, Screen.height - Input.mouse.y); }
            StandIn.drawing.Clear();
            foreach (Event e in evs)
            {
                Pass(mbs, new Event { type = EventType.Layout, mouse = e.mouse });
                Pass(mbs, e);
            }
            StandIn.typed = "";
            if (clickedLabel) StandIn.click = null;   // a label alone takes its click in one frame; no button consumes it
            Vector2 place; if (Place(StandIn.click, out place)) StandIn.click = null;   // a click at a place is that frame's only
            StandIn.Screen.Clear(); StandIn.Screen.AddRange(StandIn.drawing);
        }
        static void Pass(MonoBehaviour[] mbs, Event e)
        {
            GUIUtility.Reset();
            foreach (MonoBehaviour b in mbs)
            {
                if (b.destroyed || !b.awake || !b.enabled || !b.go.activeInHierarchy) continue;
                Event.current = e; Begin(); GUILayout.owner = b.id;
                try { Loop.Call(b, "OnGUI"); } catch (ExitGUIException) { }
            }
            typedUsed = false;
        }

        internal static void Draw(string kind, Rect r, string text)
        {
            last = r;
            if (Event.current.type == EventType.Repaint && Visible(r)) StandIn.drawing.Add(new StandIn.Drawn { Kind = kind, Rect = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height), Text = text ?? "" });
        }
        static readonly string[] Controls = { "Button", "Toggle", "Toolbar", "TextField", "TextArea", "PasswordField" };
        // "X,Y": a place on the screen, as the host prints a control's rect.
        static bool Place(string click, out Vector2 p)
        {
            string[] xy = (click ?? "").Split(','); float x = 0, y = 0; p = Vector2.zero;
            if (xy.Length != 2 || !float.TryParse(xy[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
                || !float.TryParse(xy[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) return false;
            p = new Vector2(x, y); return true;
        }
        static bool Under(Rect r) { return new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height).Contains(Event.current.mouse); }
        internal static bool Clicked(string text, Rect r)
        {
            Vector2 p;
            if (StandIn.click == null || (Place(StandIn.click, out p) ? !Under(r) : text != StandIn.click && GUIStyle.Plain(text) != StandIn.click) || Event.current.type != EventType.MouseUp || !enabled) return false;
            StandIn.click = null; changed = true; GUIUtility.keyboardControl = 0; return true;
        }
        internal static bool Press(string kind, Rect r, string text) { nextName = null; Draw(kind, r, text); return Visible(r) && Clicked(text, r); }
        internal static string Edit(string kind, Rect r, string text, int max)
        {
            string name = nextName; nextName = null; text = text ?? "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            Draw(kind, r, kind == "PasswordField" ? new string('*', text.Length) : text);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && Visible(r) && Under(r)) { focusName = null; GUIUtility.keyboardControl = id; }
            if (focusName != null && focusName == name) GUIUtility.keyboardControl = id;
            bool mine = focusName != null ? focusName == name : GUIUtility.keyboardControl == 0 || GUIUtility.keyboardControl == id;
            if (mine && e.type == EventType.KeyDown && !typedUsed)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); changed = typedUsed = true; e.Use(); }
                else if (e.keyCode == KeyCode.None && StandIn.typed.Length > 0)
                {
                    text += StandIn.typed; changed = typedUsed = true; e.Use();
                    if (max > 0 && text.Length > max) text = text.Substring(0, max);
                }
                if (typedUsed) GUIUtility.keyboardControl = id;
            }
            if (GUIUtility.keyboardControl == id) { TextEditor t = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id); if (t.text != text) { t.text = text; t.MoveTextEnd(); } }
            return text;
        }
        static string T(GUIContent c) { return c == null ? "" : c.text ?? ""; }
        static string T(Texture t) { return t == null ? "" : t.name; }

        public static void Label(Rect r, string text) { Draw("Label", r, text); }
        public static void Label(Rect r, string text, GUIStyle s) { Draw("Label", r, text); }
        public static void Label(Rect r, GUIContent c) { Draw("Label", r, T(c)); }
        public static void Label(Rect r, GUIContent c, GUIStyle s) { Draw("Label", r, T(c)); }
        public static void Label(Rect r, Texture t) { Draw("Texture", r, T(t)); }
        public static void Label(Rect r, Texture t, GUIStyle s) { Draw("Texture", r, T(t)); }
        public static void Box(Rect r, string text) { Draw("Box", r, text); }
        public static void Box(Rect r, string text, GUIStyle s) { Draw("Box", r, text); }
        public static void Box(Rect r, GUIContent c) { Draw("Box", r, T(c)); }
        public static void Box(Rect r, GUIContent c, GUIStyle s) { Draw("Box", r, T(c)); }
        public static void Box(Rect r, Texture t) { Draw("Box", r, T(t)); }
        public static void Box(Rect r, Texture t, GUIStyle s) { Draw("Box", r, T(t)); }
        public static bool Button(Rect r, string text) { return Press("Button", r, text); }
        public static bool Button(Rect r, string text, GUIStyle s) { return Press("Button", r, text); }
        public static bool Button(Rect r, GUIContent c) { return Press("Button", r, T(c)); }
        public static bool Button(Rect r, GUIContent c, GUIStyle s) { return Press("Button", r, T(c)); }
        public static bool Button(Rect r, Texture t) { return Press("Button", r, T(t)); }
        public static bool Button(Rect r, Texture t, GUIStyle s) { return Press("Button", r, T(t)); }
        public static bool Toggle(Rect r, bool v, string text) { return Press("Toggle", r, text) ? !v : v; }
        public static bool Toggle(Rect r, bool v, string text, GUIStyle s) { return Press("Toggle", r, text) ? !v : v; }
        public static bool Toggle(Rect r, bool v, GUIContent c) { return Press("Toggle", r, T(c)) ? !v : v; }
        public static bool Toggle(Rect r, bool v, GUIContent c, GUIStyle s) { return Press("Toggle", r, T(c)) ? !v : v; }
        public static bool Toggle(Rect r, bool v, Texture t) { return Press("Toggle", r, T(t)) ? !v : v; }
        public static bool Toggle(Rect r, bool v, Texture t, GUIStyle s) { return Press("Toggle", r, T(t)) ? !v : v; }
        internal static int Cells(Rect r, int sel, string[] texts, int xCount)
        {
            int n = texts.Length, cols = Math.Max(1, xCount), rows = Math.Max(1, (n + cols - 1) / cols);
            float w = r.width / cols, h = r.height / rows;
            for (int i = 0; i < n; i++) if (Press("Toolbar", new Rect(r.x + i % cols * w, r.y + i / cols * h, w, h), texts[i])) sel = i;
            last = r; return sel;
        }
        public static int Toolbar(Rect r, int sel, string[] texts) { return Cells(r, sel, texts, texts.Length); }
        public static int Toolbar(Rect r, int sel, string[] texts, GUIStyle s) { return Cells(r, sel, texts, texts.Length); }
        public static int Toolbar(Rect r, int sel, GUIContent[] c) { return Cells(r, sel, c.Select(T).ToArray(), c.Length); }
        public static int Toolbar(Rect r, int sel, GUIContent[] c, GUIStyle s) { return Cells(r, sel, c.Select(T).ToArray(), c.Length); }
        public static int Toolbar(Rect r, int sel, Texture[] t) { return Cells(r, sel, t.Select(T).ToArray(), t.Length); }
        public static int SelectionGrid(Rect r, int sel, string[] texts, int xCount) { return Cells(r, sel, texts, xCount); }
        public static int SelectionGrid(Rect r, int sel, string[] texts, int xCount, GUIStyle s) { return Cells(r, sel, texts, xCount); }
        public static int SelectionGrid(Rect r, int sel, GUIContent[] c, int xCount) { return Cells(r, sel, c.Select(T).ToArray(), xCount); }
        public static int SelectionGrid(Rect r, int sel, GUIContent[] c, int xCount, GUIStyle s) { return Cells(r, sel, c.Select(T).ToArray(), xCount); }
        public static int SelectionGrid(Rect r, int sel, Texture[] t, int xCount) { return Cells(r, sel, t.Select(T).ToArray(), xCount); }
        public static string TextField(Rect r, string text) { return Edit("TextField", r, text, -1); }
        public static string TextField(Rect r, string text, int max) { return Edit("TextField", r, text, max); }
        public static string TextField(Rect r, string text, GUIStyle s) { return Edit("TextField", r, text, -1); }
        public static string TextField(Rect r, string text, int max, GUIStyle s) { return Edit("TextField", r, text, max); }
        public static string TextArea(Rect r, string text) { return Edit("TextArea", r, text, -1); }
        public static string TextArea(Rect r, string text, int max) { return Edit("TextArea", r, text, max); }
        public static string TextArea(Rect r, string text, GUIStyle s) { return Edit("TextArea", r, text, -1); }
        public static string TextArea(Rect r, string text, int max, GUIStyle s) { return Edit("TextArea", r, text, max); }
        public static string PasswordField(Rect r, string text, char mask) { return Edit("PasswordField", r, text, -1); }
        public static string PasswordField(Rect r, string text, char mask, int max) { return Edit("PasswordField", r, text, max); }
        public static string PasswordField(Rect r, string text, char mask, GUIStyle s) { return Edit("PasswordField", r, text, -1); }
        public static string PasswordField(Rect r, string text, char mask, int max, GUIStyle s) { return Edit("PasswordField", r, text, max); }
        public static float HorizontalSlider(Rect r, float v, float min, float max) { Draw("Slider", r, v.ToString()); return v; }
        public static float HorizontalSlider(Rect r, float v, float min, float max, GUIStyle s, GUIStyle thumb) { return HorizontalSlider(r, v, min, max); }
        public static float VerticalSlider(Rect r, float v, float min, float max) { Draw("Slider", r, v.ToString()); return v; }
        public static float VerticalSlider(Rect r, float v, float min, float max, GUIStyle s, GUIStyle thumb) { return VerticalSlider(r, v, min, max); }
        public static void DrawTexture(Rect r, Texture t) { Draw("Texture", r, T(t)); }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m) { Draw("Texture", r, T(t)); }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) { Draw("Texture", r, T(t)); }
        public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend, float aspect) { Draw("Texture", r, T(t)); }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { Draw("Texture", r, T(t)); }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv, bool alphaBlend) { Draw("Texture", r, T(t)); }
        public static void BeginGroup(Rect r) { Push(r, Vector2.zero); }
        public static void BeginGroup(Rect r, string text) { Draw("Box", r, text); BeginGroup(r); }
        public static void BeginGroup(Rect r, GUIStyle s) { BeginGroup(r); }
        public static void BeginGroup(Rect r, string text, GUIStyle s) { BeginGroup(r, text); }
        public static void BeginGroup(Rect r, GUIContent c, GUIStyle s) { BeginGroup(r, T(c)); }
        public static void EndGroup() { if (groups.Count > 0) { KeyValuePair<Vector2, Rect> g = groups.Pop(); offset = g.Key; clip = g.Value; } }
        // A scroll view: the wheel over it moves it 20 px a unit of the wheel's delta, within its content, from the next pass on.
        static readonly Stack<KeyValuePair<int, Rect[]>> scrollViews = new Stack<KeyValuePair<int, Rect[]>>();
        static readonly Dictionary<int, Vector2> wheeled = new Dictionary<int, Vector2>();
        public static Vector2 BeginScrollView(Rect r, Vector2 pos, Rect view)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive); Vector2 moved;
            if (wheeled.TryGetValue(id, out moved)) { pos = moved; wheeled.Remove(id); changed = true; }
            scrollViews.Push(new KeyValuePair<int, Rect[]>(id, new[] { new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height), new Rect(pos, view.size) }));
            Push(r, pos); return pos;
        }
        public static Vector2 BeginScrollView(Rect r, Vector2 pos, Rect view, bool alwaysH, bool alwaysV) { return BeginScrollView(r, pos, view); }
        public static Vector2 BeginScrollView(Rect r, Vector2 pos, Rect view, GUIStyle h, GUIStyle v) { return BeginScrollView(r, pos, view); }
        public static Vector2 BeginScrollView(Rect r, Vector2 pos, Rect view, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v) { return BeginScrollView(r, pos, view); }
        public static void EndScrollView() { EndScrollView(true); }
        public static void EndScrollView(bool handleScrollWheel)
        {
            EndGroup();
            if (scrollViews.Count == 0) return;
            KeyValuePair<int, Rect[]> v = scrollViews.Pop(); Event e = Event.current;
            if (!handleScrollWheel || e.type != EventType.ScrollWheel || !v.Value[0].Contains(e.mouse)) return;
            Vector2 at = v.Value[1].position + e.delta * 20f;
            wheeled[v.Key] = new Vector2(Mathf.Clamp(at.x, 0, Math.Max(0, v.Value[1].width - v.Value[0].width)), Mathf.Clamp(at.y, 0, Math.Max(0, v.Value[1].height - v.Value[0].height)));
            e.Use();
        }
        public static Rect Window(int id, Rect r, WindowFunction f, string text) { return Win(id, r, f, text); }
        public static Rect Window(int id, Rect r, WindowFunction f, string text, GUIStyle s) { return Win(id, r, f, text); }
        public static Rect Window(int id, Rect r, WindowFunction f, GUIContent c) { return Win(id, r, f, T(c)); }
        public static Rect Window(int id, Rect r, WindowFunction f, GUIContent c, GUIStyle s) { return Win(id, r, f, T(c)); }
        public static Rect Window(int id, Rect r, WindowFunction f, Texture t) { return Win(id, r, f, T(t)); }
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, string text) { return Win(id, r, f, text); }
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, string text, GUIStyle s) { return Win(id, r, f, text); }
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, GUIContent c) { return Win(id, r, f, T(c)); }
        public static Rect ModalWindow(int id, Rect r, WindowFunction f, GUIContent c, GUIStyle s) { return Win(id, r, f, T(c)); }
        public static Rect Window(int id, Rect r, WindowFunction f, Texture t, GUIStyle s) { return Win(id, r, f, T(t)); }
        internal static Rect Win(int id, Rect r, WindowFunction f, string text)
        {
            Draw("Window", r, text); BeginGroup(r); GUILayout.Push(new Rect(0, 0, r.width, r.height), false, true);
            try { f(id); } finally { GUILayout.Pop(false); EndGroup(); }
            return r;
        }
        public static void DragWindow() { }
        public static void DragWindow(Rect r) { }
        public static void FocusWindow(int id) { }
        public static void BringWindowToFront(int id) { }
        public static void SetNextControlName(string name) { nextName = name; }
        public static string GetNameOfFocusedControl() { return focusName ?? ""; }
        public static void FocusControl(string name) { focusName = string.IsNullOrEmpty(name) ? null : name; if (focusName == null) GUIUtility.keyboardControl = 0; }
    }

    public partial class GUILayout
    {
        static Stack<GUILayoutGroup> stack = new Stack<GUILayoutGroup>();
        internal static int owner, scrolls;
        internal static Dictionary<int, Vector2> contents = new Dictionary<int, Vector2>();
        const float Gap = 4f;
        internal static void Reset() { stack.Clear(); scrolls = 0; Push(new GUILayoutGroup { r = new Rect(0, 0, Screen.width, Screen.height) }); }
        static void Push(GUILayoutGroup g) { stack.Push(g); GUILayoutUtility.current.topLevel = g; }
        static GUILayoutGroup PopTop() { GUILayoutGroup g = stack.Pop(); GUILayoutUtility.current.topLevel = stack.Count > 0 ? stack.Peek() : null; return g; }
        internal static GUILayoutGroup Top { get { if (stack.Count == 0) Reset(); return stack.Peek(); } }
        internal static void Push(Rect r, bool h, bool area) { Push(new GUILayoutGroup { r = r, h = h, advance = !area }); }
        internal static Rect Pop(bool advance)
        {
            GUILayoutGroup g = stack.Count > 1 ? PopTop() : Top;
            Rect used = g.h ? new Rect(g.r.x, g.r.y, g.cur, g.ext) : new Rect(g.r.x, g.r.y, g.ext, g.cur);
            if (advance && g.advance && stack.Count > 0) { Alloc(Math.Max(used.width, 0), Math.Max(used.height, 0), null); }
            return used;
        }
        static float Opt(GUILayoutOption[] o, GUILayoutOption.Type k, float def) { if (o != null) foreach (GUILayoutOption x in o) if (x.type == k) return Convert.ToSingle(x.value); return def; }
        internal static Rect Alloc(float w, float h, GUILayoutOption[] o)
        {
            GUILayoutGroup g = Top;
            w = Opt(o, GUILayoutOption.Type.fixedWidth, w); h = Opt(o, GUILayoutOption.Type.fixedHeight, h);
            w = Math.Max(w, Opt(o, GUILayoutOption.Type.minWidth, 0)); h = Math.Max(h, Opt(o, GUILayoutOption.Type.minHeight, 0));
            w = Math.Min(w, Opt(o, GUILayoutOption.Type.maxWidth, float.MaxValue)); h = Math.Min(h, Opt(o, GUILayoutOption.Type.maxHeight, float.MaxValue));
            if (!g.h && Opt(o, GUILayoutOption.Type.stretchWidth, 0) > 0) w = g.r.width;
            Rect r = g.h ? new Rect(g.r.x + g.cur, g.r.y, w, h) : new Rect(g.r.x, g.r.y + g.cur, w, h);
            g.cur += (g.h ? w : h) + Gap; g.ext = Math.Max(g.ext, g.h ? h : w); g.lastW = w; g.lastH = h;
            GUI.last = r; return r;
        }
        internal static Rect Alloc(GUIContent c, GUIStyle s, GUILayoutOption[] o)
        {
            s = s ?? GUI.skin.label; Vector2 v = s.CalcSize(c);
            if (s.wordWrap && Opt(o, GUILayoutOption.Type.fixedWidth, 0) > 0) v.y = s.CalcHeight(c, Opt(o, GUILayoutOption.Type.fixedWidth, 0));
            return Alloc(v.x, v.y, o);
        }
        static string T(GUIContent c) { return c == null ? "" : c.text ?? ""; }
        static GUIContent C(string t) { return new GUIContent(t); }
        static GUIContent C(Texture t) { return new GUIContent(t); }
        public static GUILayoutOption Width(float v) { return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, v); }
        public static GUILayoutOption Height(float v) { return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, v); }
        public static GUILayoutOption MinWidth(float v) { return new GUILayoutOption(GUILayoutOption.Type.minWidth, v); }
        public static GUILayoutOption MaxWidth(float v) { return new GUILayoutOption(GUILayoutOption.Type.maxWidth, v); }
        public static GUILayoutOption MinHeight(float v) { return new GUILayoutOption(GUILayoutOption.Type.minHeight, v); }
        public static GUILayoutOption MaxHeight(float v) { return new GUILayoutOption(GUILayoutOption.Type.maxHeight, v); }
        public static GUILayoutOption ExpandWidth(bool v) { return new GUILayoutOption(GUILayoutOption.Type.stretchWidth, v ? 1 : 0); }
        public static GUILayoutOption ExpandHeight(bool v) { return new GUILayoutOption(GUILayoutOption.Type.stretchHeight, v ? 1 : 0); }

        public static void Label(string text, params GUILayoutOption[] o) { Label(C(text), GUI.skin.label, o); }
        public static void Label(string text, GUIStyle s, params GUILayoutOption[] o) { Label(C(text), s, o); }
        public static void Label(Texture t, params GUILayoutOption[] o) { Label(C(t), GUI.skin.label, o); }
        public static void Label(Texture t, GUIStyle s, params GUILayoutOption[] o) { Label(C(t), s, o); }
        public static void Label(GUIContent c, params GUILayoutOption[] o) { Label(c, GUI.skin.label, o); }
        public static void Label(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { GUI.Draw("Label", Alloc(c, s, o), T(c)); }
        public static void Box(string text, params GUILayoutOption[] o) { Box(C(text), GUI.skin.box, o); }
        public static void Box(string text, GUIStyle s, params GUILayoutOption[] o) { Box(C(text), s, o); }
        public static void Box(Texture t, params GUILayoutOption[] o) { Box(C(t), GUI.skin.box, o); }
        public static void Box(GUIContent c, params GUILayoutOption[] o) { Box(c, GUI.skin.box, o); }
        public static void Box(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { GUI.Draw("Box", Alloc(c, s, o), T(c)); }
        public static bool Button(string text, params GUILayoutOption[] o) { return Button(C(text), GUI.skin.button, o); }
        public static bool Button(string text, GUIStyle s, params GUILayoutOption[] o) { return Button(C(text), s, o); }
        public static bool Button(Texture t, params GUILayoutOption[] o) { return Button(C(t), GUI.skin.button, o); }
        public static bool Button(Texture t, GUIStyle s, params GUILayoutOption[] o) { return Button(C(t), s, o); }
        public static bool Button(GUIContent c, params GUILayoutOption[] o) { return Button(c, GUI.skin.button, o); }
        public static bool Button(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return GUI.Press("Button", Alloc(c, s, o), T(c)); }
        public static bool Toggle(bool v, string text, params GUILayoutOption[] o) { return Toggle(v, C(text), GUI.skin.toggle, o); }
        public static bool Toggle(bool v, string text, GUIStyle s, params GUILayoutOption[] o) { return Toggle(v, C(text), s, o); }
        public static bool Toggle(bool v, Texture t, params GUILayoutOption[] o) { return Toggle(v, C(t), GUI.skin.toggle, o); }
        public static bool Toggle(bool v, GUIContent c, params GUILayoutOption[] o) { return Toggle(v, c, GUI.skin.toggle, o); }
        public static bool Toggle(bool v, GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return GUI.Press("Toggle", Alloc(c, s, o), T(c)) ? !v : v; }
        static int Grid(int sel, string[] texts, int xCount, GUIStyle s, GUILayoutOption[] o)
        {
            s = s ?? GUI.skin.button; int cols = Math.Max(1, xCount), rows = Math.Max(1, (texts.Length + cols - 1) / cols);
            float w = texts.Length == 0 ? 0 : texts.Max(t => s.CalcSize(C(t)).x), h = texts.Length == 0 ? 0 : texts.Max(t => s.CalcSize(C(t)).y);
            return GUI.Cells(Alloc(w * cols, h * rows, o), sel, texts, cols);
        }
        public static int Toolbar(int sel, string[] texts, params GUILayoutOption[] o) { return Grid(sel, texts, texts.Length, null, o); }
        public static int Toolbar(int sel, string[] texts, GUIStyle s, params GUILayoutOption[] o) { return Grid(sel, texts, texts.Length, s, o); }
        public static int Toolbar(int sel, GUIContent[] c, params GUILayoutOption[] o) { return Grid(sel, c.Select(T).ToArray(), c.Length, null, o); }
        public static int Toolbar(int sel, GUIContent[] c, GUIStyle s, params GUILayoutOption[] o) { return Grid(sel, c.Select(T).ToArray(), c.Length, s, o); }
        public static int Toolbar(int sel, Texture[] t, params GUILayoutOption[] o) { return Grid(sel, t.Select(x => x == null ? "" : x.name).ToArray(), t.Length, null, o); }
        public static int SelectionGrid(int sel, string[] texts, int xCount, params GUILayoutOption[] o) { return Grid(sel, texts, xCount, null, o); }
        public static int SelectionGrid(int sel, string[] texts, int xCount, GUIStyle s, params GUILayoutOption[] o) { return Grid(sel, texts, xCount, s, o); }
        public static int SelectionGrid(int sel, GUIContent[] c, int xCount, params GUILayoutOption[] o) { return Grid(sel, c.Select(T).ToArray(), xCount, null, o); }
        public static int SelectionGrid(int sel, GUIContent[] c, int xCount, GUIStyle s, params GUILayoutOption[] o) { return Grid(sel, c.Select(T).ToArray(), xCount, s, o); }
        static string Edit(string kind, string text, int max, GUIStyle s, GUILayoutOption[] o)
        {
            s = s ?? GUI.skin.textField; Vector2 v = s.CalcSize(C(text));
            return GUI.Edit(kind, Alloc(Math.Max(v.x, 20), v.y, o), text, max);
        }
        public static string TextField(string text, params GUILayoutOption[] o) { return Edit("TextField", text, -1, null, o); }
        public static string TextField(string text, int max, params GUILayoutOption[] o) { return Edit("TextField", text, max, null, o); }
        public static string TextField(string text, GUIStyle s, params GUILayoutOption[] o) { return Edit("TextField", text, -1, s, o); }
        public static string TextField(string text, int max, GUIStyle s, params GUILayoutOption[] o) { return Edit("TextField", text, max, s, o); }
        public static string TextArea(string text, params GUILayoutOption[] o) { return Edit("TextArea", text, -1, null, o); }
        public static string TextArea(string text, int max, params GUILayoutOption[] o) { return Edit("TextArea", text, max, null, o); }
        public static string TextArea(string text, GUIStyle s, params GUILayoutOption[] o) { return Edit("TextArea", text, -1, s, o); }
        public static string TextArea(string text, int max, GUIStyle s, params GUILayoutOption[] o) { return Edit("TextArea", text, max, s, o); }
        public static string PasswordField(string text, char mask, params GUILayoutOption[] o) { return Edit("PasswordField", text, -1, null, o); }
        public static string PasswordField(string text, char mask, int max, params GUILayoutOption[] o) { return Edit("PasswordField", text, max, null, o); }
        public static string PasswordField(string text, char mask, GUIStyle s, params GUILayoutOption[] o) { return Edit("PasswordField", text, -1, s, o); }
        public static string PasswordField(string text, char mask, int max, GUIStyle s, params GUILayoutOption[] o) { return Edit("PasswordField", text, max, s, o); }
        public static float HorizontalSlider(float v, float min, float max, params GUILayoutOption[] o) { return GUI.HorizontalSlider(Alloc(100, 12, o), v, min, max); }
        public static float HorizontalSlider(float v, float min, float max, GUIStyle s, GUIStyle thumb, params GUILayoutOption[] o) { return HorizontalSlider(v, min, max, o); }
        public static float VerticalSlider(float v, float min, float max, params GUILayoutOption[] o) { return GUI.VerticalSlider(Alloc(12, 100, o), v, min, max); }
        public static float VerticalSlider(float v, float min, float max, GUIStyle s, GUIStyle thumb, params GUILayoutOption[] o) { return VerticalSlider(v, min, max, o); }
        public static void Space(float px) { GUILayoutGroup g = Top; g.cur += px; }
        public static void FlexibleSpace() { }

        static void Begin(bool h, GUIContent c, GUIStyle s, GUILayoutOption[] o)
        {
            GUILayoutGroup p = Top;
            float x = p.h ? p.r.x + p.cur : p.r.x, y = p.h ? p.r.y : p.r.y + p.cur;
            float w = Opt(o, GUILayoutOption.Type.fixedWidth, p.h ? 0 : p.r.width), hh = Opt(o, GUILayoutOption.Type.fixedHeight, p.h ? p.r.height : 0);
            GUILayoutGroup g = new GUILayoutGroup { r = new Rect(x, y, w, hh), h = h, style = s };
            if (s != null) { g.r = s.padding.Remove(g.r); g.cur = 0; }
            if (c != null && !string.IsNullOrEmpty(c.text) || c != null && c.image != null) GUI.Draw("Box", new Rect(x, y, w, hh), T(c));
            Push(g);
        }
        static void End()
        {
            if (stack.Count <= 1) return;
            GUILayoutGroup g = PopTop();
            float w = g.h ? g.cur : Math.Max(g.ext, g.r.width), h = g.h ? g.ext : g.cur;
            if (g.style != null) { w += g.style.padding.horizontal; h += g.style.padding.vertical; }
            Alloc(g.h ? w : (Top.h ? w : Math.Max(w, 0)), h, null);
        }
        public static void BeginHorizontal(params GUILayoutOption[] o) { Begin(true, null, null, o); }
        public static void BeginHorizontal(GUIStyle s, params GUILayoutOption[] o) { Begin(true, null, s, o); }
        public static void BeginHorizontal(string text, GUIStyle s, params GUILayoutOption[] o) { Begin(true, C(text), s, o); }
        public static void BeginHorizontal(Texture t, GUIStyle s, params GUILayoutOption[] o) { Begin(true, C(t), s, o); }
        public static void BeginHorizontal(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { Begin(true, c, s, o); }
        public static void EndHorizontal() { End(); }
        public static void BeginVertical(params GUILayoutOption[] o) { Begin(false, null, null, o); }
        public static void BeginVertical(GUIStyle s, params GUILayoutOption[] o) { Begin(false, null, s, o); }
        public static void BeginVertical(string text, GUIStyle s, params GUILayoutOption[] o) { Begin(false, C(text), s, o); }
        public static void BeginVertical(Texture t, GUIStyle s, params GUILayoutOption[] o) { Begin(false, C(t), s, o); }
        public static void BeginVertical(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { Begin(false, c, s, o); }
        public static void EndVertical() { End(); }
        public static void BeginArea(Rect r) { BeginArea(r, GUIContent.none, GUIStyle.none); }
        public static void BeginArea(Rect r, string text) { BeginArea(r, C(text), GUIStyle.none); }
        public static void BeginArea(Rect r, Texture t) { BeginArea(r, C(t), GUIStyle.none); }
        public static void BeginArea(Rect r, GUIStyle s) { BeginArea(r, GUIContent.none, s); }
        public static void BeginArea(Rect r, string text, GUIStyle s) { BeginArea(r, C(text), s); }
        public static void BeginArea(Rect r, Texture t, GUIStyle s) { BeginArea(r, C(t), s); }
        public static void BeginArea(Rect r, GUIContent c, GUIStyle s)
        {
            if (!string.IsNullOrEmpty(T(c))) GUI.Draw("Box", r, T(c));
            GUI.BeginGroup(r); Push(new Rect(0, 0, r.width, r.height), false, true);
        }
        public static void EndArea() { if (stack.Count > 1) PopTop(); GUI.EndGroup(); }
        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] o) { return Scroll(pos, o); }
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle s) { return Scroll(pos, null); }
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle s, params GUILayoutOption[] o) { return Scroll(pos, o); }
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, params GUILayoutOption[] o) { return Scroll(pos, o); }
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) { return Scroll(pos, o); }
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, params GUILayoutOption[] o) { return Scroll(pos, o); }
        public static Vector2 BeginScrollView(Vector2 pos, bool alwaysH, bool alwaysV, GUIStyle h, GUIStyle v, GUIStyle bg, params GUILayoutOption[] o) { return Scroll(pos, o); }
        static readonly Stack<Rect> views = new Stack<Rect>();
        static Vector2 Scroll(Vector2 pos, GUILayoutOption[] o)
        {
            GUILayoutGroup p = Top;
            float w = Opt(o, GUILayoutOption.Type.fixedWidth, p.h ? (p.r.width - p.cur > 0 ? p.r.width - p.cur : 200) : p.r.width), h = Opt(o, GUILayoutOption.Type.fixedHeight, p.h ? p.r.height : Math.Max(20, p.r.height - p.cur));
            Rect view = Alloc(w, h, null);
            views.Push(view);
            int key = owner * 64 + scrolls++; Vector2 known;
            if (!contents.TryGetValue(key, out known)) known = new Vector2(w, h);
            pos = GUI.BeginScrollView(view, pos, new Rect(0, 0, known.x, known.y));
            Push(new GUIScrollGroup { r = new Rect(0, 0, w, 100000), advance = false, key = key, clientWidth = known.x, clientHeight = known.y });
            return pos;
        }
        public static void EndScrollView()
        {
            GUIScrollGroup g = stack.Count > 1 ? PopTop() as GUIScrollGroup : null;
            if (g != null) contents[g.key] = new Vector2(Math.Max(g.ext, g.r.width), Math.Max(0, g.cur - Gap));
            GUI.EndScrollView(); if (views.Count > 0) GUI.last = views.Pop();
        }
        public static void EndScrollView(bool handleScrollWheel) { EndScrollView(); }
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, string text, params GUILayoutOption[] o) { return GUI.Win(id, r, f, text); }
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, string text, GUIStyle s, params GUILayoutOption[] o) { return GUI.Win(id, r, f, text); }
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, GUIContent c, params GUILayoutOption[] o) { return GUI.Win(id, r, f, T(c)); }
        public static Rect Window(int id, Rect r, GUI.WindowFunction f, GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return GUI.Win(id, r, f, T(c)); }
    }

    // Unity's internal layout groups, as the parts reach them by reflection: the top group (isVertical, PeekNext),
    // scroll groups with the content size of the last pass (clientWidth/clientHeight).
    internal class GUILayoutGroup
    {
        public bool isVertical = true;
        internal bool h { get { return !isVertical; } set { isVertical = !value; } }
        internal Rect r; internal float cur, ext, lastW, lastH; internal bool advance = true; internal GUIStyle style;
        public Rect PeekNext() { return isVertical ? new Rect(r.x, r.y + cur, r.width, lastH > 0 ? lastH : 20) : new Rect(r.x + cur, r.y, lastW > 0 ? lastW : 20, r.height > 0 ? r.height : ext); }
    }
    internal sealed class GUIScrollGroup : GUILayoutGroup { public float clientWidth, clientHeight; internal int key; }
    internal sealed class GUILayoutCache { public GUILayoutGroup topLevel; }

    public partial class GUILayoutUtility
    {
        internal static GUILayoutCache current = new GUILayoutCache();
        internal static GUILayoutGroup topLevel { get { return GUILayout.Top; } }
        static GUIStyle space = new GUIStyle { name = "space", margin = new RectOffset() };
        internal static GUIStyle spaceStyle { get { return space; } }
        public static Rect GetRect(float w, float h) { return GUILayout.Alloc(w, h, null); }
        public static Rect GetRect(float w, float h, params GUILayoutOption[] o) { return GUILayout.Alloc(w, h, o); }
        public static Rect GetRect(float w, float h, GUIStyle s) { return GUILayout.Alloc(w, h, null); }
        public static Rect GetRect(float w, float h, GUIStyle s, params GUILayoutOption[] o) { return GUILayout.Alloc(w, h, o); }
        public static Rect GetRect(float minW, float maxW, float minH, float maxH) { return GUILayout.Alloc(minW, minH, null); }
        public static Rect GetRect(float minW, float maxW, float minH, float maxH, params GUILayoutOption[] o) { return GUILayout.Alloc(minW, minH, o); }
        public static Rect GetRect(float minW, float maxW, float minH, float maxH, GUIStyle s, params GUILayoutOption[] o) { return GUILayout.Alloc(minW, minH, o); }
        public static Rect GetRect(GUIContent c, GUIStyle s) { return GUILayout.Alloc(c, s, null); }
        public static Rect GetRect(GUIContent c, GUIStyle s, params GUILayoutOption[] o) { return GUILayout.Alloc(c, s, o); }
        public static Rect GetLastRect() { return GUI.last; }
    }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public bool dynamic { get { return true; } }
        public int fontSize { get; set; }
        public int lineHeight { get { return Mathf.RoundToInt((fontSize > 0 ? fontSize : 13) * 1.2f); } }
        public Material material { get; set; }
        public void RequestCharactersInTexture(string s) { }
        public void RequestCharactersInTexture(string s, int size) { }
        public void RequestCharactersInTexture(string s, int size, FontStyle st) { }
        public static Font CreateDynamicFontFromOSFont(string name, int size) { return new Font(name) { fontSize = size }; }
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) { return new Font(names.FirstOrDefault()) { fontSize = size }; }
        public static string[] GetOSInstalledFontNames() { return new[] { "Arial" }; }
    }
}
