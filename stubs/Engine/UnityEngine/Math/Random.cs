// Stand-in for UnityEngine.Random: a seedable pseudo-random source with Unity's ranges.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Draws every value from one shared System.Random behind a lock, so InitState replaces the
    /// generator for all later calls.
    /// </summary>
    public static class Random
    {
        private static System.Random rng = new System.Random();
        private static readonly object gate = new object();

        /// <summary>
        /// The same seed gives a different sequence here than in Unity, which uses its own xorshift
        /// generator.
        /// </summary>
        public static void InitState(int seed) { lock (gate) rng = new System.Random(seed); }

        private static float Next01() { lock (gate) return (float)rng.NextDouble(); }

        public static float value => Next01();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next01();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            lock (gate) return rng.Next(minInclusive, maxExclusive);
        }
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), t = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(t), r * Mathf.Sin(t), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(Next01(), 1f / 3f);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float t = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(Next01());
                return new Vector2(r * Mathf.Cos(t), r * Mathf.Sin(t));
            }
        }
        public static Quaternion rotation => Quaternion.LookRotation(onUnitSphere, onUnitSphere);
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) =>
            ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            var c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
