using DG.Tweening;
using PelnoRo;
using Color = UnityEngine.Color;
using PlayerSpeech.Internal;
using UnityEngine;

namespace InspirationBar
{

/// <summary>
/// Animates the inspiration total during the filling phase of the InspirationBar animation.
/// Uses a color sequence to tint the text while counting.
/// </summary>
public class CountingTextAnimator : MonoBehaviour
{

    #region Inspector

    [SerializeField] private Color countingColor = new Color(1f, 0.92f, 0.2f);
    /// <summary>
    /// Fade-in and fade-out ratios add up to 1.0, so the two tweens fill the whole duration: 2s
    /// gives 0.7s up and 1.3s back.
    /// </summary>
    [SerializeField] private float fadeInRatio = 0.35f;
    [SerializeField] private float fadeOutRatio = 0.65f;

    #endregion

    #region Private Fields

    private TMPro.TextMeshProUGUI text;
    private Sequence colorSequence;

    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the animator with the target text
    /// </summary>
    public void Initialize(TMPro.TextMeshProUGUI targetText)
    {
        text = targetText;
    }

    /// <summary>
    /// Starts the counting animation sequence
    /// </summary>
    public void StartCounting(float duration)
    {
        if (text == null)
            return;

        // Kills a running sequence so restarts don't stack tweens; the color starts from white
        // each time.
        colorSequence?.Kill();
        text.color = Color.white;

        colorSequence = DOTween.Sequence()
            .Append(
                DOTween.To(() => text.color, x => text.color = x, countingColor, duration * fadeInRatio)
                    .SetEase(Ease.OutQuad))
            .Append(
                DOTween.To(() => text.color, x => text.color = x, Color.white, duration * fadeOutRatio)
                    .SetEase(Ease.InQuad));
    }

    /// <summary>
    /// Stops the counting animation and resets to normal state
    /// </summary>
    public void StopCounting()
    {
        colorSequence?.Kill();

        if (text != null)
            text.color = Color.white;
    }

    /// <summary>
    /// Immediately resets animation to normal state without animation
    /// </summary>
    public void ResetImmediate()
    {
        colorSequence?.Kill();

        if (text != null)
        {
            // Also kills tweens attached directly to the text, not only the sequence.
            text.DOKill();
            text.color = Color.white;
        }
    }

    #endregion

    #region Unity Lifecycle

    void OnDestroy()
    {
        ResetImmediate();
    }

    #endregion

}

}
