using UnityEngine;

/// <summary>
/// Ignores Unity's safe area (for BiRP). Forces panel to fill entire screen.
/// Attach to UI panels/canvases to ignore safe area padding on notched devices.
/// Place this on a child RectTransform that covers the full screen.
/// </summary>
[RequireComponent(typeof(RectTransform))]
[DisallowMultipleComponent]
public class IgnoreSafeArea : MonoBehaviour
{
    private RectTransform rectTransform;
    private Canvas canvas;
    /// <summary>
    /// This starts at zero so the first Update compares against it. ForceFullScreen in Awake sets
    /// the real value.
    /// </summary>
    private Rect lastSafeArea = Rect.zero;

    void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        canvas = GetComponentInParent<Canvas>();

        // Force apply immediately on load
        ForceFullScreen();
    }

    void Update()
    {
        // The layout is only reapplied when the safe area changes, for example on rotation.
        if (Screen.safeArea != lastSafeArea)
        {
            ForceFullScreen();
        }
    }

    private void ForceFullScreen()
    {
        // With no parent Canvas the layout is left untouched. lastSafeArea also stays unchanged,
        // so Update retries every frame.
        if (canvas == null) return;

        Rect safeArea = Screen.safeArea;
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;

        // Force to fill entire screen by expanding anchors
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;

        // Then apply pixel offsets to add safe area back
        RectTransform parentRect = rectTransform.parent as RectTransform;
        if (parentRect != null)
        {
            float insetLeft = safeArea.x;
            // With a 1080-pixel-wide screen and a safe area at x 0 that is 1000 wide, the right
            // inset is 80.
            float insetRight = screenWidth - (safeArea.x + safeArea.width);
            float insetBottom = safeArea.y;
            float insetTop = screenHeight - (safeArea.y + safeArea.height);

            // Negative offsetMin and positive offsetMax push the edges outward by the insets. The
            // insets are in screen pixels and are converted to canvas units by the scale factor.
            float scale = canvas.scaleFactor;
            rectTransform.offsetMin = new Vector2(-insetLeft, -insetBottom) / scale;
            rectTransform.offsetMax = new Vector2(insetRight, insetTop) / scale;
        }
        else
        {
            // No parent - just use zero offsets
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }

        lastSafeArea = safeArea;
    }

    // Editor preview
    [ContextMenu("Force Apply Full Screen")]
    private void ForceApply()
    {
        ForceFullScreen();
    }
}
