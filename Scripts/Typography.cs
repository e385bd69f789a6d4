using UnityEngine;

/// <summary>
/// Defines the typography scale and normalization logic for consistent font sizing across the game.
/// </summary>
public static class Typography
{
    /// <summary>
    /// Small text size for secondary labels, hints, and small annotations.
    /// </summary>
    public const float Small = 14f;

    /// <summary>
    /// Body text size for standard paragraph content.
    /// </summary>
    public const float Body = 18f;

    /// <summary>
    /// Subtitle text size for supporting information and less prominent headings.
    /// </summary>
    public const float Subtitle = 22f;

    /// <summary>
    /// Title text size for important headings and dialog titles.
    /// </summary>
    public const float Title = 28f;

    /// <summary>
    /// Hero text size for maximum impact and key narrative beats.
    /// </summary>
    public const float Hero = 36f;

    /// <summary>
    /// Ordered array of all typography tokens for linear snap.
    /// </summary>
    private static readonly float[] OrderedTokens = new float[] { Small, Body, Subtitle, Title, Hero };

    /// <summary>
    /// Normalizes a given font size in pixels to the nearest typography token.
    /// </summary>
    /// <param name="sizePx">The input font size in pixels.</param>
    /// <returns>The nearest typography token value.</returns>
    public static float Normalize(float sizePx)
    {
        // Zero, negative or unset sizes map to Body rather than Small.
        if (sizePx <= 0)
        {
            return Body;
        }

        // Find the nearest token using linear search
        var nearestToken = OrderedTokens[0];
        var minDistance = Mathf.Abs(sizePx - nearestToken);

        for (int i = 1; i < OrderedTokens.Length; i++)
        {
            var distance = Mathf.Abs(sizePx - OrderedTokens[i]);
            if (distance < minDistance)
            {
                minDistance = distance;
                nearestToken = OrderedTokens[i];
            }
        }

        return nearestToken;
    }
}
