/*
 * Plays a hover sound when the pointer enters this button and a close sound when it is clicked,
 * using settings from a per-instance override or the shared default config.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.ButtonFX
{
    [RequireComponent(typeof(Button))]
    public class CloseButtonFX : MonoBehaviour, IPointerEnterHandler
    {
        [Tooltip("Override Resources default. Null uses CloseButtonFXConfig.Default.")]
        [SerializeField] private CloseButtonFXConfig configOverride;
        private CloseButtonFXConfig Cfg => configOverride ?? CloseButtonFXConfig.Default;

        /// <summary>
        /// Static, so every instance shares one hover cooldown: hovering another close button
        /// within the cooldown stays silent.
        /// </summary>
        private static float lastHoverSoundTime;
        private Button button;

        private void Awake()
        {
            button = GetComponent<Button>();
        }

        private void OnEnable()
        {
            // Paired with OnDisable's removal so repeated enable cycles never stack listeners.
            if (button != null)
                button.onClick.AddListener(PlayCloseSound);
        }

        private void OnDisable()
        {
            if (button != null)
                button.onClick.RemoveListener(PlayCloseSound);
        }

        public void SetConfig(CloseButtonFXConfig config) => configOverride = config;

        public void OnPointerEnter(PointerEventData eventData)
        {
            var cfg = Cfg;
            if (cfg.HoverSound == null) return;
            // Unscaled time keeps the cooldown running while timeScale is zero; with cooldown 0.1
            // and the last play at 5.00, an entry at 5.05 is skipped.
            if (Time.unscaledTime - lastHoverSoundTime < cfg.HoverCooldown) return;
            lastHoverSoundTime = Time.unscaledTime;
            AudioManager.Obj?.Sources?.PlayOneShotFaded(cfg.HoverSound, cfg.HoverVolume);
        }

        private void PlayCloseSound()
        {
            var cfg = Cfg;
            if (cfg.CloseSound == null) return;
            AudioManager.Obj?.Sources?.PlayOneShotFaded(cfg.CloseSound, cfg.CloseVolume);
        }
    }
}
