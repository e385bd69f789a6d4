// Stand-in for the uGUI layout system (UnityEngine.UI): layout elements report min/preferred/flexible sizes; layout
// groups stack their children; ContentSizeFitter and AspectRatioFitter size their rect when a rebuild is forced.
// CanvasScaler and GraphicRaycaster: scale factor from the reference resolution; raycasts against graphic rects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float minHeight { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float flexibleHeight { get; set; } = -1;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        protected RectTransform rectTransform => transform as RectTransform;
        protected List<RectTransform> rectChildren => Enumerable.Range(0, transform.childCount).Select(i => transform.GetChild(i) as RectTransform)
            .Where(c => c != null && c.gameObject.activeInHierarchy && !(c.GetComponent<ILayoutIgnorer>()?.ignoreLayout ?? false)).ToList();
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => padding.horizontal;
        public virtual float preferredWidth => padding.horizontal;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => padding.vertical;
        public virtual float preferredHeight => padding.vertical;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        /// <summary>
        /// Empty in this stub, unlike uGUI, where a property change on a layout group marks its
        /// layout for rebuild.
        /// </summary>
        protected void SetDirty() { }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
        protected abstract bool IsVertical { get; }

        private float Along(RectTransform c) => IsVertical ? LayoutUtility.GetPreferredHeight(c) : LayoutUtility.GetPreferredWidth(c);
        private float Across(RectTransform c) => IsVertical ? LayoutUtility.GetPreferredWidth(c) : LayoutUtility.GetPreferredHeight(c);

        public override float preferredWidth => IsVertical
            ? padding.horizontal + (rectChildren.Count == 0 ? 0 : rectChildren.Max(Across))
            : padding.horizontal + rectChildren.Sum(Along) + spacing * Math.Max(0, rectChildren.Count - 1);
        public override float preferredHeight => IsVertical
            ? padding.vertical + rectChildren.Sum(Along) + spacing * Math.Max(0, rectChildren.Count - 1)
            : padding.vertical + (rectChildren.Count == 0 ? 0 : rectChildren.Max(Across));
        /// <summary>
        /// Min sizes here equal the preferred sizes, whereas uGUI sums and maxes the children's own
        /// min sizes separately.
        /// </summary>
        public override float minWidth => preferredWidth;
        public override float minHeight => preferredHeight;

        /// <summary>Stacks the children from the top-left corner, sized to their preferred sizes where the group controls them.</summary>
        public override void SetLayoutHorizontal() => Arrange();
        public override void SetLayoutVertical() => Arrange();
        /// <summary>
        /// Unlike uGUI, this arrangement ignores childAlignment, flexible sizes and the childScale
        /// flags, and it always pins children to the top-left corner. Force-expand only stretches
        /// the cross axis here; extra space along the stacking axis is never shared out.
        /// </summary>
        private void Arrange()
        {
            var r = rectTransform.rect;
            float pos = IsVertical ? padding.top : padding.left;
            var children = reverseArrangement ? Enumerable.Reverse(rectChildren).ToList() : rectChildren;
            foreach (var c in children)
            {
                float w = childControlWidth ? LayoutUtility.GetPreferredWidth(c) : c.rect.width;
                float h = childControlHeight ? LayoutUtility.GetPreferredHeight(c) : c.rect.height;
                if (IsVertical && childControlWidth && childForceExpandWidth) w = r.width - padding.horizontal;
                if (!IsVertical && childControlHeight && childForceExpandHeight) h = r.height - padding.vertical;
                c.anchorMin = c.anchorMax = new Vector2(0f, 1f);
                c.sizeDelta = new Vector2(w, h);
                float x = IsVertical ? padding.left : pos;
                float y = IsVertical ? pos : padding.top;
                c.anchoredPosition = new Vector2(x + w * c.pivot.x, -(y + h * (1f - c.pivot.y)));
                pos += (IsVertical ? h : w) + spacing;
            }
        }
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool IsVertical => false; }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { protected override bool IsVertical => true; }

    public partial class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft = 0, UpperRight = 1, LowerLeft = 2, LowerRight = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Constraint { Flexible = 0, FixedColumnCount = 1, FixedRowCount = 2 }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
        /// <summary>
        /// A fixed row count falls through to the width-based column count here, unlike uGUI, which
        /// derives the columns from the row count. The grid also has no arranging override, so its
        /// cells are never placed.
        /// </summary>
        private int Columns => constraint == Constraint.FixedColumnCount ? Math.Max(1, constraintCount)
            : Math.Max(1, (int)((rectTransform.rect.width - padding.horizontal + spacing.x) / (cellSize.x + spacing.x)));
        public override float preferredWidth => padding.horizontal + Columns * cellSize.x + (Columns - 1) * spacing.x;
        public override float preferredHeight
        {
            get
            {
                int rows = (rectChildren.Count + Columns - 1) / Columns;
                return padding.vertical + rows * cellSize.y + Math.Max(0, rows - 1) * spacing.y;
            }
        }
    }

    public partial class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
        public virtual void SetLayoutHorizontal()
        {
            var rt = (RectTransform)transform;
            if (horizontalFit == FitMode.Unconstrained) return;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, horizontalFit == FitMode.MinSize ? LayoutUtility.GetMinWidth(rt) : LayoutUtility.GetPreferredWidth(rt));
        }
        public virtual void SetLayoutVertical()
        {
            var rt = (RectTransform)transform;
            if (verticalFit == FitMode.Unconstrained) return;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, verticalFit == FitMode.MinSize ? LayoutUtility.GetMinHeight(rt) : LayoutUtility.GetPreferredHeight(rt));
        }
    }

    public partial class AspectRatioFitter : UIBehaviour, ILayoutSelfController
    {
        public enum AspectMode { None = 0, WidthControlsHeight = 1, HeightControlsWidth = 2, FitInParent = 3, EnvelopeParent = 4 }
        private AspectMode m_Mode;
        private float m_Ratio = 1f;
        public AspectMode aspectMode { get => m_Mode; set { m_Mode = value; Apply(); } }
        public float aspectRatio { get => m_Ratio; set { m_Ratio = value; Apply(); } }
        public bool IsComponentValidOnObject() => true;
        public bool IsAspectModeValid() => true;
        public virtual void SetLayoutHorizontal() { }
        public virtual void SetLayoutVertical() { }
        protected override void OnEnable() => Apply();
        /// <summary>
        /// Runs only when the mode or ratio is set or on enable, whereas uGUI also refits when the
        /// rect or its parent changes size.
        /// </summary>
        private void Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null || m_Ratio <= 0) return;
            var parent = rt.parent as RectTransform;
            var ps = parent != null ? parent.rect.size : new Vector2(Screen.width, Screen.height);
            switch (m_Mode)
            {
                case AspectMode.WidthControlsHeight: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / m_Ratio); break;
                case AspectMode.HeightControlsWidth: rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * m_Ratio); break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    bool fitWidth = (ps.x / ps.y > m_Ratio) == (m_Mode == AspectMode.EnvelopeParent);
                    var size = fitWidth ? new Vector2(ps.x, ps.x / m_Ratio) : new Vector2(ps.y * m_Ratio, ps.y);
                    rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - ps;
                    break;
            }
        }
    }

    public static partial class LayoutUtility
    {
        private static float Get(RectTransform rect, Func<ILayoutElement, float> f, float fallback)
        {
            if (rect == null) return 0;
            float best = fallback;
            int priority = int.MinValue;
            foreach (var e in rect.GetComponents<ILayoutElement>())
            {
                if (e is Behaviour b && !b.isActiveAndEnabled) continue;
                float v = f(e);
                if (v < 0) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; best = v; }
                else if (e.layoutPriority == priority && v > best) best = v;
            }
            return best;
        }
        public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth, 0);
        public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight, 0);
        public static float GetPreferredWidth(RectTransform rect) => Math.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0));
        public static float GetPreferredHeight(RectTransform rect) => Math.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleWidth(RectTransform rect) => Get(rect, e => e.flexibleWidth, 0);
        public static float GetFlexibleHeight(RectTransform rect) => Get(rect, e => e.flexibleHeight, 0);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
    }

    public partial class LayoutRebuilder
    {
        /// <summary>Runs the layout controllers under the rect, children first, horizontal then vertical.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            // Unlike uGUI, this rebuild never calls CalculateLayoutInputHorizontal or
            // CalculateLayoutInputVertical on layout elements before the controllers run.
            foreach (var horizontal in new[] { true, false })
                foreach (var c in layoutRoot.GetComponentsInChildren<ILayoutController>().Reverse())
                {
                    if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                    if (horizontal) c.SetLayoutHorizontal(); else c.SetLayoutVertical();
                }
        }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        /// <summary>The scale the canvas gets for the current screen, as uGUI computes it.</summary>
        public float ComputedScaleFactor
        {
            get
            {
                switch (uiScaleMode)
                {
                    case ScaleMode.ScaleWithScreenSize:
                        float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
                        return screenMatchMode switch
                        {
                            ScreenMatchMode.Expand => Mathf.Min(w, h),
                            ScreenMatchMode.Shrink => Mathf.Max(w, h),
                            _ => Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight))
                        };
                    case ScaleMode.ConstantPhysicalSize:
                        // Always divides by 72, treating physicalUnit as points, whereas uGUI
                        // converts the target DPI from the chosen unit and also uses
                        // defaultSpriteDPI.
                        return (Screen.dpi > 0 ? Screen.dpi : fallbackScreenDPI) / 72f;
                    default:
                        return scaleFactor;
                }
            }
        }

        protected virtual void Update() => Handle();
        protected override void OnEnable() => Handle();
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            // Only root canvases get a scale here, and only the scale factor is set, whereas uGUI
            // also sets referencePixelsPerUnit and handles world-space canvases through
            // dynamicPixelsPerUnit.
            if (canvas != null && canvas.isRootCanvas) canvas.scaleFactor = ComputedScaleFactor;
        }
    }

    public partial class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; } = -1;
        public override Camera eventCamera => GetComponent<Canvas>()?.worldCamera;
        public override int sortOrderPriority => GetComponent<Canvas>()?.sortingOrder ?? 0;

        /// <summary>Raycast-target graphics under this canvas whose rect holds the point, not hidden or blocked by a canvas group.</summary>
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            int order = canvas != null ? canvas.sortingOrder : 0;
            var found = new List<Graphic>();
            foreach (var g in GetComponentsInChildren<Graphic>())
            {
                if (!g.raycastTarget || !g.IsShown() || !BlocksRaycasts(g)) continue;
                var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, cam)) continue;
                found.Add(g);
            }
            // Depth is hierarchy order from GetComponentsInChildren, unlike uGUI, which sorts hits
            // by graphic depth. This stub also ignores blockingObjects and ignoreReversedGraphics
            // and skips each graphic's own Raycast check.
            int depth = 0;
            foreach (var g in found)
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = depth++, sortingOrder = order, screenPosition = eventData.position });
        }

        private static bool BlocksRaycasts(Graphic g)
        {
            for (var t = g.transform; t != null; t = t.parent)
            {
                var cg = t.GetComponent<CanvasGroup>();
                if (cg != null && cg.enabled && !cg.blocksRaycasts) return false;
                if (cg != null && cg.ignoreParentGroups) break;
            }
            return true;
        }
    }
}
