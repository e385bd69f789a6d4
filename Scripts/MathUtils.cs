/*
 * Float helpers; Approximately compares within 1e-6 of the larger magnitude, with a tiny absolute
 * floor near zero.
 */
using System;

/// <summary>Float math the engine-free parts use.</summary>
public static class MathUtils
{
    public static bool Approximately(float a, float b)
        => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

    public static float Exp(float power) => (float)Math.Exp(power);
}
