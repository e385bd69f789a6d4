/*
 * Animates a modal's entrance by writing inline UI Toolkit transition styles instead of running
 * tweens. The root panel is put at a 120px downward offset with transitions cleared, then given an
 * ease-out translate transition back to zero. Each section is hidden at 20px down and zero
 * opacity, then revealed after a per-index delay by a scheduled callback that enables opacity and
 * translate transitions and writes the final values. Hiding clears transitions so the jump to the
 * hidden state is not animated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Dialogs.Internal
{
    /// <summary>
    /// Stacked, independent vertical motion (no scale). The root slides up into place and the internal
    /// sections are revealed with a staggered ease-out CSS transition.
    /// </summary>
    public static class ModalStackedScreenEntrance
    {
        public const float RootFromOffsetPx = 120f;
        public const float RootDurationSec = 0.425f;
        public const float SectionOffsetPx = 20f;
        public const float SectionDurationSec = 0.275f;
        public const long SectionStaggerMs = 60;
        /// <summary>Delay before the first section.</summary>
        public const long FirstSectionDelayMs = 40;

        public static void ClearTransitions(VisualElement el)
        {
            // Setting the transition property list to None stops later inline style writes on this
            // element from animating, so they apply at once.
            el.style.transitionProperty = new StyleList<StylePropertyName>(StyleKeyword.None);
        }

        public static void ApplyRootInitial(VisualElement panel)
        {
            ClearTransitions(panel);
            panel.style.opacity = 1f;
            panel.style.translate = TranslateY(RootFromOffsetPx);
        }

        public static void ScheduleRootSlide(VisualElement scheduleHost, VisualElement panel)
        {
            if (scheduleHost == null || panel == null)
                return;
            // The two nested Execute calls push the slide back by two scheduler passes instead of
            // one.
            scheduleHost.schedule.Execute(() =>
            {
                scheduleHost.schedule.Execute(() => StartRootSlide(panel));
            });
        }

        public static void StartRootSlide(VisualElement panel)
        {
            // A detached element (one with no panel) is skipped, so nothing is animated before it
            // is in a visual tree.
            if (panel == null || panel.panel == null)
                return;
            // The start offset is written with transitions cleared, then the translate transition
            // is enabled and the target of zero is set.
            ApplyRootInitial(panel);
            panel.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName> { new StylePropertyName("translate") });
            panel.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(RootDurationSec, TimeUnit.Second) });
            panel.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction> { new EasingFunction(EasingMode.EaseOut) });
            panel.style.translate = TranslateY(0f);
        }

        public static void HideSection(VisualElement el)
        {
            if (el == null)
                return;
            ClearTransitions(el);
            el.style.opacity = 0f;
            el.style.translate = TranslateY(SectionOffsetPx);
        }

        public static void ScheduleReveal(VisualElement scheduleHost, VisualElement el, long delayMs)
        {
            if (el == null)
                return;
            scheduleHost.schedule.Execute(() => RevealSection(el)).ExecuteLater(delayMs);
        }

        public static void ScheduleRevealIfDisplayed(VisualElement scheduleHost, VisualElement el, long delayMs)
        {
            if (el == null)
                return;
            scheduleHost.schedule.Execute(() =>
            {
                // Display is read when the callback fires, not when it is scheduled, so a section
                // hidden in the meantime is left untouched.
                if (el.resolvedStyle.display == DisplayStyle.None)
                    return;
                RevealSection(el);
            }).ExecuteLater(delayMs);
        }

        /// <summary>
        /// For example, index 0 gives 40 ms, and index 2 gives 40 + 2 × 60 = 160 ms.
        /// </summary>
        public static long SectionDelayMs(int sectionIndex) =>
            FirstSectionDelayMs + sectionIndex * SectionStaggerMs;

        static void RevealSection(VisualElement el)
        {
            if (el?.panel == null)
                return;
            // The property, duration and easing lists are matched by position, so each of the two
            // properties gets a 0.275 s ease-out.
            el.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("opacity"),
                new StylePropertyName("translate"),
            });
            el.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(SectionDurationSec, TimeUnit.Second),
                new TimeValue(SectionDurationSec, TimeUnit.Second),
            });
            el.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
            {
                new EasingFunction(EasingMode.EaseOut),
                new EasingFunction(EasingMode.EaseOut),
            });
            el.style.opacity = 1f;
            el.style.translate = TranslateY(0f);
        }

        static Translate TranslateY(float yPx) =>
            new Translate(new Length(0f, LengthUnit.Pixel), new Length(yPx, LengthUnit.Pixel));
    }
}
