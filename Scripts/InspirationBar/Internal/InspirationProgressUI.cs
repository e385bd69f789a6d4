/*
 * Drives the heads-up inspiration bar by wrapping an InspirationProgressSlider, which is built in
 * Awake from the serialized references. The slider owns the fill and its tweens. This component
 * tracks CurrentLevel, refreshes the title label, and re-raises the slider's level changes through
 * OnLevelChanged. Initialize, SetTargetScore and Reset call the slider directly, so they need
 * Awake to have run first.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InspirationBar.Internal
{
    /// <summary>
    /// Heads-up bar showing the running inspiration level.
    /// </summary>
    public class InspirationProgressUI : MonoBehaviour
    {
        /// <summary>
        /// Raised after CurrentLevel and the title have been updated, carrying the level index
        /// reported by the slider.
        /// </summary>
        public event Action<int> OnLevelChanged;

        [Header("Core References")]
        [SerializeField] private Image progressBackground;
        [SerializeField] private Image progressForeground;
        [SerializeField] private TextMeshProUGUI levelText;
        [SerializeField] private TextMeshProUGUI titleText;

        [Header("Legacy Visuals (ignored if Shader Visuals assigned)")]
        [SerializeField] private PulseUI progressPulse;

        [Header("Shader Visuals (recommended)")]
        [Tooltip("Assign InspirationBarVisuals component for shader-based visuals. " +
                 "Leave empty to use legacy Image fill mode.")]
        [SerializeField] private InspirationBarVisuals shaderVisuals;

        public int CurrentLevel { get; private set; }

        private InspirationProgressSlider slider;

        private void Awake()
        {
            slider = new InspirationProgressSlider(
                progressBackground, progressForeground, levelText, progressPulse, shaderVisuals);
        }

        private void OnEnable()
        {
            // Paired with the removal in OnDisable, so disabling and re-enabling never leaves the
            // handler attached twice.
            if (slider != null)
                slider.OnLevelChanged += HandleLevelChanged;

            // Only the shader path gets this refresh; the legacy Image fill mode skips it.
            if (shaderVisuals != null && progressForeground != null)
                StartCoroutine(RefreshForeground());
        }

        private IEnumerator RefreshForeground()
        {
            // Waits two frames, then deactivates the foreground for one frame and reactivates it.
            // This makes its disable and enable callbacks run again after the bar has been live
            // for a couple of frames.
            yield return null;
            yield return null;

            GameObject go = progressForeground.gameObject;
            go.SetActive(false);
            yield return null;
            go.SetActive(true);
        }

        private void OnDisable()
        {
            if (slider != null)
                slider.OnLevelChanged -= HandleLevelChanged;
        }

        /// <summary>Sets the bar's starting score without playing any tween — used on load.</summary>
        public void Initialize(float score)
        {
            // The level is computed from the score directly rather than waiting for an event from
            // the slider.
            CurrentLevel = InspirationLevelSystem.GetLevelIndex(score);
            slider.Initialize(score);
            UpdateTitleText();
        }

        /// <summary>Tweens the bar toward a new score. Fires OnLevelChanged on level-ups.</summary>
        public void SetTargetScore(float score)
        {
            // CurrentLevel is not set here. It changes only when the slider raises OnLevelChanged,
            // which reaches HandleLevelChanged.
            slider.SetTargetScore(score);
        }

        public void Reset()
        {
            // Returns the level to 0 without raising OnLevelChanged.
            CurrentLevel = 0;
            slider.Reset();
            UpdateTitleText();
        }

        public void KillTweens()
        {
            // The null-conditional lets this run even if Awake never created the slider.
            slider?.KillTweens();
        }

        private void HandleLevelChanged(int level)
        {
            CurrentLevel = level;
            UpdateTitleText();
            OnLevelChanged?.Invoke(level);
        }

        private void UpdateTitleText()
        {
            if (titleText != null)
                titleText.text = $"Inspiration Level: {CurrentLevel}";
        }
    }
}
