using System.Collections;
using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>
/// Holographic orb that displays model loading status.
/// Shows empty sphere when idle, animates through states, reveals model when complete.
/// Attach to a GameObject with this MeshRenderer for the orb shell.
/// </summary>
public class HolographicModelOrb : MonoBehaviour
{
    public enum OrbState
    {
        Idle,
        LoadingModel,
        ProcessingModel,
        Complete,
        Displaying
    }

    [Header("Orb Shell")]
    [Tooltip("The sphere mesh renderer for the orb shell")]
    [SerializeField] private Renderer orbShellRenderer;
    [Tooltip("Optional: Secondary inner shell for layered effect")]
    [SerializeField] private Renderer innerShellRenderer;

    [Header("Progress Arc (Above Orb)")]
    [Tooltip("The renderer for the progress arc above the orb")]
    [SerializeField] private Renderer progressArcRenderer;
    [Tooltip("Show the progress arc (only needed for rigged models)")]
    [SerializeField] private bool showProgressArc = true;
    [Tooltip("Offset of arc above the orb center")]
    [SerializeField] private float progressArcOffset = 0.6f;

    [Header("Model Display")]
    [Tooltip("Transform where loaded models will be parented")]
    [SerializeField] private Transform modelContainer;
    [Tooltip("Auto-rotate the model inside the orb")]
    [SerializeField] private bool autoRotateModel = true;
    [Tooltip("Model rotation speed (degrees per second)")]
    [SerializeField] private float rotationSpeed = 30f;
    [Tooltip("Auto-scale model to fit inside orb")]
    [SerializeField] private bool autoScaleModel = true;
    [Tooltip("Maximum model scale relative to orb (1 = orb size)")]
    [Range(0.1f, 2f)]
    [SerializeField] private float maxModelScale = 0.7f;
    [Tooltip("Additional scale multiplier for the model")]
    [SerializeField] private float modelScaleMultiplier = 1f;
    [Tooltip("The world-space radius of the orb (for auto-scaling calculation)")]
    [SerializeField] private float orbWorldRadius = 0.5f;

    [Header("State")]
    [SerializeField] private OrbState currentState = OrbState.Idle;
    [Range(0f, 1f)]
    [SerializeField] private float progress = 0f;

    [Header("Animation Settings")]
    [SerializeField] private float transitionDuration = 0.5f;
    [SerializeField] private float glitchDuration = 0.2f;
    [Range(0f, 1f)]
    [SerializeField] private float transitionGlitchStrength = 0.5f;
    [SerializeField] private bool pulseOnComplete = true;

    [Header("Particles")]
    [SerializeField] private ParticleSystem spawnParticles;

    [Header("Status Text (Optional)")]
    [Tooltip("World-space text for status display")]
    [SerializeField] private TextMeshPro statusText;
    [SerializeField] private string idleText = "AWAITING MODEL";
    [SerializeField] private string loadingText = "LOADING...";
    [SerializeField] private string processingText = "RIGGING MODEL...";
    [SerializeField] private string completeText = "READY";

    [Header("Progress Ring Colors")]
    [SerializeField] private Color loadingColor1 = new Color(0.4f, 0.8f, 1f, 1f);
    [SerializeField] private Color loadingColor2 = new Color(0.6f, 0.5f, 1f, 1f);
    [SerializeField] private Color processingColor1 = new Color(0.4f, 1f, 0.6f, 1f);
    [SerializeField] private Color processingColor2 = new Color(1f, 0.8f, 0.3f, 1f);
    [SerializeField] private Color completeColor1 = new Color(0.3f, 1f, 0.5f, 1f);
    [SerializeField] private Color completeColor2 = new Color(0.5f, 1f, 0.8f, 1f);

    [Header("Debug - Test Assets")]
    [Tooltip("Test model prefab to load in debug mode")]
    [SerializeField] private GameObject debugTestModel;

    [Header("Debug Controls")]
    [Range(0f, 1f)]
    [SerializeField] private float debugProgress;

    // Cached material references
    private Material orbMaterial;
    private Material innerMaterial;
    private Material arcMaterial;
    private GameObject currentModel;
    private Coroutine stateTransitionCoroutine;
    private Coroutine progressAnimationCoroutine;
    private float baseGlowIntensity = 2f;

    // Shader property IDs for performance
    private static readonly int PropProgress = Shader.PropertyToID("_Progress");
    private static readonly int PropFadeAmount = Shader.PropertyToID("_FadeAmount");
    private static readonly int PropEnableGlitch = Shader.PropertyToID("_EnableGlitch");
    private static readonly int PropGlitchStrength = Shader.PropertyToID("_GlitchStrength");
    private static readonly int PropProgressColor1 = Shader.PropertyToID("_ProgressColor1");
    private static readonly int PropProgressColor2 = Shader.PropertyToID("_ProgressColor2");
    private static readonly int PropGlowColor = Shader.PropertyToID("_GlowColor");
    private static readonly int PropGlowIntensity = Shader.PropertyToID("_GlowIntensity");

    public OrbState CurrentState => currentState;
    public float Progress => progress;
    public GameObject CurrentModel => currentModel;

    private void Awake()
    {
        // Cache material instances
        if (orbShellRenderer != null)
        {
            orbMaterial = CreateMaterialInstance(orbShellRenderer, "PelnoRo/HolographicModelOrb");
            if (orbMaterial == null)
            {
                Debug.LogWarning($"HolographicModelOrb: OrbShell renderer needs MAT_HolographicModelOrb material assigned! Current shader: {orbShellRenderer.sharedMaterial?.shader?.name ?? "none"}");
            }
        }

        if (innerShellRenderer != null)
        {
            innerMaterial = CreateMaterialInstance(innerShellRenderer, "PelnoRo/HolographicModelOrb");
        }

        if (progressArcRenderer != null)
        {
            arcMaterial = CreateMaterialInstance(progressArcRenderer, "PelnoRo/ProgressArc");
            if (arcMaterial == null)
            {
                Debug.LogWarning($"HolographicModelOrb: ProgressArc renderer needs MAT_ProgressArc material assigned! Current shader: {progressArcRenderer.sharedMaterial?.shader?.name ?? "none"}");
            }
        }

        // Create model container if needed
        if (modelContainer == null)
        {
            GameObject container = new GameObject("ModelContainer");
            container.transform.SetParent(transform);
            container.transform.localPosition = Vector3.zero;
            container.transform.localRotation = Quaternion.identity;
            container.transform.localScale = Vector3.one;
            modelContainer = container.transform;
        }

        SetupInitialState();
    }

    private void SetupInitialState()
    {
        // Initialize materials
        SetProgress(0f);
        SetFade(1f);
        SetGlitch(false, 0f);

        // Initialize UI
        UpdateStatusText(idleText);

        // Set progress arc visibility
        UpdateProgressArcVisibility();
    }

    private void UpdateProgressArcVisibility()
    {
        if (progressArcRenderer != null)
        {
            progressArcRenderer.gameObject.SetActive(showProgressArc);
        }
    }

    private void Update()
    {
        // Auto-rotate model
        if (autoRotateModel && currentModel != null && modelContainer != null)
        {
            // The container rotates, not the model, so the centring offset applied in
            // ScaleModelToFit stays fixed relative to the spin axis.
            modelContainer.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.Self);
        }
    }

    private void OnDestroy()
    {
        // Kill any DOTween animations on this transform
        transform.DOKill();

        if (orbMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(orbMaterial);
            else
                DestroyImmediate(orbMaterial);
        }
        if (innerMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(innerMaterial);
            else
                DestroyImmediate(innerMaterial);
        }
        if (arcMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(arcMaterial);
            else
                DestroyImmediate(arcMaterial);
        }
    }

    #region Public API

    /// <summary>
    /// Start the loading state with progress ring animation.
    /// </summary>
    public void StartLoading()
    {
        SetRingColors(loadingColor1, loadingColor2);
        TransitionToState(OrbState.LoadingModel);
    }

    /// <summary>
    /// Set loading progress (0-1) - animates the progress ring.
    /// </summary>
    /// <param name="value">Progress value from 0 to 1</param>
    public void SetLoadingProgress(float value)
    {
        progress = Mathf.Clamp01(value);
        SetProgress(progress);
    }

    /// <summary>
    /// Start the processing/rigging state.
    /// </summary>
    public void StartProcessing()
    {
        SetRingColors(processingColor1, processingColor2);
        TransitionToState(OrbState.ProcessingModel);
    }

    /// <summary>
    /// Set processing progress (0-1).
    /// </summary>
    /// <param name="value">Progress value from 0 to 1</param>
    public void SetProcessingProgress(float value)
    {
        progress = Mathf.Clamp01(value);
        SetProgress(progress);
    }

    /// <summary>
    /// Animate progress to a target value.
    /// </summary>
    /// <param name="targetValue">Target progress value (0-1)</param>
    /// <param name="duration">Animation duration in seconds</param>
    public void AnimateProgressTo(float targetValue, float duration)
    {
        if (progressAnimationCoroutine != null)
            StopCoroutine(progressAnimationCoroutine);

        progressAnimationCoroutine = StartCoroutine(AnimateProgress(targetValue, duration));
    }

    /// <summary>
    /// Complete the loading process and reveal the model.
    /// </summary>
    public void OnComplete()
    {
        SetRingColors(completeColor1, completeColor2);
        TransitionToState(OrbState.Complete);
    }

    #endregion

    #region Model Display

    /// <summary>
    /// Load and display a model prefab (instantiates a copy unless it is an instance).
    /// Scales the model to fit when auto-scaling is enabled.
    /// </summary>
    /// <param name="modelPrefab">Model prefab to instantiate and display</param>
    public void LoadModel(GameObject modelPrefab, bool isInstance = false)
    {
        ClearModel();

        if (modelPrefab == null)
            return;

        // An existing instance is reparented rather than copied, and ClearModel later destroys it,
        // so the caller hands over ownership.
        if (isInstance)
        {
            currentModel = modelPrefab;
            currentModel.transform.SetParent(modelContainer, false);
        }
        else
        {
            currentModel = Instantiate(modelPrefab, modelContainer);
        }
        // Ensure the model is active and visible
        currentModel.SetActive(true);
        currentModel.transform.localPosition = Vector3.zero;
        currentModel.transform.localRotation = Quaternion.identity;

        // Auto-scale model to fit inside orb
        if (autoScaleModel)
        {
            ScaleModelToFit();
        }

        // Don't transition to Complete here - let the caller control state transitions
    }

    /// <summary>
    /// Load a model from file path (placeholder for GLB loading).
    /// Can be integrated with GLTFast or similar runtime glTF loaders.
    /// </summary>
    /// <param name="path">File path to the model</param>
    public void LoadModelFromPath(string path)
    {
        Debug.Log($"HolographicModelOrb: LoadModelFromPath called with '{path}'. Integrate with your GLB loader (e.g., GLTFast) to implement this.");
    }

    /// <summary>
    /// Clear the current model and return to idle state.
    /// </summary>
    public void Reset()
    {
        ClearModel();
        TransitionToState(OrbState.Idle);
    }

    /// <summary>
    /// Display a model in "Displaying" state without transitioning.
    /// Used for cutscenes and story moments where the model should remain visible.
    /// Also clears the status text for clean display.
    /// </summary>
    /// <param name="modelPrefab">Model prefab to display</param>
    /// <param name="isInstance">Whether to parent an existing instance</param>
    /// <param name="isCharacter">If true, offset model down by 0.25f</param>
    public void DisplayModel(GameObject modelPrefab, bool isInstance = false, bool isCharacter = false)
    {
        LoadModel(modelPrefab, isInstance);
        SetProgress(1f);
        // The state is set directly with no transition, so no glitch plays and any running
        // transition coroutine is left to overwrite the text when it finishes.
        currentState = OrbState.Displaying;
        UpdateStatusText("");

        // This moves the container rather than the model. It persists into later LoadModel calls
        // until DisplayModel is called again with isCharacter false.
        modelContainer.localPosition = isCharacter ? (Vector3.down * 0.25f) : Vector3.zero;
    }

    /// <summary>
    /// Set whether the progress arc above the orb is visible.
    /// </summary>
    /// <param name="visible">True to show arc, false to hide</param>
    public void SetProgressArcVisible(bool visible)
    {
        showProgressArc = visible;
        UpdateProgressArcVisibility();
    }

    /// <summary>
    /// Returns whether the progress arc is currently visible.
    /// </summary>
    public bool IsProgressArcVisible => showProgressArc;

    /// <summary>
    /// Clear the currently displayed model.
    /// </summary>
    public void ClearModel()
    {
        if (currentModel != null)
        {
            if (Application.isPlaying)
                Destroy(currentModel);
            else
                DestroyImmediate(currentModel);
            currentModel = null;
        }
    }

    /// <summary>
    /// Trigger a glitch effect burst on the orb material.
    /// </summary>
    /// <param name="strength">Glitch strength (0-1)</param>
    /// <param name="duration">Duration of glitch in seconds</param>
    public void TriggerGlitch(float strength = 0.5f, float duration = 0.2f)
    {
        StartCoroutine(GlitchBurst(strength, duration));
    }

    /// <summary>
    /// Load the test model from the debug test model field.
    /// </summary>
    public void LoadTestModel()
    {
        if (debugTestModel != null)
        {
            LoadModel(debugTestModel);
        }
        else
        {
            Debug.LogWarning("HolographicModelOrb: No debug test model assigned.");
        }
    }

    public void PlayParticle()
    {
        // spawnParticles is used with no null check, unlike the other optional references.
        spawnParticles.Play();
    }
    #endregion

    #region State Transitions

    /// <summary>
    /// currentState changes at once, but status text and progress change only after the glitch
    /// delay inside the coroutine. Stopping the previous coroutine means a rapid second call skips
    /// the first state's text and progress entirely.
    /// </summary>
    private void TransitionToState(OrbState newState)
    {
        if (stateTransitionCoroutine != null)
            StopCoroutine(stateTransitionCoroutine);

        // The "from" state is passed along but DoStateTransition never reads it; only "to" decides
        // what is shown.
        stateTransitionCoroutine = StartCoroutine(DoStateTransition(currentState, newState));
        currentState = newState;
    }

    /// <summary>
    /// Every transition shows the glitch for glitchDuration seconds before the status text and
    /// progress are applied. Complete may then run PulseGlow, so the coroutine reference stays set
    /// until the pulse ends.
    /// </summary>
    private IEnumerator DoStateTransition(OrbState from, OrbState to)
    {
        // Trigger glitch at start of transition
        SetGlitch(true, transitionGlitchStrength);
        yield return new WaitForSeconds(glitchDuration);
        SetGlitch(false, 0f);

        // Update UI based on new state
        switch (to)
        {
            case OrbState.Idle:
                UpdateStatusText(idleText);
                // Progress is reset here, after the delay, so any SetLoadingProgress call made
                // during the first glitchDuration seconds of a transition is overwritten back to
                // 0.
                SetProgress(0f);
                break;

            case OrbState.LoadingModel:
                UpdateStatusText(loadingText);
                SetProgress(0f);
                break;

            case OrbState.ProcessingModel:
                UpdateStatusText(processingText);
                SetProgress(0f);
                break;

            case OrbState.Complete:
                UpdateStatusText(completeText);
                SetProgress(1f);

                // Pulse effect on complete
                if (pulseOnComplete)
                {
                    yield return PulseGlow();
                }
                break;

            case OrbState.Displaying:
                UpdateStatusText("");
                SetProgress(1f);
                break;
        }

        stateTransitionCoroutine = null;
    }

    /// <summary>
    /// The caller can pass any value here because targetValue is not clamped. A duration of 0 or
    /// less skips the loop and jumps straight to the target.
    /// </summary>
    private IEnumerator AnimateProgress(float targetValue, float duration)
    {
        float startValue = progress;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep eases the start and end, and its result stays within 0..1 even when
            // elapsed overshoots duration on the last frame.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            progress = Mathf.Lerp(startValue, targetValue, t);
            SetProgress(progress);
            yield return null;
        }

        // Setting the exact target after the loop means frame timing never leaves progress just
        // short of it.
        progress = targetValue;
        SetProgress(progress);
        progressAnimationCoroutine = null;
    }

    /// <summary>
    /// Glow starts at base and ramps linearly to 3 times base, 2 to 6 with the default of 2, over
    /// 0.2 s. It holds for 0.1 s, then eases back down over 0.4 s, about 0.7 s in total. It only
    /// touches the arc material.
    /// </summary>
    private IEnumerator PulseGlow()
    {
        if (arcMaterial == null || !arcMaterial.HasProperty(PropGlowIntensity))
            yield break;

        float peakGlow = baseGlowIntensity * 3f;
        float pulseDuration = 0.2f;

        // Pulse up
        float elapsed = 0f;
        while (elapsed < pulseDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / pulseDuration;
            arcMaterial.SetFloat(PropGlowIntensity, Mathf.Lerp(baseGlowIntensity, peakGlow, t));
            yield return null;
        }

        // Hold
        yield return new WaitForSeconds(0.1f);

        // Pulse down
        elapsed = 0f;
        float downDuration = pulseDuration * 2f;
        while (elapsed < downDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / downDuration);
            arcMaterial.SetFloat(PropGlowIntensity, Mathf.Lerp(peakGlow, baseGlowIntensity, t));
            yield return null;
        }

        // Reset to base
        arcMaterial.SetFloat(PropGlowIntensity, baseGlowIntensity);
    }

    private IEnumerator GlitchBurst(float strength, float duration)
    {
        SetGlitch(true, strength);
        yield return new WaitForSeconds(duration);
        SetGlitch(false, 0f);
    }

    #endregion

    #region Material Helpers

    /// <summary>
    /// Creates a material instance from a renderer's shared material.
    /// Validates that the material has the correct shader before creating instance.
    /// </summary>
    /// <param name="renderer">Renderer to create material instance from</param>
    /// <param name="expectedShaderName">Expected shader name (partial match allowed)</param>
    /// <returns>Material instance or null if validation fails</returns>
    private Material CreateMaterialInstance(Renderer renderer, string expectedShaderName)
    {
        // On every failure path this returns null, and the renderer keeps its shared material
        // untouched.
        if (renderer == null)
        {
            Debug.LogWarning($"HolographicModelOrb: Renderer is null");
            return null;
        }

        if (renderer.sharedMaterial == null)
        {
            Debug.LogWarning($"HolographicModelOrb: {renderer.name} has no material assigned");
            return null;
        }

        // Get the shared material and validate shader
        Material sharedMat = renderer.sharedMaterial;
        if (sharedMat.shader == null)
        {
            Debug.LogWarning($"HolographicModelOrb: {renderer.name} material has no shader");
            return null;
        }

        string shaderName = sharedMat.shader.name;
        // Any one of three name fragments is accepted, so expectedShaderName is never checked; an
        // orb shell given the arc shader still passes.
        if (!shaderName.Contains("HolographicModelOrb") && !shaderName.Contains("ProgressArc") && !shaderName.Contains("PelnoRo"))
        {
            Debug.LogError($"HolographicModelOrb: {renderer.name} has wrong material! Current shader: '{shaderName}'. Please assign the correct material (MAT_HolographicModelOrb or MAT_ProgressArc) to the MeshRenderer component on the {renderer.gameObject.name} GameObject.");
            return null;
        }

        // Create an instance to avoid modifying shared material
        try
        {
            // The copy is assigned back to the renderer, so shader property changes reach only
            // this object. OnDestroy destroys the copy.
            Material instance = new Material(sharedMat);
            renderer.material = instance; // Assign instance to renderer
            return instance;
        }
        catch (System.Exception e)
        {
            Debug.LogError($"HolographicModelOrb: Failed to create material instance: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The HasProperty checks let a material with a different shader quietly ignore properties it
    /// lacks, instead of raising an error.
    /// </summary>
    private void SetProgress(float value)
    {
        if (orbMaterial != null && orbMaterial.HasProperty(PropProgress))
            orbMaterial.SetFloat(PropProgress, value);

        if (innerMaterial != null && innerMaterial.HasProperty(PropProgress))
            innerMaterial.SetFloat(PropProgress, value);

        if (arcMaterial != null && arcMaterial.HasProperty(PropProgress))
            arcMaterial.SetFloat(PropProgress, value);
    }

    private void SetFade(float value)
    {
        if (orbMaterial != null && orbMaterial.HasProperty(PropFadeAmount))
            orbMaterial.SetFloat(PropFadeAmount, value);
    }

    private void SetGlitch(bool enabled, float strength)
    {
        if (orbMaterial != null)
        {
            if (orbMaterial.HasProperty(PropEnableGlitch))
                orbMaterial.SetFloat(PropEnableGlitch, enabled ? 1f : 0f);
            if (orbMaterial.HasProperty(PropGlitchStrength))
                orbMaterial.SetFloat(PropGlitchStrength, strength);
        }
    }

    private void SetRingColors(Color color1, Color color2)
    {
        if (arcMaterial != null)
        {
            if (arcMaterial.HasProperty(PropProgressColor1))
                arcMaterial.SetColor(PropProgressColor1, color1);
            if (arcMaterial.HasProperty(PropProgressColor2))
                arcMaterial.SetColor(PropProgressColor2, color2);
            if (arcMaterial.HasProperty(PropGlowColor))
                arcMaterial.SetColor(PropGlowColor, Color.Lerp(color1, color2, 0.5f));
        }
    }

    private void UpdateStatusText(string text)
    {
        if (statusText != null)
            statusText.text = text;
    }

    /// <summary>
    /// Scale the current model to fit comfortably inside the orb based on bounding box.
    /// </summary>
    private void ScaleModelToFit()
    {
        if (currentModel == null)
            return;

        // Reset model scale to get accurate bounds
        currentModel.transform.localScale = Vector3.one;
        currentModel.transform.localPosition = Vector3.zero;

        // Calculate combined bounds of all renderers in the model
        Bounds combinedBounds = new Bounds(Vector3.zero, Vector3.zero);
        Renderer[] renderers = currentModel.GetComponentsInChildren<Renderer>();

        bool hasBounds = false;
        foreach (Renderer r in renderers)
        {
            if (!hasBounds)
            {
                combinedBounds = r.bounds;
                hasBounds = true;
            }
            else
            {
                combinedBounds.Encapsulate(r.bounds);
            }
        }

        if (!hasBounds)
        {
            Debug.LogWarning("HolographicModelOrb: Model has no renderers, cannot auto-scale.");
            return;
        }

        // Get the largest dimension of the bounding box
        float largestDimension = Mathf.Max(combinedBounds.size.x, combinedBounds.size.y, combinedBounds.size.z);

        // Models thinner than 0.001 world units in every axis are left unscaled, which avoids
        // dividing by a near-zero size.
        if (largestDimension > 0.001f)
        {
            // Calculate scale to fit within orb
            // We want the largest dimension to fit within the orb diameter
            // while leaving some margin (maxModelScale factor)
            float maxDimension = orbWorldRadius * 2f * maxModelScale;
            float scaleFactor = maxDimension / largestDimension * modelScaleMultiplier;

            currentModel.transform.localScale = Vector3.one * scaleFactor;

            // Recalculate bounds after scaling
            combinedBounds = new Bounds(Vector3.zero, Vector3.zero);
            hasBounds = false;
            foreach (Renderer r in renderers)
            {
                if (!hasBounds)
                {
                    combinedBounds = r.bounds;
                    hasBounds = true;
                }
                else
                {
                    combinedBounds.Encapsulate(r.bounds);
                }
            }

            // Center the model by adjusting its position
            Vector3 boundsCenter = combinedBounds.center;
            Vector3 containerCenter = modelContainer.position;
            Vector3 offset = boundsCenter - containerCenter;
            currentModel.transform.position -= offset;
        }
    }

    /// <summary>
    /// Set the model scale multiplier.
    /// </summary>
    /// <param name="multiplier">Scale multiplier (1 = default size)</param>
    public void SetModelScaleMultiplier(float multiplier)
    {
        modelScaleMultiplier = multiplier;
        if (currentModel != null && autoScaleModel)
        {
            ScaleModelToFit();
        }
    }

    /// <summary>
    /// Set the orb world radius for auto-scaling calculation.
    /// </summary>
    /// <param name="radius">World-space radius of the orb</param>
    public void SetOrbWorldRadius(float radius)
    {
        orbWorldRadius = radius;
        if (currentModel != null && autoScaleModel)
        {
            ScaleModelToFit();
        }
    }

    #endregion

    #region Editor

    private void OnValidate()
    {
        // Update in editor when values change (only in play mode)
        if (Application.isPlaying && orbMaterial != null)
        {
            SetProgress(debugProgress);
            progress = debugProgress;
        }
    }

    #endregion
}
