/*
 * Runs a staggered entrance animation for the game detail popup in two steps that must happen in
 * order. First, ApplyInitialState clears the transitions on named elements and snaps them to start
 * values: the panel sits 120px lower, the content elements are transparent and 20px lower, and the
 * cover is scaled to 1.05. Then SchedulePlay uses the root's scheduler to queue timed transitions
 * back to their resting values. The root slides first, the cover block follows, and the content
 * elements then appear one after another. Elements are found by name, and a missing one is
 * skipped.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Staggered fade + slide reveal for game detail.
    /// </summary>
    internal static class GameDetailEntranceAnimator
    {
        /// <summary>
        /// The root panel slides up from 120px below its place over 0.425s, while the content
        /// elements each slide 20px over 0.28s.
        /// </summary>
        private const float RootFromOffsetPx = 120f;
        private const float RootDurationSec = 0.425f;

        private const float ContentFromOffsetPx = 20f;
        private const float ContentDurationSec = 0.28f;

        private const float CoverDurationSec = 0.3f;
        private const float CoverScaleStart = 1.05f;

        /// <summary>
        /// Delays are in milliseconds, counted from the SchedulePlay call. The cover starts at
        /// 280ms, while the root slide is still running; the footer starts at 650ms and settles at
        /// about 930ms.
        /// </summary>
        private const long CoverDelayMs = 280;
        private const long BadgeDelayMs = 350;
        private const long TitleDelayMs = 400;
        private const long CreatorDelayMs = 440;
        private const long SubtitleDelayMs = 470;
        private const long StatsDelayMs = 515;
        private const long DescriptionDelayMs = 550;
        private const long DangerZoneDelayMs = 565;
        private const long CommentsDelayMs = 600;
        private const long FooterDelayMs = 650;

        public static void ApplyInitialState(VisualElement? detailRoot)
        {
            if (detailRoot == null) return;

            var popupPanel = detailRoot.Q<VisualElement>("popup-container");
            // Without the popup panel, nothing is reset, not even the content elements.
            if (popupPanel == null) return;

            ApplyRootSlideInitialState(popupPanel);

            var coverRow = detailRoot.Q<VisualElement>("cover-image-row");
            if (coverRow != null)
            {
                // Clearing the transitions first makes the jump to the start state immediate,
                // instead of animating away from what is currently visible.
                ClearTransitions(coverRow);
                coverRow.style.opacity = 0f;
                coverRow.style.translate = new Translate(new Length(0), new Length(ContentFromOffsetPx));
            }

            var cover = detailRoot.Q<VisualElement>("cover-image");
            if (cover != null)
            {
                ClearTransitions(cover);
                cover.style.scale = new Scale(new Vector3(CoverScaleStart, CoverScaleStart, 1f));
            }

            foreach (var el in EnumerateContentTargets(detailRoot))
            {
                if (el == null) continue;
                ClearTransitions(el);
                el.style.opacity = 0f;
                el.style.translate = new Translate(new Length(0), new Length(ContentFromOffsetPx));
            }
        }

        private static void ApplyRootSlideInitialState(VisualElement panel)
        {
            ClearTransitions(panel);
            // The panel only slides and is never faded, so its opacity is forced to fully visible.
            panel.style.opacity = 1f;
            panel.style.translate = new Translate(new Length(0), new Length(RootFromOffsetPx));
        }

        public static void SchedulePlay(VisualElement? detailRoot)
        {
            if (detailRoot == null) return;

            // The nested Execute delays the slide by two scheduler updates, so the start state
            // from ApplyInitialState is applied before the transition targets are set.
            detailRoot.schedule.Execute(() =>
            {
                detailRoot.schedule.Execute(() => StartRootSlide(detailRoot));
            });

            detailRoot.schedule
                .Execute(() => RevealCoverBlock(detailRoot))
                .ExecuteLater(CoverDelayMs);

            // The badge and the danger zone are revealed only if they are displayed when the timer
            // fires; hidden ones keep the opacity 0 from the initial state.
            ScheduleRevealIfDisplayed(detailRoot, detailRoot.Q<VisualElement>("visibility-badge"), BadgeDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<Label>("title-text"), TitleDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<VisualElement>("creator-block"), CreatorDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<Label>("subtitle-text"), SubtitleDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<VisualElement>("stats-row"), StatsDelayMs);
            // The separator and the description share a delay, so they appear together.
            ScheduleReveal(detailRoot, detailRoot.Q<VisualElement>("info-separator"), DescriptionDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<Label>("description-text"), DescriptionDelayMs);
            ScheduleRevealIfDisplayed(detailRoot, detailRoot.Q<VisualElement>("library-danger-zone"), DangerZoneDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<VisualElement>("Comments"), CommentsDelayMs);
            ScheduleReveal(detailRoot, detailRoot.Q<VisualElement>("detail-footer"), FooterDelayMs);
        }

        /// <summary>
        /// This list must match the reveals in SchedulePlay, or an element hidden here would never
        /// become visible again; the cover row and the image are handled separately.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<VisualElement?> EnumerateContentTargets(
            VisualElement detailRoot)
        {
            yield return detailRoot.Q<VisualElement>("visibility-badge");
            yield return detailRoot.Q<Label>("title-text");
            yield return detailRoot.Q<VisualElement>("creator-block");
            yield return detailRoot.Q<Label>("subtitle-text");
            yield return detailRoot.Q<VisualElement>("stats-row");
            yield return detailRoot.Q<VisualElement>("info-separator");
            yield return detailRoot.Q<Label>("description-text");
            yield return detailRoot.Q<VisualElement>("library-danger-zone");
            yield return detailRoot.Q<VisualElement>("Comments");
            yield return detailRoot.Q<VisualElement>("detail-footer");
        }

        private static void StartRootSlide(VisualElement detailRoot)
        {
            var panel = detailRoot.Q<VisualElement>("popup-container");
            // The panel property is null once the element has been detached, so a popup closed
            // before the slide does not animate.
            if (panel == null || panel.panel == null) return;

            // Snaps back to the start offset with no transitions, so the slide always begins 120px
            // down.
            ApplyRootSlideInitialState(panel);

            panel.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("translate")
            });
            panel.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(RootDurationSec)
            });
            panel.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
            {
                new EasingFunction(EasingMode.EaseOut)
            });
            // Setting the target after the transition properties makes the move from 120px to 0
            // animate.
            panel.style.translate = new Translate(new Length(0), new Length(0));
        }

        private static void RevealCoverBlock(VisualElement detailRoot)
        {
            if (detailRoot?.panel == null) return;

            var coverRow = detailRoot.Q<VisualElement>("cover-image-row");
            if (coverRow != null)
            {
                // Transition lists pair up by index, so each property here takes the matching
                // duration and easing below.
                coverRow.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
                {
                    new StylePropertyName("opacity"),
                    new StylePropertyName("translate")
                });
                coverRow.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
                {
                    new TimeValue(CoverDurationSec),
                    new TimeValue(CoverDurationSec)
                });
                coverRow.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
                {
                    new EasingFunction(EasingMode.EaseOut),
                    new EasingFunction(EasingMode.EaseOut)
                });
                coverRow.style.opacity = 1f;
                coverRow.style.translate = new Translate(new Length(0), new Length(0));
            }

            var cover = detailRoot.Q<VisualElement>("cover-image");
            if (cover != null)
            {
                cover.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
                {
                    new StylePropertyName("opacity"),
                    new StylePropertyName("scale")
                });
                cover.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
                {
                    new TimeValue(CoverDurationSec),
                    new TimeValue(CoverDurationSec)
                });
                cover.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
                {
                    new EasingFunction(EasingMode.EaseOut),
                    new EasingFunction(EasingMode.EaseOut)
                });
                cover.style.opacity = 1f;
                // The image settles from a 1.05 scale to 1 while the row fades in and slides up
                // 20px.
                cover.style.scale = new Scale(Vector3.one);
            }
        }

        private static void ScheduleReveal(VisualElement scheduleRoot, VisualElement? el, long delayMs)
        {
            if (el == null) return;

            // The delay runs on scheduleRoot's scheduler, so the reveal fires relative to this
            // call.
            scheduleRoot.schedule.Execute(() => RevealOpacityTranslate(el)).ExecuteLater(delayMs);
        }

        private static void ScheduleRevealIfDisplayed(VisualElement scheduleRoot, VisualElement? el, long delayMs)
        {
            if (el == null) return;

            scheduleRoot.schedule.Execute(() =>
            {
                // Reads the resolved display at fire time, not at scheduling time.
                if (el.resolvedStyle.display == DisplayStyle.None) return;
                RevealOpacityTranslate(el);
            }).ExecuteLater(delayMs);
        }

        private static void RevealOpacityTranslate(VisualElement? el)
        {
            // Skipped if the element has been detached by the time its timer fires.
            if (el?.panel == null) return;

            el.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("opacity"),
                new StylePropertyName("translate")
            });
            el.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(ContentDurationSec),
                new TimeValue(ContentDurationSec)
            });
            el.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction>
            {
                new EasingFunction(EasingMode.EaseOut),
                new EasingFunction(EasingMode.EaseOut)
            });
            el.style.opacity = 1f;
            el.style.translate = new Translate(new Length(0), new Length(0));
        }

        private static void ClearTransitions(VisualElement el)
        {
            // Removing every transition makes the next style change take effect at once.
            el.style.transitionProperty = new StyleList<StylePropertyName>(StyleKeyword.None);
        }
    }
}
