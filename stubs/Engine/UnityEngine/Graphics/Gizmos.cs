// Stand-in for UnityEngine.Gizmos, GUI/GUILayout/GUIStyle/GUIContent and Cursor: editor and immediate-mode drawing
// is accepted and discarded (nothing is displayed).
using System;

namespace UnityEngine
{
    public static partial class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawRay(Ray r) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale) { }
        public static void DrawWireMesh(Mesh mesh, Vector3 position, Quaternion rotation, Vector3 scale) { }
        public static void DrawIcon(Vector3 center, string name) { }
        public static void DrawFrustum(Vector3 center, float fov, float maxRange, float minRange, float aspect) { }
    }

    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public partial class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
    }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public partial class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            // Copies only font size and style, alignment, wrapping, rich text and the normal
            // state. Hover, active, padding, margin and font keep fresh defaults, whereas Unity's
            // copy constructor copies every property.
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            // Estimates size with no font: each character is half the font size wide and a line is
            // 1.2 sizes tall. So 10 characters at the default 13 give 65 by 15.6, while Unity
            // measures the real glyphs.
            return new Vector2((content?.text?.Length ?? 0) * size * 0.5f, size * 1.2f);
        }
        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;
    }

    public partial class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
        public GUIStyle textArea { get; set; } = new GUIStyle();
        public GUIStyle window { get; set; } = new GUIStyle();
        public Font font { get; set; }
    }

    public static partial class GUI
    {
        private static GUISkin s_Skin;
        public static GUISkin skin { get => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => s_Skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void Label(Rect position, string text) => ImGuiSource.Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => ImGuiSource.Label(text);
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static bool Button(Rect position, string text) => ImGuiSource.Button(text);
        public static bool Button(Rect position, string text, GUIStyle style) => ImGuiSource.Button(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        /// <summary>
        /// Returns the text unchanged, so no typing ever reaches the caller, unlike Unity, which
        /// returns the edited string.
        /// </summary>
        public static string TextField(Rect position, string text) => text;
        public static bool Toggle(Rect position, bool value, string text) => value;
    }

    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public static partial class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => ImGuiSource.Label(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => ImGuiSource.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => ImGuiSource.Button(text);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }

    public sealed class GUILayoutOption { }

    public static partial class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public partial class Font : Object
    {
        public int fontSize { get; set; } = 16;
        public bool dynamic => true;
        private Material m_Material;
        /// <summary>The glyph atlas material (every font has one).</summary>
        public Material material { get => m_Material ??= new Material(Shader.Find("GUI/Text Shader")) { name = name }; set => m_Material = value; }
        public string[] fontNames { get; set; } = Array.Empty<string>();
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
        /// <summary>
        /// Always empty here, while Unity lists the fonts installed on the system.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => Array.Empty<string>();
        public void RequestCharactersInTexture(string characters) { }
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool HasCharacter(char c) => true;
        /// <summary>Fixed-advance glyph metrics: half the font size wide, the full size tall.</summary>
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            int s = size > 0 ? size : fontSize;
            // Every character succeeds with fixed metrics even without RequestCharactersInTexture,
            // where Unity returns false for glyphs not yet in the texture. Size 13 gives advance 7
            // and a 7 by 13 box.
            info = new CharacterInfo { index = ch, size = s, style = style, advance = Mathf.CeilToInt(s * 0.5f), minX = 0, maxX = Mathf.CeilToInt(s * 0.5f), minY = 0, maxY = s };
            return true;
        }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);
        public bool GetCharacterInfo(char ch, out CharacterInfo info) => GetCharacterInfo(ch, out info, 0, FontStyle.Normal);
    }

    public struct CharacterInfo
    {
        public int index, size, advance, minX, maxX, minY, maxY;
        public FontStyle style;
        public int glyphWidth => maxX - minX;
        public int glyphHeight => maxY - minY;
        public int bearing => minX;
        public Vector2 uvBottomLeft, uvBottomRight, uvTopLeft, uvTopRight;
    }
}
