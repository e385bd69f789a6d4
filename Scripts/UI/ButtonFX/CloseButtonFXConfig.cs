/*
 * Holds the close-click sound and an optional hover sound, with their volumes and a hover
 * cooldown. Default loads the asset named "CloseButtonFXConfig" from Resources on first access. If
 * none exists, it logs a warning and uses a runtime instance with these field defaults. Assigning
 * Default replaces the cached instance.
 */
using UnityEngine;

namespace UI.ButtonFX
{
    [CreateAssetMenu(fileName = "CloseButtonFXConfig", menuName = "PelnoRo/UI/Close Button FX Config")]
    public class CloseButtonFXConfig : ScriptableObject
    {
        [Range(0f, 1f)]
        public float CloseVolume = 0.6f;

        [Header("Close (click)")]
        public AudioClip CloseSound;

        [Range(0f, 1f)]
        public float HoverVolume = 0.4f;

        [Header("Hover (optional)")]
        public AudioClip HoverSound;

        /// <summary>
        /// Seconds that must pass before the hover sound can play again.
        /// </summary>
        [Tooltip("Minimum seconds between hover sound re-triggers")]
        public float HoverCooldown = 0.08f;

        private static CloseButtonFXConfig defaultInstance;

        public static CloseButtonFXConfig Default
        {
            get
            {
                // A null cache, including one holding a destroyed object or set to null through
                // the setter, triggers a new load.
                if (defaultInstance != null)
                    return defaultInstance;
                defaultInstance = Resources.Load<CloseButtonFXConfig>("CloseButtonFXConfig");
                if (defaultInstance == null)
                {
                    Debug.LogWarning("[CloseButtonFX] No CloseButtonFXConfig in Resources/. Using runtime defaults.");
                    // A runtime instance gets the initializer values: volumes 0.6 and 0.4,
                    // cooldown 0.08 and no clips.
                    defaultInstance = CreateInstance<CloseButtonFXConfig>();
                }
                return defaultInstance;
            }
            set => defaultInstance = value;
        }
    }
}
