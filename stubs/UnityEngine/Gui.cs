// Stands in for the engine's immediate-mode GUI (UnityEngine): GUI, styles, skin, content, events.
// Controls act on the pass's Event.current; the Repaint pass records what is drawn (StandIn.Drawn).
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    // One control drawn in the last Repaint pass; Rect is on screen (after GUI.matrix and scroll views).
    public sealed class DrawnControl
    {
        public string Kind, Text, ControlName;
        public Rect Rect;
        public Color Color;
        public bool Enabled;
        public int Depth;
        public MonoBehaviour Owner;
        public override string ToString() { return Kind + " \"" + Text + "\" " + Rect + (Enabled ? "" : " disabled"); }
    }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 delta { get; set; }
        internal Vector2 screenPosition;
        // In the current GUI space (GUI.matrix and scroll views undone), as controls see it.
        public Vector2 mousePosition { get { return GUI.ToLocal(screenPosition); } set { screenPosition = value; } }
        public void Use() { type = EventType.Used; }
    }

    public static class GUI
    {
        struct Clip { public Vector2 Offset; public Rect Screen; }
        static readonly List<Clip> clips = new List<Clip>();
        static MonoBehaviour owner;
        static List<DrawnControl> drawing;
        static string nextName, focused;
        static int fieldIndex;
        static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        /// <summary>
        /// Read-only in this stub and built on first use; in Unity GUI.skin can also be assigned to
        /// swap the skin.
        /// </summary>
        public static GUISkin skin { get { return defaultSkin ?? (defaultSkin = new GUISkin()); } }

        // Fresh GUI state for one behaviour's OnGUI call.
        internal static void Begin(MonoBehaviour b, List<DrawnControl> drawn)
        {
            owner = b; drawing = drawn;
            color = Color.white; enabled = true; matrix = Matrix4x4.identity;
            depth = b == null ? 0 : b.guiDepth;
            clips.Clear(); nextName = null; fieldIndex = 0;
        }

        static Vector2 Offset { get { return clips.Count == 0 ? Vector2.zero : clips[clips.Count - 1].Offset; } }
        static Rect ToScreen(Rect r)
        {
            Vector2 o = Offset;
            Vector3 a = matrix.MultiplyPoint(new Vector3(r.x + o.x, r.y + o.y, 0f));
            Vector3 b = matrix.MultiplyPoint(new Vector3(r.xMax + o.x, r.yMax + o.y, 0f));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }
        internal static Vector2 ToLocal(Vector2 p)
        {
            if (owner == null) return p;
            Matrix4x4 m = matrix;
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (det == 0f) return p;
            float x = p.x - m.m03, y = p.y - m.m13;
            Vector2 o = Offset;
            return new Vector2((m.m11 * x - m.m01 * y) / det - o.x, (m.m00 * y - m.m10 * x) / det - o.y);
        }
        static bool Hit(Rect screen, Event e)
        {
            return screen.Contains(e.screenPosition) && (clips.Count == 0 || clips[clips.Count - 1].Screen.Contains(e.screenPosition));
        }
        static string TakeName() { string n = nextName; nextName = null; return n; }
        static void Draw(string kind, Rect screen, string text, string name)
        {
            Event e = Event.current;
            if (drawing == null || e == null || e.type != EventType.Repaint) return;
            if (clips.Count > 0 && !clips[clips.Count - 1].Screen.Overlaps(screen)) return;
            drawing.Add(new DrawnControl { Kind = kind, Rect = screen, Text = text ?? "", Color = color, Enabled = enabled, Depth = depth, Owner = owner, ControlName = name });
        }

        public static void Box(Rect position, string text) { Draw("Box", ToScreen(position), text, TakeName()); }
        /// <summary>
        /// The style is ignored and the box is recorded as a plain one; Unity draws it with the
        /// given style.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) { Box(position, text); }
        public static void Box(Rect position, GUIContent content) { Box(position, content == null ? "" : content.text); }
        public static void Label(Rect position, string text) { Draw("Label", ToScreen(position), text, TakeName()); }
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, text); }

        // True on a mouse-up inside the button while the GUI is enabled; the click uses the event.
        public static bool Button(Rect position, string text)
        {
            string name = TakeName(); Rect s = ToScreen(position); Event e = Event.current;
            // Any mouse-up inside counts as a click, even if the press did not start on the
            // button; Unity's button also requires the mouse-down to have been on it.
            bool clicked = e != null && enabled && e.type == EventType.MouseUp && Hit(s, e);
            if (clicked) e.Use();
            Draw("Button", s, text, name);
            return clicked;
        }
        /// <summary>
        /// The style is ignored, as in the other style overloads here; Unity lays out and draws the
        /// button with it.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, text); }

        // Focused by FocusControl(name) or a mouse-down inside it; while focused it takes typed
        // characters and Backspace. maxLength below 0 means no limit.
        public static string TextField(Rect position, string text) { return TextField(position, text, -1); }
        public static string TextField(Rect position, string text, int maxLength)
        {
            string name = TakeName();
            string key = name ?? ("#" + (owner == null ? 0 : owner.GetInstanceID()) + ":" + fieldIndex);
            fieldIndex++;
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Rect s = ToScreen(position); Event e = Event.current;
            if (e != null && enabled)
            {
                if (e.type == EventType.MouseDown && Hit(s, e)) { focused = key; e.Use(); }
                else if (e.type == EventType.KeyDown && focused == key)
                {
                    // Editing happens only at the end: Backspace drops the last character and
                    // typed ones are appended, whereas Unity edits at the cursor and over a
                    // selection.
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                }
            }
            Draw("TextField", s, text, name);
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill); }
        /// <summary>
        /// The scale mode is ignored, so only the given rect is recorded; Unity fits or crops the
        /// image by it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image != null) Draw("Texture", ToScreen(position), image.name, TakeName());
        }
        // Recorded with the part of the texture drawn, in pixels from its bottom left: "name @x,y wxh".
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) return;
            int w = image.width, h = image.height;
            Draw("Texture", ToScreen(position), image.name + " @" + Mathf.RoundToInt(texCoords.x * w) + "," + Mathf.RoundToInt(texCoords.y * h)
                + " " + Mathf.RoundToInt(texCoords.width * w) + "x" + Mathf.RoundToInt(texCoords.height * h), TakeName());
        }

        public static void SetNextControlName(string name) { nextName = name; }
        public static void FocusControl(string name) { focused = string.IsNullOrEmpty(name) ? null : name; }

        // Controls inside are offset by the view and the scroll position and clipped to the area; a
        // wheel event over a scrollable area scrolls it (20 pixels a step) and is used.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Rect s = ToScreen(position); Event e = Event.current;
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            if (e != null && e.type == EventType.ScrollWheel && (maxX > 0f || maxY > 0f) && Hit(s, e))
            {
                scrollPosition = scrollPosition + e.delta * 20f;
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            if (clips.Count > 0)
            {
                Rect p = clips[clips.Count - 1].Screen;
                float x0 = Math.Max(p.xMin, s.xMin), y0 = Math.Max(p.yMin, s.yMin);
                s = new Rect(x0, y0, Math.Max(0f, Math.Min(p.xMax, s.xMax) - x0), Math.Max(0f, Math.Min(p.yMax, s.yMax) - y0));
            }
            Vector2 o = Offset + new Vector2(position.x - viewRect.x - scrollPosition.x, position.y - viewRect.y - scrollPosition.y);
            clips.Add(new Clip { Offset = o, Screen = s });
            return scrollPosition;
        }
        public static void EndScrollView() { if (clips.Count > 0) clips.RemoveAt(clips.Count - 1); }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyle
    {
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = Make(TextAnchor.UpperLeft, true);
        public GUIStyle button { get; } = Make(TextAnchor.MiddleCenter, false);
        public GUIStyle box { get; } = Make(TextAnchor.UpperCenter, false);
        public GUIStyle textField { get; } = Make(TextAnchor.UpperLeft, false);
        static GUIStyle Make(TextAnchor alignment, bool wordWrap)
        {
            GUIStyle s = new GUIStyle { alignment = alignment, wordWrap = wordWrap, padding = new RectOffset(4, 4, 2, 2) };
            s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            return s;
        }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        public string text { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
    }
}
