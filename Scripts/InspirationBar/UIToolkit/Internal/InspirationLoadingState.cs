/*
 * Switches the generate controls between an idle look and a loading look. Show sets IsLoading,
 * reveals the spinner, relabels the button, tags Continue with a loading class, dims No and makes
 * it ignore pointer input, then starts an endless spin tween. Reset undoes each of these steps and
 * stops the tween. Any element may be null and is skipped when it is.
 */
using DG.Tweening;
using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// Owns the loading spinner and the Continue/No button lock state.
    /// </summary>
    internal class InspirationLoadingState
    {
        public bool IsLoading { get; private set; }

        private readonly VisualElement spinner;
        private readonly Label label;
        private readonly VisualElement continueBtn;
        private readonly VisualElement noBtn;
        /// <summary>
        /// At most one spin tween is kept. AnimateSpinner replaces it and Reset kills it.
        /// </summary>
        private Tweener spinnerTween;

        public InspirationLoadingState(VisualElement spinner, Label label,
                                        VisualElement continueBtn, VisualElement noBtn)
        {
            this.spinner = spinner;
            this.label = label;
            this.continueBtn = continueBtn;
            this.noBtn = noBtn;
        }

        public void Show()
        {
            IsLoading = true;

            if (spinner != null)
                spinner.style.display = DisplayStyle.Flex;

            if (label != null)
                label.text = "Generating...";

            // Continue is only tagged with a USS class; unlike No, its picking mode is left
            // unchanged.
            continueBtn?.AddToClassList("insp-btn-loading");

            if (noBtn != null)
            {
                noBtn.style.opacity = 0.5f;
                // Ignore stops No from receiving pointer events until Reset restores Position.
                noBtn.pickingMode = PickingMode.Ignore;
            }

            AnimateSpinner();
        }

        public void Reset()
        {
            IsLoading = false;
            spinnerTween?.Kill();

            if (spinner != null)
            {
                spinner.style.display = DisplayStyle.None;
                // The rotation is reset to 0 so the next Show starts from an upright spinner.
                spinner.style.rotate = new StyleRotate(new Rotate(0));
            }

            if (label != null)
                label.text = "Generate Idea";

            continueBtn?.RemoveFromClassList("insp-btn-loading");

            if (noBtn != null)
            {
                noBtn.style.opacity = 1f;
                noBtn.pickingMode = PickingMode.Position;
            }
        }

        private void AnimateSpinner()
        {
            if (spinner == null) return;
            // Killing the old tween first keeps two tweens from writing the rotation if Show runs
            // twice without Reset.
            spinnerTween?.Kill();
            // Turns 0 to 360 degrees in one second with linear easing, restarting forever (a loop
            // count of -1 means infinite), which gives one turn per second.
            spinnerTween = DOVirtual.Float(0f, 360f, 1f, angle =>
            {
                spinner.style.rotate = new StyleRotate(new Rotate(angle));
            }).SetLoops(-1, LoopType.Restart).SetEase(Ease.Linear);
        }
    }
}
