/*
 * Sizes a RectTransform against its parent and root canvas, in edit mode as well as play mode.
 * OnEnable caches the root canvas's CanvasScaler and rect, then runs the height and width passes
 * once. LateUpdate reruns the height pass when the parent height or the measured content height
 * changes, and runs the width pass every frame. The height pass centres the panel vertically and
 * clamps its height. The width pass either sets symmetric anchors or gives the panel a fixed,
 * centred, content-driven width.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel that caps its height to a maximum and works like Popup: same responsive width (desktop/mobile %) and height logic.
/// Attach to a panel that should have max height + responsive width (e.g. Popup, personality-menu-panel).
/// </summary>
[RequireComponent(typeof(RectTransform))]
[ExecuteAlways]
public class MaxHeightPanel : MonoBehaviour
{
    [Header("Height")]
    [Tooltip("Maximum height the panel can be")]
    public float maxHeight = 1500f;

    [Tooltip("Padding from parent edges")]
    public float padding = 64f;

    [Tooltip("When false, height logic is skipped (use with enableResponsiveWidth for width-only panels like Popup)")]
    public bool useHeightBehavior = true;

    [Tooltip("When true, panel shrinks to fit layout content when it's smaller than viewport")]
    public bool shrinkToContent = false;

    [Tooltip("When shrinkToContent is true, measure this rect's preferred height (e.g. ScrollRect Content). If null, uses self.")]
    public RectTransform contentToMeasure;

    [Header("Responsive Width")]
    [Tooltip("Width as fraction of parent (0.5 = 50%) on desktop/wide screens")]
    [Range(0.1f, 1f)]
    public float desktopWidthPercent = 0.5f;

    [Tooltip("Width as fraction of parent (0.9 = 90%) on mobile/narrow screens")]
    [Range(0.1f, 1f)]
    public float mobileWidthPercent = 0.9f;

    [Tooltip("Screen width in pixels below which mobile width is used")]
    public float widthBreakpoint = 600f;

    [Header("Scale Clamper Adjustment")]
    [Tooltip("When UIScaleClamper has set the canvas to mobile (reference resolution small), max width is multiplied by this so the panel fits. 1 = no change, 0.9 = 10%% margin.")]
    [Range(0.5f, 1f)]
    public float mobileScaleMargin = 0.9f;

    [Tooltip("Reference width below which mobile/tablet layout is used when scale clamper is active (mobile ~1080, tablet ~1296, desktop ~1944)")]
    public float mobileReferenceThreshold = 1400f;

    [Tooltip("When true, panel width adapts: desktop percent on wide screens, mobile percent below breakpoint")]
    public bool enableResponsiveWidth = false;

    [Tooltip("When true, panel width shrinks to content (use preferred size). Max width still respects desktop/mobile percent.")]
    public bool contentDrivenWidth = false;

    [Tooltip("Min width when contentDrivenWidth is true")]
    public float contentMinWidth = 280f;

    /// <summary>
    /// Set only in Awake, so parentRect keeps pointing at the parent the panel had at that time.
    /// </summary>
    RectTransform rect;
    RectTransform parentRect;
    RectTransform rootCanvasRect;
    CanvasScaler cachedScaler;
    /// <summary>
    /// Results of the last height pass, which LateUpdate compares against to decide whether to
    /// recompute.
    /// </summary>
    float lastParentHeight;
    float lastPreferredHeight;
    /// <summary>
    /// Starts at -1, which no valid percent can equal, so the first anchor-mode width pass always
    /// writes anchors.
    /// </summary>
    float lastWidthPercent = -1f;

    void Awake()
    {
        rect = GetComponent<RectTransform>();
        parentRect = transform.parent as RectTransform;
    }

    void OnEnable()
    {
        var canvas = GetComponentInParent<Canvas>();
        // Without a parent canvas both caches are cleared, and the width pass falls back to the
        // parent rect or Screen.width.
        if (canvas != null && canvas.rootCanvas != null)
        {
            cachedScaler = canvas.rootCanvas.GetComponent<CanvasScaler>();
            rootCanvasRect = cachedScaler != null
                ? cachedScaler.GetComponent<RectTransform>()
                : canvas.rootCanvas.GetComponent<RectTransform>();
        }
        else
        {
            cachedScaler = null;
            rootCanvasRect = null;
        }
        if (useHeightBehavior)
            UpdateHeight();
        if (enableResponsiveWidth)
            UpdateWidth();
    }

    void LateUpdate()
    {
        if (rect == null)
            return;

        bool needsUpdate = false;

        if (useHeightBehavior && parentRect != null)
        {
            float currentParentHeight = parentRect.rect.height;
            // Content height is measured only when shrinkToContent is on, from contentToMeasure if
            // set, otherwise from the panel itself.
            RectTransform measureRect = shrinkToContent && contentToMeasure != null ? contentToMeasure : rect;
            float currentPreferredHeight = shrinkToContent
                ? LayoutUtility.GetPreferredHeight(measureRect)
                : float.MaxValue;

            if (!Mathf.Approximately(currentParentHeight, lastParentHeight) ||
                !Mathf.Approximately(currentPreferredHeight, lastPreferredHeight))
                needsUpdate = true;
        }

        if (needsUpdate && useHeightBehavior)
            UpdateHeight();
        if (enableResponsiveWidth)
            UpdateWidth();
    }

    /// <summary>
    /// Updates the height based on parent container and max height.
    /// Anchors vertically at the center.
    /// </summary>
    void UpdateHeight()
    {
        if (!useHeightBehavior || parentRect == null)
            return;

        lastParentHeight = parentRect.rect.height;
        // Padding is subtracted once from the total, not per edge, and a parent shorter than the
        // padding gives 0 rather than a negative height. Example: parent 1200 minus padding 64
        // gives 1136, and min(1500, 1136) is 1136. With shrinkToContent and a preferred height of
        // 800, the result is 800.
        float availableHeight = lastParentHeight - padding;
        float clampedHeight = Mathf.Min(maxHeight, Mathf.Max(0f, availableHeight));

        if (shrinkToContent)
        {
            RectTransform measureRect = contentToMeasure != null ? contentToMeasure : rect;
            lastPreferredHeight = LayoutUtility.GetPreferredHeight(measureRect);
            clampedHeight = Mathf.Min(clampedHeight, lastPreferredHeight);
        }

        // Anchor vertically at center
        if (!Mathf.Approximately(rect.anchorMin.y, 0.5f) || !Mathf.Approximately(rect.anchorMax.y, 0.5f))
        {
            // Only the y anchors are forced to the centre, so sizeDelta.y becomes the panel's
            // absolute height. The x anchors are left to the width pass.
            rect.anchorMin = new Vector2(rect.anchorMin.x, 0.5f);
            rect.anchorMax = new Vector2(rect.anchorMax.x, 0.5f);
        }

        if (!Mathf.Approximately(rect.sizeDelta.y, clampedHeight))
        {
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, clampedHeight);
        }
    }

    /// <summary>
    /// Updates the width based on screen width. Keeps position x = 0.
    /// </summary>
    void UpdateWidth()
    {
        if (!enableResponsiveWidth || rect == null)
            return;
        // The reference width comes from the root canvas rect if cached, else from the parent,
        // else from the screen. A zero or negative width skips the whole pass.
        float refW = rootCanvasRect != null ? rootCanvasRect.rect.width : (parentRect != null ? parentRect.rect.width : Screen.width);
        if (refW <= 0)
            return;

        float scalerRefW = UIScaleClamper.ReferenceResolutionWidth;
        // When UIScaleClamper reports no positive reference width, the cached scaler's reference
        // resolution is used instead.
        if (scalerRefW <= 0 && cachedScaler != null)
            scalerRefW = cachedScaler.referenceResolution.x;
        bool scalerSaysMobile = scalerRefW > 0 && scalerRefW < mobileReferenceThreshold;
        bool screenSaysNarrow = Screen.width < widthBreakpoint;
        bool canvasLandscapePortrait = Screen.width <= 1200f && Screen.height > Screen.width;
        // Any one of three signals selects mobile: a scaler reference below
        // mobileReferenceThreshold, a screen narrower than widthBreakpoint, or a portrait screen
        // at most 1200 pixels wide.
        bool isMobile = scalerSaysMobile || screenSaysNarrow || canvasLandscapePortrait;
        float targetPercent = isMobile ? mobileWidthPercent : desktopWidthPercent;
        // Example: a reference width of 1080 with mobileWidthPercent 0.9 and mobileScaleMargin 0.9
        // gives 0.81.
        if (scalerRefW > 0 && scalerRefW < mobileReferenceThreshold)
            targetPercent = targetPercent * mobileScaleMargin;
        float desiredWidth = refW * targetPercent;

        // desiredWidth feeds only the content-driven branch, and it is never allowed to exceed the
        // parent's width.
        if (parentRect != null && parentRect.rect.width > 0)
            desiredWidth = Mathf.Min(desiredWidth, parentRect.rect.width);

        if (contentDrivenWidth)
        {
            rect.anchorMin = new Vector2(0.5f, rect.anchorMin.y);
            rect.anchorMax = new Vector2(0.5f, rect.anchorMax.y);
            rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);

            float contentWidth = LayoutUtility.GetPreferredWidth(rect);
            float minW = Mathf.Min(contentMinWidth, desiredWidth);
            // Example: with desiredWidth 500 and contentMinWidth 280, a content width of 650
            // becomes 500 and a content width of 100 becomes 280. If desiredWidth were 200, the
            // floor drops to 200, so the clamp range stays ordered.
            float finalWidth = Mathf.Clamp(contentWidth, minW, desiredWidth);

            if (!Mathf.Approximately(rect.sizeDelta.x, finalWidth))
                rect.sizeDelta = new Vector2(finalWidth, rect.sizeDelta.y);
        }
        else
        {
            // Anchors express the width as a fraction of the parent, so they only need rewriting
            // when the percent changes. With 0.81, anchorHalf is 0.095, and the anchors run from
            // 0.095 to 0.905 with a zero sizeDelta.x.
            if (Mathf.Approximately(targetPercent, lastWidthPercent))
                return;
            lastWidthPercent = targetPercent;

            float anchorHalf = (1f - targetPercent) * 0.5f;
            rect.anchorMin = new Vector2(anchorHalf, rect.anchorMin.y);
            rect.anchorMax = new Vector2(1f - anchorHalf, rect.anchorMax.y);
            rect.anchoredPosition = new Vector2(0f, rect.anchoredPosition.y);
            rect.sizeDelta = new Vector2(0f, rect.sizeDelta.y);
        }
    }
}
