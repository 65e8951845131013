// Stand-in for UnityEngine's immediate-mode GUI (not the real engine): nothing is drawn; GUI and GUILayout record
// every window, label, button, field, toggle and slider into StandIn.Gui.Items, and answer clicks, typing and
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
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public partial class Font : Object { }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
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
        public static GUIStyle none => new GUIStyle();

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
        public float lineHeight => (fontSize > 0 ? fontSize : 13) * 1.2f;

        /// <summary>A rough measure: half the font size per character, one line high.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            int size = fontSize > 0 ? fontSize : 13;
            return new Vector2((content?.text?.Length ?? 0) * size * 0.5f + padding.horizontal, lineHeight + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
    }

    public partial class GUIContent
    {
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public string tooltip { get; set; }
        public Texture image { get; set; }
    }

    public sealed partial class GUISkin : Object
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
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
        public Vector2 mousePosition { get; set; }
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }

    public static partial class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
    }

    public partial class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        public static GUISkin skin { get => s_skin ?? (s_skin = new GUISkin { name = "default" }); set => s_skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static string tooltip { get; set; } = "";

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) => Gui.Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Gui.Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Gui.Window(id, clientRect, func, content?.text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style) => Gui.Window(id, clientRect, func, content?.text);
        public static void DragWindow() => Gui.DragWindow();
        public static void DragWindow(Rect position) => Gui.DragWindow();
        public static void FocusWindow(int windowID) => Gui.FocusedWindow = windowID;
        public static void BringWindowToFront(int windowID) { }

        public static void Label(Rect position, string text) => Gui.Label(text, position);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Label(text, position);
        public static void Label(Rect position, GUIContent content) => Gui.Label(content?.text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Gui.Label(content?.text, position);
        public static void Box(Rect position, string text) => Gui.Record("box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => Gui.Record("box", text, position);
        public static void Box(Rect position, GUIContent content) => Gui.Record("box", content?.text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Record("box", content?.text, position);
        public static bool Button(Rect position, string text) => Gui.Button(text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Gui.Button(text, position);
        public static bool Button(Rect position, GUIContent content) => Gui.Button(content?.text, position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Gui.Button(content?.text, position);
        public static string TextField(Rect position, string text) => Gui.TextField(text, position);
        public static string TextField(Rect position, string text, int maxLength) => Gui.TextField(text, position, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => Gui.TextField(text, position);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Gui.TextField(text, position, maxLength);
        public static bool Toggle(Rect position, bool value, string text) => Gui.Toggle(value, text, position);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) => Gui.Toggle(value, text, position);
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => Gui.Slider(value, leftValue, rightValue, position);
        public static void DrawTexture(Rect position, Texture image) => Gui.Record("texture", image?.name, position);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Gui.Record("texture", image?.name, position);
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }

        public static void SetNextControlName(string name) => Gui.NextControlName = name;
        public static void FocusControl(string name) => Gui.FocusedControl = name ?? "";
        public static string GetNameOfFocusedControl() => Gui.FocusedControl;
        public static void UnfocusWindow() => Gui.FocusedWindow = -1;
    }

    public partial class GUILayout
    {
        private static readonly Rect Auto = new Rect(0f, 0f, 0f, 0f);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
            => Gui.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
            => Gui.Window(id, screenRect, func, text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options)
            => Gui.Window(id, screenRect, func, content?.text);
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => Gui.Window(id, screenRect, func, content?.text);

        public static void Label(string text, params GUILayoutOption[] options) => Gui.Label(text, Auto);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Label(text, Auto);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Gui.Label(content?.text, Auto);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Label(content?.text, Auto);
        public static void Label(Texture image, params GUILayoutOption[] options) => Gui.Record("texture", image?.name, Auto);
        public static void Box(string text, params GUILayoutOption[] options) => Gui.Record("box", text, Auto);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Record("box", text, Auto);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Record("box", content?.text, Auto);
        public static void Box(Texture image, GUIStyle style, params GUILayoutOption[] options) => Gui.Record("texture", image?.name, Auto);
        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text, Auto);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(text, Auto);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Gui.Button(content?.text, Auto);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(content?.text, Auto);
        public static string TextField(string text, params GUILayoutOption[] options) => Gui.TextField(text, Auto);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => Gui.TextField(text, Auto, maxLength);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.TextField(text, Auto);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => Gui.TextField(text, Auto, maxLength);
        public static string TextArea(string text, params GUILayoutOption[] options) => Gui.TextField(text, Auto);
        public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.TextField(text, Auto);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Gui.Toggle(value, text, Auto);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Toggle(value, text, Auto);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => Gui.Slider(value, leftValue, rightValue, Auto);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => Gui.Slider(value, leftValue, rightValue, Auto);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) => Gui.Choice(selected, texts);
        public static int Toolbar(int selected, string[] texts, GUIStyle style, params GUILayoutOption[] options) => Gui.Choice(selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => Gui.Choice(selected, texts);
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) => Gui.Choice(selected, texts);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginHorizontal(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void BeginVertical(string text, GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
            => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginArea(Rect screenRect) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("minWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("maxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("minHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("maxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("expandWidth", expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("expandHeight", expand ? 1f : 0f);
    }

    public partial struct Matrix4x4
    {
        public float m00, m11, m22, m33;
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };
    }
}
