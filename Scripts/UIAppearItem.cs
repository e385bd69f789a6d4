/*
 * Plays an appear or disappear tween on a UI object with DOTween, in one of four modes. Prepare
 * must run before Animate. Prepare records the resting scale and position once, then moves the
 * object to its start state, and Animate tweens back to the recorded values. AnimateOut tweens
 * toward that same start state with InQuad easing. The tween is returned so the caller can chain,
 * join or wait on it.
 */
using DG.Tweening;
using UnityEngine;

public class UIAppearItem : MonoBehaviour
{
    [Header("Appear Animation")]
    public AppearMode mode = AppearMode.ScaleAndFade;
    public Ease ease = Ease.OutBack;
    [Tooltip("Starting scale ratio (0 = from nothing, 0.85 = soft pop)")]
    [Range(0f, 1f)] public float startScale = 0.85f;
    [Tooltip("Slide offset in local space (used by SlideUp mode)")]
    public float slideDistance = 40f;

    public enum AppearMode
    {
        ScaleUp,
        FadeIn,
        SlideUp,
        ScaleAndFade
    }

    private Vector3 originalScale;
    private Vector3 originalPosition;
    private CanvasGroup canvasGroup;
    /// <summary>
    /// Defaults are captured only once. If they were captured again after Prepare, the shrunk or
    /// offset transform would be recorded as the resting state.
    /// </summary>
    private bool initialized;

    private void CaptureDefaults()
    {
        if (initialized)
            return;
        initialized = true;
        originalScale = transform.localScale;
        originalPosition = transform.localPosition;
        // This may be null. EnsureCanvasGroup adds a CanvasGroup only in the modes that fade.
        canvasGroup = GetComponent<CanvasGroup>();
    }

    public void Prepare()
    {
        CaptureDefaults();
        var startedScale = originalScale * startScale;
        switch (mode)
        {
            case AppearMode.ScaleUp:
                transform.localScale = startedScale;
                break;
            case AppearMode.FadeIn:
                EnsureCanvasGroup();
                canvasGroup.alpha = 0f;
                break;
            case AppearMode.SlideUp:
                // The object starts below its resting spot in local units. For example, a
                // slideDistance of 40 gives a start y of restY - 40.
                transform.localPosition = originalPosition + Vector3.down * slideDistance;
                break;
            case AppearMode.ScaleAndFade:
                transform.localScale = startedScale;
                EnsureCanvasGroup();
                canvasGroup.alpha = 0f;
                break;
        }
    }

    /// <summary>
    /// This relies on the scale, position and CanvasGroup recorded by Prepare (or AnimateOut).
    /// Animate does not capture them itself.
    /// </summary>
    public Tween Animate(float duration)
    {
        switch (mode)
        {
            case AppearMode.ScaleUp:
                return transform.DOScale(originalScale, duration)
                    .SetEase(ease);
            case AppearMode.FadeIn:
                return DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 1f, duration)
                    .SetEase(ease);
            case AppearMode.SlideUp:
                return transform.DOLocalMove(originalPosition, duration)
                    .SetEase(ease);
            case AppearMode.ScaleAndFade:
                var seq = DOTween.Sequence();
                seq.Join(transform.DOScale(originalScale, duration).SetEase(ease));
                // Scale uses the configured ease, but alpha always uses OutQuad.
                seq.Join(DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 1f, duration).SetEase(Ease.OutQuad));
                return seq;
        }
        // This is reached only for enum values outside the four cases, and falls back to a plain
        // scale-up.
        return transform.DOScale(originalScale, duration).SetEase(ease);
    }

    public Tween AnimateOut(float duration)
    {
        // This captures defaults itself, so AnimateOut works even if Prepare was never called.
        CaptureDefaults();
        var startedScale = originalScale * startScale;
        switch (mode)
        {
            case AppearMode.ScaleUp:
                return transform.DOScale(startedScale, duration)
                    .SetEase(Ease.InQuad);
            case AppearMode.FadeIn:
                EnsureCanvasGroup();
                return DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0f, duration)
                    .SetEase(Ease.InQuad);
            case AppearMode.SlideUp:
                return transform.DOLocalMove(originalPosition + Vector3.down * slideDistance, duration)
                    .SetEase(Ease.InQuad);
            case AppearMode.ScaleAndFade:
                EnsureCanvasGroup();
                var seq = DOTween.Sequence();
                seq.Join(transform.DOScale(startedScale, duration).SetEase(Ease.InQuad));
                seq.Join(DOTween.To(() => canvasGroup.alpha, x => canvasGroup.alpha = x, 0f, duration).SetEase(Ease.InQuad));
                return seq;
        }
        return transform.DOScale(startedScale, duration).SetEase(Ease.InQuad);
    }

    private void EnsureCanvasGroup()
    {
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }
}
