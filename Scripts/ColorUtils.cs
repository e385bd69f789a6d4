/*
 * Holds shared colors: four status colors, a fixed 20-entry debug palette, and Color extension
 * methods. RandomColor picks from the palette either at random or from a hash code, so equal
 * nonzero hashes always map to the same color.
 */
using UnityEngine;

/// <summary>
/// Shared color utilities
/// </summary>
public static class ColorUtils
{
    // Status colors for UI
    public static readonly Color StatusNeutral = new Color(0.78431373f, 0.78431373f, 0.78431373f, 1f);
    public static readonly Color StatusSuccess = new Color(0.3137254917621613f, 0.7058823704719543f, 0.47058823704719543f, 1f);
    public static readonly Color StatusWarning = new Color(0.8627451f, 0.7058823704719543f, 0.3137255f, 1f);
    public static readonly Color StatusError = new Color(0.8627451f, 0.3137255f, 0.3137255f, 1f);

    public static Color RandomColor(int hashCode = 0)
    {
        // With hash 0 the index is random in 0..19, since Range's int maximum is exclusive.
        // Otherwise it is the absolute hash modulo 20; for example, -43 gives 43 % 20 = 3.
        int idx = hashCode == 0 ? UnityEngine.Random.Range(0, debugColors.Length) : Mathf.Abs(hashCode) % debugColors.Length;
        return debugColors[idx];
    }

    public static Color WithAlpha(this Color color, float alpha)
    {
        return new Color(color.r, color.g, color.b, alpha);
    }

    public static Color Blend(this Color a, Color b, float t)
    {
        // Color.Lerp clamps t to 0..1, so t = 1.5 returns b.
        return Color.Lerp(a, b, t);
    }

    static readonly Color[] debugColors = new Color[]
{
    new Color(1f, 0.2f, 0.2f),    // Red
    new Color(0.2f, 1f, 0.2f),    // Green
    new Color(0.2f, 0.5f, 1f),    // Blue
    new Color(1f, 0.8f, 0.2f),    // Goldenrod
    new Color(1f, 0.4f, 0.8f),    // Pink
    new Color(0.4f, 1f, 0.8f),    // Mint
    new Color(1f, 0.6f, 0.2f),    // Orange
    new Color(0.6f, 0.4f, 1f),    // Violet
    new Color(0.8f, 1f, 0.4f),    // Lime
    new Color(1f, 0.3f, 0.5f),    // Strawberry
    new Color(0.3f, 0.8f, 1f),    // Sky Blue
    new Color(1f, 0.5f, 0.3f),    // Salmon
    new Color(0.5f, 1f, 0.5f),    // Mint Green
    new Color(0.8f, 0.3f, 1f),    // Lavender
    new Color(1f, 1f, 0.3f),      // Lemon Yellow
    new Color(0.3f, 1f, 0.6f),    // Teal-Green
    new Color(1f, 0.7f, 0.5f),    // Apricot
    new Color(0.5f, 0.6f, 1f),    // Periwinkle
    new Color(1f, 0.4f, 0.4f),    // Light Red
    new Color(0.6f, 1f, 0.8f)     // Seafoam
};
}
