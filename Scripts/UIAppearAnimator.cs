using DG.Tweening;
using UnityEngine;

public class UIAppearAnimator : MonoBehaviour
{
    public float duration = 0.4f;

    public float staggerDelay = 0.06f;

    [Tooltip("Automatically play on OnEnable. Disable if the panel uses CanvasGroup alpha toggling instead of SetActive.")]
    public bool playOnEnable = true;

    [Header("Container Fade")]
    [Tooltip("Fade the container's own CanvasGroup during outro.")]
    public bool fadeContainer = false;

    public float containerFadeDuration = 0.2f;

    private Sequence activeSequence;
    private CanvasGroup canvasGroup;

    private void OnEnable()
    {
        if (playOnEnable)
            Play();
    }

    /// <summary>
    /// Play the intro animation. Can be called manually to re-trigger.
    /// </summary>
    public void Play()
    {
        // Kill any running animation
        activeSequence?.Kill();

        if (canvasGroup != null)
            canvasGroup.alpha = 1f;

        // Inactive items are included.
        UIAppearItem[] items = GetComponentsInChildren<UIAppearItem>(true);
        if (items.Length == 0) return;

        activeSequence = DOTween.Sequence();

        for (int i = 0; i < items.Length; i++)
        {
            items[i].Prepare();
            activeSequence.Insert(staggerDelay * i, items[i].Animate(duration));
        }
    }

    /// <summary>
    /// Play the outro (disappear) animation.
    /// Optionally fades the container CanvasGroup if fadeContainer is enabled.
    /// Does NOT deactivate the GameObject - caller should use onComplete to do that.
    /// </summary>
    public void PlayOutro(System.Action onComplete = null)
    {
        // Kill any running animation
        activeSequence?.Kill();

        UIAppearItem[] items = GetComponentsInChildren<UIAppearItem>(true);
        if (items.Length == 0)
        {
            // With no items, onComplete runs at once and the container never fades.
            onComplete?.Invoke();
            return;
        }

        activeSequence = DOTween.Sequence();

        // Animate items out in reverse stagger order (last child first)
        for (int i = items.Length - 1; i >= 0; i--)
        {
            // This uses half the intro stagger. With 5 items and 0.06, the last child starts at 0
            // and the first child at 0.12.
            float delay = (items.Length - 1 - i) * (staggerDelay * 0.5f);
            activeSequence.Insert(delay, items[i].AnimateOut(duration * 0.8f));
        }

        // Also fade the container CanvasGroup if enabled
        if (fadeContainer)
        {
            if (canvasGroup == null)
            {
                canvasGroup = GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            // Join starts the fade at the start time of the last inserted tween, which is the
            // first child's. With 5 items and a stagger of 0.06 it begins at 0.12.
            activeSequence.Join(
                DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0f, containerFadeDuration * 0.8f)
                    .SetEase(Ease.InQuad)
            );
        }

        // Kill does not fire OnComplete, so if Play, PlayOutro or OnDisable interrupts the outro,
        // onComplete never runs.
        activeSequence.OnComplete(() => onComplete?.Invoke());
    }

    private void OnDisable()
    {
        activeSequence?.Kill();
        activeSequence = null;
    }
}
