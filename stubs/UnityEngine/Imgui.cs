// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUISkin, Event, GUIUtility). Nothing is painted: each control
// call is recorded in StandIn.Drawn (kind, text, rect in screen pixels after GUI.matrix and groups, top-left origin).
// A runner drives passes with StandIn.RunGui(onGui) or StandIn.BeginGuiPass(): queued clicks, keys, typed text and
// wheel turns become Event.current one pass each, then a Repaint pass. A click is a single MouseDown event: the first
// enabled Button (or TextField, which takes focus) under it takes it. Scroll views move with wheel events over them
// (20 px a unit, like Unity); no scrollbars are drawn; text measuring is not modelled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Control calls turn their rect into screen pixels through the group or scroll offset and then
    /// GUI.matrix, and record it, while Event.current's point goes the other way, through the
    /// inverse matrix and minus the offset, so hit tests compare in the control's own space and
    /// against the visible clip. Control ids count up from one in call order and restart with each
    /// pass, so a name from SetNextControlName and the keyboard focus both follow draw order. Only
    /// labels, buttons, text fields, textures, groups and scroll views exist here, a small part of
    /// Unity's immediate-mode GUI.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        internal Vector2 screenPoint;
        internal bool hasPoint;
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }
        // In the current GUI space: GUI.matrix undone, group and scroll offsets taken off.
        public Vector2 mousePosition => GUI.ToGuiSpace(hasPoint ? screenPoint : new Vector2(Input.mouse.x, Screen.height - Input.mouse.y));
        public void Use() { type = EventType.Used; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
    }

    public sealed class GUISkin : ScriptableObject
    {
        static GUIStyle Make(string name, TextAnchor anchor, bool wrap) => new GUIStyle
        {
            name = name, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip,
            normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f, 1f), background = name == "label" ? null : Texture2D.whiteTexture },
            padding = new RectOffset(2, 2, 1, 2), border = name == "label" ? new RectOffset() : new RectOffset(6, 6, 6, 4)
        };
        /// <summary>
        /// The skin carries only label, button and textField styles, whereas Unity's GUISkin also
        /// has box, toggle, window, slider and other styles.
        /// </summary>
        public GUIStyle label { get; set; } = Make("label", TextAnchor.UpperLeft, true);
        public GUIStyle button { get; set; } = Make("button", TextAnchor.MiddleCenter, false);
        public GUIStyle textField { get; set; } = Make("textfield", TextAnchor.UpperLeft, false);
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.offset;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        static GUISkin skinValue;
        public static GUISkin skin { get => skinValue ??= new GUISkin { name = "Default" }; set => skinValue = value; }

        // Group/scroll state, in GUI space before the matrix: the origin of the current group and what it lets show.
        internal static Vector2 offset;
        static Rect clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        static readonly Stack<(Vector2 offset, Rect clip)> groups = new Stack<(Vector2, Rect)>();
        static int nextControlId;
        static string nextControlName;
        internal static readonly Dictionary<int, string> controlNames = new Dictionary<int, string>();
        internal static string focusRequest;

        internal static void ResetPass()
        {
            groups.Clear(); offset = Vector2.zero; clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
            nextControlId = 0; nextControlName = null; controlNames.Clear();
        }
        internal static Vector2 ToGuiSpace(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - offset;
        internal static Vector2 ToScreen(Vector2 gui) => matrix.MultiplyPoint3x4(gui + offset);
        static Rect ToScreen(Rect r)
        {
            Vector2 a = ToScreen(r.min), b = ToScreen(new Vector2(r.xMax, r.yMin)), c = ToScreen(new Vector2(r.xMin, r.yMax)), d = ToScreen(r.max);
            return Rect.MinMaxRect(Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)),
                Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x)), Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y)));
        }
        static bool Shows(Rect r) => new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height).Overlaps(clip);
        // Whether the current event's point lands on r, inside the visible part.
        static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e == null || !e.hasPoint) return false;
            Vector2 p = e.mousePosition;
            return r.Contains(p) && clip.Contains(p + offset);
        }
        static int ControlId()
        {
            int id = ++nextControlId;
            if (nextControlName != null)
            {
                controlNames[id] = nextControlName;
                if (focusRequest == nextControlName) { GUIUtility.keyboardControl = id; focusRequest = null; }
                nextControlName = null;
            }
            return id;
        }
        static void Record(string kind, Rect r, string text, GUIStyle style, Texture texture = null, int id = 0) =>
            StandIn.Drawn.Add(new StandIn.GuiEntry
            {
                Kind = kind, Text = text ?? "", ScreenRect = ToScreen(r), Visible = Shows(r), Enabled = enabled, Color = color,
                Style = style, Texture = texture, ControlName = id != 0 && controlNames.TryGetValue(id, out var n) ? n : null,
                Focused = id != 0 && GUIUtility.keyboardControl == id
            });

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text, style);

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = ControlId();
            Record("Button", position, text, style, null, id);
            var e = Event.current;
            // Unity's GUI.Button answers true when the mouse is released over a button that was
            // pressed, across the MouseDown and MouseUp events; this stub answers true on the
            // MouseDown pass itself and never looks at MouseUp.
            if (!enabled || e == null || e.type != EventType.MouseDown || !Hit(position)) return false;
            e.Use();
            StandIn.Clicked.Add(StandIn.Drawn[StandIn.Drawn.Count - 1]);
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, image?.name, null, image);

        public static void SetNextControlName(string name) => nextControlName = name;

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = ControlId();
            text ??= "";
            var e = Event.current;
            if (enabled && e != null)
            {
                if (e.type == EventType.MouseDown && Hit(position)) { GUIUtility.keyboardControl = id; e.Use(); }
                else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
                {
                    // Editing here only drops the last character on Backspace and appends
                    // printable characters at the end; Unity's text field keeps a cursor and a
                    // selection and also handles Delete, the arrow keys and other editing keys.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character >= ' ' && e.character != '\u007f') { if (maxLength < 0 || text.Length < maxLength) text += e.character; e.Use(); }
                }
            }
            Record("TextField", position, text, style, null, id);
            return text;
        }

        public static void BeginGroup(Rect position)
        {
            groups.Push((offset, clip));
            var abs = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height);
            clip = Intersect(clip, abs);
            offset = abs.position;
        }
        public static void EndGroup() { if (groups.Count > 0) (offset, clip) = groups.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && Hit(position))
            {
                scrollPosition += e.delta * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            groups.Push((offset, clip));
            var abs = new Rect(position.x + offset.x, position.y + offset.y, position.width, position.height);
            clip = Intersect(clip, abs);
            offset = abs.position - scrollPosition - viewRect.position;
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();

        static Rect Intersect(Rect a, Rect b) =>
            Rect.MinMaxRect(Mathf.Max(a.xMin, b.xMin), Mathf.Max(a.yMin, b.yMin), Mathf.Max(Mathf.Max(a.xMin, b.xMin), Mathf.Min(a.xMax, b.xMax)), Mathf.Max(Mathf.Max(a.yMin, b.yMin), Mathf.Min(a.yMax, b.yMax)));
    }

    public static partial class StandIn
    {
        public sealed class GuiEntry
        {
            public string Kind;        // "Label", "Button", "TextField", "Texture"
            public string Text;
            public Rect ScreenRect;    // screen pixels, top-left origin (bounding box when GUI.matrix rotates)
            public bool Visible;       // false when a group or scroll view hides it entirely
            public bool Enabled;       // GUI.enabled at the call
            public bool Focused;       // a text field holding keyboard focus
            public Color Color;        // GUI.color at the call
            public GUIStyle Style;
            public Texture Texture;
            public string ControlName; // from GUI.SetNextControlName
            public override string ToString() => $"{Kind} \"{Text}\" at ({ScreenRect.x:F0},{ScreenRect.y:F0},{ScreenRect.width:F0}x{ScreenRect.height:F0}){(Visible ? "" : " hidden")}{(Enabled ? "" : " disabled")}";
        }

        // What the last GUI pass drew, and the buttons that took a click since the last BeginGuiPass.
        public static readonly List<GuiEntry> Drawn = new List<GuiEntry>();
        public static readonly List<GuiEntry> Clicked = new List<GuiEntry>();
        static readonly Queue<Event> pending = new Queue<Event>();

        // Points are screen pixels with a top-left origin, the same space as GuiEntry.ScreenRect.
        public static void QueueClick(Vector2 screenPoint) =>
            pending.Enqueue(new Event { type = EventType.MouseDown, screenPoint = screenPoint, hasPoint = true });
        public static void QueueKey(KeyCode key, char character = '\0') =>
            pending.Enqueue(new Event { type = EventType.KeyDown, keyCode = key, character = character });
        public static void QueueText(string text) { foreach (char c in text) QueueKey(KeyCode.None, c); }
        public static void QueueScroll(Vector2 screenPoint, float deltaY) =>
            pending.Enqueue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, deltaY), screenPoint = screenPoint, hasPoint = true });
        // Gives keyboard focus to the text field named with GUI.SetNextControlName when it is next drawn.
        public static void FocusTextField(string name) => GUI.focusRequest = name;
        public static int PendingGuiEvents => pending.Count;

        // Starts one OnGUI pass: clears Drawn, resets groups, and makes the next queued event (or Repaint) current.
        public static EventType BeginGuiPass()
        {
            Drawn.Clear();
            Clicked.Clear();
            GUI.ResetPass();
            Event.current = pending.Count > 0 ? pending.Dequeue() : new Event { type = EventType.Repaint };
            return Event.current.type;
        }
        // One pass per queued event, then a Repaint pass, whose drawing stays in Drawn. Returns the buttons clicked.
        public static List<GuiEntry> RunGui(Action onGui)
        {
            var clicked = new List<GuiEntry>();
            while (pending.Count > 0) { BeginGuiPass(); onGui(); clicked.AddRange(Clicked); }
            BeginGuiPass();
            onGui();
            return clicked;
        }
    }
}
