// Stand-in for HighlightPlus members the gameplay code sets: inner-glow width and the hit flash (kept, not drawn).
using UnityEngine;

namespace HighlightPlus
{
    public partial class HighlightEffect
    {
        public float innerGlowWidth = 1f;
        public float hitFxInitialIntensity;
        public Color hitFxColor = Color.white;
        public float lastHitTime { get; private set; } = -1f;

        /// <summary>Starts a hit flash of <paramref name="color"/> lasting <paramref name="fadeOutDuration"/> seconds.</summary>
        public void HitFX(Color color, float fadeOutDuration, float initialIntensity = 1f)
        {
            hitFxColor = color;
            hitFxInitialIntensity = initialIntensity;
            lastHitTime = Time.time;
        }

        public void HitFX() => HitFX(hitFxColor, 0.5f, 1f);

        /// <summary>A hit flash centred on <paramref name="position"/> (world space).</summary>
        public void HitFX(Vector3 position)
        {
            lastHitPosition = position;
            HitFX();
        }

        public Vector3 lastHitPosition { get; private set; }
    }
}
