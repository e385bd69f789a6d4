// ──────────────────────────────────────────────────────────────
//  InspirationBarVisuals.cs
//  Controls the PelnoRo Inspiration Bar shader visual properties
//  
//  Attach to any GameObject with an Image component using the
//  Inspiration Bar material. Exposes all shader properties for
//  inspector tweaking and runtime customization.
// ──────────────────────────────────────────────────────────────

using UnityEngine;
using UnityEngine.UI;

namespace InspirationBar
{
    /// <summary>
    /// Controls the visual appearance of the PelnoRo Inspiration Bar shader.
    /// Attach to the same GameObject as the Image component.
    /// </summary>
    public class InspirationBarVisuals : MonoBehaviour
    {
        /// <summary>
        /// Optional in the inspector: when left empty, Awake looks for an Image on this same
        /// GameObject, and if none is found the component stays inert.
        /// </summary>
        [Header("Target")]
        [SerializeField] private Image targetImage;
        /// <summary>
        /// When true, the Image gets its own copy of its material, so edits here do not reach other
        /// Images sharing the original, and OnDestroy destroys that copy. When false, every setter
        /// writes straight into the Image's assigned material, and OnDestroy leaves it in place.
        /// </summary>
        [SerializeField] private bool createMaterialInstance = true;
        
        /// <summary>
        /// A null texture here is skipped both by ApplyAllProperties and by SetPanningTextures, so
        /// the material keeps whatever texture it already had in that slot.
        /// </summary>
        [Header("Panning Texture Layer 1 (Slow)")]
        [SerializeField] private Texture2D panningTexture1;
        [Header("Panning Texture Layer 2 (Medium)")]
        [SerializeField] private Texture2D panningTexture2;
        [Header("Panning Texture Layer 3 (Fast)")]
        [SerializeField] private Texture2D panningTexture3;
        
        /// <summary>
        /// These colours reach the shader only through ApplyAllProperties, except the two fill
        /// colours, which SetFillColors can also push at runtime.
        /// </summary>
        [Header("Bar Colors")]
        [SerializeField] private Color backgroundColor = new Color(0.08f, 0.08f, 0.12f, 0.9f);
        [SerializeField] private Color fillGradientStart = new Color(0.2f, 0.6f, 0.8f, 1f);
        [SerializeField] private Color fillGradientEnd = new Color(0.6f, 0.3f, 0.9f, 1f);
        [SerializeField] private Color borderColor = new Color(0.3f, 0.5f, 0.7f, 0.6f);
        
        /// <summary>
        /// The white glow has only an intensity, while pink and teal each pair a colour with an
        /// intensity; SetGlowColors updates all five together.
        /// </summary>
        [Header("Leading Edge Glow (Tri-Color)")]
        [SerializeField, Range(0f, 3f)] private float glowWhiteIntensity = 1.5f;
        [SerializeField] private Color glowPink = new Color(1f, 0.4f, 0.7f, 1f);
        [SerializeField, Range(0f, 3f)] private float glowPinkIntensity = 1.2f;
        [SerializeField] private Color glowTeal = new Color(0.2f, 0.9f, 0.9f, 1f);
        [SerializeField, Range(0f, 3f)] private float glowTealIntensity = 1f;
        [SerializeField, Range(0.01f, 0.3f)] private float glowSize = 0.08f;
        [SerializeField, Range(0.5f, 5f)] private float glowFalloff = 2f;
        
        /// <summary>
        /// The settings for each layer (speed, scale, opacity, colour) are sent to the shader
        /// whether or not the matching panning texture is assigned.
        /// </summary>
        [SerializeField, Range(0f, 2f)] private float panSpeed1 = 0.15f;
        [SerializeField, Range(0.1f, 10f)] private float panScale1 = 2f;
        [SerializeField, Range(0f, 1f)] private float panOpacity1 = 0.4f;
        [SerializeField] private Color panColor1 = new Color(0.5f, 0.8f, 1f, 1f);
        
        [SerializeField, Range(0f, 2f)] private float panSpeed2 = 0.35f;
        [SerializeField, Range(0.1f, 10f)] private float panScale2 = 3f;
        [SerializeField, Range(0f, 1f)] private float panOpacity2 = 0.3f;
        [SerializeField] private Color panColor2 = new Color(0.8f, 0.5f, 1f, 1f);
        
        [SerializeField, Range(0f, 2f)] private float panSpeed3 = 0.6f;
        [SerializeField, Range(0.1f, 10f)] private float panScale3 = 5f;
        [SerializeField, Range(0f, 1f)] private float panOpacity3 = 0.2f;
        [SerializeField] private Color panColor3 = new Color(1f, 0.7f, 0.9f, 1f);
        
        /// <summary>
        /// SetParticleColors can change the three colours at runtime; speed, size and glow change
        /// only through the inspector.
        /// </summary>
        [Header("Procedural Particles")]
        [SerializeField, Range(0.1f, 3f)] private float particleSpeed = 0.8f;
        [SerializeField, Range(0.01f, 0.15f)] private float particleSize = 0.04f;
        [SerializeField, Range(0f, 5f)] private float particleGlow = 2f;
        [SerializeField] private Color particleColor1 = Color.white;
        [SerializeField] private Color particleColor2 = new Color(1f, 0.6f, 0.8f, 1f);
        [SerializeField] private Color particleColor3 = new Color(0.4f, 0.9f, 0.95f, 1f);
        
        /// <summary>
        /// The shape values are sent unchanged; the Range attributes limit them only in the
        /// inspector, not when the fields are set by other means.
        /// </summary>
        [Header("Bar Shape")]
        [SerializeField, Range(0.1f, 1f)] private float barHeight = 0.3f;
        [SerializeField, Range(0f, 0.5f)] private float cornerRadius = 0.15f;
        [SerializeField, Range(0f, 0.02f)] private float borderWidth = 0.004f;
        
        [Header("Energy Flow")]
        [SerializeField, Range(0f, 5f)] private float energySpeed = 1.5f;
        [SerializeField, Range(5f, 50f)] private float energyScale = 20f;
        [SerializeField, Range(0f, 0.5f)] private float energyStrength = 0.15f;
        
        [Header("Pulse Animation")]
        [SerializeField, Range(0f, 5f)] private float pulseSpeed = 1.2f;
        [SerializeField, Range(0f, 0.3f)] private float pulseAmount = 0.08f;
        
        /// <summary>
        /// This is the material every runtime setter writes to. It stays null until
        /// InitializeMaterial succeeds, so setter calls made before that, or on an Image without a
        /// material, do nothing.
        /// </summary>
        private Material materialInstance;
        
        // Shader property IDs
        private static readonly int PropProgress = Shader.PropertyToID("_Progress");
        /// <summary>
        /// Each ID is computed once when the class loads and must match the shader's property name
        /// exactly; a misspelled name still yields an ID, and the Set call then has no visible
        /// effect.
        /// </summary>
        private static readonly int PropBackgroundColor = Shader.PropertyToID("_BackgroundColor");
        private static readonly int PropFillColor1 = Shader.PropertyToID("_FillColor1");
        private static readonly int PropFillColor2 = Shader.PropertyToID("_FillColor2");
        private static readonly int PropBorderColor = Shader.PropertyToID("_BorderColor");
        private static readonly int PropGlowWhite = Shader.PropertyToID("_GlowWhite");
        private static readonly int PropGlowPink = Shader.PropertyToID("_GlowPink");
        private static readonly int PropGlowPinkIntensity = Shader.PropertyToID("_GlowPinkIntensity");
        private static readonly int PropGlowTeal = Shader.PropertyToID("_GlowTeal");
        private static readonly int PropGlowTealIntensity = Shader.PropertyToID("_GlowTealIntensity");
        private static readonly int PropGlowSize = Shader.PropertyToID("_GlowSize");
        private static readonly int PropGlowFalloff = Shader.PropertyToID("_GlowFalloff");
        private static readonly int PropPanTex1 = Shader.PropertyToID("_PanTex1");
        private static readonly int PropPanSpeed1 = Shader.PropertyToID("_PanSpeed1");
        private static readonly int PropPanScale1 = Shader.PropertyToID("_PanScale1");
        private static readonly int PropPanOpacity1 = Shader.PropertyToID("_PanOpacity1");
        private static readonly int PropPanColor1 = Shader.PropertyToID("_PanColor1");
        private static readonly int PropPanTex2 = Shader.PropertyToID("_PanTex2");
        private static readonly int PropPanSpeed2 = Shader.PropertyToID("_PanSpeed2");
        private static readonly int PropPanScale2 = Shader.PropertyToID("_PanScale2");
        private static readonly int PropPanOpacity2 = Shader.PropertyToID("_PanOpacity2");
        private static readonly int PropPanColor2 = Shader.PropertyToID("_PanColor2");
        private static readonly int PropPanTex3 = Shader.PropertyToID("_PanTex3");
        private static readonly int PropPanSpeed3 = Shader.PropertyToID("_PanSpeed3");
        private static readonly int PropPanScale3 = Shader.PropertyToID("_PanScale3");
        private static readonly int PropPanOpacity3 = Shader.PropertyToID("_PanOpacity3");
        private static readonly int PropPanColor3 = Shader.PropertyToID("_PanColor3");
        private static readonly int PropParticleSpeed = Shader.PropertyToID("_ParticleSpeed");
        private static readonly int PropParticleSize = Shader.PropertyToID("_ParticleSize");
        private static readonly int PropParticleGlow = Shader.PropertyToID("_ParticleGlow");
        private static readonly int PropParticleColor1 = Shader.PropertyToID("_ParticleColor1");
        private static readonly int PropParticleColor2 = Shader.PropertyToID("_ParticleColor2");
        private static readonly int PropParticleColor3 = Shader.PropertyToID("_ParticleColor3");
        private static readonly int PropBarHeight = Shader.PropertyToID("_BarHeight");
        private static readonly int PropCornerRadius = Shader.PropertyToID("_CornerRadius");
        private static readonly int PropBorderWidth = Shader.PropertyToID("_BorderWidth");
        private static readonly int PropEnergySpeed = Shader.PropertyToID("_EnergySpeed");
        private static readonly int PropEnergyScale = Shader.PropertyToID("_EnergyScale");
        private static readonly int PropEnergyStrength = Shader.PropertyToID("_EnergyStrength");
        private static readonly int PropPulseSpeed = Shader.PropertyToID("_PulseSpeed");
        private static readonly int PropPulseAmount = Shader.PropertyToID("_PulseAmount");
        
        private void Awake()
        {
            if (targetImage == null)
            {
                // This fallback runs only in Awake, so assigning a different Image later does not
                // move the material binding to it.
                targetImage = GetComponent<Image>();
            }
            
            // Any setter called before this point finds materialInstance null and is dropped,
            // since none of them initialise the material on demand.
            InitializeMaterial();
        }
        
        private void InitializeMaterial()
        {
            // Returning here leaves materialInstance null, so every public setter and OnDestroy do
            // nothing for the rest of this component's life.
            if (targetImage == null || targetImage.material == null)
                return;
            
            if (createMaterialInstance)
            {
                // The material is copied and assigned back to the Image, so this Image renders the
                // copy and not the shared original.
                materialInstance = new Material(targetImage.material);
                targetImage.material = materialInstance;
            }
            else
            {
                // With no copy, this points at the Image's current material, so changes show
                // wherever that material is used.
                materialInstance = targetImage.material;
            }
            
            // All serialized values are pushed once, so the material matches the inspector before
            // any runtime setter is called.
            ApplyAllProperties();
        }
        
        /// <summary>
        /// Unity calls this when a serialized field changes in the inspector and when the component
        /// loads. This lets edits reach the material without waiting for Awake.
        /// </summary>
        private void OnValidate()
        {
            // Update in editor while playing - check both references
            if (materialInstance != null)
            {
                ApplyAllProperties();
            }
            else if (targetImage != null && targetImage.material != null)
            {
                // Apply to shared material in editor mode (not playing)
                ApplyAllProperties(targetImage.material);
            }
        }
        
        #region Public API
        
        /// <summary>
        /// Set the bar fill progress (0-1).
        /// </summary>
        public void SetProgress(float progress)
        {
            // The progress is clamped to 0–1 (1.4 becomes 1, -0.2 becomes 0). It is not kept in a
            // field, so ApplyAllProperties never overwrites it and the material holds the last
            // value sent.
            if (materialInstance != null)
                materialInstance.SetFloat(PropProgress, Mathf.Clamp01(progress));
        }
        
        /// <summary>
        /// Set the fill gradient colors.
        /// </summary>
        public void SetFillColors(Color start, Color end)
        {
            // The fields are updated even when there is no material yet. A later
            // ApplyAllProperties, for example from OnValidate, then sends these colours instead of
            // restoring the old inspector values.
            fillGradientStart = start;
            fillGradientEnd = end;
            
            if (materialInstance != null)
            {
                materialInstance.SetColor(PropFillColor1, start);
                materialInstance.SetColor(PropFillColor2, end);
            }
        }
        
        /// <summary>
        /// Set the leading edge glow colors (white intensity, pink and teal).
        /// </summary>
        public void SetGlowColors(float whiteIntensity, Color pink, float pinkIntensity, Color teal, float tealIntensity)
        {
            // The glow values are stored for the same reason as the fill colours. Intensities are
            // not clamped here, so values outside the inspector's 0–3 range reach the shader as
            // given.
            glowWhiteIntensity = whiteIntensity;
            glowPink = pink;
            glowPinkIntensity = pinkIntensity;
            glowTeal = teal;
            glowTealIntensity = tealIntensity;
            
            if (materialInstance != null)
            {
                materialInstance.SetFloat(PropGlowWhite, whiteIntensity);
                materialInstance.SetColor(PropGlowPink, pink);
                materialInstance.SetFloat(PropGlowPinkIntensity, pinkIntensity);
                materialInstance.SetColor(PropGlowTeal, teal);
                materialInstance.SetFloat(PropGlowTealIntensity, tealIntensity);
            }
        }
        
        /// <summary>
        /// Set particle colors.
        /// </summary>
        public void SetParticleColors(Color color1, Color color2, Color color3)
        {
            // The colours are stored before they are pushed, so ApplyAllProperties keeps them.
            particleColor1 = color1;
            particleColor2 = color2;
            particleColor3 = color3;
            
            if (materialInstance != null)
            {
                materialInstance.SetColor(PropParticleColor1, color1);
                materialInstance.SetColor(PropParticleColor2, color2);
                materialInstance.SetColor(PropParticleColor3, color3);
            }
        }
        
        /// <summary>
        /// Set panning texture layers for background animation.
        /// </summary>
        public void SetPanningTextures(Texture2D tex1, Texture2D tex2, Texture2D tex3)
        {
            // The fields take nulls as given, but the checks below leave the material's existing
            // texture in any slot passed as null.
            panningTexture1 = tex1;
            panningTexture2 = tex2;
            panningTexture3 = tex3;
            
            if (materialInstance != null)
            {
                if (tex1 != null) materialInstance.SetTexture(PropPanTex1, tex1);
                if (tex2 != null) materialInstance.SetTexture(PropPanTex2, tex2);
                if (tex3 != null) materialInstance.SetTexture(PropPanTex3, tex3);
            }
        }
        
        /// <summary>
        /// Apply all current property values to the material.
        /// </summary>
        private void ApplyAllProperties()
        {
            // This sends everything to the runtime material; OnValidate calls the overload
            // directly when that material does not exist yet.
            ApplyAllProperties(materialInstance);
        }
        
        /// <summary>
        /// Apply all current property values to a specific material.
        /// </summary>
        private void ApplyAllProperties(Material mat)
        {
            // The guard covers the case where InitializeMaterial never ran or failed, which leaves
            // materialInstance null.
            if (mat == null) return;
            
            mat.SetColor(PropBackgroundColor, backgroundColor);
            mat.SetColor(PropFillColor1, fillGradientStart);
            mat.SetColor(PropFillColor2, fillGradientEnd);
            mat.SetColor(PropBorderColor, borderColor);
            
            mat.SetFloat(PropGlowWhite, glowWhiteIntensity);
            mat.SetColor(PropGlowPink, glowPink);
            mat.SetFloat(PropGlowPinkIntensity, glowPinkIntensity);
            mat.SetColor(PropGlowTeal, glowTeal);
            mat.SetFloat(PropGlowTealIntensity, glowTealIntensity);
            mat.SetFloat(PropGlowSize, glowSize);
            mat.SetFloat(PropGlowFalloff, glowFalloff);
            
            // Only the texture is guarded; the layer's numeric and colour settings below are
            // always written.
            if (panningTexture1 != null)
                mat.SetTexture(PropPanTex1, panningTexture1);
            mat.SetFloat(PropPanSpeed1, panSpeed1);
            mat.SetFloat(PropPanScale1, panScale1);
            mat.SetFloat(PropPanOpacity1, panOpacity1);
            mat.SetColor(PropPanColor1, panColor1);
            
            if (panningTexture2 != null)
                mat.SetTexture(PropPanTex2, panningTexture2);
            mat.SetFloat(PropPanSpeed2, panSpeed2);
            mat.SetFloat(PropPanScale2, panScale2);
            mat.SetFloat(PropPanOpacity2, panOpacity2);
            mat.SetColor(PropPanColor2, panColor2);
            
            if (panningTexture3 != null)
                mat.SetTexture(PropPanTex3, panningTexture3);
            mat.SetFloat(PropPanSpeed3, panSpeed3);
            mat.SetFloat(PropPanScale3, panScale3);
            mat.SetFloat(PropPanOpacity3, panOpacity3);
            mat.SetColor(PropPanColor3, panColor3);
            
            // The particle, shape, energy and pulse values are sent as plain floats and colours
            // with no further checks.
            mat.SetFloat(PropParticleSpeed, particleSpeed);
            mat.SetFloat(PropParticleSize, particleSize);
            mat.SetFloat(PropParticleGlow, particleGlow);
            mat.SetColor(PropParticleColor1, particleColor1);
            mat.SetColor(PropParticleColor2, particleColor2);
            mat.SetColor(PropParticleColor3, particleColor3);
            
            mat.SetFloat(PropBarHeight, barHeight);
            mat.SetFloat(PropCornerRadius, cornerRadius);
            mat.SetFloat(PropBorderWidth, borderWidth);
            
            mat.SetFloat(PropEnergySpeed, energySpeed);
            mat.SetFloat(PropEnergyScale, energyScale);
            mat.SetFloat(PropEnergyStrength, energyStrength);
            
            mat.SetFloat(PropPulseSpeed, pulseSpeed);
            mat.SetFloat(PropPulseAmount, pulseAmount);
        }
        
        #endregion
        
        /// <summary>
        /// Only a copy made by InitializeMaterial is destroyed; with createMaterialInstance false,
        /// materialInstance is the Image's own material and is left alone.
        /// </summary>
        private void OnDestroy()
        {
            // Clean up material instance
            if (materialInstance != null && createMaterialInstance)
            {
                // A Material created with new Material is not released along with the GameObject,
                // so without this each destroyed bar would leave its copy behind.
                Destroy(materialInstance);
            }
        }
    }
}
