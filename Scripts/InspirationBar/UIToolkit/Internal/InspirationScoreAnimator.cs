/*
 * Animates the score area of the inspiration card in UI Toolkit. Both entry points first set the
 * level number, heading and subtitle, then run one DOTween count on the score label.
 * AnimateInitial counts up from zero while sweeping the heading color; AnimateDelta continues from
 * the number currently shown. Starting a new count kills the previous one, and Kill also restores
 * the heading to white.
 */
using AILib;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Owns the score count-up Tween and level label animation.
    /// </summary>
    internal class InspirationScoreAnimator
    {
        /// <summary>
        /// The light blue the heading color peaks at, reached 35% of the way through the count.
        /// </summary>
        private static readonly Color HighlightColor = new Color(0.5f, 0.82f, 1f);

        private readonly Label levelNumber;
        private readonly Label levelText;
        private readonly Label subtitleText;
        private readonly Label scoreText;
        /// <summary>
        /// Length of the initial count in seconds; delta counts always take 0.8 s.
        /// </summary>
        private readonly float countUpDuration;

        private Tweener countTween;

        public InspirationScoreAnimator(Label levelNumber, Label levelText, Label subtitleText,
                                         Label scoreText, float countUpDuration)
        {
            this.levelNumber = levelNumber;
            this.levelText = levelText;
            this.subtitleText = subtitleText;
            this.scoreText = scoreText;
            this.countUpDuration = countUpDuration;
        }

        /// <summary>
        /// Sets label text and animates the score counting up from 0 with the level label
        /// color sweeping between white and the highlight color.
        /// </summary>
        public void AnimateInitial(Inspiration inspiration)
        {
            ApplyLabels(inspiration);

            if (scoreText != null) scoreText.text = "0";

            // The color progress is v / total, so it follows the eased value rather than elapsed
            // time.
            float total = inspiration.Score.TotalScore;
            countTween?.Kill();
            countTween = DOVirtual.Float(0f, total, countUpDuration, v =>
            {
                // The cast truncates toward zero, so a value of 12.9 shows as 12.
                if (scoreText != null) scoreText.text = ((int)v).ToString();
                if (levelText != null) levelText.style.color = ColorForProgress(v / total);
            }).SetEase(Ease.OutQuart).OnComplete(() =>
            {
                // Sets white again on completion; a count killed before finishing skips this
                // callback.
                if (levelText != null) levelText.style.color = Color.white;
            });
        }

        /// <summary>
        /// Sets label text and animates the score counting up from its current value to the new total.
        /// </summary>
        public void AnimateDelta(Inspiration inspiration)
        {
            ApplyLabels(inspiration);

            // The start value is read back from the label, so an interrupted count continues from
            // what is on screen. Null or non-numeric text starts from 0.
            int currentDisplayed = int.TryParse(scoreText?.text, out int parsed) ? parsed : 0;
            // The total is truncated to int. This count leaves the heading color alone.
            int newTotal = (int)inspiration.Score.TotalScore;

            countTween?.Kill();
            countTween = DOVirtual.Float(currentDisplayed, newTotal, 0.8f, v =>
            {
                if (scoreText != null) scoreText.text = ((int)v).ToString();
            }).SetEase(Ease.OutQuart);
        }

        public void Kill()
        {
            countTween?.Kill();
            // Needed because killing the tween does not run the initial count's OnComplete, which
            // would otherwise restore white.
            if (levelText != null) levelText.style.color = Color.white;
        }

        private void ApplyLabels(Inspiration inspiration)
        {
            // All three labels are rewritten on every animation, even when only the score changed.
            if (levelNumber != null)
                levelNumber.text = inspiration.Score.LevelIndex.ToString();

            if (levelText != null)
                levelText.text = "Inspiration Points";

            // Uses the single-line subtitle when the label or any ancestor has the device-desktop
            // class; otherwise uses the version with a line break.
            if (subtitleText != null)
                subtitleText.text = IsDesktop(subtitleText)
                    ? "Here's the inspiration Forge will use to make your game"
                    : "Here's the inspiration Forge will\nuse to make your game";
        }

        private static bool IsDesktop(VisualElement el)
        {
            // Walks from the element up through each parent until it passes the root.
            for (VisualElement current = el; current != null; current = current.parent)
                if (current.ClassListContains("device-desktop")) return true;
            return false;
        }

        private static Color ColorForProgress(float progress)
        {
            // Two linear segments: white to highlight over progress 0 to 0.35, then back to white
            // over 0.35 to 1. For example, 0.175 is halfway to the highlight and 0.675 is halfway
            // back.
            if (progress < 0.35f)
                return Color.Lerp(Color.white, HighlightColor, progress / 0.35f);

            return Color.Lerp(HighlightColor, Color.white, (progress - 0.35f) / 0.65f);
        }
    }
}
