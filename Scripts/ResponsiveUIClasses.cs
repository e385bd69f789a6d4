using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Puts layout classes on a UI Toolkit root from the screen: exactly one device class
/// (device-desktop, device-tablet, device-mobile) and one width class relative to the
/// reference width (screen-small, screen-medium, screen-large). USS picks layouts from them.
/// </summary>
public static class ResponsiveUIClasses
{
    public const string Desktop = "device-desktop";
    public const string Tablet = "device-tablet";
    public const string Mobile = "device-mobile";
    public const string Small = "screen-small";
    public const string Medium = "screen-medium";
    public const string Large = "screen-large";

    /// <summary>DPI assumed when the screen does not report one.</summary>
    private const float FallbackDpi = 96f;

    /// <param name="referenceWidth">The width (px) the layouts were drawn for.</param>
    /// <param name="tabletMinInches">Mobile devices whose diagonal is at least this many inches count as tablets.</param>
    public static void Apply(VisualElement root, float referenceWidth, float tabletMinInches)
    {
        if (root == null) return;

        string device = DeviceClass(Screen.width, Screen.height, Screen.dpi, InputUtils.IsMobileOrSimulator, tabletMinInches);
        root.EnableInClassList(Desktop, device == Desktop);
        root.EnableInClassList(Tablet, device == Tablet);
        root.EnableInClassList(Mobile, device == Mobile);

        string width = WidthClass(Screen.width, referenceWidth);
        root.EnableInClassList(Small, width == Small);
        root.EnableInClassList(Medium, width == Medium);
        root.EnableInClassList(Large, width == Large);
    }

    public static string DeviceClass(int width, int height, float dpi, bool mobile, float tabletMinInches)
    {
        if (!mobile) return Desktop;
        float d = dpi > 0f ? dpi : FallbackDpi;
        float inches = Mathf.Sqrt(width * (float)width + height * (float)height) / d;
        return inches >= tabletMinInches ? Tablet : Mobile;
    }

    /// <summary>Below 2/3 of the reference is small, from the reference on large, medium between.</summary>
    public static string WidthClass(int width, float referenceWidth)
    {
        if (referenceWidth <= 0f) return Large;
        float ratio = width / referenceWidth;
        return ratio < 2f / 3f ? Small : ratio >= 1f ? Large : Medium;
    }
}
