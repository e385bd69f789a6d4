using DG.Tweening;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pans and zooms a cutscene image toward normalized panel rects, using a per-frame SmoothDamp for
/// moves and DOTween for drift and vignette fades.
/// </summary>
public class CutscenePanelAnimator : MonoBehaviour
{
    [SerializeField] private RectTransform targetTransform;
    [SerializeField] private float defaultZoomDuration = 1.2f;
    [SerializeField] private float smoothTime = 0.4f; // Variable for smoothing

    [SerializeField] private float driftZoomAmount = 0.12f; // Amount of zoom for drift (e.g. 0.12 = 12%)

    private Vector2 originalScale;
    private Vector2 originalPosition;
    private Sequence currentSequence;
    private Tween driftTween;
    private Image vignetteImage;
    private float vignetteTargetAlpha = 0.6f;

    // Smooth State
    private struct DriftParams
    {
        public float startScale;
        public float endScale;
        public Vector2 startPos;
        public Vector2 endPos;
        public float duration;
    }

    /// <summary>
    /// Start and end pose for the next drift. While it is set, zooming and immediate placement use
    /// its start pose so the drift begins without a jump.
    /// </summary>
    private DriftParams? pendingDrift;

    // Smooth Motion Fields
    private bool isSmoothAnimating;
    private Vector2 targetPosition;
    private float targetScale;
    private Vector2 positionVelocity;
    private float scaleVelocity;

    // Timer
    private float animationTimeRemaining;
    /// <summary>
    /// Completed when the current smooth move arrives, times out or is stopped, so awaiting callers
    /// always resume.
    /// </summary>
    private Cysharp.Threading.Tasks.UniTaskCompletionSource smoothAnimationTcs;

    private void Awake()
    {
        if (targetTransform == null)
            targetTransform = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (!isSmoothAnimating || targetTransform == null)
            return;

        // Currents
        Vector2 currentPos = targetTransform.anchoredPosition;
        // Scale is assumed uniform; only x is read.
        float currentScale = targetTransform.localScale.x;

        // Smooth Damp
        Vector2 newPos = Vector2.SmoothDamp(currentPos, targetPosition, ref positionVelocity, smoothTime);
        float newScale = Mathf.SmoothDamp(currentScale, targetScale, ref scaleVelocity, smoothTime);

        targetTransform.anchoredPosition = newPos;
        targetTransform.localScale = new Vector3(newScale, newScale, 1f);

        // Update timer
        animationTimeRemaining -= Time.deltaTime;

        // Check if has "Arrived" (SmoothDamp asymptotes, so we need epsilon or time)
        bool posArrived = Vector2.Distance(newPos, targetPosition) < 0.5f;
        bool scaleArrived = Mathf.Abs(newScale - targetScale) < 0.001f;
        bool velocityLow = positionVelocity.magnitude < 1f && Mathf.Abs(scaleVelocity) < 0.01f;

        if ((posArrived && scaleArrived && velocityLow) || animationTimeRemaining <= 0f)
        {
            // Snap to the exact target so small remaining errors do not build up across panels.
            targetTransform.anchoredPosition = targetPosition;
            targetTransform.localScale = new Vector3(targetScale, targetScale, 1f);

            // Reset velocities
            positionVelocity = Vector2.zero;
            scaleVelocity = 0f;
            isSmoothAnimating = false;

            smoothAnimationTcs?.TrySetResult();
        }
    }

    public void SetVignette(Image vignette, float targetAlpha = 0.6f)
    {
        vignetteImage = vignette;
        vignetteTargetAlpha = targetAlpha;
        if (vignetteImage != null)
        {
            Color c = vignetteImage.color;
            vignetteImage.color = new Color(c.r, c.g, c.b, 0f);
        }
    }

    /// <summary>
    /// Saves the current scale and position as "original" state
    /// </summary>
    public void CaptureOriginalState()
    {
        if (targetTransform == null)
        {
            Debug.LogWarning("[CutscenePanelAnimator] targetTransform is null in CaptureOriginalState");
            return;
        }
        originalScale = targetTransform.localScale;
        originalPosition = targetTransform.anchoredPosition;
        // CalculateOffset adds to originalPosition and ZoomOut returns to it, so call this before
        // any zoom.
        Debug.Log($"[CutscenePanelAnimator] CaptureOriginalState: scale={originalScale}, position={originalPosition}, imageSize={targetTransform.rect.size}");
    }

    /// <summary>
    /// Animates the image to show the focused panel
    /// </summary>
    /// <param name="focusRect">Bounding box of the panel (normalized coordinates 0-1)</param>
    /// <param name="duration">Animation duration, -1 uses default</param>
    public async UniTask ZoomToPanel(Rect focusRect, float duration = -1f)
    {
        if (targetTransform == null)
        {
            Debug.LogWarning("[CutscenePanelAnimator] targetTransform is null");
            return;
        }

        if (duration < 0)
            duration = defaultZoomDuration;

        focusRect = SanitizeFocusRect(focusRect);
        KillCurrentTween();

        // A rect that covers nearly the whole image means no zoom, so return to the original view.
        if (focusRect.width >= 0.99f && focusRect.height >= 0.99f)
        {
            Debug.Log($"[CutscenePanelAnimator] FocusRect covers full image ({focusRect}), zooming out instead");
            await ZoomOut(duration);
            return;
        }

        float targetScale = CalculateScale(focusRect);
        Vector2 targetPos = CalculateOffset(focusRect, targetScale);

        // If we have a pending drift (start pose), start from that instead!
        // This prevents the image from "jumping" away from the drift start pose before starting the drift.
        float startScale = targetScale;
        Vector2 startPos = targetPos;

        if (pendingDrift != null)
        {
            startScale = pendingDrift.Value.startScale;
            startPos = pendingDrift.Value.startPos;
        }

        Debug.Log($"[CutscenePanelAnimator] ZoomToPanel: rect={focusRect}, scale={targetScale}, offset={targetPos}, hasPendingDrift={pendingDrift.HasValue}");

        // Animate scale and position
        UniTask move = SmoothAnimateTo(startPos, startScale, duration);
        var moveTcs = smoothAnimationTcs;
        await move;

        // The move was stopped or replaced, so the fade-in is skipped.
        if (smoothAnimationTcs != moveTcs)
            return;

        if (vignetteImage != null)
        {
            // The fade starts only after the move has finished.
            DOTween.ToAlpha(() => vignetteImage.color, x => vignetteImage.color = x, vignetteTargetAlpha, duration * 0.5f);
        }
    }

    private async UniTask SmoothAnimateTo(Vector2 newTargetPos, float newTargetScale, float duration)
    {
        targetPosition = newTargetPos;
        targetScale = newTargetScale;
        // Half a second of slack past the duration before the move is forced to finish.
        animationTimeRemaining = duration + 0.5f;

        // Reset previous TCS if any (shouldn't happen with logic but safety first)
        smoothAnimationTcs?.TrySetResult();
        smoothAnimationTcs = new Cysharp.Threading.Tasks.UniTaskCompletionSource();

        // Start animation
        isSmoothAnimating = true;

        await smoothAnimationTcs.Task;
    }

    /// <summary>
    /// Animates the image back to original state
    /// </summary>
    public async UniTask ZoomOut(float duration = -1f)
    {
        if (targetTransform == null) return;

        if (duration < 0)
            duration = defaultZoomDuration;

        KillCurrentTween();

        await SmoothAnimateTo(originalPosition, originalScale.x, duration);

        if (vignetteImage != null)
        {
            DOTween.ToAlpha(() => vignetteImage.color, x => vignetteImage.color = x, 0f, duration * 0.5f);
        }
    }

    /// <summary>
    /// Instantly resets to original state
    /// </summary>
    public void ResetImmediate()
    {
        KillCurrentTween();
        StopSmoothAnimation(); // Stop any ongoing smooth animation

        if (targetTransform == null) return;

        targetTransform.localScale = new Vector3(originalScale.x, originalScale.y, 1f);
        targetTransform.anchoredPosition = originalPosition;

        // Reset velocity for immediate stop
        positionVelocity = Vector2.zero;
        scaleVelocity = 0f;

        if (vignetteImage != null)
        {
            Color c = vignetteImage.color;
            vignetteImage.color = new Color(c.r, c.g, c.b, 0f);
        }
    }

    /// <summary>
    /// Instantly sets the panel view without animation (for batch re-computation after sequence)
    /// </summary>
    public void SetPanelImmediate(Rect focusRect)
    {
        KillCurrentTween();
        StopSmoothAnimation();

        if (targetTransform == null)
        {
            Debug.LogWarning("[CutscenePanelAnimator] targetTransform is null in SetPanelImmediate");
            return;
        }

        focusRect = SanitizeFocusRect(focusRect);

        if (focusRect.width >= 0.99f && focusRect.height >= 0.99f)
        {
            Debug.Log($"[CutscenePanelAnimator] SetPanelImmediate: rect covers full image ({focusRect}), resetting");
            ResetImmediate();
            return;
        }

        float targetScale;
        Vector2 targetPos;

        if (pendingDrift != null)
        {
            // If we have a pending drift, we should prioritize the Drift Start Pose for immediate re-synchronization
            // This handles cases where ZoomToPanel hasn't run yet for this frame (e.g. SetImageWithDrift called directly)
            targetScale = pendingDrift.Value.startScale;
            targetPos = pendingDrift.Value.startPos;
        }
        else
        {
            targetScale = CalculateScale(focusRect);
            targetPos = CalculateOffset(focusRect, targetScale);
        }

        Debug.Log($"[CutscenePanelAnimator] SetPanelImmediate: rect={focusRect}, scale={targetScale}, offset={targetPos}, hasPendingDrift={pendingDrift.HasValue}");

        targetTransform.localScale = new Vector3(targetScale, targetScale, 1f);
        targetTransform.anchoredPosition = targetPos;

        // Reset Velocities because we jumped
        positionVelocity = Vector2.zero;
        scaleVelocity = 0f;

        if (vignetteImage != null)
        {
            Color c = vignetteImage.color;
            vignetteImage.color = new Color(c.r, c.g, c.b, vignetteTargetAlpha);
        }
    }


    public void StopSmoothAnimation()
    {
        isSmoothAnimating = false;
        // Completes any awaiting caller so it does not wait forever.
        var tcs = smoothAnimationTcs;
        smoothAnimationTcs = null;
        tcs?.TrySetResult();
    }

    private void KillCurrentTween()
    {
        if (currentSequence != null && currentSequence.IsActive())
        {
            currentSequence.Kill(false);
        }
        currentSequence = null;
    }

    private void KillDriftTween()
    {
        if (driftTween != null && driftTween.IsActive())
        {
            driftTween.Kill(false);
        }
        driftTween = null;
    }

    /// <summary>
    /// Prepares drift parameters (Start and End positions) without changing the image.
    /// This allows seemless transition into ZoomToPanel.
    /// </summary>
    public void PrepareDrift(Rect focusRect, float driftDuration)
    {
        if (targetTransform == null || driftDuration <= 0) 
        {
            pendingDrift = null;
            return;
        }

        focusRect = SanitizeFocusRect(focusRect);

        float baseScale = CalculateScale(focusRect);
        Vector2 pos = CalculateOffset(focusRect, baseScale);

        // About 80% of drifts zoom in, the rest zoom out.
        bool zoomIn = Random.value > 0.2f;
        
        DriftParams p = new DriftParams { duration = driftDuration };

        if (zoomIn)
        {
            // With driftZoomAmount 0.12 and base scale 2, the drift runs from scale 1.76 to 2.
            p.startScale = baseScale * (1f - driftZoomAmount);
            p.endScale = baseScale;
            p.startPos = pos; 
            p.endPos = pos;
        }
        else
        {
            p.startScale = baseScale;
            p.endScale = baseScale * (1f - driftZoomAmount);
            p.startPos = pos;
            p.endPos = pos;
        }
        
        pendingDrift = p;
    }

    /// <summary>
    /// Starts a subtle "Ken Burns" effect (slow zoom) on the image
    /// </summary>
    public void StartDrift(float duration)
    {
        // Stops only the drift tween; a smooth move still running in Update also writes the
        // transform.
        if (targetTransform == null || duration <= 0) return;

        KillDriftTween();

        if (pendingDrift != null)
        {
            DriftParams p = pendingDrift.Value;
            pendingDrift = null; // Consume it

            Sequence seq = DOTween.Sequence();
            
            // Just animate Scale. Position is assumed constant from ZoomToPanel.
            seq.Append(targetTransform.DOScale(p.endScale, p.duration).SetEase(Ease.Linear));
            
            // Position is also tweened to the 'End' pos to be safe.
            seq.Join(DOTween.To(() => targetTransform.anchoredPosition, x => targetTransform.anchoredPosition = x, p.endPos, p.duration).SetEase(Ease.Linear));

            driftTween = seq;
            return;
        }

        // Fallback for cases where ZoomToPanel wasn't used first or the state was reset.
        bool zoomInFallback = Random.value > 0.2f; 
        float currentScale = targetTransform.localScale.x; 
        
        float startScale;
        float endScale;

        if (zoomInFallback)
        {
            startScale = currentScale * (1f - driftZoomAmount);
            endScale = currentScale;
        }
        else
        {
            startScale = currentScale;
            endScale = currentScale * (1f - driftZoomAmount);
        }

        // The fallback jumps to the start scale before tweening, so a visible snap is possible.
        targetTransform.localScale = new Vector3(startScale, startScale, 1f);
        
        Sequence fallbackSeq = DOTween.Sequence();
        fallbackSeq.Append(targetTransform.DOScale(endScale, duration).SetEase(Ease.Linear));
        driftTween = fallbackSeq;
    }

    public void StopDrift()
    {
        KillDriftTween();
        // Do not reset scale here, as the next animation (ZoomToPanel) will handle transition
    }

    /// <summary>
    /// Validates and sanitizes a focus rect - ensures minimum size and valid bounds
    /// </summary>
    private static Rect SanitizeFocusRect(Rect r)
    {
        // Ensure minimum dimensions to prevent extreme zoom/pan issues
        float w = Mathf.Clamp(r.width, 0.25f, 1f);
        float h = Mathf.Clamp(r.height, 0.25f, 1f);
        // Clamp position so focus rect stays within bounds after clamping size
        float x = Mathf.Clamp(r.x, 0, 1 - w);
        float y = Mathf.Clamp(r.y, 0, 1 - h);
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Calculates the scale needed to fit the focusRect in viewport
    /// </summary>
    private float CalculateScale(Rect focusRect)
    {
        // Get the RectTransform size (local space size)
        Vector2 imageSize = targetTransform?.rect.size ?? Vector2.one;

        if (imageSize.x <= 0 || imageSize.y <= 0)
            return 1f;

        // Calculate how much we need to scale to fit the rect
        float scaleX = 1f / focusRect.width;
        float scaleY = 1f / focusRect.height;

        // Use smaller scale to ensure the entire rect fits.
        // Divided by 1.05 to ensure a subtle padding edge is visible.
        float calculatedScale = Mathf.Min(scaleX, scaleY) / 1.05f;

        // Clamp to reasonable values
        return Mathf.Clamp(calculatedScale, 1f, 3f);
    }

    /// <summary>
    /// Calculates the anchored position offset to center the focusRect
    /// </summary>
    private Vector2 CalculateOffset(Rect focusRect, float scale)
    {
        if (targetTransform == null)
            return Vector2.zero;

        Vector2 imageSize = targetTransform.rect.size;

        Vector2 focusCenter = new Vector2(focusRect.x + focusRect.width * 0.5f, focusRect.y + focusRect.height * 0.5f);
        // Rect y is measured top-down while anchored y grows upward, so x and y are negated
        // differently.
        Vector2 normalizedOffset = new Vector2(0.5f - focusCenter.x, focusCenter.y - 0.5f);
        // Offsets scale with the zoom level: a centre at x 0.25 on a 1000-wide image at scale 2
        // shifts right by 500.
        Vector2 posOffset = new Vector2(normalizedOffset.x * imageSize.x * scale, normalizedOffset.y * imageSize.y * scale);

        return originalPosition + posOffset;
    }

    private void OnDestroy()
    {
        KillCurrentTween();
        KillDriftTween();
        StopSmoothAnimation();
    }
}
