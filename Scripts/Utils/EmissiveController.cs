using System.Collections.Generic;
using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Drives the emission of an object's materials: a fixed intensity, or a pulse between two
    /// intensities. The materials' own emission is restored when it is destroyed.
    /// </summary>
    public class EmissiveController : MonoBehaviour
    {
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        private readonly List<(Material mat, Color original)> materials = new List<(Material, Color)>();
        private Color emissionColor = Color.white;
        private float intensity;
        private float pulseMin, pulseMax = 1f, pulseSpeed = 1f, glowFraction = 1f;
        private float pulseTime;
        private int pulsesLeft;

        public bool IsPulsing { get; private set; }
        public float Intensity => intensity;

        private void Awake()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.materials)
                    if (m != null) materials.Add((m, m.HasProperty(EmissionColorId) ? m.GetColor(EmissionColorId) : Color.black));
        }

        public void SetEmissionColor(Color color) { emissionColor = color; Apply(); }

        public Color GetEmissionColor() => emissionColor;

        /// <summary>Pulses <paramref name="times"/> times (0 = until stopped) at <paramref name="speed"/> cycles a second between <paramref name="min"/> and <paramref name="max"/>.</summary>
        public void StartPulsing(int times, float min, float max, float speed)
        {
            SetPulseRange(min, max, speed, 1f);
            pulsesLeft = times;
            SetPulsing(true);
        }

        public void SetIntensity(float value) { intensity = Mathf.Max(0f, value); Apply(); }

        public void SetPulsing(bool pulsing)
        {
            IsPulsing = pulsing;
            pulseTime = 0f;
            if (!pulsing) Apply();
        }

        /// <summary>Pulse between <paramref name="min"/> and <paramref name="max"/> at <paramref name="speed"/> cycles a second; the glow is scaled by <paramref name="fraction"/>.</summary>
        public void SetPulseRange(float min, float max, float speed, float fraction)
        {
            pulseMin = min; pulseMax = max; pulseSpeed = speed; glowFraction = fraction;
        }

        private void Update()
        {
            if (!IsPulsing) return;
            pulseTime += Time.deltaTime;
            if (pulsesLeft > 0 && pulseTime * pulseSpeed >= pulsesLeft) { pulsesLeft = 0; intensity = pulseMin; SetPulsing(false); return; }
            float t = 0.5f - 0.5f * Mathf.Cos(pulseTime * pulseSpeed * Mathf.PI * 2f);
            intensity = Mathf.Lerp(pulseMin, pulseMax, t) * glowFraction;
            Apply();
        }

        private void Apply()
        {
            var c = emissionColor * intensity;
            foreach (var (mat, _) in materials)
            {
                if (mat == null) continue;
                if (intensity > 0f) mat.EnableKeyword("_EMISSION");
                mat.SetColor(EmissionColorId, c);
            }
        }

        private void OnDestroy()
        {
            foreach (var (mat, original) in materials)
                if (mat != null) mat.SetColor(EmissionColorId, original);
        }
    }
}
