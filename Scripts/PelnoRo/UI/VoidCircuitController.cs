/*
 * Drives one float, _TriggerAmount, on a background material over time so the shader can show
 * timed effects. The material is voidMaterial if set, otherwise targetRenderer.material. It is
 * resolved in Awake, or lazily by the first trigger call, and the trigger methods do nothing when
 * neither is assigned. Triggered effects run one at a time through PlayEffectRoutine, tracked in
 * currentEffect, and a new trigger stops the previous one. Optional ambient pulses run the same
 * routine at lower intensity, marked through the startingAmbient flag, and give way whenever a
 * triggered effect is running.
 */
using UnityEngine;
using System.Collections;

namespace PelnoRo.UI
{
    /// <summary>
    /// Animates trigger properties on the VoidCircuitBackground shader.
    /// Creates dramatic effects like color-shifts and wave patterns.
    /// 
    /// SETUP:
    /// 1. Assign the Void Circuit Background material
    /// 2. Call TriggerEffect() or use ambient pulses
    /// </summary>
    public class VoidCircuitController : MonoBehaviour
    {
        /// <summary>
        /// When assigned, this takes precedence over targetRenderer and is written to directly, so
        /// every object using this material sees the effect.
        /// </summary>
        [Header("Material Reference")]
        [Tooltip("The material using the VoidCircuitBackground shader")]
        [SerializeField] private Material voidMaterial;
        
        /// <summary>
        /// Renderer.material returns a per-renderer copy, which OnDestroy destroys.
        /// </summary>
        [Tooltip("Or reference the renderer directly - will create material instance")]
        [SerializeField] private Renderer targetRenderer;
        
        [Header("Effect Settings")]
        [Tooltip("Default duration for triggered effects (seconds)")]
        [SerializeField] private float defaultDuration = 1f;
        
        [Tooltip("Default intensity for triggered effects (0-2)")]
        [SerializeField] private float defaultIntensity = 1f;
        
        /// <summary>
        /// The curve is sampled at t = elapsed / duration and multiplied by the intensity. With the
        /// default 0→1 ease, intensity 1 ramps from 0 up to about 1, and the trigger is then set
        /// straight back to 0 when the duration ends.
        /// </summary>
        [Tooltip("Animation curve for effect fade (0-1 over duration)")]
        [SerializeField] private AnimationCurve effectCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        [Header("Ambient Pulses (Optional)")]
        [Tooltip("Enable random ambient pulses for background variation")]
        [SerializeField] private bool enableAmbientPulses = false;
        
        [Tooltip("Minimum time between ambient pulses")]
        [SerializeField] private float ambientMinInterval = 4f;
        
        [Tooltip("Maximum time between ambient pulses")]
        [SerializeField] private float ambientMaxInterval = 10f;
        
        [Tooltip("Intensity range for ambient pulses")]
        [SerializeField] private Vector2 ambientIntensityRange = new Vector2(0.2f, 0.4f);
        
        private Material materialInstance;
        /// <summary>
        /// Only triggered effects are stored here; ambient pulses never are. A non-null value
        /// therefore means a triggered effect is running.
        /// </summary>
        private Coroutine currentEffect;
        private bool isInitialized;
        /// <summary>
        /// Set by the ambient routine just before it starts a pulse, and read and cleared by that
        /// pulse's first synchronous step.
        /// </summary>
        private bool startingAmbient;
        
        // Properties
        public Material MaterialInstance => materialInstance;
        public bool IsEffectPlaying => currentEffect != null;
        
        #region Unity Lifecycle
        
        private void Awake()
        {
            InitializeMaterial();
        }
        
        private void Start()
        {
            if (enableAmbientPulses)
            {
                // The ambient loop is started only here, so turning enableAmbientPulses on later
                // does not start it.
                StartCoroutine(AmbientPulseRoutine());
            }
        }
        
        private void InitializeMaterial()
        {
            if (isInitialized) return;
            
            if (voidMaterial != null)
            {
                materialInstance = voidMaterial;
            }
            else if (targetRenderer != null)
            {
                // Create instance to avoid modifying shared material
                materialInstance = targetRenderer.material;
            }
            else
            {
                Debug.LogWarning("VoidCircuitController: No material or renderer assigned!");
                return;
            }
            
            // The trigger starts at 0 so that a value left saved in the material does not show
            // before the first effect.
            materialInstance.SetFloat("_TriggerAmount", 0f);
            isInitialized = true;
        }
        
        #endregion
        
        #region Public API - Trigger Effects
        
        /// <summary>
        /// Trigger a full trigger wave effect with default settings.
        /// </summary>
        public void Trigger()
        {
            TriggerEffect(defaultIntensity, defaultDuration);
        }
        
        /// <summary>
        /// Trigger with custom intensity.
        /// </summary>
        public void Trigger(float intensity)
        {
            TriggerEffect(intensity, defaultDuration);
        }
        
        /// <summary>
        /// Trigger with custom intensity and duration.
        /// </summary>
        public void TriggerEffect(float intensity, float duration)
        {
            // Lazy initialisation lets triggers called before Awake, or after a renderer is
            // assigned at runtime, still find a material.
            if (!isInitialized)
            {
                InitializeMaterial();
                if (!isInitialized) return;
            }
            
            if (currentEffect != null)
            {
                // The previous effect stops wherever it was; the new routine starts writing from 0
                // elapsed on its first step.
                StopCoroutine(currentEffect);
            }
            
            currentEffect = StartCoroutine(PlayEffectRoutine(intensity, duration));
        }
        
        /// <summary>
        /// Trigger quick pulse effect.
        /// </summary>
        public void TriggerQuickPulse()
        {
            // With defaultIntensity 1, this peaks at 0.8 over 0.5 seconds.
            TriggerEffect(defaultIntensity * 0.8f, 0.5f);
        }
        
        /// <summary>
        /// Trigger slow, lingering effect.
        /// </summary>
        public void TriggerLongWave()
        {
            // With defaultIntensity 1, this peaks at 1.2 over 2 seconds; routine values are not
            // clamped, unlike SetTriggerAmount.
            TriggerEffect(defaultIntensity * 1.2f, 2f);
        }
        
        /// <summary>
        /// Set trigger amount directly (clamped to 0-1). Useful for custom animations.
        /// </summary>
        public void SetTriggerAmount(float amount)
        {
            if (!isInitialized)
            {
                InitializeMaterial();
                if (!isInitialized) return;
            }
            
            // This does not stop a running effect, which overwrites the value on its next frame.
            materialInstance.SetFloat("_TriggerAmount", Mathf.Clamp01(amount));
        }
        
        /// <summary>
        /// Stop any playing effect immediately.
        /// </summary>
        public void StopEffect()
        {
            if (currentEffect != null)
            {
                StopCoroutine(currentEffect);
                currentEffect = null;
            }
            
            if (isInitialized)
            {
                materialInstance.SetFloat("_TriggerAmount", 0f);
            }
        }
        
        #endregion
        
        #region Coroutines
        
        private IEnumerator PlayEffectRoutine(float intensity, float duration)
        {
            // Read before the first yield, so only the ambient routine's pulse sees it set.
            bool isAmbient = startingAmbient;
            startingAmbient = false;
            float elapsed = 0f;
            
            while (elapsed < duration)
            {
                // An ambient pulse gives way to a triggered effect and leaves the trigger to it.
                if (isAmbient && currentEffect != null) yield break;
                // At 60 fps with duration 1, t steps by about 0.017 per frame, and the last frame
                // can push t slightly past 1.
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                
                // Use curve to shape the effect
                float curveValue = effectCurve.Evaluate(t);
                float triggerValue = curveValue * intensity;
                
                materialInstance.SetFloat("_TriggerAmount", triggerValue);
                yield return null;
            }
            
            // An ambient pulse that ends while a triggered effect runs leaves both the value and
            // currentEffect to that effect.
            if (isAmbient && currentEffect != null) yield break;
            
            materialInstance.SetFloat("_TriggerAmount", 0f);
            // For an ambient pulse, currentEffect is already null here, so this line matters only
            // for triggered effects.
            currentEffect = null;
        }
        
        private IEnumerator AmbientPulseRoutine()
        {
            // Initial delay
            yield return new WaitForSeconds(Random.Range(2f, 5f));
            
            // The loop ends at the next check after the component is disabled; re-enabling does
            // not restart it.
            while (enabled)
            {
                float waitTime = Random.Range(ambientMinInterval, ambientMaxInterval);
                yield return new WaitForSeconds(waitTime);
                
                // Play a subtle wave
                float intensity = Random.Range(ambientIntensityRange.x, ambientIntensityRange.y);
                float duration = Random.Range(0.8f, 1.8f);
                
                startingAmbient = true;
                // Waiting on the pulse keeps ambient pulses from overlapping one another.
                yield return StartCoroutine(PlayEffectRoutine(intensity, duration));
            }
        }
        
        #endregion
        
        #region Cleanup
        
        private void OnDestroy()
        {
            // Clean up material instance
            if (targetRenderer != null && materialInstance != null && materialInstance != voidMaterial)
            {
                // voidMaterial is excluded so the shared asset is never destroyed when both
                // references are set.
                Destroy(materialInstance);
            }
        }
        
        #endregion
        
        #region Editor Helpers
        
        private void OnValidate()
        {
            // For example, min 6 and max 3 become min 6 and max 6; min 0.2 becomes 0.5.
            ambientMinInterval = Mathf.Max(0.5f, ambientMinInterval);
            ambientMaxInterval = Mathf.Max(ambientMinInterval, ambientMaxInterval);
            defaultDuration = Mathf.Max(0.1f, defaultDuration);
            defaultIntensity = Mathf.Clamp(defaultIntensity, 0f, 5f);
        }
        
        #endregion
    }
}
