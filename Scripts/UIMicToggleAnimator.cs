/*
 * Animates switching between microphone and keyboard input. Each Toggle flips isMic and
 * cross-fades and scales the two icons. It also fades, scales and moves the input field, and
 * pulses the background. Every tween except the pulse joins one sequence. That sequence is killed
 * when the next Toggle starts, so quick repeated toggles restart from the current values.
 */
using DG.Tweening;
using UnityEngine;

public class UIMicToggleAnimator : MonoBehaviour
{
    [Header("Icons")]
    public CanvasGroup micOn;
    public CanvasGroup keyboardOn;

    [Header("Input Field")]
    public CanvasGroup inputGroup;
    public RectTransform inputRect;

    [Header("Background")]
    public Transform background;

    [Header("Settings")]
    public float duration = 0.3f;
    public float scaleDown = 0.75f;
    public float inputScaleInactive = 0.9f;
    public float moveOffset = 12f;

    /// <summary>
    /// This starts true, so the first Toggle switches to the keyboard branch.
    /// </summary>
    private bool isMic = true;

    private Vector2 inputOriginalPos;

    private Sequence activeSequence;

    void Start()
    {
        // The field's position is captured once in Start. Both move tweens are relative to it, so
        // a layout change after Start is not reflected.
        if (inputRect != null)
            inputOriginalPos = inputRect.anchoredPosition;
    }

    public void Toggle()
    {
        isMic = !isMic;

        activeSequence?.Kill(false);
        activeSequence = DOTween.Sequence().SetEase(Ease.OutQuad);

        // With isMic true, keyboardOn fades to 0 and shrinks to scaleDown while micOn fades in to
        // full size. With isMic false, the roles swap.
        var showIcon = isMic ? keyboardOn : micOn;
        var hideIcon = isMic ? micOn : keyboardOn;
        if (showIcon != null)
            activeSequence.Join(FadeScale(showIcon, 0f, scaleDown));

        if (hideIcon != null)
        {
            // The icon being faded in is snapped to scaleDown first, so it grows from that size
            // (for example 0.75) to 1.
            hideIcon.transform.localScale = Vector3.one * scaleDown;
            activeSequence.Join(FadeScale(hideIcon, 1f, 1f));
        }

        if (inputGroup != null && inputRect != null)
        {
            if (isMic)
            {
                activeSequence.Join(
                    DOTween.To(() => inputGroup.alpha,
                               x => inputGroup.alpha = x,
                               0f,
                               duration)
                );

                activeSequence.Join(
                    inputRect.transform.DOScale(inputScaleInactive, duration)
                );

                // In mic mode the field slides down by moveOffset. For example, 12 moves it to
                // originalY - 12.
                activeSequence.Join(
                    DOTween.To(() => inputRect.anchoredPosition,
                               x => inputRect.anchoredPosition = x,
                               inputOriginalPos - new Vector2(0, moveOffset),
                               duration)
                );

                // Interaction is cut immediately, not when the fade ends, so the fading field
                // cannot take clicks.
                inputGroup.interactable = false;
                inputGroup.blocksRaycasts = false;
            }
            else
            {
                activeSequence.Join(
                    DOTween.To(() => inputGroup.alpha,
                               x => inputGroup.alpha = x,
                               1f,
                               duration)
                );

                activeSequence.Join(
                    inputRect.transform.DOScale(1f, duration)
                );

                activeSequence.Join(
                    DOTween.To(() => inputRect.anchoredPosition,
                               x => inputRect.anchoredPosition = x,
                               inputOriginalPos,
                               duration)
                );

                inputGroup.interactable = true;
                inputGroup.blocksRaycasts = true;
            }
        }

        if (background != null)
        {
            // DOKill stops any earlier pulse so repeated taps don't stack. The pulse goes to 1.05
            // over 0.1s, then back to 1 over 0.15s. It is outside activeSequence, so killing the
            // sequence doesn't stop it.
            background.DOKill();
            background.DOScale(1.05f, 0.1f)
                .OnComplete(() =>
                {
                    background.DOScale(1f, 0.15f);
                });
        }
    }

    private Tween FadeScale(CanvasGroup group, float targetAlpha, float targetScale)
    {
        // Null yields no tween. Toggle already skips null groups before calling this.
        if (group == null)
            return null;

        var seq = DOTween.Sequence();

        seq.Join(
            DOTween.To(() => group.alpha,
                       x => group.alpha = x,
                       targetAlpha,
                       duration)
        );

        seq.Join(
            group.transform.DOScale(targetScale, duration)
                .SetEase(Ease.OutQuad)
        );

        return seq;
    }
}
