using UnityEngine;

public static class MathUtil
{
    /// <summary>
    /// Rounds to the nearest multiple of 0.5 (1.2 → 1.0, 1.3 → 1.5).
    /// </summary>
    public static float SnapToPointZeroFive(float value)
    {
        return Mathf.Round(value * 2f) / 2f;
    }
}
