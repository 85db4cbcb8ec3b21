// Stand-in for the Unity engine: IMGUI (GUI, GUILayout, styles, skins, contents); controls are recorded by UnityEngine.StandIn.GuiRecorder, not drawn.
using System.Globalization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }

        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }

        /// <summary>
        /// Builds a new instance on every access, unlike Unity, which keeps one shared static
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool stretchWidth { get; set; } = true;
        public float fixedHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; stretchWidth = other.stretchWidth;
            fixedHeight = other.fixedHeight;
        }

        static GUIStyle s_none;
        public static GUIStyle none => s_none ??= new GUIStyle { name = "none" };
        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle toggle { get; set; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle();
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];

        // Custom styles first, then the built-in ones by name; a new empty style if none matches.
        public GUIStyle GetStyle(string styleName)
        {
            if (customStyles != null)
                foreach (var s in customStyles) if (s != null && s.name == styleName) return s;
            foreach (var s in BuiltIn()) if (s != null && s.name == styleName) return s;
            return new GUIStyle();
        }

        GUIStyle[] BuiltIn() => new[] { box, label, button, window, textField, toggle, verticalScrollbar };

        protected override void OnCloned(Object original)
        {
            box = Copy(box); label = Copy(label); button = Copy(button); window = Copy(window); textField = Copy(textField);
            toggle = Copy(toggle); verticalScrollbar = Copy(verticalScrollbar);
            if (customStyles != null)
            {
                var c = new GUIStyle[customStyles.Length];
                for (int i = 0; i < c.Length; i++) c[i] = Copy(customStyles[i]);
                customStyles = c;
            }
        }
        static GUIStyle Copy(GUIStyle s) => s == null ? null : new GUIStyle(s);

        internal static GUISkin CreateDefault()
        {
            var skin = new GUISkin { name = "GameSkin" };
            skin.box = Default("box", new Color(0.8f, 0.8f, 0.8f));
            skin.label = Default("label", new Color(0.9f, 0.9f, 0.9f));
            skin.button = Default("button", new Color(0.9f, 0.9f, 0.9f));
            skin.window = Default("window", Color.white);
            skin.textField = Default("textfield", new Color(0.8f, 0.8f, 0.8f));
            skin.toggle = Default("toggle", new Color(0.9f, 0.9f, 0.9f));
            skin.verticalScrollbar = Default("verticalscrollbar", Color.white);
            skin.hideFlags = HideFlags.HideAndDontSave;
            return skin;
        }

        static GUIStyle Default(string styleName, Color text)
        {
            var s = new GUIStyle { name = styleName, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(2, 2, 2, 2) };
            foreach (var st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal })
            {
                var tex = new Texture2D(1, 1) { name = styleName + " background", hideFlags = HideFlags.HideAndDontSave };
                tex.SetPixel(0, 0, new Color(0.2f, 0.2f, 0.2f, 0.9f));
                st.background = tex;
                st.textColor = text;
            }
            return s;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_default, s_skin;
        internal static GUISkin DefaultSkin => s_default ??= GUISkin.CreateDefault();

        public static GUISkin skin { get => s_skin ? s_skin : DefaultSkin; set => s_skin = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static bool changed { get; set; }
        public static int depth { get; set; }

        /// <summary>
        /// The rect and style are ignored here and nothing is drawn, unlike Unity; only the kind of
        /// control and its text are recorded.
        /// </summary>
        public static void Label(Rect position, string text) => GuiRecorder.Record("label", text, null, null, null);
        public static void Label(Rect position, string text, GUIStyle style) => GuiRecorder.Record("label", text, null, null, null);
        public static void Box(Rect position, string text) => GuiRecorder.Record("box", text, null, null, null);
        public static void Box(Rect position, GUIContent content) => GuiRecorder.Record("box", content);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Record("box", content);
        public static bool Button(Rect position, string text) => GuiRecorder.Button(text, null, null);
        public static bool Button(Rect position, string text, GUIStyle style) => GuiRecorder.Button(text, null, null);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GuiRecorder.Button(content);
        /// <summary>
        /// The image is recorded, but the rect, the scale mode and, in the next method, the texture
        /// coordinates are ignored.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => GuiRecorder.Record("image", null, null, image, null);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => GuiRecorder.Record("image", null, null, image, null);

        /// <summary>
        /// Calls the window function at once and returns clientRect unchanged, unlike Unity, which
        /// runs it later in the GUI pass and may return a moved rect; DragWindow below does
        /// nothing.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GuiRecorder.Record("window", text, null, null, null);
            func?.Invoke(id);
            return clientRect;
        }
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// The size passed in is dropped: each option is empty, unlike Unity's, which carry their
        /// value into layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GuiRecorder.Record("label", text, null, null, null);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Record("label", text, null, null, null);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Record("box", text, null, null, null);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Button(text, null, null);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Button(content);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => GuiRecorder.Button(null, null, image);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GuiRecorder.Toggle(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => GuiRecorder.TextField(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string r = GuiRecorder.TextField(text);
            return r != null && maxLength > 0 && r.Length > maxLength ? r.Substring(0, maxLength) : r;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
            => GuiRecorder.Slider(value, leftValue, rightValue);

        /// <summary>
        /// Layout groups, spaces and scroll views do nothing; BeginScrollView hands back the
        /// position unchanged, so the view never scrolls as it would in Unity.
        /// </summary>
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        internal static float s_nextY;

        // Stacks the requested rects down the screen so successive rects differ.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            // x is always 0 and options are ignored; Unity instead places the rect inside the
            // current layout group.
            var r = new Rect(0f, s_nextY, width, height);
            s_nextY += height;
            return r;
        }
    }
}
