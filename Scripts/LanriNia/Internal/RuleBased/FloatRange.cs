/*
 * Holds a closed float interval with length, center, containment, overlap and clamping helpers.
 */
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>A closed interval [Min, Max], e.g. a stretch of wall measured from its start.</summary>
    public struct FloatRange
    {
        public float Min;
        public float Max;

        public FloatRange(float min, float max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Negative when Max is below Min.
        /// </summary>
        public float Length => Max - Min;
        public float Center => (Min + Max) * 0.5f;
        public bool Contains(float v) => v >= Min && v <= Max;
        public bool Contains(FloatRange other) => other.Min >= Min && other.Max <= Max;
        /// <summary>
        /// Overlap is strict: [0, 2] and [2, 3] touch but do not overlap, while Contains counts
        /// both ends.
        /// </summary>
        public bool Overlaps(FloatRange other) => Min < other.Max && other.Min < Max;
        public float Clamp(float v) => Mathf.Clamp(v, Min, Max);

        public override string ToString() => $"[{Min:F2}, {Max:F2}]";
    }
}
