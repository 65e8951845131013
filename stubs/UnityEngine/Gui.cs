// Stand-in for UnityEngine's immediate-mode GUI (not the real engine): nothing is drawn; GUILayout records
// every window, label, button, field and slider into StandIn.Gui.Items, and answers clicks, typing and
// window drags queued through StandIn.Gui. Layout (sizes, scroll positions) is not computed.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public partial class Font : Object { }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public partial class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; font = other.font; clipping = other.clipping;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }
        public Font font { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
    }

    public sealed partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string m_kind;
        internal readonly float m_value;
        internal GUILayoutOption(string kind, float value) { m_kind = kind; m_value = value; }
    }

    public sealed partial class Event
    {
        /// <summary>During an OnGUI pass: KeyDown for a key pressed this frame, otherwise Repaint.</summary>
        public static Event current { get; internal set; }
        public EventType type { get; set; } = EventType.Repaint;
        public KeyCode keyCode { get; set; }
    }

    public partial class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { name = "default" }); set => s_skin = value; }
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool changed { get; set; }

        public static void DragWindow() => Gui.DragWindow();

        public static void SetNextControlName(string name) => Gui.NextControlName = name;
    }

    public partial class GUILayout
    {
        private static readonly Rect Auto = new Rect(0f, 0f, 0f, 0f);

        /// <summary>
        /// The style and the layout options are dropped, and only the id, rectangle, window
        /// function and title reach the recorder; in Unity the style sets how the window looks and
        /// the options size it.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
            => Gui.Window(id, screenRect, func, text);

        public static void Label(string text, params GUILayoutOption[] options) => Gui.Label(text, Auto);
        /// <summary>
        /// The style is dropped, so this records the same label as the overload without a style; in
        /// Unity the style changes how the label is drawn and sized.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Label(text, Auto);
        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text, Auto);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Gui.TextField(text, Auto, maxLength);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => Gui.Slider(value, leftValue, rightValue, Auto);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Gui.Choice(selected, texts);

        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// Returns the given position unchanged, so a scroll view in this stub never moves; Unity's
        /// BeginScrollView returns the position after the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
    }
}
