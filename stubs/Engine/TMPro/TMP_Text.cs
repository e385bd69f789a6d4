// Stand-in for TextMesh Pro (TMPro): text components holding their text and style; sizes are measured with the
// fixed-advance metrics of the uGUI text stand-in (a glyph 0.5 em wide, a line 1.2 em tall). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextRenderFlags { DontRender = 0, Render = 255 }

    public abstract partial class TMP_Asset : ScriptableObject
    {
        public int instanceID => GetInstanceID();
        public int hashCode { get; set; }
        public Material material { get; set; }
    }

    public partial class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public Font sourceFontFile { get; set; }
        public FaceInfo faceInfo { get; set; } = new FaceInfo();
        public bool HasCharacter(char character) => true;
        public bool HasCharacters(string text) => true;
        public bool HasCharacters(string text, out List<char> missingCharacters) { missingCharacters = new List<char>(); return true; }
        public void ClearFontAssetData(bool setAtlasSizeToZero = false) { }
        public static TMP_FontAsset CreateFontAsset(Font font) => font == null ? null : new TMP_FontAsset { name = font.name, sourceFontFile = font };
    }

    public partial class FaceInfo
    {
        public string familyName { get; set; } = "";
        public float pointSize { get; set; } = 90f;
        public float lineHeight { get; set; } = 108f;
        public float ascentLine { get; set; } = 80f;
        public float descentLine { get; set; } = -20f;
        public float baseline { get; set; }
    }

    public partial class TMP_SpriteAsset : TMP_Asset
    {
        public List<TMP_SpriteAsset> fallbackSpriteAssets { get; set; } = new List<TMP_SpriteAsset>();
        public Texture spriteSheet { get; set; }
    }

    public partial class TMP_StyleSheet : ScriptableObject { }

    public partial class TMP_Settings : ScriptableObject
    {
        public static TMP_Settings instance { get; } = CreateInstance<TMP_Settings>();
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
        public static List<TMP_Asset> emojiFallbackTextAssets { get; set; } = new List<TMP_Asset>();
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static float defaultFontSize { get; set; } = 36f;
        public static bool enableEmojiSupport { get; set; } = true;
        public static bool matchMaterialPreset { get; set; } = true;
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public bool isVisible;
        public float pointSize;
        public Vector3 topLeft, bottomLeft, topRight, bottomRight;
        public float origin, xAdvance, ascender, descender, baseLine;
        public Color32 color;
        public int materialReferenceIndex, vertexIndex;
    }

    public struct TMP_LineInfo
    {
        public int characterCount, visibleCharacterCount, firstCharacterIndex, lastCharacterIndex, firstVisibleCharacterIndex, lastVisibleCharacterIndex;
        public float length, lineHeight, ascender, descender, baseline, width;
    }

    public struct TMP_WordInfo
    {
        public int firstCharacterIndex, lastCharacterIndex, characterCount;
        public string GetWord() => "";
    }

    public struct TMP_LinkInfo
    {
        public int linkIdFirstCharacterIndex, linkIdLength, linkTextfirstCharacterIndex, linkTextLength;
        public string GetLinkID() => "";
        public string GetLinkText() => "";
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Color32[] colors32;
        public Vector4[] uvs0;
    }

    public partial class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spriteCount, spaceCount, wordCount, linkCount, lineCount, pageCount, materialCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_WordInfo[] wordInfo = Array.Empty<TMP_WordInfo>();
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
        public TMP_LineInfo[] lineInfo = Array.Empty<TMP_LineInfo>();
        public TMP_MeshInfo[] meshInfo = Array.Empty<TMP_MeshInfo>();
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void ClearMeshInfo(bool updateMesh) { }
        public TMP_MeshInfo[] CopyMeshInfoVertexData() => meshInfo;
    }

    public interface ITextPreprocessor { string PreprocessText(string text); }

    public abstract partial class TMP_Text : MaskableGraphic, ILayoutElement
    {
        private string m_Text = "";
        private float m_FontSize = 36f;
        private TMP_TextInfo m_TextInfo;

        public virtual string text { get => m_Text; set { m_Text = value ?? ""; havePropertiesChanged = true; } }
        public TMP_FontAsset font { get; set; }
        public virtual Material fontSharedMaterial { get; set; }
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public virtual Material[] fontSharedMaterials { get; set; } = Array.Empty<Material>();
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get => m_FontSize; set { m_FontSize = value; havePropertiesChanged = true; } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool enableVertexGradient { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public bool isRightToLeftText { get; set; }
        public bool emojiFallbackSupport { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public float wordWrappingRatios { get; set; } = 0.4f;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public bool autoSizeTextContainer { get; set; }
        public bool isOverlay { get; set; }
        public bool extraPadding { get; set; }
        public bool havePropertiesChanged { get; set; }
        public bool isVolumetricText { get; set; }
        public ITextPreprocessor textPreprocessor { get; set; }
        public TMP_Text linkedTextComponent { get; set; }
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public Mesh mesh { get; } = new Mesh();

        public static event Func<int, string, TMP_FontAsset> OnFontAssetRequest;
        public static event Func<int, string, TMP_SpriteAsset> OnSpriteAssetRequest;
        public event Action<TMP_TextInfo> OnPreRenderText;

        private float WrapWidth => enableWordWrapping ? Mathf.Max(0f, rectTransform.rect.width - margin.x - margin.z) : 0f;
        private string Visible => TextMetrics.StripTags(text);

        public float preferredWidth => TextMetrics.Width(text, fontSize) + margin.x + margin.z;
        public float preferredHeight => TextMetrics.Height(text, fontSize, WrapWidth) + margin.y + margin.w;
        public float flexibleWidth => -1;
        public float flexibleHeight => -1;
        public float minWidth => 0;
        public float minHeight => 0;
        public float renderedWidth => Mathf.Min(preferredWidth, rectTransform.rect.width);
        public float renderedHeight => preferredHeight;
        public int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public bool isTextOverflowing => preferredHeight > rectTransform.rect.height + 0.01f;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(renderedWidth, renderedHeight, 0));
        public Bounds textBounds => bounds;

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(text, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float wrap = enableWordWrapping && !float.IsInfinity(width) ? width - margin.x - margin.z : 0f;
            return new Vector2(
                Mathf.Min(TextMetrics.Width(text, fontSize), wrap > 0 ? wrap : float.PositiveInfinity) + margin.x + margin.z,
                TextMetrics.Height(text, fontSize, wrap) + margin.y + margin.w);
        }
        public TMP_TextInfo GetTextInfo(string text) { var saved = m_Text; m_Text = text ?? ""; var info = textInfo; m_Text = saved; m_TextInfo = null; return info; }
        public string GetParsedText() => Visible;

        /// <summary>Per-character and per-line layout from the fixed-advance measure, rebuilt on each read after a change.</summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_TextInfo != null && !havePropertiesChanged) return m_TextInfo;
                var visible = Visible;
                var info = new TMP_TextInfo(this) { characterCount = visible.Length };
                info.characterInfo = new TMP_CharacterInfo[Math.Max(8, visible.Length)];
                float adv = fontSize * TextMetrics.Advance, lh = fontSize * TextMetrics.LineHeight;
                float wrap = WrapWidth;
                int perLine = wrap > 0 ? Math.Max(1, (int)(wrap / adv)) : int.MaxValue;
                int line = 0, col = 0;
                var lines = new List<TMP_LineInfo> { new TMP_LineInfo { firstCharacterIndex = 0 } };
                for (int i = 0; i < visible.Length; i++)
                {
                    char ch = visible[i];
                    if (ch == '\n' || col >= perLine)
                    {
                        var l = lines[line]; l.lastCharacterIndex = i - 1; l.characterCount = i - l.firstCharacterIndex; lines[line] = l;
                        line++; col = 0;
                        lines.Add(new TMP_LineInfo { firstCharacterIndex = ch == '\n' ? i + 1 : i, lineHeight = lh });
                        if (ch == '\n') { info.characterInfo[i] = new TMP_CharacterInfo { character = ch, index = i, lineNumber = line - 1 }; continue; }
                    }
                    float x0 = col * adv, y0 = -line * lh;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = ch, index = i, lineNumber = line, isVisible = !char.IsWhiteSpace(ch), pointSize = fontSize,
                        topLeft = new Vector3(x0, y0), topRight = new Vector3(x0 + adv, y0), bottomLeft = new Vector3(x0, y0 - lh), bottomRight = new Vector3(x0 + adv, y0 - lh),
                        origin = x0, xAdvance = x0 + adv, ascender = y0, descender = y0 - lh, baseLine = y0 - fontSize, color = color
                    };
                    col++;
                }
                var last = lines[line]; last.lastCharacterIndex = visible.Length - 1; last.characterCount = visible.Length - last.firstCharacterIndex; lines[line] = last;
                info.lineInfo = lines.ToArray();
                info.lineCount = visible.Length == 0 ? 0 : lines.Count;
                info.wordCount = visible.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
                info.spaceCount = visible.Count(c => c == ' ');
                m_TextInfo = info;
                havePropertiesChanged = false;
                return info;
            }
        }

        public void ForceMeshUpdate() => ForceMeshUpdate(false, false);
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            if (enableAutoSizing) AutoSize();
            havePropertiesChanged = true;
            _ = textInfo;
            OnPreRenderText?.Invoke(m_TextInfo);
        }

        /// <summary>Largest size between fontSizeMin and fontSizeMax at which the text fits the rect (as TMP auto-size).</summary>
        private void AutoSize()
        {
            var r = rectTransform.rect;
            float size = fontSizeMax;
            while (size > fontSizeMin)
            {
                float w = TextMetrics.Width(text, size), h = TextMetrics.Height(text, size, enableWordWrapping ? r.width : 0f);
                if ((enableWordWrapping || w <= r.width) && h <= r.height) break;
                size -= 1f;
            }
            m_FontSize = Mathf.Max(size, fontSizeMin);
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();
        public void SetCharArray(char[] sourceText) => text = sourceText == null ? "" : new string(sourceText);
        public void SetCharArray(char[] sourceText, int start, int length) => text = sourceText == null ? "" : new string(sourceText, start, length);
        /// <summary>TMP's numeric format: {n} or {n:d} with d decimal places.</summary>
        private static string Format(string s, params float[] args)
        {
            var net = System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\{(\d)(?::(\d))?\}", m => "{" + m.Groups[1].Value + (m.Groups[2].Success ? ":F" + m.Groups[2].Value : "") + "}");
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, net, args.Select(a => (object)a).ToArray()); }
            catch (FormatException) { return s; }
        }

        public void UpdateMeshPadding() { }
        public void UpdateVertexData() { }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public void UpdateGeometry(Mesh mesh, int index) { }
        public void ClearMesh() { }
        public void ClearMesh(bool uploadGeometry) { }
        public void ComputeMarginSize() { }
        public override void SetAllDirty() => havePropertiesChanged = true;
        public override void SetVerticesDirty() => havePropertiesChanged = true;
        public override void SetLayoutDirty() => havePropertiesChanged = true;
    }

    [Flags] public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text
    {
        public Renderer renderer => GetComponent<Renderer>();
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
    }

    public partial class TMP_SubMeshUI : MaskableGraphic { }
}
