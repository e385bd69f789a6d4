/*
 * Sets CanvasScaler.referenceResolution once, in Start, to the base resolution times a platform
 * multiplier. A larger reference resolution makes every child element smaller. Desktop platforms,
 * and any platform not listed, use desktopScale. Android and iPhone choose the tablet or the
 * mobile scale from the screen diagonal. The resulting width is also published in a static
 * property shared by all instances.
 */
using UnityEngine;
using UnityEngine.UI;
using Screen = UnityEngine.Device.Screen;

/// <summary>
/// Scales a UGUI Canvas by adjusting CanvasScaler.referenceResolution based on platform.
/// Affects all child elements proportionally.
/// </summary>
[RequireComponent(typeof(CanvasScaler))]
public class UIScaleClamper : MonoBehaviour
{
    /// <summary>
    /// Multiplied by the chosen scale. For example, 1080×1080 with desktopScale 1.8 becomes
    /// 1944×1944.
    /// </summary>
    [Header("Base Reference (design resolution for mobile)")]
    [SerializeField] Vector2 baseReferenceResolution = new Vector2(1080, 1080);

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

    /// <summary>
    /// Shared across every clamper. ApplyPlatformScale decides which instance's width is kept.
    /// </summary>
    static public float ReferenceResolutionWidth { get; private set; }

    CanvasScaler canvasScaler;

    void Start()
    {
        canvasScaler = GetComponent<CanvasScaler>();
        ApplyPlatformScale();
    }

    void OnDestroy()
    {
        // The value is cleared only if it still equals this scaler's width, so a width stored by
        // another clamper survives.
        if (canvasScaler != null && Mathf.Approximately(ReferenceResolutionWidth, canvasScaler.referenceResolution.x))
        {
            ReferenceResolutionWidth = 0;
        }
    }

    float GetPlatformScale()
    {
        // The UnityEngine.Device variant reports the simulated platform when the Device Simulator
        // is in use.
        RuntimePlatform platform = UnityEngine.Device.Application.platform;

        switch (platform)
        {
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return desktopScale;

            default:
                if (platform == RuntimePlatform.OSXPlayer ||
                    platform == RuntimePlatform.OSXEditor ||
                    platform == RuntimePlatform.LinuxPlayer ||
                    platform == RuntimePlatform.LinuxEditor)
                    return desktopScale;
                break;
        }

        // Only Android and iPhone look at the screen size. Every remaining platform falls through
        // to desktopScale.
        if (platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer)
        {
            return DetectScaleFromScreenSize();
        }

        return desktopScale;
    }

    float DetectScaleFromScreenSize()
    {
        var diagonalInches = GetScreenDiagonalInches();

        if (diagonalInches >= tabletDiagonalThreshold)
        {
            return tabletScale;
        }
        else
        {
            return mobileScale;
        }
    }

    float GetScreenDiagonalInches()
    {
        // A dpi of 0 means unknown, so 160 is assumed. Example: 1080×2400 at 400 dpi is 2.7 by 6
        // inches, a diagonal of about 6.6, which gives mobileScale.
        var dpi = Screen.dpi > 0 ? Screen.dpi : 160f;
        var widthInches = Screen.width / dpi;
        var heightInches = Screen.height / dpi;

        return Mathf.Sqrt(widthInches * widthInches + heightInches * heightInches);
    }

    void ApplyPlatformScale()
    {
        var scale = GetPlatformScale();

        canvasScaler.referenceResolution = baseReferenceResolution * scale;

        var width = canvasScaler.referenceResolution.x;
        // A width is stored when it is below 1400 or when nothing is stored yet. The phone width
        // of 1080 and the tablet width of 1296 always overwrite; the desktop width of 1944 only
        // fills an empty slot.
        if (width < 1400f || ReferenceResolutionWidth == 0)
        {
            ReferenceResolutionWidth = width;
        }

        if (logScaleInfo)
        {
            var platformName = Application.platform.ToString();
            Debug.Log($"[UIScaleClamper] Platform: {platformName}, " +
                $"Scale: {scale:F2}, " +
                $"Reference Resolution: {canvasScaler.referenceResolution}, " +
                $"Screen Diagonal: {GetScreenDiagonalInches():F1}\"");
        }
    }
}
