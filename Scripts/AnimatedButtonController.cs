/*
 * Drives a per-instance copy of a UI shader material from pointer input and script calls, so the
 * button's look follows its interaction state. Pointer handlers set hover, press and selection
 * flags, and UpdateAutoState picks a target ButtonState from them. SetState either writes that
 * state at once or starts a coroutine that blends the numeric state value sent to the shader.
 * Inspector fields are pushed to the material in Start and again on each play-mode OnValidate. A
 * separate generating mode overrides the interaction states, with a coroutine that runs progress
 * from 0 to 1 and then calls back.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Graphic))]
public class AnimatedButtonController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// The numeric value of each member is what reaches the shader's _ButtonState: None 0, Subtle
    /// 1, Medium 2, Strong 3, Maximum 4, Generating 5. The aliases share those values, so
    /// reordering or inserting members changes what the shader receives.
    /// </summary>
    public enum ButtonState
    {
        None,           // No animation
        Subtle,         // State 2
        Medium,         // State 3
        Strong,         // State 4
        Maximum,        // State 5
        Generating,     // Loading/Processing state
        /// <summary>
        /// Aliases are equal to their targets, so a switch or comparison on Empty behaves exactly
        /// as one on None, and First exactly as Subtle.
        /// </summary>
        Empty = None,
        Off = None,
        First = Subtle,
        Second = Medium,
        Third = Strong,
        Fourth = Maximum,
        Foundation = Subtle,
        Developing = Medium,
        Excellent = Maximum,
        Spectacular = Maximum
    }

    /// <summary>
    /// Settled state of the button. During an animated transition it keeps the old value until the
    /// blend ends.
    /// </summary>
    [Header("Button State")]
    [SerializeField, Tooltip("Current visual state of the button")]
    private ButtonState currentState = ButtonState.None;

    /// <summary>
    /// Polled in Update, so ticking it in the inspector enters or leaves Generating on the next
    /// frame. StartGenerating and StopGenerating set it as well.
    /// </summary>
    [SerializeField, Tooltip("Toggle generating mode (overrides current state)")]
    private bool isGeneratingMode = false;

    [SerializeField, Tooltip("Animate gradient colors (disable to isolate line animation)")]
    private bool animateColors;

    /// <summary>
    /// With autoAnimateProgress on, Update overwrites this each frame while Generating, so a manual
    /// value only lasts if auto-animation is off.
    /// </summary>
    [SerializeField, Tooltip("Current generation progress (0-1)"), Range(0f, 1f)]
    private float generatingProgress;

    [SerializeField, Tooltip("Auto-transition between states on hover/press")]
    private bool autoStateTransition = true;

    [Header("State Transition Settings")]
    [SerializeField, Tooltip("Forward pointer events to parent Button component (enable if this is a child overlay)")]
    private bool forwardEventsToParentButton = true;
    /// <summary>
    /// SetState with updateIdleState true overwrites this, so it ends up holding the last state set
    /// from script rather than only the inspector value.
    /// </summary>
    [SerializeField, Tooltip("State when button is idle")]
    private ButtonState idleState = ButtonState.Subtle;
    [SerializeField, Tooltip("State when button is hovered")]
    private ButtonState hoverState = ButtonState.Medium;
    [SerializeField, Tooltip("State when button is pressed")]
    private ButtonState pressedState = ButtonState.Strong;
    [SerializeField, Tooltip("State when button is selected/active")]
    private ButtonState selectedState = ButtonState.Maximum;
    /// <summary>
    /// If zero or less, the transition loop body never runs and the target is written on the first
    /// step of the coroutine.
    /// </summary>
    [SerializeField, Tooltip("Duration of state transitions in seconds")]
    private float transitionDuration = 0.3f;

    [Header("Animation Settings")]
    [SerializeField, Tooltip("Speed of line animation around the button")]
    private float lineSpeed = 2f;
    [SerializeField, Tooltip("Thickness of animated lines"), Range(0f, 0.3f)]
    private float lineThickness = 0.02f;
    [SerializeField, Tooltip("Length of animated line segments"), Range(0f, 1f)]
    private float lineLength = 0.4f;

    [Header("Glow Settings")]
    [SerializeField, Tooltip("Overall glow intensity multiplier"), Range(0f, 5f)]
    private float glowIntensity = 1f;
    [SerializeField, Tooltip("Glow falloff/spread"), Range(0.1f, 5f)]
    private float glowFalloff = 2f;

    [Header("Color Presets - State 2 (Subtle)")]
    [SerializeField]
    private Color color1_Subtle = new Color(0f, 1f, 1f);
    [SerializeField]
    private Color color2_Subtle = new Color(0f, 0.8f, 1f);

    [Header("Color Presets - State 3 (Medium)")]
    [SerializeField]
    private Color color1_Medium = new Color(0f, 1f, 1f);
    [SerializeField]
    private Color color2_Medium = new Color(0.5f, 0.5f, 1f);
    [SerializeField]
    private Color color3_Medium = new Color(0.8f, 0f, 1f);

    [Header("Color Presets - State 4 (Strong)")]
    [SerializeField]
    private Color color1_Strong = new Color(0f, 1f, 0.5f);
    [SerializeField]
    private Color color2_Strong = new Color(0f, 1f, 1f);
    [SerializeField]
    private Color color3_Strong = new Color(0.8f, 0f, 1f);

    [Header("Color Presets - State 5 (Maximum)")]
    [SerializeField]
    private Color color1_Maximum = new Color(0f, 1f, 1f);
    [SerializeField]
    private Color color2_Maximum = new Color(0f, 1f, 0f);
    [SerializeField]
    private Color color3_Maximum = new Color(1f, 1f, 0f);
    [SerializeField]
    private Color rimColor = new Color(1f, 1f, 1f);

    [Header("Generating State Settings")]
    [SerializeField, Tooltip("Auto-animate progress when in generating state")]
    private bool autoAnimateProgress = true;
    /// <summary>
    /// Two uses: the period of the looping progress in Update, and the time GenerateToCompletion
    /// takes to go from 0 to 1. Used as a divisor in both.
    /// </summary>
    [SerializeField, Tooltip("Progress animation speed (seconds for full loop)")]
    private float progressSpeed = 3f;
    [SerializeField]
    private Color generatingColor1 = new Color(0f, 1f, 1f);
    [SerializeField]
    private Color generatingColor2 = new Color(0.5f, 1f, 0.5f);
    [SerializeField, Tooltip("Shimmer animation speed")]
    private float shimmerSpeed = 3f;
    [SerializeField, Tooltip("Particle effect speed")]
    private float particleSpeed = 2f;
    [SerializeField, Tooltip("Particle density (0-1)"), Range(0f, 1f)]
    private float particleDensity = 0.3f;
    [SerializeField, Tooltip("How far the glow bleeds outside the button (0 = no bleed, 1 = maximum)"), Range(0f, 1f)]
    private float generatingGlowBleed = 0.3f;

    [Header("Debug Animation Settings")]
    [SerializeField, Tooltip("Edge softness - LOWER = sharper edges (try 0.001 for sharpest)"), Range(0.001f, 0.1f)]
    private float lineEdgeSoftness = 0.01f;
    [SerializeField, Tooltip("Disable glow pulse (enable to isolate pulsing issue)")]
    private bool disableGlowPulse = true;

    [Header("Advanced")]
    [SerializeField, Tooltip("Corner radius (0.5+ for pill shape)"), Range(0f, 1f)]
    private float cornerRadius = 0.15f;
    [SerializeField, Tooltip("Enable aspect correction for true pill shapes")]
    private bool aspectCorrection = false;
    [SerializeField, Tooltip("Manual aspect ratio (width/height) - 0 = auto-detect"), Range(0f, 10f)]
    private float manualAspectRatio = 0f;
    [SerializeField, Tooltip("How much the glow extends beyond button bounds"), Range(0f, 0.5f)]
    private float overflowAmount = 0.15f;
    [SerializeField, Tooltip("Shrink button within rect to prevent glow clipping (increase if glow is clipped)"), Range(0f, 0.3f)]
    private float buttonInset = 0.1f;
    [SerializeField, Tooltip("Enable state transition effects")]
    private bool enableTransitionEffects = true;

    /// <summary>
    /// Cached in Awake. Every later material access goes through instanceMaterial instead.
    /// </summary>
    private Graphic graphic;
    /// <summary>
    /// Private copy made in Awake, so per-button SetFloat and SetColor calls do not alter the
    /// shared material asset. Destroyed in OnDestroy.
    /// </summary>
    private Material instanceMaterial;
    /// <summary>
    /// Non-null while a blend is running. SetState stops it before starting another transition.
    /// </summary>
    private Coroutine transitionCoroutine;
    private bool isHovered;
    private bool isPressed;
    private bool isSelected;
    private bool isGenerating;
    private float generatingAnimationTime;
    /// <summary>
    /// Held so OnDisable can stop a running GenerateToCompletion and finish its work, because Unity
    /// stops coroutines when the object is deactivated.
    /// </summary>
    private Coroutine completionCoroutine;
    /// <summary>
    /// Copy of the autoStateTransition value saved by the completion coroutine, restored by
    /// whichever of the coroutine end or OnDisable runs first.
    /// </summary>
    private bool completionAutoTransition;
    private System.Action completionCallback;

    // Shader property IDs
    private static readonly int PropButtonState = Shader.PropertyToID("_ButtonState");
    /// <summary>
    /// IDs are resolved once per type, so the per-frame SetFloat calls avoid string lookups. Each
    /// name must match a property in the shader.
    /// </summary>
    private static readonly int PropLineSpeed = Shader.PropertyToID("_LineSpeed");
    private static readonly int PropLineThickness = Shader.PropertyToID("_LineThickness");
    private static readonly int PropLineLength = Shader.PropertyToID("_LineLength");
    private static readonly int PropLineEdgeSoftness = Shader.PropertyToID("_LineEdgeSoftness");
    private static readonly int PropAnimateColors = Shader.PropertyToID("_AnimateColors");
    private static readonly int PropDisableGlowPulse = Shader.PropertyToID("_DisableGlowPulse");
    private static readonly int PropGlowIntensity = Shader.PropertyToID("_GlowIntensity");
    private static readonly int PropGlowFalloff = Shader.PropertyToID("_GlowFalloff");
    private static readonly int PropCornerRadius = Shader.PropertyToID("_CornerRadius");
    private static readonly int PropAspectCorrection = Shader.PropertyToID("_AspectCorrection");
    private static readonly int PropManualAspectRatio = Shader.PropertyToID("_ManualAspectRatio");
    private static readonly int PropOverflowAmount = Shader.PropertyToID("_OverflowAmount");
    private static readonly int PropButtonInset = Shader.PropertyToID("_ButtonInset");
    private static readonly int PropColor1_S2 = Shader.PropertyToID("_Color1_S2");
    private static readonly int PropColor2_S2 = Shader.PropertyToID("_Color2_S2");
    private static readonly int PropColor1_S3 = Shader.PropertyToID("_Color1_S3");
    private static readonly int PropColor2_S3 = Shader.PropertyToID("_Color2_S3");
    private static readonly int PropColor3_S3 = Shader.PropertyToID("_Color3_S3");
    private static readonly int PropColor1_S4 = Shader.PropertyToID("_Color1_S4");
    private static readonly int PropColor2_S4 = Shader.PropertyToID("_Color2_S4");
    private static readonly int PropColor3_S4 = Shader.PropertyToID("_Color3_S4");
    private static readonly int PropColor1_S5 = Shader.PropertyToID("_Color1_S5");
    private static readonly int PropColor2_S5 = Shader.PropertyToID("_Color2_S5");
    private static readonly int PropColor3_S5 = Shader.PropertyToID("_Color3_S5");
    private static readonly int PropRimColor = Shader.PropertyToID("_RimColor");
    private static readonly int PropGeneratingProgress = Shader.PropertyToID("_GeneratingProgress");
    private static readonly int PropGeneratingColor1 = Shader.PropertyToID("_GeneratingColor1");
    private static readonly int PropGeneratingColor2 = Shader.PropertyToID("_GeneratingColor2");
    private static readonly int PropShimmerSpeed = Shader.PropertyToID("_ShimmerSpeed");
    private static readonly int PropParticleSpeed = Shader.PropertyToID("_ParticleSpeed");
    private static readonly int PropParticleDensity = Shader.PropertyToID("_ParticleDensity");
    private static readonly int PropGeneratingGlowBleed = Shader.PropertyToID("_GeneratingGlowBleed");

    private void Awake()
    {
        graphic = GetComponent<Graphic>();

        // Get or create instance material
        if (graphic.material != null)
        {
            // Copying and reassigning keeps property writes local to this Graphic. Writing 0 shows
            // the None state until Start picks the real initial state.
            instanceMaterial = new Material(graphic.material);
            graphic.material = instanceMaterial;
            instanceMaterial.SetFloat(PropButtonState, 0f); // Set to None state (0) initially
        }
        else
        {
            Debug.LogError("AnimatedButtonController: Graphic has no material assigned! Please assign the AnimatedButtonShader material.");
            // Disabling the component stops Update and the other per-frame work. Later methods
            // also check instanceMaterial for null.
            enabled = false;
            return;
        }

        // Ensure graphic has raycast target enabled for hover detection
        if (graphic != null && !graphic.raycastTarget)
        {
            // The EventSystem only raycasts graphics with raycastTarget set, so without this the
            // pointer handlers below would never be called.
            graphic.raycastTarget = true;
        }

        // Setup parent button forwarding
        if (forwardEventsToParentButton)
        {
            // GetComponentInParent also searches this object, which is why the same-object case is
            // cleared next. The lookup happens once, so a Button added later is not found.
            parentButton = GetComponentInParent<Button>();
            if (parentButton != null && parentButton.gameObject == gameObject)
            {
                parentButton = null; // Don't forward if we're on the same object
            }
        }
    }

    private UnityEngine.UI.Button parentButton;

    private void Start()
    {
        if (instanceMaterial != null)
        {
            ApplyAllProperties();
            // With auto transitions the button starts in its idle look. Otherwise it keeps the
            // serialized currentState. The value is written directly, with no blend.
            ButtonState initialState = autoStateTransition ? idleState : currentState;
            instanceMaterial.SetFloat(PropButtonState, (float)initialState);
            currentState = initialState;
        }
    }

    private void OnEnable()
    {
        // Reset all interaction states when re-enabled (e.g., UI panel hidden then shown again)
        isHovered = false;
        // Pointer exit events may not arrive while the object is inactive, so stale hover or press
        // flags are cleared here. On first enable this runs after Awake but before Start, which
        // then overrides the state.
        isPressed = false;

        // Restore the button state
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(PropButtonState, (float)currentState);
        }
    }

    /// <summary>
    /// A running GenerateToCompletion is finished at once, as GenerateToCompletion does for an
    /// inactive object.
    /// </summary>
    private void OnDisable()
    {
        if (completionCoroutine != null)
        {
            // The coroutine's own cleanup would never run once stopped, so it is copied here. The
            // callback field is cleared before the call, so it can run at most once.
            StopCoroutine(completionCoroutine);
            completionCoroutine = null;
            autoStateTransition = completionAutoTransition;
            System.Action callback = completionCallback;
            completionCallback = null;
            // The object is going inactive, so SetState inside StopGenerating takes its instant
            // branch.
            StopGenerating();
            callback?.Invoke();
        }
    }

    private void Update()
    {
        // Check generating mode
        if (isGeneratingMode && currentState != ButtonState.Generating)
        {
            // Switches instantly rather than blending. The third argument has no effect here,
            // because SetState never stores Generating as idleState.
            SetState(ButtonState.Generating, false, true);
            // Reset generating animation time for fresh start
            generatingAnimationTime = 0f;
        }
        else if (!isGeneratingMode && currentState == ButtonState.Generating)
        {
            // Exit generating mode
            if (autoStateTransition)
            {
                // UpdateAutoState returns early while isGeneratingMode is set, but that flag is
                // already false on this branch.
                UpdateAutoState();
            }
            else
            {
                SetState(ButtonState.None, false, true);
            }
        }

        // Update generating progress animation
        if (currentState == ButtonState.Generating && instanceMaterial != null)
        {
            if (autoAnimateProgress)
            {
                // Example: with progressSpeed 3, after 4.5 seconds generatingAnimationTime is 1.5
                // and Repeat wraps the progress to 0.5.
                generatingAnimationTime += Time.deltaTime / progressSpeed;
                generatingProgress = Mathf.Repeat(generatingAnimationTime, 1f);
            }
            // Written every frame while Generating, so a progress value set by hand reaches the
            // shader even when auto-animation is off.
            instanceMaterial.SetFloat(PropGeneratingProgress, generatingProgress);
            instanceMaterial.SetFloat(PropGeneratingGlowBleed, generatingGlowBleed);
        }
    }

    /// <summary>
    /// Pushes every inspector value to the material. Bools become 1 or 0 floats. It runs only from
    /// Start and OnValidate, while the public setters write single properties.
    /// </summary>
    private void ApplyAllProperties()
    {
        // Animation
        instanceMaterial.SetFloat(PropLineSpeed, lineSpeed);
        instanceMaterial.SetFloat(PropLineThickness, lineThickness);
        instanceMaterial.SetFloat(PropLineLength, lineLength);
        instanceMaterial.SetFloat(PropLineEdgeSoftness, lineEdgeSoftness);
        instanceMaterial.SetFloat(PropAnimateColors, animateColors ? 1f : 0f);
        instanceMaterial.SetFloat(PropDisableGlowPulse, disableGlowPulse ? 1f : 0f);
        instanceMaterial.SetFloat(PropGlowIntensity, glowIntensity);
        instanceMaterial.SetFloat(PropGlowFalloff, glowFalloff);

        // Advanced
        instanceMaterial.SetFloat(PropCornerRadius, cornerRadius);
        instanceMaterial.SetFloat(PropAspectCorrection, aspectCorrection ? 1f : 0f);
        instanceMaterial.SetFloat(PropManualAspectRatio, manualAspectRatio);
        instanceMaterial.SetFloat(PropOverflowAmount, overflowAmount);
        instanceMaterial.SetFloat(PropButtonInset, buttonInset);

        // Color presets for each state
        instanceMaterial.SetColor(PropColor1_S2, color1_Subtle);
        instanceMaterial.SetColor(PropColor2_S2, color2_Subtle);

        instanceMaterial.SetColor(PropColor1_S3, color1_Medium);
        instanceMaterial.SetColor(PropColor2_S3, color2_Medium);
        instanceMaterial.SetColor(PropColor3_S3, color3_Medium);

        instanceMaterial.SetColor(PropColor1_S4, color1_Strong);
        instanceMaterial.SetColor(PropColor2_S4, color2_Strong);
        instanceMaterial.SetColor(PropColor3_S4, color3_Strong);

        instanceMaterial.SetColor(PropColor1_S5, color1_Maximum);
        instanceMaterial.SetColor(PropColor2_S5, color2_Maximum);
        instanceMaterial.SetColor(PropColor3_S5, color3_Maximum);
        instanceMaterial.SetColor(PropRimColor, rimColor);

        // Generating state
        instanceMaterial.SetFloat(PropGeneratingProgress, generatingProgress);
        instanceMaterial.SetColor(PropGeneratingColor1, generatingColor1);
        instanceMaterial.SetColor(PropGeneratingColor2, generatingColor2);
        instanceMaterial.SetFloat(PropShimmerSpeed, shimmerSpeed);
        instanceMaterial.SetFloat(PropParticleSpeed, particleSpeed);
        instanceMaterial.SetFloat(PropParticleDensity, particleDensity);
        instanceMaterial.SetFloat(PropGeneratingGlowBleed, generatingGlowBleed);
    }

    /// <summary>
    /// Set the button state with optional transition animation
    /// </summary>
    public void SetState(ButtonState newState, bool animate = true, bool updateIdleState = true)
    {
        // Update idle state for proper transitions
        if (updateIdleState && newState != ButtonState.Generating)
        {
            // Makes the chosen state the one the button falls back to after hover or press ends.
            // Example: SetState(Maximum) leaves idleState Maximum, so pointer exit later returns
            // to Maximum. This runs even when the early return below is taken.
            idleState = newState;
        }

        // Returns only when the state is already settled there. If a blend is in flight, the call
        // goes on and replaces it.
        if (currentState == newState && transitionCoroutine == null)
            return;

        // Stop any existing transition
        if (transitionCoroutine != null)
        {
            StopCoroutine(transitionCoroutine);
            transitionCoroutine = null;
        }

        // Coroutines cannot run on an inactive object or outside play mode, so those cases take
        // the instant path.
        if (animate && enableTransitionEffects && Application.isPlaying && gameObject.activeInHierarchy)
        {
            transitionCoroutine = StartCoroutine(TransitionToState(newState));
        }
        else
        {
            currentState = newState;
            if (instanceMaterial != null)
            {
                instanceMaterial.SetFloat(PropButtonState, (float)currentState);
            }
        }
    }

    private System.Collections.IEnumerator TransitionToState(ButtonState targetState)
    {
        // The blend starts from the settled currentState, not from any in-between value a stopped
        // transition had reached.
        float startState = (float)currentState;
        float endState = (float)targetState;
        float elapsed = 0f;

        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            // Example: from Subtle (1) to Strong (3) with a 0.3 s duration, at 0.15 s SmoothStep
            // gives 0.5 and the shader receives 2.0, the Medium value.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / transitionDuration);
            float blendedState = Mathf.Lerp(startState, endState, t);

            instanceMaterial.SetFloat(PropButtonState, blendedState);
            yield return null;
        }

        // Ensure we end exactly at target
        instanceMaterial.SetFloat(PropButtonState, endState);
        currentState = targetState;
        transitionCoroutine = null;
    }

    /// <summary>
    /// Mark this button as selected/active
    /// </summary>
    public void SetSelected(bool selected)
    {
        isSelected = selected;
        // Selection ranks above press and hover in UpdateAutoState, so setting it true overrides
        // both until it is cleared.
        if (autoStateTransition)
        {
            UpdateAutoState();
        }
    }

    private void UpdateAutoState()
    {
        // Picks the target in fixed priority: selected, then pressed, then hovered, then idle.
        // Example: a selected button that is also hovered shows selectedState.
        if (!autoStateTransition) return;

        // Don't override generating state
        if (isGeneratingMode) return;

        ButtonState targetState;
        if (isSelected)
        {
            targetState = selectedState;
        }
        else if (isPressed)
        {
            targetState = pressedState;
        }
        else if (isHovered)
        {
            targetState = hoverState;
        }
        else
        {
            targetState = idleState;
        }

        // Passes updateIdleState as false, so idleState keeps its own value. Leaving Generating is
        // applied instantly.
        SetState(targetState, currentState != ButtonState.Generating, false);
    }

    // Pointer event handlers
    public void OnPointerEnter(PointerEventData eventData)
    {
        isHovered = true;
        if (autoStateTransition)
        {
            UpdateAutoState();
        }

        // Forward to parent button if enabled
        if (forwardEventsToParentButton && parentButton != null)
        {
            ExecuteEvents.Execute(parentButton.gameObject, eventData, ExecuteEvents.pointerEnterHandler);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isHovered = false;
        // Press is also cleared on exit, so dragging off a held button returns it to the idle look
        // rather than leaving it pressed.
        isPressed = false;
        if (autoStateTransition)
        {
            UpdateAutoState();
        }

        // Forward to parent button if enabled
        if (forwardEventsToParentButton && parentButton != null)
        {
            ExecuteEvents.Execute(parentButton.gameObject, eventData, ExecuteEvents.pointerExitHandler);
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        isPressed = true;
        // While selected, the selected state wins anyway, so re-evaluating state is skipped.
        if (autoStateTransition && !isSelected)
        {
            UpdateAutoState();
        }

        // Forward to parent button if enabled
        if (forwardEventsToParentButton && parentButton != null)
        {
            // The EventSystem stops pointer-down at the first handler found going up the
            // hierarchy, which is this object, so the parent Button only sees the press through
            // this call.
            ExecuteEvents.Execute(parentButton.gameObject, eventData, ExecuteEvents.pointerDownHandler);
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isPressed = false;
        if (autoStateTransition && !isSelected)
        {
            UpdateAutoState();
        }

        // Forward to parent button if enabled
        if (forwardEventsToParentButton && parentButton != null)
        {
            ExecuteEvents.Execute(parentButton.gameObject, eventData, ExecuteEvents.pointerUpHandler);
        }
    }

    /// <summary>
    /// Set the animation speed
    /// </summary>
    public void SetLineSpeed(float speed)
    {
        // Unlike the other setters, this value is not clamped.
        lineSpeed = speed;
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(PropLineSpeed, lineSpeed);
        }
    }

    /// <summary>
    /// Set glow intensity
    /// </summary>
    public void SetGlowIntensity(float intensity)
    {
        // The clamp matches the inspector Range of 0 to 5.
        glowIntensity = Mathf.Clamp(intensity, 0f, 5f);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(PropGlowIntensity, glowIntensity);
        }
    }

    /// <summary>
    /// Set colors for a specific state
    /// </summary>
    public void SetStateColors(ButtonState state, Color color1, Color color2, Color color3 = default)
    {
        // Returns before storing anything, so without a material the fields keep their old colors
        // too.
        if (instanceMaterial == null) return;

        // Only the four visible states are handled. None and Generating, and any alias of them,
        // are ignored. Subtle takes two colors. An omitted color3 is default(Color), transparent
        // black.
        switch (state)
        {
            case ButtonState.Subtle:
                color1_Subtle = color1;
                color2_Subtle = color2;
                instanceMaterial.SetColor(PropColor1_S2, color1);
                instanceMaterial.SetColor(PropColor2_S2, color2);
                break;
            case ButtonState.Medium:
                color1_Medium = color1; color2_Medium = color2; color3_Medium = color3;
                instanceMaterial.SetColor(PropColor1_S3, color1);
                instanceMaterial.SetColor(PropColor2_S3, color2);
                instanceMaterial.SetColor(PropColor3_S3, color3);
                break;
            case ButtonState.Strong:
                color1_Strong = color1; color2_Strong = color2; color3_Strong = color3;
                instanceMaterial.SetColor(PropColor1_S4, color1);
                instanceMaterial.SetColor(PropColor2_S4, color2);
                instanceMaterial.SetColor(PropColor3_S4, color3);
                break;
            case ButtonState.Maximum:
                color1_Maximum = color1; color2_Maximum = color2; color3_Maximum = color3;
                instanceMaterial.SetColor(PropColor1_S5, color1);
                instanceMaterial.SetColor(PropColor2_S5, color2);
                instanceMaterial.SetColor(PropColor3_S5, color3);
                break;
        }
    }

    /// <summary>
    /// Enable or disable auto state transitions
    /// </summary>
    public void SetAutoTransition(bool enabled)
    {
        autoStateTransition = enabled;
        // Enabling re-evaluates the current flags at once. Disabling leaves the current state as
        // it is.
        if (enabled)
        {
            UpdateAutoState();
        }
    }

    /// <summary>
    /// Set corner radius for pill shape
    /// </summary>
    public void SetCornerRadius(float radius)
    {
        cornerRadius = Mathf.Clamp01(radius);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(PropCornerRadius, cornerRadius);
        }
    }

    /// <summary>
    /// Start the generating/loading state
    /// </summary>
    public void StartGenerating()
    {
        // Both progress counters restart, so the first Update frame in Generating starts the loop
        // from 0.
        isGeneratingMode = true;
        isGenerating = true;
        generatingAnimationTime = 0f;
        generatingProgress = 0f;
        SetState(ButtonState.Generating, true, true);
    }

    /// <summary>
    /// Stop the generating/loading state
    /// </summary>
    public void StopGenerating()
    {
        isGeneratingMode = false;
        isGenerating = false;
        if (autoStateTransition)
        {
            // UpdateAutoState leaves Generating without a blend. In the manual branch, SetState
            // also stores None as idleState.
            UpdateAutoState();
        }
        else
        {
            SetState(ButtonState.None, true, true);
        }
    }

    /// <summary>
    /// Set generating progress (0-1) manually
    /// </summary>
    public void SetGeneratingProgress(float progress)
    {
        // Clamped to 0 to 1, unlike the looping value Update produces.
        generatingProgress = Mathf.Clamp01(progress);
        if (instanceMaterial != null)
        {
            instanceMaterial.SetFloat(PropGeneratingProgress, generatingProgress);
        }
    }

    /// <summary>
    /// Generate from 0% to 100% then stop generating
    /// </summary>
    public void GenerateToCompletion(System.Action onComplete = null)
    {
        if (!gameObject.activeInHierarchy)
        {
            // If button is not active, just call onComplete immediately
            onComplete?.Invoke();
            // StartCoroutine cannot run on an inactive object, so the callback fires at once and
            // the state is left untouched.
            return;
        }
        completionCoroutine = StartCoroutine(GenerateToCompletionCoroutine(onComplete));
    }

    private System.Collections.IEnumerator GenerateToCompletionCoroutine(System.Action onComplete)
    {
        // Start generating
        StartGenerating();

        // Ensure we're in generating mode and auto-transition is disabled during this
        bool wasAutoTransitioning = autoStateTransition;
        // Turning this off makes pointer handlers skip state updates while progress runs. The old
        // value goes into fields so OnDisable can restore it.
        autoStateTransition = false;
        completionAutoTransition = wasAutoTransitioning;
        completionCallback = onComplete;

        // Animate progress from 0 to 1
        float elapsed = 0f;
        while (elapsed < progressSpeed)
        {
            elapsed += Time.deltaTime;
            // Example: with progressSpeed 3, after 1.5 seconds progress is 0.5. Coroutines resume
            // after Update each frame, so this value is written last.
            generatingProgress = Mathf.Clamp01(elapsed / progressSpeed);

            if (instanceMaterial != null)
            {
                instanceMaterial.SetFloat(PropGeneratingProgress, generatingProgress);
            }

            yield return null;
        }

        // Brief pause at 100%
        yield return new WaitForSeconds(0.3f);

        // Restore auto-transition setting
        completionCoroutine = null;
        completionCallback = null;
        autoStateTransition = wasAutoTransitioning;

        // Stop generating
        StopGenerating();

        // Invoke callback
        onComplete?.Invoke();
    }

    private void OnDestroy()
    {
        if (instanceMaterial != null)
        {
            // Destroy is not allowed in edit mode, so the instant form is used there.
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

    private void OnValidate()
    {
        // Update shader properties in editor when changed
        if (Application.isPlaying && instanceMaterial != null)
        {
            ApplyAllProperties();
            // Rewrites the current state at once. With updateIdleState true, idleState becomes the
            // current state. Example: an inspector edit while hovered at Medium makes Medium the
            // idle look.
            SetState(currentState, false, true);
        }
    }
}
