using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// In-game UI layer: fullscreen black fade + generic loading overlay.
/// </summary>
public class FullscreenFader : Singleton<FullscreenFader>
{
    public const float FadeDuration = 1.0f;

    [SerializeField]
    private GameObject loadingOverlay; // child spinner

    // ---- internal state ----

    private CanvasGroup canvasGroup;
    private float targetAlpha;
    /// <summary>
    /// Multicast delegate of awaiting fades; every waiter is resolved together when the alpha
    /// settles or is snapped, whichever target it asked for.
    /// </summary>
    private Action pendingCallbacks;

    public float Alpha => canvasGroup.alpha;

    protected override void Initialize()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        canvasGroup.alpha = 0f;
        targetAlpha = 0f;
        gameObject.SetActive(true);
    }

    // ---- public API ----

    /// <summary>Fade to fully black. Awaits until alpha reaches 1.</summary>
    public UniTask FadeToBlack()
    {
        return FadeToAlpha(1f);
    }

    /// <summary>Fade to fully transparent. Awaits until alpha reaches 0.</summary>
    public UniTask FadeInView()
    {
        return FadeToAlpha(0f);
    }

    /// <summary>Instantly snap to fully black (no transition).</summary>
    public void SetBlack()
    {
        SetAlpha(1f);
    }

    /// <summary>Instantly snap to fully transparent.</summary>
    public void SetTransparent()
    {
        SetAlpha(0f);
    }

    public void ShowLoadingOverlay()
    {
        if (loadingOverlay != null)
            loadingOverlay.SetActive(true);
    }

    public void HideLoadingOverlay()
    {
        if (loadingOverlay != null)
            loadingOverlay.SetActive(false);
    }

    // ---- fade control (set target, FixedUpdate does the work) ----

    void SetAlpha(float alpha)
    {
        canvasGroup.alpha = alpha;
        targetAlpha = alpha;
        // Snapping resolves all pending fade awaiters at once, including ones that asked for the
        // opposite alpha.
        FireCallbacks();
    }

    UniTask FadeToAlpha(float alpha)
    {
        // The target is set even on the early return so an in-progress fade in the other direction
        // is redirected rather than continuing.
        targetAlpha = alpha;

        if (Mathf.Approximately(canvasGroup.alpha, alpha))
        {
            return UniTask.CompletedTask;
        }

        var tcs = new UniTaskCompletionSource();
        // TrySetResult tolerates a second completion, since a snap and the next settle can both
        // fire the same batch.
        pendingCallbacks += () => tcs.TrySetResult();
        return tcs.Task;
    }

    void FixedUpdate()
    {
        float current = canvasGroup.alpha;

        // Once settled this runs every fixed step, snapping alpha exactly and firing callbacks;
        // with nothing pending the call is a no-op.
        if (Mathf.Approximately(current, targetAlpha))
        {
            canvasGroup.alpha = targetAlpha;
            FireCallbacks();
            return;
        }

        // MoveTowards advances FadeDuration alpha units per second, so a full 0-to-1 fade takes
        // 1/FadeDuration seconds; at 1.0 that is one second, and raising the constant makes fades
        // faster, not longer.
        float newAlpha = Mathf.MoveTowards(current, targetAlpha, FadeDuration * Time.deltaTime);
        canvasGroup.alpha = newAlpha;
    }

    void FireCallbacks()
    {
        // The field is cleared before invoking so a callback that starts a new fade registers into
        // a fresh batch instead of being fired in this one.
        var cb = pendingCallbacks;
        pendingCallbacks = null;
        cb?.Invoke();
    }
}
