/*
 * Resizes the root VisualElement of its UIDocument, in edit mode too, so the UI looks like a UGUI
 * ScaleWithScreenSize canvas whose reference resolution is multiplied by a platform scale. The
 * panel's own scale is divided out, and the result is applied as a transform scale. The root's
 * width and height are set to the inverse percentage so the scaled root still fills the panel. The
 * scale is applied on enable, in Start and whenever Update sees a new screen size. ApplyScale must
 * succeed first, because it sets rootElement.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Applies scale transformation to the UI Toolkit root visual element based on platform and screen resolution.
/// Unlike the UGUI-based UIScaleClamper, this works with VisualElement scale and PanelSettings.
/// </summary>
[ExecuteAlways]
[RequireComponent(typeof(UIDocument))]
public class UIToolkitScaleClamper : MonoBehaviour
{
    [Header("Platform Scale Multipliers")]
    [Tooltip("Scale for mobile devices (1.0 = as designed)")]
    [SerializeField] float mobileScale = 1.0f;

    [Tooltip("Scale for tablets (>1.0 = smaller UI)")]
    [SerializeField] float tabletScale = 1.2f;

    [Tooltip("Scale for desktop/PC (>1.0 = smaller UI)")]
    [SerializeField] float desktopScale = 1.8f;

    [Header("Detection Settings")]
    [Tooltip("Screen diagonal inches threshold for tablet detection")]
    [SerializeField] float tabletDiagonalThreshold = 7.0f;

    [Header("Debug")]
    [SerializeField] bool logScaleInfo = false;

    UIDocument uiDocument;
    VisualElement rootElement;
    /// <summary>
    /// The screen size at the last apply. Update compares against it to detect a resize.
    /// </summary>
    int lastWidth;
    int lastHeight;

    void Start()
    {
        if (Application.isPlaying)
        {
            // In play mode the scale is applied one frame later through a coroutine. In edit mode
            // it is applied immediately.
            StartCoroutine(ApplyScaleDelayed());
        }
        else
        {
            ApplyScale();
        }
    }

    System.Collections.IEnumerator ApplyScaleDelayed()
    {
        yield return null;
        ApplyScale();
    }

    void OnEnable()
    {
        ApplyScale();
    }

    void Update()
    {
        // Re-apply scale if screen size changed
        if (rootElement != null &&
            (Screen.width != lastWidth || Screen.height != lastHeight))
        {
            // The new size is recorded before applying, so each resize triggers only one apply.
            lastWidth = Screen.width;
            lastHeight = Screen.height;
            ApplyPlatformScale();
        }
    }

    void ApplyScale()
    {
        if (uiDocument == null) uiDocument = GetComponent<UIDocument>();
        // An early return leaves rootElement as it was. If it is still null, Update keeps skipping
        // until a later ApplyScale succeeds.
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;

        rootElement = uiDocument.rootVisualElement;
        lastWidth = Screen.width;
        lastHeight = Screen.height;
        ApplyPlatformScale();
    }

    float GetPlatformScale()
    {
        // Desktop platforms, and at the end any unlisted platform, use desktopScale. Only Android
        // and iPhone measure the screen.
        if (Application.platform == RuntimePlatform.WindowsPlayer ||
            Application.platform == RuntimePlatform.WindowsEditor ||
            Application.platform == RuntimePlatform.OSXPlayer ||
            Application.platform == RuntimePlatform.OSXEditor ||
            Application.platform == RuntimePlatform.LinuxPlayer ||
            Application.platform == RuntimePlatform.LinuxEditor)
        {
            return desktopScale;
        }

        if (Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.IPhonePlayer)
        {
            var diagonalInches = GetScreenDiagonalInches();
            if (diagonalInches >= tabletDiagonalThreshold)
            {
                return tabletScale;
            }
            return mobileScale;
        }

        return desktopScale;
    }

    float GetScreenDiagonalInches()
    {
        // Falls back to 160 when dpi is reported as 0. Screens of 7 inches or more count as
        // tablets.
        float dpi = Screen.dpi > 0 ? Screen.dpi : 160f;
        float widthInches = Screen.width / dpi;
        float heightInches = Screen.height / dpi;
        return Mathf.Sqrt(widthInches * widthInches + heightInches * heightInches);
    }

    void ApplyPlatformScale()
    {
        float platformScale = GetPlatformScale();

        // --- Compute the matching (UGUI ScaleWithScreenSize-compatible) transform scale ---
        Vector2Int referenceResolution = uiDocument.panelSettings?.referenceResolution ?? new Vector2Int(1920, 1080);
        // Without PanelSettings, the defaults are a 1920×1080 reference and a match of 0.5.
        float matchWidthOrHeight = uiDocument.panelSettings?.match ?? 0.5f;

        // The panel factor is a linear blend of the width and height ratios, using match as the
        // weight.
        float widthScaleFactor = (float)Screen.width / referenceResolution.x;
        float heightScaleFactor = (float)Screen.height / referenceResolution.y;

        // This is the "scale factor" that the VisualElement's transform must eventually counteract.
        float panelScaleFactor = Mathf.Lerp(widthScaleFactor, heightScaleFactor, matchWidthOrHeight);

        // Example: a 1920×1080 screen and reference with platformScale 1.8. Both ratios are
        // 1920/3456 = 1080/1944 ≈ 0.556, their log2 blend is again 0.556, and the panel factor is
        // 1, so transformScale is 0.556.
        float scaledWidth = Screen.width / (referenceResolution.x * platformScale);
        float scaledHeight = Screen.height / (referenceResolution.y * platformScale);
        // The blend is done in log2 space, so when the width and height ratios differ it can
        // differ from the linear panel factor.
        float scaleFactor = Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(scaledWidth, 2f), Mathf.Log(scaledHeight, 2f), matchWidthOrHeight));

        float transformScale = scaleFactor / panelScaleFactor;

        // --- Apply to the VisualElement ---
        rootElement.transform.scale = new Vector3(transformScale, transformScale, 1f);

        // From the example, invScale is 1.8. A root at 180% width, scaled by 0.556, covers exactly
        // 100% of the panel.
        float invScale = 1f / transformScale;
        rootElement.style.width = Length.Percent(100f * invScale);
        rootElement.style.height = Length.Percent(100f * invScale);

        // A top-left origin keeps the scaled root anchored at the panel's top-left, and the
        // enlarged size extends it to the bottom-right.
        rootElement.style.transformOrigin = new TransformOrigin(0f, 0f, 0f);

        if (logScaleInfo)
        {
            string platformName = "Unknown";
            platformName = Application.platform.ToString();
            Debug.Log($"[UIToolkitScaleClamper] Platform: {platformName}, " +
                $"Platform Scale: {platformScale:F2}, " +
                $"Panel: {panelScaleFactor:F3}, UGUI: {scaleFactor:F3}, " +
                $"Transform: {transformScale:F3}, " +
                $"Screen: {Screen.width}x{Screen.height}");
        }
    }
}
