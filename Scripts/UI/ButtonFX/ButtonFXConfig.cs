/*
 * Holds tunable settings for button hover, press, glint, glow and audio effects as a
 * ScriptableObject asset, along with a nested block of UI Toolkit overrides. Each TK_ property
 * picks the override when it counts as set and the base field otherwise. "Set" means a positive
 * number, a non-zero alpha, a non-null texture, or, for glint delay, a ticked flag. Default loads
 * an asset named ButtonFXConfig from Resources on first use and caches it. If no such asset
 * exists, it creates an in-memory instance with the field defaults.
 */
using UnityEngine;
using DG.Tweening;

namespace UI.ButtonFX
{
    [CreateAssetMenu(fileName = "ButtonFXConfig", menuName = "PelnoRo/UI/Button FX Config")]
    public class ButtonFXConfig : ScriptableObject
    {
        // ─── Hover Scale ───
        [Header("Hover Scale")]
        [Tooltip("Scale multiplier when hovered")]
        public float HoverScale = 1.06f;
        [Tooltip("Transition duration in seconds")]
        public float HoverDuration = 0.15f;
        public Ease HoverEaseIn = Ease.OutQuad;
        public Ease HoverEaseOut = Ease.OutQuad;

        // ─── Click Scale ───
        [Header("Click Scale")]
        [Tooltip("Scale multiplier when pressed")]
        public float ClickScale = 0.94f;
        public float ClickDuration = 0.08f;
        public Ease ClickEase = Ease.InQuad;
        [Tooltip("Duration to spring back after release")]
        public float ReleaseDuration = 0.25f;
        public Ease ReleaseEase = Ease.OutBack;

        // ─── Glint Sweep ───
        [Header("Glint Effect")]
        [Tooltip("Diagonal streak texture swept across the button on hover")]
        public Texture2D GlintTexture;
        public Color GlintColor = new Color(1f, 1f, 1f, 0.6f);
        [Tooltip("How long the glint sweep takes")]
        public float GlintDuration = 0.4f;
        [Tooltip("Delay before glint starts after hover")]
        public float GlintDelay = 0f;
        [Tooltip("Width of the glint band in UV space (0-1)")]
        [Range(0.05f, 0.5f)]
        public float GlintWidth = 0.25f;
        [Tooltip("Easing curve for the glint sweep")]
        public Ease GlintEase = Ease.InOutSine;

        // ─── Hover Glow ───
        [Header("Hover Glow Effect")]
        public HoverMode HoverEffect;
        public Color HoverGlowColor = new Color(0.5f, 0.4f, 1f, 0.5f);
        [Range(0f, 2f)]
        public float HoverGlowRadius = 0.35f;
        [Tooltip("Rotation speed for border sweep mode (degrees/sec)")]
        public float BorderSweepSpeed = 180f;

        // ─── Audio ───
        [Header("Audio")]
        public AudioClip HoverSound;
        public AudioClip ClickSound;
        [Range(0f, 1f)]
        public float HoverVolume = 0.5f;
        [Range(0f, 1f)]
        public float ClickVolume = 0.5f;
        [Tooltip("Minimum seconds between hover sound re-triggers")]
        public float HoverCooldown = 0.08f;

        // ─── UI Toolkit Overrides ───
        [Header("UI Toolkit Overrides")]
        [Tooltip("Override values for UI Toolkit buttons. Leave fields at 0 / default to inherit from the base settings above.")]
        public UIToolkitOverrides Toolkit = new UIToolkitOverrides();

        // ─── Helpers ───
        // UI Toolkit values fall back to the base settings above when the override is left at 0 / unset

        public float TK_HoverScale => Toolkit.HoverScale > 0 ? Toolkit.HoverScale : HoverScale;
        /// <summary>
        /// Example: a Toolkit.HoverDuration of 0 falls back to HoverDuration 0.15, while 0.3 is
        /// used as given. A negative override also falls back, since only values above zero count.
        /// </summary>
        public float TK_HoverDuration => Toolkit.HoverDuration > 0 ? Toolkit.HoverDuration : HoverDuration;
        public float TK_ClickScale => Toolkit.ClickScale > 0 ? Toolkit.ClickScale : ClickScale;
        public float TK_ClickDuration => Toolkit.ClickDuration > 0 ? Toolkit.ClickDuration : ClickDuration;
        public float TK_ReleaseDuration => Toolkit.ReleaseDuration > 0 ? Toolkit.ReleaseDuration : ReleaseDuration;
        /// <summary>
        /// Colors count as set only when their alpha is above zero, which is why the override
        /// colors start as Color.clear.
        /// </summary>
        public Color TK_GlintColor => Toolkit.GlintColor.a > 0 ? Toolkit.GlintColor : GlintColor;
        public float TK_GlintDuration => Toolkit.GlintDuration > 0 ? Toolkit.GlintDuration : GlintDuration;
        /// <summary>
        /// Unlike the other properties, this checks the flag rather than the value. A ticked flag
        /// with GlintDelay 0 therefore replaces a nonzero base delay.
        /// </summary>
        public float TK_GlintDelay => Toolkit.OverrideGlintDelay ? Toolkit.GlintDelay : GlintDelay;
        public float TK_GlintWidth => Toolkit.GlintWidth > 0 ? Toolkit.GlintWidth : GlintWidth;
        public Texture2D TK_GlintTexture => Toolkit.GlintTexture != null ? Toolkit.GlintTexture : GlintTexture;
        public Color TK_GlowColor => Toolkit.GlowColor.a > 0 ? Toolkit.GlowColor : HoverGlowColor;
        public float TK_GlowRadius => Toolkit.GlowRadius > 0 ? Toolkit.GlowRadius : HoverGlowRadius;
        /// <summary>
        /// No base field backs this value, so an unset or non-positive multiplier resolves to the
        /// fixed 2.5.
        /// </summary>
        public float TK_GlowSizeMultiplier => Toolkit.GlowSizeMultiplier > 0 ? Toolkit.GlowSizeMultiplier : 2.5f;

        // ─── Global Default Instance ───
        private static ButtonFXConfig defaultInstance;
        /// <summary>
        /// Static cache shared by every caller. Assigning Default replaces it, and assigning null
        /// makes the next read load from Resources again.
        /// </summary>
        public static ButtonFXConfig Default
        {
            get
            {
                if (defaultInstance != null) return defaultInstance;
                // Looks up "ButtonFXConfig" relative to any Resources folder. The result is
                // cached, so later reads skip the load.
                defaultInstance = Resources.Load<ButtonFXConfig>("ButtonFXConfig");
                if (defaultInstance == null)
                {
                    Debug.LogWarning("[ButtonFX] No ButtonFXConfig found in Resources/. Using runtime defaults.");
                    // The fallback instance is cached too, so the warning is logged only once
                    // unless Default is later set back to null.
                    defaultInstance = CreateInstance<ButtonFXConfig>();
                }
                return defaultInstance;
            }
            set => defaultInstance = value;
        }
    }

    /// <summary>
    /// Serialized inline inside ButtonFXConfig. Fields left at zero, clear or null defer to the
    /// base settings through the TK_ properties.
    /// </summary>
    [System.Serializable]
    public class UIToolkitOverrides
    {
        [Header("Scale")]
        public float HoverScale;
        public float HoverDuration;
        public float ClickScale;
        public float ClickDuration;
        public float ReleaseDuration;

        [Header("Glint")]
        [Tooltip("Override texture for the glint band in UI Toolkit. Leave null to inherit.")]
        public Texture2D GlintTexture;
        /// <summary>
        /// Starts fully transparent so the glint color is inherited until a non-zero alpha is
        /// given.
        /// </summary>
        public Color GlintColor = Color.clear;
        public float GlintDuration;
        [Tooltip("Check this to use the delay value below (since 0 is a valid delay)")]
        public bool OverrideGlintDelay = false;
        public float GlintDelay;
        /// <summary>
        /// The range starts at 0 so the slider can reach the inherit value, whereas the base
        /// GlintWidth slider is limited to 0.05–0.5.
        /// </summary>
        [Range(0f, 0.5f)]
        public float GlintWidth;

        [Header("Glow")]
        public Color GlowColor = Color.clear;
        [Range(0f, 2f)]
        public float GlowRadius;
        [Tooltip("Multiplier for glow element size relative to button dimensions (default 2.5)")]
        public float GlowSizeMultiplier;
    }
}
