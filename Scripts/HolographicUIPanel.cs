/*
 * Drives a per-object copy of a UI Graphic's material whose shader takes hologram colour, glitch,
 * flicker, border and fade properties. Awake clones the assigned material so changes affect only
 * this panel. Start pushes the serialized settings into the copy, then either fades in or shows
 * the panel at full fade, and starts the random glitch-burst loop. The fade coroutines, the glitch
 * bursts and the public setters all write the same _GlitchStrength and _FadeAmount properties, and
 * isVisible, set when a fade finishes, gates the bursts. OnDestroy releases the cloned material.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Controls holographic UI panel shader parameters.
/// Applies to UI elements with HolographicUIPanel shader.
/// </summary>
[RequireComponent(typeof(Graphic))]
public class HolographicUIPanel : MonoBehaviour
{
    [Header("Fade In Animation")]
    [Tooltip("Animate fade in on start")]
    [SerializeField] private bool fadeInOnStart = true;

    [Tooltip("Fade in duration in seconds")]
    [SerializeField] private float fadeInDuration = 1.5f;

    [Tooltip("Delay before starting fade in")]
    [SerializeField] private float fadeInDelay = 0f;

    [Header("Holographic Settings")]
    [Tooltip("Main hologram color")]
    [SerializeField] private Color hologramColor = new Color(0f, 1f, 1f, 1f); // Cyan

    [Header("Glitch Settings")]
    [Tooltip("Enable glitch effect")]
    [SerializeField] private bool enableGlitch = true;

    [Tooltip("Glitch intensity")]
    [Range(0f, 1f)]
    [SerializeField] private float glitchStrength = 0.3f;

    [Header("Border Settings")]
    [Tooltip("Enable glowing border")]
    [SerializeField] private bool enableBorder = false;

    [Tooltip("Border width")]
    [Range(0f, 0.5f)]
    [SerializeField] private float borderWidth = 0.05f;

    [Tooltip("Border glow intensity")]
    [Range(0f, 10f)]
    [SerializeField] private float borderGlow = 3f;

    [Tooltip("Border bleed/bloom amount")]
    [Range(0f, 1f)]
    [SerializeField] private float borderBleed = 0.3f;

    [Header("Other Effects")]
    [Tooltip("Flicker intensity")]
    [Range(0f, 1f)]
    [SerializeField] private float flickerAmount = 0.2f;

    [Header("Dynamic Effects")]
    [Tooltip("Increase glitch when appearing/disappearing")]
    [SerializeField] private bool glitchOnTransition = true;

    [Tooltip("Play random glitch bursts")]
    [SerializeField] private bool randomGlitchBursts = true;

    [Range(1f, 10f)]
    [SerializeField] private float glitchBurstInterval = 5f;

    private Graphic graphic;
    /// <summary>
    /// Owned by this component. It stays null when the Graphic had no material, and the setters
    /// then skip the shader write but still store the field.
    /// </summary>
    private Material instanceMaterial;
    /// <summary>
    /// False until a fade-in completes or Start skips fading, and set false again when a fade-out
    /// completes. Random and manual bursts run only while it is true.
    /// </summary>
    private bool isVisible = false;
    private Coroutine glitchBurstCoroutine;

    void Awake()
    {
        graphic = GetComponent<Graphic>();

        // Create material instance to avoid modifying shared material
        if (graphic.material != null)
        {
            instanceMaterial = new Material(graphic.material);
            // Assigning the copy back makes the Graphic render with it, so the shared asset's
            // properties stay untouched.
            graphic.material = instanceMaterial;
        }
        else
        {
            Debug.LogError($"HolographicUIPanel: Graphic has no material assigned!");
        }
    }

    void Start()
    {
        // Apply initial properties
        if (instanceMaterial != null)
        {
            instanceMaterial.SetColor("_HoloColor", hologramColor);
            instanceMaterial.SetFloat("_EnableGlitch", enableGlitch ? 1f : 0f);
            instanceMaterial.SetFloat("_GlitchStrength", glitchStrength);
            instanceMaterial.SetFloat("_FlickerAmount", flickerAmount);

            // Apply border properties
            instanceMaterial.SetFloat("_EnableBorder", enableBorder ? 1f : 0f);
            instanceMaterial.SetFloat("_BorderWidth", borderWidth);
            instanceMaterial.SetFloat("_BorderGlow", borderGlow);
            instanceMaterial.SetFloat("_BorderBleed", borderBleed);

            if (fadeInOnStart)
            {
                // Set to zero before the coroutine starts, so the panel stays hidden through
                // fadeInDelay.
                instanceMaterial.SetFloat("_FadeAmount", 0f);
                StartCoroutine(FadeInCoroutine(fadeInDelay, fadeInDuration));
            }
            else
            {
                instanceMaterial.SetFloat("_FadeAmount", 1f);
                isVisible = true;
            }
        }

        // Start random glitch bursts
        if (randomGlitchBursts && glitchBurstCoroutine == null)
        {
            // Started only here, so the loop begins once in the object's lifetime.
            glitchBurstCoroutine = StartCoroutine(RandomGlitchBursts());
        }
    }

    #region Fade Animation

    private IEnumerator FadeInCoroutine(float delay, float duration)
    {
        if (delay > 0)
        {
            yield return new WaitForSeconds(delay);
        }

        float elapsed = 0f;
        // Captures the configured strength so the final state restores it after the transition
        // boost.
        float startGlitch = glitchStrength;

        // Boost glitch during transition
        if (glitchOnTransition)
        {
            // Example: a strength of 0.3 is boosted to 0.9, while 0.5 is capped at 1.
            instanceMaterial.SetFloat("_GlitchStrength", Mathf.Min(glitchStrength * 3f, 1f));
        }

        // A duration of zero or less skips the loop and jumps straight to the final state below.
        // On the last frame t can exceed 1, but SmoothStep and Lerp clamp it.
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Smooth fade in
            float fade = Mathf.SmoothStep(0f, 1f, t);
            instanceMaterial.SetFloat("_FadeAmount", fade);

            // Reduce glitch as fade completes
            if (glitchOnTransition)
            {
                // Example: with a strength of 0.3, t = 0.5 gives a glitch of 0.6, easing back to
                // 0.3 as t reaches 1.
                float currentGlitch = Mathf.Lerp(glitchStrength * 3f, startGlitch, t);
                instanceMaterial.SetFloat("_GlitchStrength", currentGlitch);
            }

            yield return null;
        }

        // Ensure final state
        instanceMaterial.SetFloat("_FadeAmount", 1f);
        instanceMaterial.SetFloat("_GlitchStrength", startGlitch);
        isVisible = true;
    }

    private IEnumerator RandomGlitchBursts()
    {
        while (true)
        {
            // Wait random interval
            yield return new WaitForSeconds(Random.Range(glitchBurstInterval * 0.5f, glitchBurstInterval * 1.5f));

            // Yielding on the nested burst makes the next interval start only after the burst
            // ends. Example: an interval of 5 gives waits between 2.5 and 7.5 s. While hidden, a
            // burst is skipped and only the wait repeats.
            if (isVisible)
            {
                yield return StartCoroutine(GlitchBurst());
            }
        }
    }

    private IEnumerator GlitchBurst()
    {
        // Bursts and fades both write _GlitchStrength, so whichever writes last in a frame wins.
        // The burst restores the value that glitchStrength held when it began.
        float originalGlitch = glitchStrength;
        float burstIntensity = Random.Range(0.5f, 1f);

        // Spike glitch
        instanceMaterial.SetFloat("_GlitchStrength", burstIntensity);

        float burstDuration = Random.Range(0.05f, 0.15f);
        yield return new WaitForSeconds(burstDuration);

        // Return to normal
        instanceMaterial.SetFloat("_GlitchStrength", originalGlitch);
    }

    /// <summary>
    /// Manually trigger fade in
    /// </summary>
    public void FadeIn(float duration = -1f)
    {
        // The default −1 falls back to fadeInDuration. A duration of 0 shows the panel at once.
        if (duration < 0) duration = fadeInDuration;
        StartCoroutine(FadeInCoroutine(0f, duration));
    }

    /// <summary>
    /// Manually trigger fade out
    /// </summary>
    public void FadeOut(float duration = 1f)
    {
        StartCoroutine(FadeOutCoroutine(duration));
    }

    /// <summary>
    /// Unlike fade-in, the glitch boost is held for the whole fade-out and restored only after the
    /// fade reaches zero.
    /// </summary>
    private IEnumerator FadeOutCoroutine(float duration)
    {
        float elapsed = 0f;
        float startGlitch = glitchStrength;

        // Boost glitch during transition
        if (glitchOnTransition)
        {
            instanceMaterial.SetFloat("_GlitchStrength", Mathf.Min(glitchStrength * 3f, 1f));
        }

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            // Smooth fade out
            float fade = Mathf.SmoothStep(1f, 0f, t);
            instanceMaterial.SetFloat("_FadeAmount", fade);

            yield return null;
        }

        instanceMaterial.SetFloat("_FadeAmount", 0f);
        instanceMaterial.SetFloat("_GlitchStrength", startGlitch);
        isVisible = false;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Set hologram color at runtime
    /// </summary>
    public void SetHologramColor(Color color)
    {
        hologramColor = color;
        if (instanceMaterial != null)
        {
            instanceMaterial.SetColor("_HoloColor", color);
        }
    }

    /// <summary>
    /// Enable/disable glitch effect
    /// </summary>
    public void SetGlitchEnabled(bool enabled)
    {
        enableGlitch = enabled;
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_EnableGlitch", enabled ? 1f : 0f);
        }
    }

    /// <summary>
    /// Adjust glitch intensity (0-1)
    /// </summary>
    public void SetGlitchStrength(float strength)
    {
        // Example: 1.4 is stored as 1 and −0.2 as 0, and the new value becomes what bursts and
        // fades restore to.
        glitchStrength = Mathf.Clamp01(strength);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_GlitchStrength", glitchStrength);
        }
    }

    /// <summary>
    /// Enable/disable border
    /// </summary>
    public void SetBorderEnabled(bool enabled)
    {
        enableBorder = enabled;
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_EnableBorder", enabled ? 1f : 0f);
        }
    }

    /// <summary>
    /// Adjust border glow intensity (0-10)
    /// </summary>
    public void SetBorderGlow(float intensity)
    {
        // The clamp matches the inspector's 0–10 slider.
        borderGlow = Mathf.Clamp(intensity, 0f, 10f);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_BorderGlow", borderGlow);
        }
    }

    /// <summary>
    /// Adjust border width (0-1)
    /// </summary>
    public void SetBorderWidth(float width)
    {
        // Clamped to 0–1, a wider range than the inspector slider's 0–0.5.
        borderWidth = Mathf.Clamp01(width);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_BorderWidth", borderWidth);
        }
    }

    /// <summary>
    /// Set flicker amount (0-1)
    /// </summary>
    public void SetFlickerAmount(float amount)
    {
        flickerAmount = Mathf.Clamp01(amount);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat("_FlickerAmount", flickerAmount);
        }
    }

    /// <summary>
    /// Trigger a manual glitch burst
    /// </summary>
    public void TriggerGlitch()
    {
        if (isVisible)
        {
            // A manual burst runs beside the random loop rather than through it, and only while
            // the panel is visible.
            StartCoroutine(GlitchBurst());
        }
    }

    #endregion

    void OnDestroy()
    {
        if (instanceMaterial != null)
        {
            // Destroy defers release and is meant for play mode. In edit mode, DestroyImmediate is
            // required.
            if (Application.isPlaying)
            {
                Destroy(instanceMaterial);
            }
            else
            {
                DestroyImmediate(instanceMaterial);
            }
        }
    }

    void OnValidate()
    {
        // Update material in editor when values change
        if (Application.isPlaying && instanceMaterial != null)
        {
            // Runs only in play mode with a cloned material. It rewrites every setting,
            // overwriting any glitch value a fade or burst is holding. _FadeAmount is left alone,
            // and borderBleed, which has no setter, is pushed only here and in Start.
            instanceMaterial.SetColor("_HoloColor", hologramColor);
            instanceMaterial.SetFloat("_EnableGlitch", enableGlitch ? 1f : 0f);
            instanceMaterial.SetFloat("_GlitchStrength", glitchStrength);
            instanceMaterial.SetFloat("_FlickerAmount", flickerAmount);
            instanceMaterial.SetFloat("_EnableBorder", enableBorder ? 1f : 0f);
            instanceMaterial.SetFloat("_BorderWidth", borderWidth);
            instanceMaterial.SetFloat("_BorderGlow", borderGlow);
            instanceMaterial.SetFloat("_BorderBleed", borderBleed);
        }
    }
}
