/*
 * Builds materials for the "UI/ButtonGlint" shader, drives their glint, glow, border and shape
 * parameters, plays hover and click sounds, and generates a radial falloff texture. The shader,
 * the glow texture and the last hover-sound time are static, so every button that uses this class
 * shares them. CreateMaterial returns null when the shader is missing, and every setter checks for
 * a null material, so callers can pass that result on without checking it. Shader property names
 * are turned into integer IDs once, in static fields.
 */
using Utils;
using DG.Tweening;
using UnityEngine;

namespace UI.ButtonFX
{
    /// <summary>
    /// Shared core functionality for ButtonFX.
    /// </summary>
    internal static class ButtonFXCore
    {
        public const string GLINT_OVERLAY_NAME = "buttonfx-glint";
        public const string GLOW_OVERLAY_NAME = "buttonfx-glow";
        public const string CLIP_NAME = "buttonfx-clip";

        private const string SHADER_NAME = "UI/ButtonGlint";
        /// <summary>
        /// Filled on the first successful lookup. A failed lookup leaves it null, so the next call
        /// searches again.
        /// </summary>
        private static Shader cachedShader;

        public static Shader GetShader()
        {
            if (cachedShader == null)
                cachedShader = ShaderCache.Find(SHADER_NAME);
            return cachedShader;
        }

        /// <summary>
        /// A new material starts with glint progress -0.5 (the same value ResetGlint restores) and
        /// glow intensity 0. The hover mode is 0 for CursorGlow and 1 for any other mode.
        /// </summary>
        public static Material CreateMaterial(ButtonFXConfig config)
        {
            var shader = GetShader();
            if (shader == null)
            {
                Debug.LogError($"[ButtonFX] Could not find shader '{SHADER_NAME}'.");
                return null;
            }

            var mat = new Material(shader);
            mat.SetColor(PropGlintColor, config.GlintColor);
            mat.SetFloat(PropGlintWidth, config.GlintWidth);
            mat.SetFloat(PropGlintProgress, -0.5f);

            mat.SetColor(PropGlowColor, config.HoverGlowColor);
            mat.SetFloat(PropGlowRadius, config.HoverGlowRadius);
            mat.SetFloat(PropGlowIntensity, 0f);
            mat.SetFloat(PropHoverMode, config.HoverEffect == HoverMode.CursorGlow ? 0f : 1f);

            if (config.GlintTexture != null)
                mat.SetTexture("_GlintTex", config.GlintTexture);

            return mat;
        }

        public static void SetAspectRatio(Material mat, float width, float height)
        {
            // A zero or negative height is skipped so the division cannot fail. For example,
            // 200×50 gives a ratio of 4.
            if (mat == null || height <= 0) return;
            mat.SetFloat(PropAspectRatio, width / height);
        }

        public static void SetCornerRadius(Material mat, float radius)
        {
            if (mat == null) return;
            mat.SetFloat(PropCornerRadius, radius);
        }

        public static void SetGlintProgress(Material mat, float progress)
        {
            mat?.SetFloat(PropGlintProgress, progress);
        }

        public static void ResetGlint(Material mat)
        {
            mat?.SetFloat(PropGlintProgress, -0.5f);
        }

        public static void SetGlowIntensity(Material mat, float intensity)
        {
            mat?.SetFloat(PropGlowIntensity, intensity);
        }

        public static void SetCursorUV(Material mat, Vector2 uv)
        {
            mat?.SetVector(PropCursorUV, new Vector4(uv.x, uv.y, 0, 0));
        }

        public static void SetBorderAngle(Material mat, float angleDeg)
        {
            mat?.SetFloat(PropBorderAngle, angleDeg);
        }

        /// <summary>
        /// This one timestamp is shared by all buttons, so the cooldown limits hover sounds across
        /// the whole UI, not per button. It starts at 0, so hovers within the first cooldown
        /// seconds of unscaled time are dropped.
        /// </summary>
        private static float lastHoverSoundTime;

        public static void PlayHoverSound(ButtonFXConfig config)
        {
            if (config.HoverSound == null) return;
            // Unscaled time keeps the cooldown working while timeScale is 0. With a cooldown of
            // 0.08, a previous sound at 10.00 and a hover at 10.05, the sound is dropped; at 10.09
            // it plays.
            if (Time.unscaledTime - lastHoverSoundTime < config.HoverCooldown) return;
            lastHoverSoundTime = Time.unscaledTime;
            // The timestamp is updated before playback, so a missing AudioManager or source still
            // starts the cooldown.
            Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(config.HoverSound, config.HoverVolume);
        }

        public static void PlayClickSound(ButtonFXConfig config)
        {
            // Click sounds have no cooldown.
            if (config.ClickSound == null) return;
            Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(config.ClickSound, config.ClickVolume);
        }

        private static Texture2D radialGlowTex;

        /// <summary>
        /// Built once on first use. Alpha is (1 - normalized distance from the centre) squared,
        /// with white RGB. A corner pixel (0,0) has distance ≈1.41, which clamps to alpha 0. Pixel
        /// (47,31) has distance ≈0.49, giving t ≈0.51 and alpha ≈0.26.
        /// </summary>
        public static Texture2D GetRadialGlowTexture()
        {
            if (radialGlowTex != null) return radialGlowTex;

            const int res = 64;
            radialGlowTex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            radialGlowTex.filterMode = FilterMode.Bilinear;
            radialGlowTex.wrapMode = TextureWrapMode.Clamp;

            var pixels = new Color[res * res];
            // The centre is 31.5, between the four middle pixels, so the falloff is symmetric.
            float center = (res - 1) * 0.5f;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float t = 1f - Mathf.Clamp01(dist);
                    t = t * t;
                    pixels[y * res + x] = new Color(1f, 1f, 1f, t);
                }
            }

            radialGlowTex.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, which frees the
            // CPU copy. Later pixel reads or writes on it will fail.
            radialGlowTex.Apply(false, true);
            return radialGlowTex;
        }

        /// <summary>
        /// These IDs are resolved in static initializers, before any method of the class runs. Only
        /// the glow intensity ID is public, so other code can set that property directly.
        /// </summary>
        private static readonly int PropGlintProgress = Shader.PropertyToID("_GlintProgress");
        private static readonly int PropGlintColor = Shader.PropertyToID("_GlintColor");
        private static readonly int PropGlintWidth = Shader.PropertyToID("_GlintWidth");
        private static readonly int PropGlowColor = Shader.PropertyToID("_GlowColor");
        private static readonly int PropGlowRadius = Shader.PropertyToID("_GlowRadius");
        private static readonly int PropCursorUV = Shader.PropertyToID("_CursorUV");
        private static readonly int PropBorderAngle = Shader.PropertyToID("_BorderAngle");
        private static readonly int PropHoverMode = Shader.PropertyToID("_HoverMode");
        private static readonly int PropCornerRadius = Shader.PropertyToID("_CornerRadius");
        private static readonly int PropAspectRatio = Shader.PropertyToID("_AspectRatio");
        public static readonly int PropGlowIntensity = Shader.PropertyToID("_GlowIntensity");
    }
}
