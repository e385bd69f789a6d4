/*
 * Steps a UI loading card through a set of phases by writing shader properties on per-instance
 * copies of the panel material and, when a template is given, the content material. Each public
 * phase call sets text or colors and then goes through TransitionToState. That method replaces any
 * running transition coroutine and records the new state at once, so CurrentState changes before
 * the visuals finish. Each transition plays a glitch burst on the panel, then runs per-state fades
 * of the status, description and image canvas groups and sets the progress bar. Progress can also
 * be set directly or animated by a separate coroutine, and both paths write through SetProgress.
 * If Awake cannot copy a panel material, the component disables itself and skips setup.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Controller for the Holographic Loading Card UI effect.
/// Manages visual states, transitions, and shader properties for the 3D holographic loading card.
/// </summary>
[RequireComponent(typeof(Graphic))]
public class HolographicLoadingCard : MonoBehaviour
{
    /// <summary>
    /// Any state can be requested from any other; TransitionToState accepts whatever it is given
    /// and checks no order.
    /// </summary>
    public enum CardState
    {
        Idle,
        GeneratingImage,
        LoadingImage,
        ImageReady,
        GeneratingModel,
        Complete
    }

    [Header("References")]
    [Tooltip("The main background panel with the HolographicLoadingCard shader")]
    [SerializeField] private Graphic backgroundPanel;

    [Tooltip("The image component for displaying loaded content")]
    [SerializeField] private Image contentImage;

    [Tooltip("The text component for status messages (e.g., 'LOADING...')")]
    [SerializeField] private TextMeshProUGUI statusText;

    [Tooltip("The text component for description (shown during generation)")]
    [SerializeField] private TextMeshProUGUI descriptionText;

    [Tooltip("Canvas group for fading the status text")]
    [SerializeField] private CanvasGroup textCanvasGroup;

    [Tooltip("Canvas group for fading the description text")]
    [SerializeField] private CanvasGroup descriptionCanvasGroup;

    [Tooltip("Canvas group for fading the image")]
    [SerializeField] private CanvasGroup imageCanvasGroup;

    [Header("Content Material (Optional)")]
    [Tooltip("If assigned, the content image will use the HolographicContent shader")]
    [SerializeField] private Material contentMaterialTemplate;

    [Header("State")]
    [Tooltip("Current visual state of the card")]
    [SerializeField] private CardState currentState = CardState.Idle;

    /// <summary>
    /// This value is kept in step with the shader's _Progress by SetProgress, which the public
    /// setters, AnimateProgress and the transitions all go through.
    /// </summary>
    [Tooltip("Current progress value (0-1)")]
    [Range(0f, 1f)]
    [SerializeField] private float progress;
    
    [Header("Particles")]
    [SerializeField] private ParticleSystem spawnParticles;

    [Header("Debug - Test Assets")]
    [Tooltip("Test image to use in debug mode")]
    [SerializeField] private Sprite debugTestImage;

    [Tooltip("Test progress value in editor")]
    [Range(0f, 1f)]
    [SerializeField] private float debugProgress;

    [Header("Background Removal")]
    [Tooltip("Enable background removal (makes white backgrounds transparent)")]
    [SerializeField] private bool enableBackgroundRemoval = true;

    [Tooltip("Threshold for detecting background (higher = more aggressive removal)")]
    [Range(0f, 0.5f)]
    [SerializeField] private float backgroundThreshold = 0.12f;

    [Tooltip("Minimum brightness to consider as background")]
    [Range(0.5f, 1f)]
    [SerializeField] private float minBrightnessThreshold = 0.92f;

    [Header("Animation Settings")]
    [Tooltip("Duration of fade transitions")]
    [SerializeField] private float transitionDuration = 0.5f;

    /// <summary>
    /// Every transition holds the glitch on for this long before any state-specific step runs.
    /// </summary>
    [Tooltip("Duration of glitch effect during transitions")]
    [SerializeField] private float glitchDuration = 0.25f;

    [Tooltip("Glitch strength during transitions")]
    [Range(0f, 1f)]
    [SerializeField] private float transitionGlitchStrength = 0.6f;

    [Tooltip("Enable pulse effect on completion")]
    [SerializeField] private bool pulseOnComplete = true;

    [Header("Status Messages")]
    [SerializeField] private string idleText = "STANDBY";
    [SerializeField] private string generatingImageText = "GENERATING IMAGE...";
    [SerializeField] private string loadingImageText = "LOADING IMAGE...";
    [SerializeField] private string imageReadyText = "IMAGE LOADED";
    [SerializeField] private string generatingModelText = "GENERATING MODEL...";
    [SerializeField] private string completeText = "COMPLETE";

    [Header("Colors")]
    [Tooltip("Progress color for image loading phase")]
    [SerializeField] private Color imageLoadingColor1 = new Color(0f, 0.85f, 1f, 1f);
    [SerializeField] private Color imageLoadingColor2 = new Color(0.3f, 0.4f, 1f, 1f);

    [Tooltip("Progress color for model generation phase")]
    [SerializeField] private Color modelGenColor1 = new Color(0.4f, 1f, 0.6f, 1f);
    [SerializeField] private Color modelGenColor2 = new Color(1f, 0.8f, 0.2f, 1f);

    [Header("Debug - Test Transitions")]
    [SerializeField] private bool debugMode = true;
    [Tooltip("Test description to show during generation")]
    [SerializeField] private string debugTestDescription = "A futuristic warrior in glowing armor standing in a neon-lit cyberpunk city";

    // Private state
    private Material panelMaterial;
    private Material contentMaterial;
    /// <summary>
    /// Holds the one running transition. It is stopped when a new transition starts and set to null
    /// when DoStateTransition reaches its end.
    /// </summary>
    private Coroutine stateTransitionCoroutine;
    /// <summary>
    /// Runs independently of transitions, so an animation and a transition's SetProgress calls can
    /// both write progress in the same period; the last write in a frame wins.
    /// </summary>
    private Coroutine progressAnimationCoroutine;
    /// <summary>
    /// Captured once in Awake; PulseGlow always returns the panel to these values.
    /// </summary>
    private float baseGlowIntensity;
    private float baseLeadingEdgeGlow;
    private string currentDescription = "";

    // Shader property IDs (cached for performance)
    private static readonly int PropProgress = Shader.PropertyToID("_Progress");
    private static readonly int PropFadeAmount = Shader.PropertyToID("_FadeAmount");
    private static readonly int PropEnableGlitch = Shader.PropertyToID("_EnableGlitch");
    private static readonly int PropGlitchStrength = Shader.PropertyToID("_GlitchStrength");
    private static readonly int PropProgressColor1 = Shader.PropertyToID("_ProgressColor1");
    private static readonly int PropProgressColor2 = Shader.PropertyToID("_ProgressColor2");
    private static readonly int PropProgressGlowIntensity = Shader.PropertyToID("_ProgressGlowIntensity");
    private static readonly int PropLeadingEdgeGlow = Shader.PropertyToID("_LeadingEdgeGlow");

    // Content shader properties
    private static readonly int PropEnableBGRemoval = Shader.PropertyToID("_EnableBGRemoval");
    private static readonly int PropBGThreshold = Shader.PropertyToID("_BGThreshold");
    private static readonly int PropMinBrightness = Shader.PropertyToID("_MinBrightness");

    #region Public Properties

    /// <summary>
    /// Reports the target of the latest transition, even while its fades are still running.
    /// </summary>
    public CardState CurrentState => currentState;
    public float Progress => progress;

    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Runs before any public call can arrive, so the material copies exist before the first
    /// transition.
    /// </summary>
    private void Awake()
    {
        // Get or validate material
        if (backgroundPanel == null)
        {
            // RequireComponent guarantees a Graphic on this object, so this fallback finds one
            // when the field is left empty.
            backgroundPanel = GetComponent<Graphic>();
        }

        if (backgroundPanel != null && backgroundPanel.material != null)
        {
            // Check if it's the right shader
            if (!backgroundPanel.material.shader.name.Contains("HolographicLoadingCard"))
            {
                // Only a warning: a different shader still works, and properties it lacks are
                // skipped by the HasProperty checks.
                Debug.LogWarning($"HolographicLoadingCard: Background panel is using '{backgroundPanel.material.shader.name}' shader. Please assign a material with the 'UI/HolographicLoadingCard' shader for full functionality.");
            }

            // Create material instance for runtime property changes
            panelMaterial = new Material(backgroundPanel.material);
            backgroundPanel.material = panelMaterial;

            // Cache base glow values
            if (panelMaterial.HasProperty(PropProgressGlowIntensity))
                baseGlowIntensity = panelMaterial.GetFloat(PropProgressGlowIntensity);
            else
                baseGlowIntensity = 2.5f;

            if (panelMaterial.HasProperty(PropLeadingEdgeGlow))
                baseLeadingEdgeGlow = panelMaterial.GetFloat(PropLeadingEdgeGlow);
            else
                baseLeadingEdgeGlow = 4f;
        }
        else
        {
            // Returns before the content material and SetupInitialState, so the text and canvas
            // groups keep their scene values.
            Debug.LogError("HolographicLoadingCard: No material assigned to background panel!");
            enabled = false;
            return;
        }

        // Create material instance for content image if template is provided
        if (contentImage != null && contentMaterialTemplate != null)
        {
            contentMaterial = new Material(contentMaterialTemplate);
            contentImage.material = contentMaterial;
            ConfigureBackgroundRemoval();
        }

        // Initialize to idle state
        SetupInitialState();
    }

    /// <summary>
    /// Hides all three canvas groups, empties the bar, sets the panel fade to 1 and turns the
    /// glitch off. It does not change currentState or start a transition.
    /// </summary>
    private void SetupInitialState()
    {
        // Set initial text states
        if (textCanvasGroup != null)
            textCanvasGroup.alpha = 0f;

        if (descriptionCanvasGroup != null)
            descriptionCanvasGroup.alpha = 0f;

        if (imageCanvasGroup != null)
            imageCanvasGroup.alpha = 0f;

        // Initial progress bar state (empty)
        SetProgress(0f);
        SetPanelFade(1f);
        SetGlitch(false, 0f);

        // Display idle text
        if (statusText != null)
            statusText.text = idleText;

        if (descriptionText != null)
            descriptionText.text = "";
    }

    /// <summary>
    /// Destroy is deferred and meant for play mode, while DestroyImmediate is the editor-time form,
    /// so the branch picks the one valid in the current mode.
    /// </summary>
    private void OnDestroy()
    {
        // Clean up material instances
        if (panelMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(panelMaterial);
            else
                DestroyImmediate(panelMaterial);
        }

        if (contentMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(contentMaterial);
            else
                DestroyImmediate(contentMaterial);
        }
    }

    #endregion

    #region Public API

    /// <summary>
    /// Start the image generation phase with a description of what's being generated.
    /// </summary>
    public void StartImageGeneration(string description)
    {
        // The description text and colors change at once, but the text stays invisible until the
        // GeneratingImage transition fades the description group in.
        currentDescription = description;

        if (descriptionText != null)
            descriptionText.text = description;

        SetProgressColors(imageLoadingColor1, imageLoadingColor2);
        TransitionToState(CardState.GeneratingImage);
    }

    /// <summary>
    /// Start image loading phase (progress bar animation).
    /// </summary>
    public void StartImageLoading()
    {
        SetProgressColors(imageLoadingColor1, imageLoadingColor2);
        TransitionToState(CardState.LoadingImage);
    }

    /// <summary>
    /// Update image loading progress (0-1).
    /// </summary>
    public void SetLoadingProgress(float value)
    {
        // Does not stop a running AnimateProgress, which overwrites this value on its next frame.
        progress = Mathf.Clamp01(value);
        SetProgress(progress);
    }

    /// <summary>
    /// Animate loading progress over time.
    /// </summary>
    public void AnimateProgressTo(float targetValue, float duration)
    {
        // The new animation starts from the current progress value, so stopping the old one
        // mid-way causes no jump.
        if (progressAnimationCoroutine != null)
        {
            StopCoroutine(progressAnimationCoroutine);
        }

        progressAnimationCoroutine = StartCoroutine(AnimateProgress(targetValue, duration));
    }

    /// <summary>
    /// Called when image is ready - displays the image.
    /// </summary>
    public void OnImageReady(Sprite image)
    {
        // A null sprite leaves the previous sprite in place, but the ImageReady transition still
        // runs.
        if (contentImage != null && image != null)
        {
            contentImage.sprite = image;
        }

        TransitionToState(CardState.ImageReady);
    }

    /// <summary>
    /// Called when image is ready from a texture.
    /// </summary>
    public void OnImageReady(Texture2D texture)
    {
        if (contentImage != null && texture != null)
        {
            // Builds a sprite over the whole texture with a centered pivot. Each call creates a
            // new sprite.
            Sprite sprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f)
            );
            contentImage.sprite = sprite;
        }

        TransitionToState(CardState.ImageReady);
    }

    /// <summary>
    /// Transition to model generation phase.
    /// </summary>
    public void StartModelGeneration()
    {
        // Setting the model colors here matters when ImageReady was skipped; after ImageReady they
        // are already applied.
        SetProgressColors(modelGenColor1, modelGenColor2);
        TransitionToState(CardState.GeneratingModel);
    }

    /// <summary>
    /// Set model generation progress (0-1).
    /// </summary>
    public void SetModelProgress(float value)
    {
        // Same as SetLoadingProgress: it clamps, writes through SetProgress, and is overwritten by
        // a running AnimateProgress.
        progress = Mathf.Clamp01(value);
        SetProgress(progress);
    }

    /// <summary>
    /// Mark as complete.
    /// </summary>
    public void OnComplete()
    {
        TransitionToState(CardState.Complete);
    }

    /// <summary>
    /// Reset to idle state.
    /// </summary>
    public void Reset()
    {
        // Unity also calls a method with this name in the editor when the component is added or
        // reset from the Inspector.
        TransitionToState(CardState.Idle);
    }

    /// <summary>
    /// Trigger a glitch effect.
    /// </summary>
    public void TriggerGlitch(float strength = 0.5f, float duration = 0.2f)
    {
        // Not tracked or stopped by transitions. It can overlap a transition's glitch, and
        // whichever finishes first turns the glitch off.
        StartCoroutine(GlitchBurst(strength, duration));
    }

    #endregion

    #region Debug Support

    /// <summary>
    /// Start image generation with the test description.
    /// </summary>
    public void StartImageGenerationWithTestAssets()
    {
        StartImageGeneration(debugTestDescription);
    }

    /// <summary>
    /// Start image generation, then animate the progress bar to 100% over the given duration.
    /// </summary>
    public void StartImageGenerationWithAutoProgress(float progressDuration = 3f)
    {
        StartCoroutine(DoImageGenerationWithAutoProgress(progressDuration));
    }

    /// <summary>
    /// With default durations and all canvas groups assigned, the GeneratingImage transition takes
    /// about 3.85 s: a 0.25 s glitch, four 0.5 s fades, and 1 + 0.3 + 0.3 s of waits. Progress
    /// therefore begins animating after 2.8 s, while that transition is still running.
    /// </summary>
    private IEnumerator DoImageGenerationWithAutoProgress(float progressDuration)
    {
        // Start the generation phase (shows description, then transitions to progress bar)
        StartImageGeneration(debugTestDescription);

        // Give the generation transition time to play
        yield return new WaitForSeconds(2.8f);

        // Animate progress from 0 to 1
        AnimateProgressTo(1f, progressDuration);

        // Progress bar shows for the duration, then coroutine ends
        // Call LoadTestImage() manually when ready to show the image
    }

    /// <summary>
    /// Load and display the test image.
    /// </summary>
    public void LoadTestImage()
    {
        // Without a test image it still runs the ImageReady transition; the cast picks the Sprite
        // overload for the null argument.
        if (debugTestImage != null)
        {
            OnImageReady(debugTestImage);
        }
        else
        {
            Debug.LogWarning("HolographicLoadingCard: No debug test image assigned. Assign one in the Debug - Test Assets section.");
            // Fallback to showing image ready without image
            OnImageReady((Sprite)null);
        }
    }

    /// <summary>
    /// Update description text during generation (for streaming descriptions).
    /// </summary>
    public void UpdateDescription(string description)
    {
        currentDescription = description;
        if (descriptionText != null)
            descriptionText.text = description;
    }
    
    /// <summary>
    /// Requires spawnParticles to be assigned in the Inspector.
    /// </summary>
    public void PlayParticle()
    {
        spawnParticles.Play();
    }
    #endregion

    #region Private Animation Methods

    /// <summary>
    /// Stopping the old coroutine drops its remaining steps, leaving alphas wherever they were. The
    /// next fades start from those current alphas. The coroutine starts before currentState is
    /// overwritten, so it receives the old state as its first argument. StartCoroutine runs it up
    /// to its first yield, so the glitch turns on during this call.
    /// </summary>
    private void TransitionToState(CardState newState)
    {
        if (stateTransitionCoroutine != null)
        {
            StopCoroutine(stateTransitionCoroutine);
        }

        stateTransitionCoroutine = StartCoroutine(DoStateTransition(currentState, newState));
        currentState = newState;
    }

    /// <summary>
    /// Every path begins with the glitch burst. The steps that follow depend only on the target
    /// state, run strictly in sequence, and each fade waits for the previous one to finish.
    /// </summary>
    private IEnumerator DoStateTransition(CardState from, CardState to)
    {
        // Trigger glitch at start of transition
        SetGlitch(true, transitionGlitchStrength);
        yield return new WaitForSeconds(glitchDuration);
        SetGlitch(false, 0f);

        switch (to)
        {
            // Hides text, description and image one after another, then empties the bar and
            // restores the idle text.
            case CardState.Idle:
                yield return FadeText(false);
                yield return FadeDescription(false);
                yield return FadeImage(false);
                SetProgress(0f);
                if (statusText != null)
                    statusText.text = idleText;
                break;

            // Shows the status text for 1 s, swaps it for the description, and leaves the bar
            // empty until StartImageLoading is called.
            case CardState.GeneratingImage:
                if (statusText != null)
                    statusText.text = loadingImageText;
                SetProgress(0f);
                yield return FadeImage(false);
                yield return FadeText(true);
                // Wait 1 second, then fade out the text
                yield return new WaitForSeconds(1f);
                yield return FadeText(false);
                yield return new WaitForSeconds(0.3f);
                // Fade in the description
                yield return FadeDescription(true);
                yield return new WaitForSeconds(0.3f);
                // Progress stays empty until StartImageLoading() is called
                break;

            // The bar is emptied only after the text fade, so a progress value set in the first
            // ~0.75 s (glitch plus one fade) is reset to 0 at this point.
            case CardState.LoadingImage:
                if (statusText != null)
                    statusText.text = loadingImageText;
                yield return FadeDescription(false);
                yield return FadeImage(false);
                yield return FadeText(true);
                SetProgress(0f);
                break;

            // Fills the bar while the image shows, holds it for 0.5 s, then switches to the model
            // colors and empties it. At the defaults this takes about 0.25 + 0.2 + 1.5 + 0.5 =
            // 2.45 s.
            case CardState.ImageReady:
                yield return new WaitForSeconds(0.2f);
                yield return FadeText(false);
                yield return FadeDescription(false);
                yield return FadeImage(true);
                SetProgress(1f);
                yield return new WaitForSeconds(0.5f);
                // Reset progress bar for next phase
                SetProgressColors(modelGenColor1, modelGenColor2);
                SetProgress(0f);
                break;

            // Changes only the status string and the bar; the canvas group alphas stay as the
            // previous transition left them.
            case CardState.GeneratingModel:
                if (statusText != null)
                    statusText.text = generatingModelText;
                SetProgress(0f);
                break;

            // The pulse runs inside the transition, so a new transition started during it stops
            // the pulse partway.
            case CardState.Complete:
                SetProgress(1f);
                
                
                if (pulseOnComplete)
                {
                    yield return PulseGlow();
                }
                break;
        }

        // Reached only when the coroutine finishes; a stopped coroutine never gets here, and
        // TransitionToState replaces the field anyway.
        stateTransitionCoroutine = null;
    }

    /// <summary>
    /// Advances by frame time with SmoothStep easing from the current alpha. At 0.125 s of 0.5 s, x
    /// = 0.25 gives t = 3(0.25)² − 2(0.25)³ = 0.156. A duration of 0 or less skips the loop, and
    /// the final assignment pins the exact end value.
    /// </summary>
    private IEnumerator FadeText(bool fadeIn)
    {
        if (textCanvasGroup == null) yield break;

        float startAlpha = textCanvasGroup.alpha;
        float endAlpha = fadeIn ? 1f : 0f;
        float elapsed = 0f;

        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / transitionDuration);
            textCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, t);
            yield return null;
        }

        textCanvasGroup.alpha = endAlpha;
    }

    /// <summary>
    /// Same timing and easing as FadeText, applied to the description group.
    /// </summary>
    private IEnumerator FadeDescription(bool fadeIn)
    {
        if (descriptionCanvasGroup == null) yield break;

        float startAlpha = descriptionCanvasGroup.alpha;
        float endAlpha = fadeIn ? 1f : 0f;
        float elapsed = 0f;

        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / transitionDuration);
            descriptionCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, t);
            yield return null;
        }

        descriptionCanvasGroup.alpha = endAlpha;
    }

    /// <summary>
    /// Also drives the content material's _FadeAmount from 0 to 1 on fade-in and from 1 to 0 on
    /// fade-out. It is set before the loop so the first frame does not show a stale value.
    /// </summary>
    private IEnumerator FadeImage(bool fadeIn)
    {
        if (imageCanvasGroup == null) yield break;

        float startAlpha = imageCanvasGroup.alpha;
        float endAlpha = fadeIn ? 1f : 0f;
        float elapsed = 0f;

        // Initialize material fade
        if (contentMaterial != null && contentMaterial.HasProperty(PropFadeAmount))
            contentMaterial.SetFloat(PropFadeAmount, fadeIn ? 0f : 1f);

        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / transitionDuration);
            imageCanvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, t);

            if (contentMaterial != null && contentMaterial.HasProperty(PropFadeAmount))
                contentMaterial.SetFloat(PropFadeAmount, fadeIn ? t : 1f - t);

            yield return null;
        }

        imageCanvasGroup.alpha = endAlpha;
        
        if (contentMaterial != null && contentMaterial.HasProperty(PropFadeAmount))
            contentMaterial.SetFloat(PropFadeAmount, fadeIn ? 1f : 0f);
    }

    /// <summary>
    /// Starts from the progress value at the moment it runs and eases with SmoothStep. Going from
    /// 0.2 to 1 over 2 s, after 1 s t = 0.5 and progress = 0.6. A duration of 0 or less jumps
    /// straight to the target.
    /// </summary>
    private IEnumerator AnimateProgress(float targetValue, float duration)
    {
        float startValue = progress;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            progress = Mathf.Lerp(startValue, targetValue, t);
            SetProgress(progress);
            yield return null;
        }

        progress = targetValue;
        SetProgress(progress);

        progressAnimationCoroutine = null;
    }

    /// <summary>
    /// Ramps the glow linearly up over 0.15 s, holds for 0.05 s, then eases down over 0.45 s. With
    /// the default bases, glow goes 2.5 → 6.25 and the edge goes 4 → 8.
    /// </summary>
    private IEnumerator PulseGlow()
    {
        if (panelMaterial == null) yield break;

        bool hasGlowProp = panelMaterial.HasProperty(PropProgressGlowIntensity);
        bool hasEdgeProp = panelMaterial.HasProperty(PropLeadingEdgeGlow);

        // With neither property on the shader there is nothing to pulse, so the Complete
        // transition ends at once.
        if (!hasGlowProp && !hasEdgeProp) yield break;

        float peakGlow = baseGlowIntensity * 2.5f;
        float peakEdge = baseLeadingEdgeGlow * 2f;
        float pulseDuration = 0.15f;

        // Fast up
        float elapsed = 0f;
        while (elapsed < pulseDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / pulseDuration;
            if (hasGlowProp)
                panelMaterial.SetFloat(PropProgressGlowIntensity, Mathf.Lerp(baseGlowIntensity, peakGlow, t));
            if (hasEdgeProp)
                panelMaterial.SetFloat(PropLeadingEdgeGlow, Mathf.Lerp(baseLeadingEdgeGlow, peakEdge, t));
            yield return null;
        }

        yield return new WaitForSeconds(0.05f);

        // Slower down
        elapsed = 0f;
        float downDuration = pulseDuration * 3f;
        while (elapsed < downDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / downDuration);
            if (hasGlowProp)
                panelMaterial.SetFloat(PropProgressGlowIntensity, Mathf.Lerp(peakGlow, baseGlowIntensity, t));
            if (hasEdgeProp)
                panelMaterial.SetFloat(PropLeadingEdgeGlow, Mathf.Lerp(peakEdge, baseLeadingEdgeGlow, t));
            yield return null;
        }

        // Ensure base values
        if (hasGlowProp)
            panelMaterial.SetFloat(PropProgressGlowIntensity, baseGlowIntensity);
        if (hasEdgeProp)
            panelMaterial.SetFloat(PropLeadingEdgeGlow, baseLeadingEdgeGlow);
    }

    /// <summary>
    /// Sets the given strength, waits, then always switches the glitch off with strength 0.
    /// </summary>
    private IEnumerator GlitchBurst(float strength, float duration)
    {
        SetGlitch(true, strength);
        yield return new WaitForSeconds(duration);
        SetGlitch(false, 0f);
    }

    #endregion

    #region Shader Property Setters

    /// <summary>
    /// Writes the field and the shader together, without clamping; the public setters clamp before
    /// they call it.
    /// </summary>
    private void SetProgress(float value)
    {
        progress = value;
        if (panelMaterial != null && panelMaterial.HasProperty(PropProgress))
            panelMaterial.SetFloat(PropProgress, value);
    }

    private void SetPanelFade(float value)
    {
        if (panelMaterial != null && panelMaterial.HasProperty(PropFadeAmount))
            panelMaterial.SetFloat(PropFadeAmount, value);
    }

    /// <summary>
    /// The shader toggle is a float, so enabled maps to 1 and disabled to 0.
    /// </summary>
    private void SetGlitch(bool enabled, float strength)
    {
        if (panelMaterial != null)
        {
            if (panelMaterial.HasProperty(PropEnableGlitch))
                panelMaterial.SetFloat(PropEnableGlitch, enabled ? 1f : 0f);
            if (panelMaterial.HasProperty(PropGlitchStrength))
                panelMaterial.SetFloat(PropGlitchStrength, strength);
        }
    }

    private void SetProgressColors(Color color1, Color color2)
    {
        if (panelMaterial != null)
        {
            if (panelMaterial.HasProperty(PropProgressColor1))
                panelMaterial.SetColor(PropProgressColor1, color1);
            if (panelMaterial.HasProperty(PropProgressColor2))
                panelMaterial.SetColor(PropProgressColor2, color2);
        }
    }

    /// <summary>
    /// Called from Awake and from both public setters; a runtime Inspector edit of these fields
    /// reaches the material only through one of those calls.
    /// </summary>
    private void ConfigureBackgroundRemoval()
    {
        if (contentMaterial == null) return;

        if (contentMaterial.HasProperty(PropEnableBGRemoval))
            contentMaterial.SetFloat(PropEnableBGRemoval, enableBackgroundRemoval ? 1f : 0f);

        if (contentMaterial.HasProperty(PropBGThreshold))
            contentMaterial.SetFloat(PropBGThreshold, backgroundThreshold);

        if (contentMaterial.HasProperty(PropMinBrightness))
            contentMaterial.SetFloat(PropMinBrightness, minBrightnessThreshold);
    }

    /// <summary>
    /// Enable or disable background removal for content images.
    /// </summary>
    public void SetBackgroundRemovalEnabled(bool enabled)
    {
        enableBackgroundRemoval = enabled;
        ConfigureBackgroundRemoval();
    }

    /// <summary>
    /// Adjust background removal threshold (0-0.5).
    /// Higher values = more aggressive removal.
    /// </summary>
    public void SetBackgroundRemovalThreshold(float threshold, float minBrightness)
    {
        // Out-of-range input is clamped: a threshold of 0.7 becomes 0.5, and a minBrightness of
        // 0.3 becomes 0.5.
        backgroundThreshold = Mathf.Clamp(threshold, 0f, 0.5f);
        minBrightnessThreshold = Mathf.Clamp(minBrightness, 0.5f, 1f);
        ConfigureBackgroundRemoval();
    }

    #endregion

    #region Debug Methods
    /// <summary>
    /// Runs when Inspector values change. In play mode it pushes debugProgress to the bar, and a
    /// running AnimateProgress overrides that on its next frame.
    /// </summary>
    private void OnValidate()
    {
        // Update preview in editor when values change
        if (Application.isPlaying && panelMaterial != null)
        {
            SetProgress(debugProgress);
            progress = debugProgress;
        }
    }

    #endregion
}
