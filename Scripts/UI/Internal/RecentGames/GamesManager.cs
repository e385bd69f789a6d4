/*
 * Runs the game-detail popup and the entrance animations for the Recent library screen.
 * GameDetailPopupController keeps at most one details popup and one comments popup under a root
 * element. UpdateStats rewrites the like, comment and play figures in both its portrait and "-ls"
 * element sets. CloseAnimated slides the panel down and schedules Close, unless the comments panel
 * is showing, in which case it only collapses that panel. The two static animators fade and lift
 * cards or header chrome frame by frame, using scheduled 16 ms ticks that are timed by real
 * elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public partial class GameDetailPopupController
    {
        const int MaxPreviewComments = 3;
        const string CommentInputFocusedClass = "comment-input--focused";
        const bool EditButtonEnabled = false;

        readonly VisualElement root;
        readonly VisualTreeAsset popupTemplate;
        readonly VisualTreeAsset commentsTabTemplate;
        readonly DeleteGamePopupController deleteGamePopup;
        readonly CommentsSectionController commentsSection;
        readonly ButtonFXConfig fxConfig;
        /// <summary>
        /// Null means no popup is open; UpdateStats and CloseAnimated do nothing in that state.
        /// </summary>
        VisualElement currentPopup;
        /// <summary>
        /// Removed together with currentPopup in Close. When its display is Flex, CloseAnimated
        /// collapses it instead of closing the details.
        /// </summary>
        VisualElement commentsPopup;
        /// <summary>
        /// Close pauses and clears this even when no popup is open, because that happens before the
        /// null check.
        /// </summary>
        IVisualElementScheduledItem orientationPoller;
        /// <summary>
        /// Nullable so that the first RefreshLandscapeClass call always applies the classes, since
        /// null never equals a bool.
        /// </summary>
        bool? lastLandscape;

        public VisualElement CurrentPopup => currentPopup;

        public GameDetailPopupController(
            VisualElement root,
            VisualTreeAsset popupTemplate,
            VisualTreeAsset commentsTabTemplate,
            VisualTreeAsset commentCardTemplate,
            DeleteGamePopupController deleteGamePopup,
            ButtonFXConfig fxConfig = null)
        {
            this.root = root;
            this.popupTemplate = popupTemplate;
            this.commentsTabTemplate = commentsTabTemplate;
            this.deleteGamePopup = deleteGamePopup;
            this.fxConfig = fxConfig;
            // The comments section gets the card template and the same optional FX config as the
            // popup.
            commentsSection = new CommentsSectionController(commentCardTemplate, fxConfig);
        }

        public void UpdateStats(SharedGameDto game)
        {
            if (currentPopup == null)
                return;

            // The liked state comes from the current player's likedGameIds, not from the DTO, so
            // it reflects this player's own likes.
            var isLiked = Singleton<PlayerManager>.Obj.CurrentPlayer.likedGameIds.Contains(game.gameId);
            currentPopup.Q<VisualElement>("liked").style.display = isLiked ? DisplayStyle.Flex : DisplayStyle.None;
            currentPopup.Q<VisualElement>("unliked").style.display = !isLiked ? DisplayStyle.Flex : DisplayStyle.None;
            currentPopup.Q<Label>("like-count").text = game.likeCount.ToString();
            currentPopup.Q<Label>("comments-count").text = game.commentCount.ToString();
            currentPopup.Q<Label>("plays-count").text = game.playCount.ToString();

            // The "-ls" elements get the same values as those above, so both layouts stay in step
            // whichever one is visible.
            currentPopup.Q<VisualElement>("liked-ls").style.display = isLiked ? DisplayStyle.Flex : DisplayStyle.None;
            currentPopup.Q<VisualElement>("unliked-ls").style.display = !isLiked ? DisplayStyle.Flex : DisplayStyle.None;
            currentPopup.Q<Label>("like-count-ls").text = game.likeCount.ToString();
            currentPopup.Q<Label>("comments-count-ls").text = game.commentCount.ToString();
            currentPopup.Q<Label>("plays-count-ls").text = game.playCount.ToString();
        }

        public void Close()
        {
            orientationPoller?.Pause();
            orientationPoller = null;
            if (currentPopup == null)
                return;

            // The delete confirmation is closed first so it cannot stay on screen after the
            // details it belongs to.
            deleteGamePopup.Close();
            currentPopup.RemoveFromHierarchy();
            commentsPopup?.RemoveFromHierarchy();
            currentPopup = null;
            commentsPopup = null;
        }

        public void CloseAnimated()
        {
            if (currentPopup == null)
                return;

            // When comments are showing, the first close request only collapses them and leaves
            // the details open. A second call takes the path below.
            if (commentsPopup != null && commentsPopup.style.display == DisplayStyle.Flex)
            {
                CommentsSectionController.CollapseExpandedIfOpen(currentPopup, commentsPopup);
                return;
            }

            deleteGamePopup.Close();

            var container = currentPopup.Q<VisualElement>("popup-container");
            // The transition is set inline on translate only (0.3 s, ease-out). Moving the
            // container down by 100% of its own height then slides it off the bottom.
            container.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName> { (StylePropertyName)"translate" });
            container.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue> { new TimeValue(0.3f) });
            container.style.transitionTimingFunction = new StyleList<EasingFunction>(new List<EasingFunction> { new EasingFunction(EasingMode.EaseOut) });
            container.style.translate = new Translate(0, Length.Percent(100));

            // The 300 ms delay matches the 0.3 s transition, so the popup is removed from the
            // hierarchy only after the slide has finished.
            currentPopup.schedule.Execute(() => Close()).ExecuteLater(300);
        }

        void RefreshLandscapeClass(VisualElement container)
        {
            if (container == null)
                return;

            // Only a strictly wider screen counts as landscape, so a square screen is treated as
            // portrait.
            var isLandscape = Screen.width > Screen.height;
            if (isLandscape == lastLandscape)
                return;

            lastLandscape = isLandscape;
            container.EnableInClassList("game-detail-popup--landscape", isLandscape);
            // The comments popup or its "comments-tab" may be absent; the null-conditionals then
            // skip the class toggle.
            commentsPopup?.Q<VisualElement>("comments-tab")?.EnableInClassList("comments-tab--landscape", isLandscape);
        }

        static string FormatCreatedDate(DateTime? createdAt)
        {
            // The format gives an abbreviated month name, an unpadded day and a four-digit year,
            // using the current culture.
            if (createdAt.HasValue)
                return $"Created on {createdAt.Value:MMM d, yyyy}";
            return "Unknown date";
        }

        static void PlayCloseSound()
        {
            var closeConfig = CloseButtonFXConfig.Default;
            // The sound is skipped when no clip is configured, and also when the audio manager or
            // its Sources is null.
            if (closeConfig.CloseSound != null)
                Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(closeConfig.CloseSound, closeConfig.CloseVolume, 0f);
        }

        void WireCreatorProfileLink(SharedGameDto game)
        {
            // A click on the creator opens that creator's profile over the details.
            Wire("creator-block", () => ProfileUI.ShowPopup(game.creatorId));
        }

        void ScheduleMobileDetailTypography(VisualElement popup)
        {
            if (!LibraryMobileTypography.ShouldApply)
                return;

            LibraryMobileTypography.ApplyGameDetail(popup);
            // ApplyGameDetail runs three times: now, after 50 ms and after 450 ms. It must
            // therefore tolerate repeated calls on the same popup.
            popup.schedule.Execute(() => LibraryMobileTypography.ApplyGameDetail(popup)).ExecuteLater(50);
            popup.schedule.Execute(() => LibraryMobileTypography.ApplyGameDetail(popup)).ExecuteLater(450);
        }
    }

    /// <summary>
    /// Restrained entrance for Recent library cards: opacity + subtle lift (20px), 300ms,
    /// 70ms stagger. Uses <see cref="VisualElement.schedule"/> because USS does not
    /// reliably transition entry state on first attach.
    /// </summary>
    internal static class LibraryCardEntranceAnimator
    {
        const float DurationSec = 0.30f;
        const float StaggerSec = 0.07f;
        const float FromYOffsetPx = 20f;
        const float FromScale = 0.96f;

        /// <summary>
        /// The start pose is set at once so the card never shows at full opacity before its turn.
        /// Example: staggerIndex 3 with baseDelayMs 100 gives 100 + 210 = 310 ms; index 0 with no
        /// base delay starts immediately.
        /// </summary>
        public static void Play(VisualElement card, int staggerIndex, long baseDelayMs = 0)
        {
            if (card == null)
                return;

            // A centred origin makes the 0.96→1 scale grow evenly from the middle.
            card.style.transformOrigin = new TransformOrigin(Length.Percent(50), Length.Percent(50));
            ApplyPose(card, opacity: 0f, yOffsetPx: FromYOffsetPx, scale: FromScale);

            var delayMs = baseDelayMs + (long)(StaggerSec * 1000f * staggerIndex);
            if (delayMs <= 0)
            {
                StartTween(card);
                return;
            }

            card.schedule.Execute(() => StartTween(card)).ExecuteLater(delayMs);
        }

        static void StartTween(VisualElement card)
        {
            // For a card not yet attached to a panel, a one-shot AttachToPanelEvent handler
            // unregisters itself and then starts the tween.
            if (card.panel == null)
            {
                EventCallback<AttachToPanelEvent> onAttach = null;
                onAttach = _ =>
                {
                    card.UnregisterCallback<AttachToPanelEvent>(onAttach);
                    StartTweenCore(card);
                };
                card.RegisterCallback<AttachToPanelEvent>(onAttach);
                return;
            }

            StartTweenCore(card);
        }

        static void StartTweenCore(VisualElement card)
        {
            if (card.panel == null)
                return;

            // Real time since startup is used, so progress is unaffected by Time.timeScale.
            var t0 = Time.realtimeSinceStartupAsDouble;
            IVisualElementScheduledItem tick = null;
            // Each tick computes progress from elapsed time rather than counting ticks, so slow or
            // missed frames don't stretch the 0.3 s duration.
            tick = card.schedule.Execute(() =>
            {
                // If the card is detached mid-animation, the tick stops and the card keeps
                // whatever pose it last had.
                if (card.panel == null)
                {
                    tick?.Pause();
                    return;
                }

                // Example: 150 ms in, t = 0.5 and k = 1 − 0.5³ = 0.875. That gives opacity 0.875,
                // a 2.5 px offset and scale 0.995.
                float t = Mathf.Clamp01((float)((Time.realtimeSinceStartupAsDouble - t0) / DurationSec));
                float k = EaseOutCubic(t);
                ApplyPose(card, opacity: k, yOffsetPx: Mathf.Lerp(FromYOffsetPx, 0f, k), scale: Mathf.Lerp(FromScale, 1f, k));
                if (t >= 1f)
                {
                    // The exact end pose is written so no float remainder is left behind.
                    ApplyPose(card, opacity: 1f, yOffsetPx: 0f, scale: 1f);
                    tick.Pause();
                }
            }).Every(16);
        }

        static void ApplyPose(VisualElement card, float opacity, float yOffsetPx, float scale)
        {
            card.style.opacity = opacity;
            card.style.translate = new Translate(
                new Length(0f),
                new Length(yOffsetPx, LengthUnit.Pixel));
            card.style.scale = new Scale(new Vector3(scale, scale, 1f));
        }

        static float EaseOutCubic(float t) => 1f - Mathf.Pow(1f - t, 3f);
    }

    /// <summary>
    /// Entrance for the Library header chrome (search + tab row).
    /// C# drives the animation so first-show timing is predictable (USS transitions
    /// alone are unreliable on initial panel build).
    /// </summary>
    internal static class LibraryChromeEntranceAnimator
    {
        const float DurationSec = 0.28f;
        const float FromYOffsetPx = 20f;
        /// <summary>
        /// Static, so only one chrome entrance runs at a time across all roots; a new PlayInitial
        /// or CancelInitial stops the previous one.
        /// </summary>
        static IVisualElementScheduledItem s_initialTick;

        public static void CancelInitial()
        {
            s_initialTick?.Pause();
            s_initialTick = null;
        }

        /// <summary>
        /// The search bar is faded and pushed down 20 px, while the tab row and selection pill are
        /// only faded. Elements that are not found are skipped.
        /// </summary>
        public static void ApplyImmediateHiddenState(VisualElement root)
        {
            if (root == null)
                return;

            ApplyHiddenPose(root.Q<VisualElement>("search-bar"));
            ApplyHiddenOpacityOnly(root.Q<VisualElement>("tab-buttons-row"));
            var pill = root.Q<VisualElement>("tab-selection-pill");
            if (pill != null)
                pill.style.opacity = 0f;
        }

        public static void PlayInitial(VisualElement root)
        {
            if (root == null)
                return;

            // A previous entrance is cancelled first so two ticks never fight over the same
            // elements.
            CancelInitial();

            var search = root.Q<VisualElement>("search-bar");
            var row = root.Q<VisualElement>("tab-buttons-row");
            var pill = root.Q<VisualElement>("tab-selection-pill");
            ApplyImmediateHiddenState(root);

            var t0 = Time.realtimeSinceStartupAsDouble;
            s_initialTick = root.schedule.Execute(() =>
            {
                if (root.panel == null)
                {
                    CancelInitial();
                    return;
                }

                // Example: 140 ms in, t = 0.14 / 0.28 = 0.5, k = 0.875 and y = 2.5 px. The search
                // bar moves, while the row and pill only fade.
                float t = Mathf.Clamp01((float)(Time.realtimeSinceStartupAsDouble - t0) / DurationSec);
                float k = EaseOutCubic(t);
                float y = Mathf.Lerp(FromYOffsetPx, 0f, k);

                ApplyOpacityTranslate(search, k, y);
                ApplyOpacityOnly(row, k);
                if (pill != null)
                    pill.style.opacity = k;

                if (t >= 1f)
                {
                    ApplyOpacityTranslate(search, 1f, 0f);
                    ApplyOpacityOnly(row, 1f);
                    if (pill != null)
                        pill.style.opacity = 1f;
                    // The static field is paused and cleared, so a later CancelInitial has nothing
                    // left to stop.
                    s_initialTick.Pause();
                    s_initialTick = null;
                }
            }).Every(16);
        }

        static void ApplyHiddenPose(VisualElement el)
        {
            if (el == null)
                return;
            el.style.opacity = 0f;
            el.style.translate = new Translate(
                new Length(0f),
                new Length(FromYOffsetPx, LengthUnit.Pixel));
        }

        static void ApplyHiddenOpacityOnly(VisualElement el)
        {
            if (el == null)
                return;
            el.style.opacity = 0f;
        }

        static void ApplyOpacityOnly(VisualElement el, float opacity)
        {
            if (el == null)
                return;
            el.style.opacity = opacity;
        }

        static void ApplyOpacityTranslate(VisualElement el, float opacity, float yPx)
        {
            if (el == null)
                return;
            el.style.opacity = opacity;
            el.style.translate = new Translate(
                new Length(0f),
                new Length(yPx, LengthUnit.Pixel));
        }

        /// <summary>
        /// Same ease-out cubic as the card animator: fast at first and settling toward 1 at the
        /// end.
        /// </summary>
        static float EaseOutCubic(float x)
        {
            return 1f - Mathf.Pow(1f - x, 3f);
        }
    }
}
