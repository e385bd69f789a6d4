/*
 * Animates one Light's intensity every frame around BaseIntensity, using a sine wave for Glow and
 * Pulse and a moving Perlin noise sample for the three flicker kinds, each with its own speed and
 * strength fields. Configure sets the light, type and base intensity; otherwise Awake falls back
 * to the Light on the same GameObject.
 */
using UnityEngine;
using PelnoRo;

/// <summary>
/// Lightweight per-light animation driven from Update.
/// Animation math follows the <see cref="LightData.LightAnimationType"/> types.
/// </summary>
public class LightAnimator : MonoBehaviour
{
    private Light _light;

    public float BaseIntensity = 1f;
    public LightData.LightAnimationType AnimationType = LightData.LightAnimationType.None;

    // Slow sine glow
    public float GlowAmplitude = 0.2f;
    public float GlowSpeed = 0.5f;

    // Flicker (perlin noise)
    public float FlickerStrength = 0.3f;
    public float FlickerSpeed = 18f;

    // Slow flicker (perlin noise)
    public float SlowFlickerStrength = 0.5f;
    public float SlowFlickerSpeed = 6f;

    // Fast flicker (perlin noise)
    public float FastFlickerStrength = 0.6f;
    public float FastFlickerSpeed = 35f;

    // Sine pulse
    public float PulseAmplitude = 0.45f;
    public float PulseSpeed = 1.5f;

    /// <summary>
    /// Random start in 0..10 keeps lights with equal settings out of step: a phase offset for the
    /// sine modes, the noise position for the flicker modes.
    /// </summary>
    private float _noiseTime;

    private void Awake()
    {
        if (_light == null)
            _light = GetComponent<Light>();
        _noiseTime = Random.value * 10f;
    }

    public void Configure(Light light, LightData.LightAnimationType type, float baseIntensity)
    {
        _light = light;
        AnimationType = type;
        BaseIntensity = baseIntensity;
    }

    private void Update()
    {
        // Without a Light the component is inert and the intensity keeps whatever was last
        // written.
        if (_light == null || AnimationType == LightData.LightAnimationType.None)
            return;

        switch (AnimationType)
        {
            case LightData.LightAnimationType.Glow:
            {
                // Slow glow: sin modulation scaled by glow amplitude
                float sinValue = Mathf.Sin((Time.time + _noiseTime) * Mathf.PI * 2f * GlowSpeed) * GlowAmplitude;
                _light.intensity = Mathf.Max(0f, BaseIntensity * (1f + sinValue));
                break;
            }
            case LightData.LightAnimationType.Flicker:
            {
                // Perlin output of roughly 0..1 is mapped to -1..1; with strength 0.3 and base 2,
                // intensity wanders about 1.4 to 2.6.
                _noiseTime += Time.deltaTime * FlickerSpeed;
                float noise = (Mathf.PerlinNoise(_noiseTime, 0f) * 2f - 1f) * FlickerStrength;
                // Max keeps intensity non-negative if a strength above 1 is configured.
                _light.intensity = Mathf.Max(0f, BaseIntensity * (1f + noise));
                break;
            }
            case LightData.LightAnimationType.SlowFlicker:
            {
                _noiseTime += Time.deltaTime * SlowFlickerSpeed;
                float noise = (Mathf.PerlinNoise(_noiseTime, 0f) * 2f - 1f) * SlowFlickerStrength;
                _light.intensity = Mathf.Max(0f, BaseIntensity * (1f + noise));
                break;
            }
            case LightData.LightAnimationType.FastFlicker:
            {
                _noiseTime += Time.deltaTime * FastFlickerSpeed;
                float noise = (Mathf.PerlinNoise(_noiseTime, 0f) * 2f - 1f) * FastFlickerStrength;
                _light.intensity = Mathf.Max(0f, BaseIntensity * (1f + noise));
                break;
            }
            case LightData.LightAnimationType.Pulse:
            {
                float sinValue = Mathf.Sin((Time.time + _noiseTime) * Mathf.PI * 2f * PulseSpeed);
                // At the default amplitude 0.45 intensity swings between 0.55 and 1.45 times
                // BaseIntensity, 1.5 cycles per second.
                sinValue = ((sinValue + 1f) * 0.5f * 2f - 1f) * PulseAmplitude;
                _light.intensity = Mathf.Max(0f, BaseIntensity * (1f + sinValue));
                break;
            }
        }
    }
}
