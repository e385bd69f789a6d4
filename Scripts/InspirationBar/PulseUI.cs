/*
 * Makes a target Image pulse toward white and back to show activity. StartPulsing rises to
 * highWhite in half a cycle, then loops between highWhite and lowWhite until stopped. StopPulsing
 * eases the whiteness back to 0, and ResetImmediate snaps it to 0 at once. Every step repaints
 * through ApplyColor, so a color passed to SetBaseColor shows on the next tween update or reset.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace InspirationBar
{

/// <summary>
/// Bounces between two whiteness levels while active.
/// Animates toward a high-white target and then loops back and forth toward a low-white target.
/// </summary>
public class PulseUI : MonoBehaviour
{
    [SerializeField] private Image target;
    [SerializeField] private float highWhite = 0.9f;
    [SerializeField] private float lowWhite = 0.3f;
    [SerializeField] private float cycleDuration = 0.6f;
    [SerializeField] private float targetAlpha = 0.8f;

    /// <summary>
    /// Holds only the rise tween or the loop that replaces it; the fade started by StopPulsing is
    /// not stored here.
    /// </summary>
    private Tweener pulseTween;
    private float whiteAmount;
    private Color baseColor;

    public void SetBaseColor(Color color)
    {
        baseColor = color;
    }

    public void StartPulsing()
    {
        pulseTween?.Kill();

        // With the defaults the rise takes 0.3 s to reach 0.9, then each loop leg between 0.9 and
        // 0.3 also takes 0.3 s.
        pulseTween = DOTween.To(
            () => whiteAmount,
            x => { whiteAmount = x; ApplyColor(); },
            highWhite,
            cycleDuration * 0.5f)
            .SetEase(Ease.OutQuad)
            .OnComplete(() =>
            {
                // A loop count of -1 with Yoyo repeats without end, so this tween runs until Kill
                // is called.
                pulseTween = DOTween.To(
                    () => whiteAmount,
                    x => { whiteAmount = x; ApplyColor(); },
                    lowWhite,
                    cycleDuration * 0.5f)
                    .SetEase(Ease.InOutSine)
                    .SetLoops(-1, LoopType.Yoyo);
            });
    }

    public void StopPulsing()
    {
        pulseTween?.Kill();
        pulseTween = null;

        // The fade starts from the current whiteAmount, wherever the pulse had reached.
        DOTween.To(
            () => whiteAmount,
            x => { whiteAmount = x; ApplyColor(); },
            0f,
            cycleDuration * 0.5f)
            .SetEase(Ease.InQuad);
    }

    public void ResetImmediate()
    {
        pulseTween?.Kill();
        pulseTween = null;
        whiteAmount = 0f;
        ApplyColor();
    }

    private void ApplyColor()
    {
        if (target == null) return;
        // A whiteAmount of 0 gives the base color and 1 gives pure white; alpha is always replaced
        // by targetAlpha.
        Color c = Color.Lerp(baseColor, Color.white, whiteAmount);
        target.color = new Color(c.r, c.g, c.b, targetAlpha);
    }

    /// <summary>
    /// Returns the current color (for saving as temp for animation)
    /// </summary>
    public Color GetCurrentColor()
    {
        Color c = Color.Lerp(baseColor, Color.white, whiteAmount);
        return new Color(c.r, c.g, c.b, targetAlpha);
    }

    private void OnDestroy()
    {
        pulseTween?.Kill();
        if (target != null) target.DOKill();
    }
}

}
