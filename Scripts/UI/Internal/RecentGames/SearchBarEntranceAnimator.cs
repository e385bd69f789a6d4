/*
 * Fades and slides the search bar into place. Play starts the bar at zero opacity 20 px below its
 * rest position, and a 16 ms job eases both toward full opacity and zero offset over 0.28 s. One
 * pending delay and one running tick live in static fields, so only one entrance runs at a time
 * across all bars. Each entry point pauses and clears whatever it holds before starting.
 * PrepareHidden sets the starting pose without animating, and PlayTabContextRefresh replays after
 * a delay.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Fade-and-slide entrance animation for the recent games search bar.
    /// </summary>
    internal static class SearchBarEntranceAnimator
    {
        const float DurationSec = 0.28f;
        const float FromYOffsetPx = 20f;

        /// <summary>
        /// Both handles are static, so they are shared by every call and every search bar element.
        /// </summary>
        static IVisualElementScheduledItem s_tick;
        static IVisualElementScheduledItem s_tabRefreshDelay;

        /// <summary>
        /// Stops any pending delay and running tick, whichever bar they belong to.
        /// </summary>
        public static void CancelAll(VisualElement searchBar)
        {
            s_tabRefreshDelay?.Pause();
            s_tabRefreshDelay = null;
            s_tick?.Pause();
            s_tick = null;
        }

        /// <summary>Replays the entrance after the given delay relative to a tab click.</summary>
        public static void PlayTabContextRefresh(VisualElement searchBar, long delayFromTabClickMs)
        {
            if (searchBar == null)
            {
                return;
            }

            s_tabRefreshDelay?.Pause();
            s_tabRefreshDelay = null;
            s_tick?.Pause();
            s_tick = null;

            // A zero or negative delay plays the entrance immediately.
            if (delayFromTabClickMs <= 0)
            {
                Play(searchBar);
                return;
            }

            s_tabRefreshDelay = searchBar.schedule.Execute(() =>
            {
                // The handle is cleared when the delay fires, so a later cancel does not pause an
                // item that has already run.
                s_tabRefreshDelay = null;

                // If the bar was removed from its panel during the delay, the entrance is skipped.
                if (searchBar.panel == null)
                {
                    return;
                }

                Play(searchBar);
            });
            s_tabRefreshDelay.ExecuteLater(delayFromTabClickMs);
        }

        public static void PrepareHidden(VisualElement searchBar)
        {
            if (searchBar == null)
            {
                return;
            }

            s_tabRefreshDelay?.Pause();
            s_tabRefreshDelay = null;
            s_tick?.Pause();
            s_tick = null;

            // The bar stays hidden and offset until Play or a tab refresh runs.
            searchBar.style.opacity = 0f;
            searchBar.style.translate = new Translate(
                new Length(0f, LengthUnit.Pixel),
                new Length(FromYOffsetPx, LengthUnit.Pixel));
        }

        public static void Play(VisualElement searchBar)
        {
            if (searchBar == null)
            {
                return;
            }

            s_tick?.Pause();
            s_tick = null;

            // A centered transform origin is set before the entrance starts.
            searchBar.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(Length.Percent(50), Length.Percent(50)));
            searchBar.style.opacity = 0f;
            searchBar.style.translate = new Translate(
                new Length(0f, LengthUnit.Pixel),
                new Length(FromYOffsetPx, LengthUnit.Pixel));

            double t0 = Time.realtimeSinceStartupAsDouble;
            s_tick = searchBar.schedule.Execute(() =>
            {
                if (searchBar.panel == null)
                {
                    s_tick?.Pause();
                    s_tick = null;
                    return;
                }

                double elapsed = Time.realtimeSinceStartupAsDouble - t0;
                // The duration guard makes a zero duration jump straight to the end pose.
                float t = DurationSec > 0f ? Mathf.Clamp01((float)(elapsed / DurationSec)) : 1f;
                float e = EaseOutCubic(t);

                searchBar.style.opacity = e;
                // At 0.14 s, t = 0.5 and e = 0.875, so opacity is 0.875 and the offset is 20 ×
                // 0.125 = 2.5 px.
                float yPx = Mathf.Lerp(FromYOffsetPx, 0f, e);
                searchBar.style.translate = new Translate(
                    new Length(0f, LengthUnit.Pixel),
                    new Length(yPx, LengthUnit.Pixel));

                // The last tick snaps to exact full opacity and zero offset, then stops the job.
                if (t >= 1f)
                {
                    searchBar.style.opacity = 1f;
                    searchBar.style.translate = new Translate(
                        new Length(0f, LengthUnit.Pixel),
                        new Length(0f, LengthUnit.Pixel));
                    s_tick.Pause();
                    s_tick = null;
                }
            }).Every(16);
        }

        /// <summary>
        /// Same cubic ease-out as the search bar focus. For example, 0.5 gives 0.875.
        /// </summary>
        static float EaseOutCubic(float x) => 1f - Mathf.Pow(1f - x, 3f);
    }
}
