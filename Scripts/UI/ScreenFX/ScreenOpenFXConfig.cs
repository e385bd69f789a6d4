/*
 * Holds the clip and volume for screen-open sounds, plus a lazily loaded shared instance that
 * ScreenOpenFX reads when no per-component config is set.
 */
using UnityEngine;

namespace UI.ScreenFX
{
    /// <summary>
    /// Central config for full-screen / panel open SFX. One shared instance at <c>Resources/ScreenOpenFXConfig</c>.
    /// </summary>
    [CreateAssetMenu(fileName = "ScreenOpenFXConfig", menuName = "PelnoRo/UI/Screen Open FX Config")]
    public class ScreenOpenFXConfig : ScriptableObject
    {
        static ScreenOpenFXConfig defaultInstance;

        [Header("Open")]
        public AudioClip OpenSound;

        [Range(0f, 1f)]
        public float OpenVolume = 0.55f;

        /// <summary>Shared default loaded from <c>Resources/ScreenOpenFXConfig</c>.</summary>
        public static ScreenOpenFXConfig Default
        {
            get
            {
                // The instance is cached in a static field, so Resources is searched only until an
                // instance is found or created.
                if (defaultInstance != null)
                    return defaultInstance;

                defaultInstance = Resources.Load<ScreenOpenFXConfig>(nameof(ScreenOpenFXConfig));
                if (defaultInstance == null)
                {
                    Debug.LogWarning("[ScreenOpenFX] No ScreenOpenFXConfig in Resources/. Using runtime defaults.");
                    // The fallback instance has no clip and a volume of 0.55, so ScreenOpenFX
                    // plays nothing until a clip is set.
                    defaultInstance = CreateInstance<ScreenOpenFXConfig>();
                }

                return defaultInstance;
            }
            // Assigning replaces the cached instance; assigning null makes the next read load
            // again.
            set => defaultInstance = value;
        }
    }
}
