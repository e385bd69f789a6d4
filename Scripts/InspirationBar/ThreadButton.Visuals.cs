/*
 * Drives a UI Image's shader-based progress bar by giving the image its own copy of its material
 * and writing inspector-tuned values into that copy. CreateMaterialInstance makes the copy lazily
 * and is reached from Awake, Start or EnsureInitialized. SetProgress and SetLevel call
 * EnsureInitialized first, so either can create the copy even if Awake has not run.
 * ApplyAllProperties pushes every serialized setting plus the stored level and progress, once in
 * Start and again from OnValidate. Between those calls, SetProgress and SetLevel update only their
 * own shader property. OnDestroy destroys the copy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace InspirationBar
{
    /// <summary>
    /// Attaches to an Image GameObject and applies the InspirationBar shader at runtime.
    ///
    /// Setup:
    /// 1. Create an Image GameObject
    /// 2. Add this component
    /// 3. Adjust shader properties in Inspector
    /// 4. Shader applies automatically through material instance
    /// </summary>
    [RequireComponent(typeof(UnityEngine.UI.Image))]
    public class InspirationBarVisuals : MonoBehaviour
    {
        /// <summary>
        /// Image whose material gets replaced by materialInstance. EnsureInitialized and OnValidate
        /// look it up again if it is still null.
        /// </summary>
        private Image targetImage;
        /// <summary>
        /// Per-component copy of the Image's material. It stays null if the Image has no material,
        /// and then every setter skips its shader writes.
        /// </summary>
        private Material materialInstance;

        // Optional feature flags
        [SerializeField] private bool useFixedOuterGlow = false;

        // ========== BAR COLORS ==========
        [Header("Bar Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.08f, 0.08f, 0.12f, 0.9f);
        [SerializeField] private Color borderColor = new Color(0.3f, 0.5f, 0.7f, 0.6f);
        /// <summary>
        /// Always written to _OuterGlowColor. The useFixedOuterGlow flag goes to the shader
        /// separately, as 1 or 0.
        /// </summary>
        [SerializeField] private Color outerGlowColor = new Color(0.2f, 0.6f, 0.8f, 1f);

        // ========== LEVEL COLORS (Matches InspirationLevelSystem) ==========
        [Header("Level Colors (matches InspirationLevelSystem)")]
        [SerializeField] private Color[] levelColors = new Color[]
        {
            new Color(0.40f, 0.45f, 0.50f),  // 0: Spark (Slate)
            new Color(0.00f, 0.60f, 0.60f),  // 1: Ember (Teal)
            new Color(0.00f, 0.80f, 0.90f),  // 2: Glimmer (Cyan)
            new Color(0.55f, 0.35f, 0.85f),  // 3: Luminous (Violet)
            new Color(0.85f, 0.25f, 0.65f),  // 4: Gleaming (Magenta)
            new Color(0.90f, 0.20f, 0.30f),  // 5: Radiant (Crimson)
            new Color(0.53f, 0.81f, 0.98f),  // 6: Brilliant (Sky blue)
            new Color(1.00f, 0.70f, 0.00f),  // 7: Blazing (Amber)
            new Color(1.00f, 0.35f, 0.00f),  // 8: Inferno (Flame orange)
            new Color(1.00f, 0.85f, 0.20f)   // 9: Transcendent (Gold)
        };

        // ========== LEADING EDGE GLOW ==========
        [Header("Leading Edge Glow (White/Pink/Teal)")]
        [SerializeField, Range(0f, 5f)] private float glowWhiteIntensity = 2f;
        [SerializeField] private Color glowPink = new Color(1f, 0.4f, 0.7f, 1f);
        [SerializeField, Range(0f, 5f)] private float glowPinkIntensity = 1.5f;
        [SerializeField] private Color glowTeal = new Color(0.2f, 0.9f, 0.9f, 1f);
        [SerializeField, Range(0f, 5f)] private float glowTealIntensity = 1.2f;
        /// <summary>
        /// Range attributes here limit only inspector input; ApplyAllProperties passes the stored
        /// values to the shader unchanged.
        /// </summary>
        [SerializeField, Range(0.01f, 1f)] private float glowSize = 0.32f;

        // ========== PANNING TEXTURE ==========
        [Header("Panning Texture Layer 1 (Slow)")]
        [SerializeField] private Texture2D panTexture1;
        /// <summary>
        /// Only this layer's texture write is conditional. Speed, opacity, color and scale are
        /// always sent, while a null panTexture1 leaves whatever texture the material already
        /// holds.
        /// </summary>
        [SerializeField, Range(0f, 2f)] private float panSpeed1 = 0.15f;
        [SerializeField, Range(0f, 1f)] private float panOpacity1 = 0.4f;
        [SerializeField] private Color panColor1 = new Color(0.5f, 0.8f, 1f, 1f);
        /// <summary>
        /// Sent as a Vector4 with z and w set to 0, because SetVector takes four components.
        /// </summary>
        [SerializeField] private Vector2 panScale1 = new Vector2(2f, 1f);

        [Header("Panning Texture Layer 2 (Medium)")]
        [SerializeField] private Texture2D panTexture2;
        [SerializeField, Range(0f, 2f)] private float panSpeed2 = 0.35f;
        [SerializeField, Range(0f, 1f)] private float panOpacity2 = 0.3f;
        [SerializeField] private Color panColor2 = new Color(0.8f, 0.5f, 1f, 1f);
        [SerializeField] private Vector2 panScale2 = new Vector2(3f, 1f);

        [Header("Panning Texture Layer 3 (Fast)")]
        [SerializeField] private Texture2D panTexture3;
        [SerializeField, Range(0f, 2f)] private float panSpeed3 = 0.6f;
        [SerializeField, Range(0f, 1f)] private float panOpacity3 = 0.2f;
        [SerializeField] private Color panColor3 = new Color(1f, 0.7f, 0.9f, 1f);
        [SerializeField] private Vector2 panScale3 = new Vector2(5f, 1f);

        // ========== EFFECT MASKING ==========
        [Header("Effect Masking")]
        [SerializeField, Range(0f, 1f)] private float effectFadeStart = 0.25f;

        // ========== FILL GRADIENT ==========
        [Header("Fill Gradient")]
        [SerializeField, Range(0f, 1f)] private float gradientStrength = 0.4f;

        // ========== FLOWING PARTICLES ==========
        [Header("Flowing Particles")]
        [SerializeField, Range(0.1f, 3f)] private float particleSpeed = 0.8f;
        [SerializeField, Range(0f, 5f)] private float particleGlow = 1.5f;
        /// <summary>
        /// Inspector-limited to 0.7-0.98 and forwarded unchanged as _ParticleThreshold.
        /// </summary>
        [SerializeField, Range(0.7f, 0.98f)] private float particleThreshold = 0.92f;
        [SerializeField] private Color particleColor1 = Color.white;
        [SerializeField] private Color particleColor2 = new Color(1f, 0.6f, 0.8f, 1f);
        [SerializeField] private Color particleColor3 = new Color(0.4f, 0.9f, 0.95f, 1f);

        // ========== BAR SHAPE ==========
        [Header("Bar Shape")]
        [SerializeField, Range(0.1f, 1f)] private float barHeight = 0.3f;
        [SerializeField, Range(0f, 0.5f)] private float cornerRadius = 0.15f;

        // ========== ANIMATION ==========
        [Header("Animation")]
        [SerializeField, Range(0f, 5f)] private float pulseSpeed = 1.2f;
        [SerializeField, Range(0f, 5f)] private float energySpeed = 1.5f;

        // Current property state
        private int currentLevel = 0;
        /// <summary>
        /// currentLevel and currentProgress hold the last values given to SetLevel and SetProgress.
        /// This lets ApplyAllProperties, when it runs again from OnValidate, re-send them instead
        /// of resetting the bar to level 0 and empty.
        /// </summary>
        private float currentProgress = 0f;

        // ========== SHADER PROPERTY IDS ==========
        private static readonly int PropProgress = Shader.PropertyToID("_Progress");
        /// <summary>
        /// IDs are resolved once per type so each Set call skips a string lookup. The names must
        /// match the shader's property names, or the shader ignores the values written.
        /// </summary>
        private static readonly int PropBackgroundColor = Shader.PropertyToID("_BackgroundColor");
        private static readonly int PropFillColor = Shader.PropertyToID("_FillColor");
        private static readonly int PropBorderColor = Shader.PropertyToID("_BorderColor");
        private static readonly int PropOuterGlowColor = Shader.PropertyToID("_OuterGlowColor");
        private static readonly int PropUseFixedOuterGlow = Shader.PropertyToID("_UseFixedOuterGlow");
        private static readonly int PropGlowWhite = Shader.PropertyToID("_GlowWhite");
        private static readonly int PropGlowPink = Shader.PropertyToID("_GlowPink");
        private static readonly int PropGlowPinkIntensity = Shader.PropertyToID("_GlowPinkIntensity");
        private static readonly int PropGlowTeal = Shader.PropertyToID("_GlowTeal");
        private static readonly int PropGlowTealIntensity = Shader.PropertyToID("_GlowTealIntensity");
        private static readonly int PropGlowSize = Shader.PropertyToID("_GlowSize");
        private static readonly int PropPanTex1 = Shader.PropertyToID("_PanTex1");
        private static readonly int PropPanSpeed1 = Shader.PropertyToID("_PanSpeed1");
        private static readonly int PropPanOpacity1 = Shader.PropertyToID("_PanOpacity1");
        private static readonly int PropPanColor1 = Shader.PropertyToID("_PanColor1");
        private static readonly int PropPanTex2 = Shader.PropertyToID("_PanTex2");
        private static readonly int PropPanSpeed2 = Shader.PropertyToID("_PanSpeed2");
        private static readonly int PropPanOpacity2 = Shader.PropertyToID("_PanOpacity2");
        private static readonly int PropPanColor2 = Shader.PropertyToID("_PanColor2");
        private static readonly int PropPanTex3 = Shader.PropertyToID("_PanTex3");
        private static readonly int PropPanSpeed3 = Shader.PropertyToID("_PanSpeed3");
        private static readonly int PropPanOpacity3 = Shader.PropertyToID("_PanOpacity3");
        private static readonly int PropPanColor3 = Shader.PropertyToID("_PanColor3");
        private static readonly int PropPanScale1 = Shader.PropertyToID("_PanScale1");
        private static readonly int PropPanScale2 = Shader.PropertyToID("_PanScale2");
        private static readonly int PropPanScale3 = Shader.PropertyToID("_PanScale3");
        private static readonly int PropEffectFadeStart = Shader.PropertyToID("_EffectFadeStart");
        private static readonly int PropGradientStrength = Shader.PropertyToID("_GradientStrength");
        private static readonly int PropParticleSpeed = Shader.PropertyToID("_ParticleSpeed");
        private static readonly int PropParticleGlow = Shader.PropertyToID("_ParticleGlow");
        private static readonly int PropParticleThreshold = Shader.PropertyToID("_ParticleThreshold");
        private static readonly int PropParticleColor1 = Shader.PropertyToID("_ParticleColor1");
        private static readonly int PropParticleColor2 = Shader.PropertyToID("_ParticleColor2");
        private static readonly int PropParticleColor3 = Shader.PropertyToID("_ParticleColor3");
        private static readonly int PropBarHeight = Shader.PropertyToID("_BarHeight");
        private static readonly int PropCornerRadius = Shader.PropertyToID("_CornerRadius");
        private static readonly int PropPulseSpeed = Shader.PropertyToID("_PulseSpeed");
        private static readonly int PropEnergySpeed = Shader.PropertyToID("_EnergySpeed");

        /// <summary>
        /// Caches the Image before CreateMaterialInstance, which returns early while targetImage is
        /// null.
        /// </summary>
        private void Awake()
        {
            targetImage = GetComponent<Image>();
            CreateMaterialInstance();
        }

        /// <summary>
        /// The second CreateMaterialInstance call does nothing if Awake already made the copy, and
        /// retries if the Image had no material during Awake.
        /// </summary>
        private void Start()
        {
            // Ensure material instance exists (in case Awake didn't create it)
            CreateMaterialInstance();
            ApplyAllProperties();
        }

        private void CreateMaterialInstance()
        {
            // This guard makes repeated calls from Awake, Start, EnsureInitialized and the setters
            // create only one copy.
            if (materialInstance != null)
            {
                return;
            }

            if (targetImage == null)
            {
                return;
            }

            // With no assigned material there is nothing to copy, so materialInstance stays null
            // and later writes are skipped.
            if (targetImage.material == null)
            {
                return;
            }

            // Create a material instance so changes don't affect the source
            materialInstance = new Material(targetImage.material);
            materialInstance.name = targetImage.material.name + " (Instance)";
            // Assigning the copy back makes the Image render with per-component values. Two bars
            // sharing one source material can therefore show different progress and levels without
            // changing the shared asset.
            targetImage.material = materialInstance;

            // Ensure image color is white so shader colors are preserved
            targetImage.color = Color.white;
        }

        /// <summary>
        /// Ensures the visuals are initialized (material instance exists).
        /// Called externally after the component is fully activated.
        /// </summary>
        public void EnsureInitialized()
        {
            // Fetched here as well because this method can be called before Awake, for example
            // while the GameObject is still inactive.
            if (targetImage == null)
            {
                targetImage = GetComponent<Image>();
            }

            CreateMaterialInstance();
        }

        /// <summary>
        /// A material made with new Material is not released along with the GameObject, so the copy
        /// is destroyed here. The source material is not touched.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up material instance
            if (materialInstance != null)
            {
                Destroy(materialInstance);
            }
        }

        /// <summary>
        /// Update the progress bar (0-1).
        /// </summary>
        public void SetProgress(float progress)
        {
            // Initializing first allows SetProgress to be the first call made on the component.
            // Values outside 0-1 are clamped, so 1.3 becomes 1 and -0.2 becomes 0.
            EnsureInitialized();
            currentProgress = Mathf.Clamp01(progress);
            if (materialInstance != null)
            {
                materialInstance.SetFloat(PropProgress, currentProgress);

                // Ensure material is assigned to the image
                if (targetImage != null && targetImage.material != materialInstance)
                {
                    // Reassigns the copy if the Image's material has been swapped since creation,
                    // so the value just written is the one rendered.
                    targetImage.material = materialInstance;
                }
            }
        }

        /// <summary>
        /// Update the level (0-9 for levels 0-9).
        /// </summary>
        public void SetLevel(int level)
        {
            // Same lazy initialization as SetProgress, so the level color can be set before Start
            // has run.
            EnsureInitialized();
            // Out-of-range levels clamp to the ends of the array. With the default ten colors, -1
            // gives index 0 and 12 gives index 9.
            currentLevel = Mathf.Clamp(level, 0, levelColors.Length - 1);
            if (materialInstance != null)
            {
                // Level changes only _FillColor. The default colors match InspirationLevelSystem's
                // progress colors by index, but this array is edited in the inspector, so the two
                // must be kept in step by hand.
                materialInstance.SetColor(PropFillColor, levelColors[currentLevel]);

                // Ensure material is assigned to the image
                if (targetImage != null && targetImage.material != materialInstance)
                {
                    // Same reassignment as in SetProgress, keeping the copy on the Image after a
                    // level change.
                    targetImage.material = materialInstance;
                }
            }
        }

        /// <summary>
        /// Get the color for a specific level.
        /// </summary>
        public Color GetLevelColor(int level)
        {
            // Clamps the same way as SetLevel but reads only the array, so it works even when no
            // material copy exists.
            int clampedLevel = Mathf.Clamp(level, 0, levelColors.Length - 1);
            return levelColors[clampedLevel];
        }

        private void ApplyAllProperties()
        {
            // Returns early until a copy exists, so OnValidate running before initialization
            // writes nothing, and the shared source material is never modified.
            if (materialInstance == null)
            {
                return;
            }

            // Core values
            materialInstance.SetFloat(PropProgress, currentProgress);

            // Bar colors
            materialInstance.SetColor(PropBackgroundColor, backgroundColor);
            // Clamped again because the inspector can shrink levelColors after SetLevel stored an
            // index that was valid at the time.
            materialInstance.SetColor(PropFillColor, levelColors[Mathf.Clamp(currentLevel, 0, levelColors.Length - 1)]);
            materialInstance.SetColor(PropBorderColor, borderColor);

            // Optional fixed outer glow
            materialInstance.SetFloat(PropUseFixedOuterGlow, useFixedOuterGlow ? 1f : 0f);
            // Both glow values are sent on every apply, whatever the flag's value.
            materialInstance.SetColor(PropOuterGlowColor, outerGlowColor);

            // Leading edge glow
            materialInstance.SetFloat(PropGlowWhite, glowWhiteIntensity);
            materialInstance.SetColor(PropGlowPink, glowPink);
            materialInstance.SetFloat(PropGlowPinkIntensity, glowPinkIntensity);
            materialInstance.SetColor(PropGlowTeal, glowTeal);
            materialInstance.SetFloat(PropGlowTealIntensity, glowTealIntensity);
            materialInstance.SetFloat(PropGlowSize, glowSize);

            // Panning textures
            if (panTexture1 != null) materialInstance.SetTexture(PropPanTex1, panTexture1);
            // Speed, opacity, color and scale for each of the three layers are sent even when the
            // layer has no texture assigned.
            materialInstance.SetFloat(PropPanSpeed1, panSpeed1);
            materialInstance.SetFloat(PropPanOpacity1, panOpacity1);
            materialInstance.SetColor(PropPanColor1, panColor1);
            materialInstance.SetVector(PropPanScale1, new Vector4(panScale1.x, panScale1.y, 0, 0));

            // The second layer follows the same rules as the first: the texture is written only
            // when it is assigned.
            if (panTexture2 != null) materialInstance.SetTexture(PropPanTex2, panTexture2);
            materialInstance.SetFloat(PropPanSpeed2, panSpeed2);
            materialInstance.SetFloat(PropPanOpacity2, panOpacity2);
            materialInstance.SetColor(PropPanColor2, panColor2);
            materialInstance.SetVector(PropPanScale2, new Vector4(panScale2.x, panScale2.y, 0, 0));

            // The third layer also keeps the material's existing texture when panTexture3 is null.
            if (panTexture3 != null) materialInstance.SetTexture(PropPanTex3, panTexture3);
            materialInstance.SetFloat(PropPanSpeed3, panSpeed3);
            materialInstance.SetFloat(PropPanOpacity3, panOpacity3);
            materialInstance.SetColor(PropPanColor3, panColor3);
            materialInstance.SetVector(PropPanScale3, new Vector4(panScale3.x, panScale3.y, 0, 0));

            // Effect masking
            materialInstance.SetFloat(PropEffectFadeStart, effectFadeStart);

            // Fill gradient
            materialInstance.SetFloat(PropGradientStrength, gradientStrength);

            // Flowing particles
            materialInstance.SetFloat(PropParticleSpeed, particleSpeed);
            // Particle glow, threshold and the three colors are pushed together with particle
            // speed on every apply.
            materialInstance.SetFloat(PropParticleGlow, particleGlow);
            materialInstance.SetFloat(PropParticleThreshold, particleThreshold);
            materialInstance.SetColor(PropParticleColor1, particleColor1);
            materialInstance.SetColor(PropParticleColor2, particleColor2);
            materialInstance.SetColor(PropParticleColor3, particleColor3);

            // Bar shape
            materialInstance.SetFloat(PropBarHeight, barHeight);
            // Shape values are read by the shader each time it renders, so editing them in the
            // inspector takes effect on the next apply.
            materialInstance.SetFloat(PropCornerRadius, cornerRadius);

            // Animation
            materialInstance.SetFloat(PropPulseSpeed, pulseSpeed);
            // Speeds are plain multipliers. The shader animates the bar over time, so nothing in
            // this component updates per frame.
            materialInstance.SetFloat(PropEnergySpeed, energySpeed);
        }

        /// <summary>
        /// Called when inspector values change (in edit mode too).
        /// </summary>
        private void OnValidate()
        {
            // OnValidate can run in the editor before Awake, so the Image is fetched here if it is
            // missing.
            if (targetImage == null)
            {
                targetImage = GetComponent<Image>();
            }

            if (materialInstance != null)
            {
                // Runs only once Awake, Start or EnsureInitialized has created the copy. Inspector
                // edits then reach the shader, and the stored level and progress are kept.
                ApplyAllProperties();
            }
        }
    }
}
