/*
 * Scales a target transform in response to pointer events. Enter grows it to hoverScale, down
 * shrinks it to pressScale, up returns it to hoverScale, and exit returns it to rest. Each handler
 * kills the running tween first, so only one scale tween drives the target at a time.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIHoverScale : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    IPointerUpHandler
{
    [Header("Target (IMPORTANT)")]
    [Tooltip("Assign a child object here to avoid layout issues. If empty, this object will be used.")]
    public Transform target;

    [Header("Scale Settings")]
    public float hoverScale = 1.05f;
    public float pressScale = 0.97f;

    [Header("Timing")]
    public float hoverDuration = 0.12f;
    public float pressDuration = 0.08f;

    [Header("Ease")]
    public Ease hoverEase = Ease.OutQuad;
    public Ease pressEase = Ease.InQuad;
    public Ease releaseEase = Ease.OutBack;

    private Vector3 originalScale;
    private Tween currentTween;

    void Awake()
    {
        if (target == null)
            target = transform;

        // The resting scale is fixed at one, and the target is set to it. Any scale set in the
        // editor is therefore overwritten.
        originalScale = Vector3.one;

        target.localScale = originalScale;
    }

    void KillTween()
    {
        // Kill(false) stops the tween without jumping to its end. The next tween then starts from
        // the current, in-between scale.
        currentTween?.Kill(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        KillTween();
        currentTween = target.DOScale(originalScale * hoverScale, hoverDuration)
            .SetEase(hoverEase);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        KillTween();
        currentTween = target.DOScale(originalScale, hoverDuration)
            .SetEase(hoverEase);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        KillTween();
        currentTween = target.DOScale(originalScale * pressScale, pressDuration)
            .SetEase(pressEase);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        KillTween();
        // Release returns to the hover scale, not to rest. For example, it goes from 0.97 to 1.05
        // with OutBack, which can overshoot past 1.05.
        currentTween = target.DOScale(originalScale * hoverScale, pressDuration)
            .SetEase(releaseEase);
    }
}
