// Stand-in for uGUI graphics (UnityEngine.UI): Graphic/MaskableGraphic, Image, RawImage, Text, masks, mesh effects and
// VertexHelper. Components hold their state; meshes are built only when asked (VertexHelper); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }
    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface IClippable { GameObject gameObject { get; } RectTransform rectTransform { get; } void RecalculateClipping(); void Cull(Rect clipRect, bool validRect); void SetClipRect(Rect value, bool validRect); }
    public interface IMaskable { void RecalculateMasking(); }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour, ICanvasElement
    {
        private static readonly List<Graphic> s_All = new List<Graphic>();
        private Material m_Material;
        private Color m_Color = Color.white;

        public static IReadOnlyList<Graphic> All => s_All;
        public static Material defaultGraphicMaterial => Canvas.GetDefaultCanvasMaterial();

        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get => m_Material != null ? m_Material : defaultMaterial; set => m_Material = value; }
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material materialForRendering => material;
        public virtual Texture mainTexture => Texture2D.whiteTexture;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        /// <summary>
        /// This is the sibling index, unlike Unity, which reports the renderer's absolute depth
        /// across the canvas.
        /// </summary>
        public int depth => transform.GetSiblingIndex();

        protected Graphic() { lock (s_All) s_All.Add(this); }
        protected override void OnDestroy() { lock (s_All) s_All.Remove(this); base.OnDestroy(); }

        public virtual void SetAllDirty() { SetLayoutDirty(); SetVerticesDirty(); SetMaterialDirty(); }
        public virtual void SetLayoutDirty() { }
        /// <summary>
        /// Dirty marks and the dirty callbacks below do nothing, so nothing is queued for rebuild
        /// and registered actions are never called.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetNativeSize() { }
        public virtual void Rebuild(CanvasUpdate update) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        /// <summary>
        /// Every point counts as a hit, unlike Unity, which checks the rect and raycast filters.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => true;
        public Vector2 PixelAdjustPoint(Vector2 point) => point;
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
        public void RegisterDirtyLayoutCallback(UnityAction action) { }
        public void UnregisterDirtyLayoutCallback(UnityAction action) { }
        public void RegisterDirtyVerticesCallback(UnityAction action) { }
        public void UnregisterDirtyVerticesCallback(UnityAction action) { }
        public void RegisterDirtyMaterialCallback(UnityAction action) { }
        public void UnregisterDirtyMaterialCallback(UnityAction action) { }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        /// <summary>
        /// The colour is set at once and duration and ignoreTimeScale are ignored, unlike Unity,
        /// which tweens over the duration; CrossFadeAlpha behaves the same way.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            var c = canvasRenderer.GetColor();
            canvasRenderer.SetColor(new Color(useRGB ? targetColor.r : c.r, useRGB ? targetColor.g : c.g, useRGB ? targetColor.b : c.b, useAlpha ? targetColor.a : c.a));
        }
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);

        /// <summary>Builds the quad of the rect (as uGUI does for a plain graphic), then lets mesh modifiers on the object change it.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect();
            vh.Clear();
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public VertexHelper BuildMesh()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (var m in GetComponents<IMeshModifier>()) m.ModifyMesh(vh);
            return vh;
        }

        /// <summary>Visible in the hierarchy, with no fully transparent canvas group above it.</summary>
        public bool IsShown()
        {
            if (!isActiveAndEnabled) return false;
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g != null && g.enabled && g.alpha <= 0.001f) return false;
                if (g != null && g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public abstract partial class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier
    {
        public class CullStateChangedEvent : UnityEvent<bool> { }
        public CullStateChangedEvent onCullStateChanged { get; set; } = new CullStateChangedEvent();
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void Cull(Rect clipRect, bool validRect) { }
        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
        public virtual void SetClipSoftness(Vector2 clipSoftness) { }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
    }

    public partial class Image : MaskableGraphic, ILayoutElement, ICanvasRaycastFilter
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum OriginHorizontal { Left = 0, Right = 1 }
        public enum OriginVertical { Bottom = 0, Top = 1 }
        public enum Origin90 { BottomLeft = 0, TopLeft = 1, TopRight = 2, BottomRight = 3 }
        public enum Origin180 { Bottom = 0, Left = 1, Top = 2, Right = 3 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        private float m_FillAmount = 1f;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => m_Override ?? sprite; set => m_Override = value; }
        private Sprite m_Override;
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public bool fillCenter { get; set; } = true;
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public float alphaHitTestMinimumThreshold { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool hasBorder => sprite != null && sprite.border.sqrMagnitude > 0f;
        /// <summary>
        /// This divides by a fixed 100, unlike Unity, which divides by the canvas's reference
        /// pixels per unit; for a sprite at 200 per unit it gives 2, so a 64 pixel wide sprite
        /// prefers a width of 32.
        /// </summary>
        public float pixelsPerUnit => sprite != null ? sprite.pixelsPerUnit / 100f : 1f;
        /// <summary>
        /// Image keeps the plain quad from Graphic, so type, fill and sprite-mesh settings never
        /// change the built mesh.
        /// </summary>
        public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : base.mainTexture;

        public override void SetNativeSize()
        {
            if (overrideSprite == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = overrideSprite.rect.size / pixelsPerUnit;
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float preferredWidth => overrideSprite != null ? overrideSprite.rect.width / pixelsPerUnit : 0;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => overrideSprite != null ? overrideSprite.rect.height / pixelsPerUnit : 0;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        /// <summary>
        /// This always returns true, unlike Unity, which tests sprite alpha when
        /// alphaHitTestMinimumThreshold is above zero.
        /// </summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera) => true;
    }

    public partial class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture != null ? texture : base.mainTexture;
        public override void SetNativeSize()
        {
            if (texture == null) return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(texture.width * uvRect.width, texture.height * uvRect.height);
        }
    }

    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }

    public partial class Text : MaskableGraphic, ILayoutElement
    {
        private string m_Text = "";
        public virtual string text { get => m_Text; set { m_Text = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        /// <summary>
        /// The font is ignored and a fixed advance is used instead: "Hello" at size 14 prefers 5 ×
        /// 14 × 0.5 = 35 wide, and one line is 14 × 1.2 = 16.8 tall.
        /// </summary>
        public virtual float preferredWidth => TextMetrics.Width(text, fontSize);
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float preferredHeight => TextMetrics.Height(text, fontSize, horizontalOverflow == HorizontalWrapMode.Wrap ? rectTransform.rect.width : 0f, lineSpacing);
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
    }

    /// <summary>Fixed-advance text measure shared by the text stand-ins: a glyph is 0.5 em wide, a line 1.2 em tall.</summary>
    public static class TextMetrics
    {
        public const float Advance = 0.5f;
        public const float LineHeight = 1.2f;

        public static string StripTags(string s) => string.IsNullOrEmpty(s) ? "" : System.Text.RegularExpressions.Regex.Replace(s, "<[^<>]*>", "");

        public static float Width(string text, float fontSize)
        {
            var lines = StripTags(text).Split('\n');
            return lines.Length == 0 ? 0 : lines.Max(l => l.Length) * fontSize * Advance;
        }

        public static int LineCount(string text, float fontSize, float wrapWidth)
        {
            var lines = StripTags(text).Split('\n');
            if (wrapWidth <= 0) return lines.Length;
            int perLine = Math.Max(1, (int)(wrapWidth / (fontSize * Advance)));
            int count = 0;
            foreach (var l in lines) count += Math.Max(1, (l.Length + perLine - 1) / perLine);
            return count;
        }

        public static float Height(string text, float fontSize, float wrapWidth, float spacing = 1f)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return LineCount(text, fontSize, wrapWidth) * fontSize * LineHeight * spacing;
        }
    }

    public partial class Mask : UIBehaviour, IMaterialModifier
    {
        public bool showMaskGraphic { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Graphic graphic => GetComponent<Graphic>();
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        /// <summary>
        /// The base material comes back unchanged, unlike Unity, which returns a stencil material
        /// for masking; RectMask2D below also clips nothing.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
    }

    public partial class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public Rect canvasRect => rectTransform.rect;
        public RectTransform rectTransform => transform as RectTransform;
        public void AddClippable(IClippable clippable) { }
        public void RemoveClippable(IClippable clippable) { }
        public void PerformClipping() { }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract partial class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public virtual void ModifyMesh(Mesh mesh) { }
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public partial class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// No shadow vertices are added, unlike Unity, which copies the mesh offset by
        /// effectDistance; Outline and PositionAsUV1 also leave the mesh as it is.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public partial class Outline : Shadow { }
    public partial class PositionAsUV1 : BaseMeshEffect { public override void ModifyMesh(VertexHelper vh) { } }

    public partial class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_Verts = new List<UIVertex>();
        private readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }
        public VertexHelper(Mesh m)
        {
            var pos = m.vertices; var uv = m.uv; var col = m.colors32;
            for (int i = 0; i < pos.Length; i++)
                m_Verts.Add(new UIVertex { position = pos[i], uv0 = i < uv.Length ? (Vector4)uv[i] : Vector4.zero, color = i < col.Length ? col[i] : new Color32(255, 255, 255, 255) });
            m_Indices.AddRange(m.triangles);
        }

        public int currentVertCount => m_Verts.Count;
        public int currentIndexCount => m_Indices.Count;

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void Dispose() => Clear();
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_Verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, normal = Vector3.back, tangent = new Vector4(1, 0, 0, -1) });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector3 normal, Vector4 tangent) => m_Verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, normal = normal, tangent = tangent });
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0, Vector4 uv1, Vector4 uv2, Vector4 uv3, Vector3 normal, Vector4 tangent) => m_Verts.Add(new UIVertex { position = position, color = color, uv0 = uv0, uv1 = uv1, uv2 = uv2, uv3 = uv3, normal = normal, tangent = tangent });
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = m_Verts.Count;
            for (int i = 0; i < 4; i++) m_Verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int start = m_Verts.Count;
            m_Verts.AddRange(verts);
            if (indices != null) m_Indices.AddRange(indices.Select(i => i + start));
        }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = m_Verts.Count;
            m_Verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }
        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (var i in m_Indices) stream.Add(m_Verts[i]);
        }
        public void FillMesh(Mesh mesh)
        {
            // Only positions, colours, first UVs and triangles reach the mesh, unlike Unity, which
            // also writes the other UV channels, normals and tangents.
            mesh.Clear();
            mesh.vertices = m_Verts.Select(v => v.position).ToArray();
            mesh.colors32 = m_Verts.Select(v => v.color).ToArray();
            mesh.uv = m_Verts.Select(v => (Vector2)v.uv0).ToArray();
            mesh.triangles = m_Indices.ToArray();
            mesh.RecalculateBounds();
        }
    }
}
