using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVex.Internal
{
    /// <summary>
    /// The conjuring progress bar: a filled image (0..1) and a status line. Progress eases toward a
    /// target over a given time; a new target replaces the running ease.
    /// </summary>
    public class HolographicProgressBar : MonoBehaviour
    {
        [SerializeField] private Image fillImage;
        [SerializeField] private TextMeshProUGUI statusText;
        [SerializeField] private TextMeshProUGUI percentText;

        private Tweener progressTween;

        public float Progress { get; private set; }
        public string StatusText => statusText != null ? statusText.text : null;

        public void SetStatusText(string text)
        {
            if (statusText != null) statusText.text = text ?? string.Empty;
        }

        public void SetProgressImmediate(float progress)
        {
            progressTween?.Kill();
            progressTween = null;
            Apply(progress);
        }

        /// <summary>Eases from the current value to <paramref name="target"/> over <paramref name="duration"/> seconds.</summary>
        public void AnimateProgressTo(float target, float duration)
        {
            progressTween?.Kill();
            target = Mathf.Clamp01(target);
            if (duration <= 0f)
            {
                Apply(target);
                return;
            }
            progressTween = DOVirtual.Float(Progress, target, duration, Apply).SetEase(Ease.OutQuad);
        }

        public void Reset()
        {
            SetProgressImmediate(0f);
            SetStatusText(string.Empty);
        }

        private void Apply(float value)
        {
            Progress = Mathf.Clamp01(value);
            if (fillImage != null) fillImage.fillAmount = Progress;
            if (percentText != null) percentText.text = $"{Mathf.RoundToInt(Progress * 100f)}%";
        }

        private void OnDestroy()
        {
            progressTween?.Kill();
        }
    }
}
