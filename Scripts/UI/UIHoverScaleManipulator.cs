/*
 * A manipulator that animates a UI Toolkit element's scale in response to pointer hover and press.
 * Entering scales the element up to the hover value and pressing shrinks it to the press value.
 * Releasing returns it to the hover value, and leaving restores 1.
 */
using UnityEngine.UIElements;

namespace UI
{
    public class UIHoverScaleManipulator : Manipulator
    {
        private readonly float hoverScale;
        private readonly float pressScale;
        private readonly int   durationMs;

        public UIHoverScaleManipulator(float hoverScale = 1.04f, float pressScale = 0.97f, int durationMs = 120)
        {
            this.hoverScale = hoverScale;
            this.pressScale = pressScale;
            this.durationMs = durationMs;
        }

        /// <summary>
        /// Attaching the manipulator adds the four pointer handlers; UnregisterCallbacksFromTarget
        /// removes the same four on detach.
        /// </summary>
        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerEnterEvent>(OnEnter);
            target.RegisterCallback<PointerLeaveEvent>(OnLeave);
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerUpEvent>(OnUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerEnterEvent>(OnEnter);
            target.UnregisterCallback<PointerLeaveEvent>(OnLeave);
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
        }

        private void SetScale(float s)
        {
            // The transition is reapplied on every change and covers only scale, so with the
            // defaults each step eases out over 120 ms, for example from 1.04 to 0.97 on press.
            target.style.transitionProperty       = new StyleList<StylePropertyName>(new() { new StylePropertyName("scale") });
            target.style.transitionDuration       = new StyleList<TimeValue>(new() { new TimeValue(durationMs, TimeUnit.Millisecond) });
            target.style.transitionTimingFunction = new StyleList<EasingFunction>(new() { new EasingFunction(EasingMode.EaseOut) });
            // Z stays at 1, so only width and height scale.
            target.style.scale = new Scale(new UnityEngine.Vector3(s, s, 1f));
        }

        private void OnEnter(PointerEnterEvent _) => SetScale(hoverScale);
        private void OnLeave(PointerLeaveEvent _) => SetScale(1f);
        private void OnDown (PointerDownEvent  _) => SetScale(pressScale);
        /// <summary>
        /// A release normally happens with the pointer still over the element, so it goes back to
        /// the hover size rather than 1; leaving then restores 1.
        /// </summary>
        private void OnUp   (PointerUpEvent    _) => SetScale(hoverScale);
    }
}
