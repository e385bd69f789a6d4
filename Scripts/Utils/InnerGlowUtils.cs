using HighlightPlus;
using UnityEngine;

namespace Utils
{
    /// <summary>Inner-glow highlights used to point the player at objects.</summary>
    public static class InnerGlowUtils
    {
        /// <summary>Adds (or reuses) a highlight on <paramref name="target"/> showing only an inner glow.</summary>
        public static HighlightEffect CreateInnerGlow(GameObject target, Color color, float glow, float width)
        {
            if (target == null) return null;
            var effect = target.GetComponent<HighlightEffect>();
            if (effect == null) effect = target.AddComponent<HighlightEffect>();
            effect.outline = 0f;
            effect.glow = 0f;
            effect.overlay = 0f;
            effect.innerGlow = glow;
            effect.innerGlowColor = color;
            effect.innerGlowWidth = width;
            effect.SetHighlighted(true);
            return effect;
        }

        /// <summary>0 → 1 → 0 over each <paramref name="duration"/> seconds, eased (a breathing pulse).</summary>
        public static float CalculatePulseT(float time, float duration)
        {
            if (duration <= 0f) return 1f;
            return 0.5f - 0.5f * Mathf.Cos(time / duration * Mathf.PI * 2f);
        }
    }
}
