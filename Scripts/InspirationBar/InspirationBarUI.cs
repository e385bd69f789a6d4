/*
 * Drives an inspiration progress bar whose shown score lags behind the stored total, so the fill
 * and button state move forward only as each text popup reaches the bar. Start hides the generate
 * button, wires level changes to celebration and button state, subscribes to companion and
 * inspiration events, and sets itself up from existing data or as empty. Each inspiration update
 * goes through RefreshFromInspiration, which splits the score change into even steps, one per
 * expected popup; ApplyNextPendingScore takes one step off the queue on each popup arrival. The
 * generate button appears once the level reaches two, sliding in the first time it does. A flag
 * set by idea-confirmed or generation-started events blocks refreshes until the conjuring exit
 * event clears it.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using InspirationBar.UIToolkit;
using AILib;

namespace InspirationBar
{
    /// <summary>
    /// Main InspirationBarUI component. Manages the generate button,
    /// progress fill, text popups and hint bubble.
    ///
    /// User input path: HandleGenerateClick → ShowInspirationUI.ShowWithStandardFlow.
    /// Inspiration event path: Inspiration.*Event → RefreshFromInspiration → UI updates.
    /// </summary>
    public class InspirationBarUI : MonoBehaviour, ISubscriber
    {
        [Header("Core References")]
        [SerializeField] private Button generateButton;
        /// <summary>
        /// When this is unassigned, the button's own GameObject is shown and hidden instead; Start,
        /// InitializeFromInspiration and UpdateGenerateButtonVisibility each repeat this fallback.
        /// </summary>
        [SerializeField] private GameObject generateButtonContainer; // Parent container to show/hide
        [SerializeField] private AnimatedButtonController animatedButtonController; // Handles button animations
        [SerializeField] private HintBubble hintBubble;

        [Header("Sub-Components")]
        [SerializeField] private Internal.InspirationProgressUI progressUI;
        [SerializeField] private Internal.InspirationCelebrationUI celebrationUI;
        [SerializeField] private Internal.InspirationTextPopupsUI textPopupsUI;

        [Header("Emoji Font Fallback")]
        [SerializeField] private TMP_FontAsset emojiFallbackFont;
        /// <summary>
        /// Static, so it is shared by every instance and the global TMP fallback lists are patched
        /// at most once, even if several bars start.
        /// </summary>
        private static bool tmpEmojiFallbackPatched;

        // Configuration: levels below this keep the generate button hidden
        private const int MinLevelToGenerate = 2;

        // Button tracking
        private float currentScore = 0f;
        /// <summary>
        /// Makes the slide-in play only the first time the button becomes eligible;
        /// HandleInspirationCleared resets it so the next fill slides it in again.
        /// </summary>
        private bool buttonHasAnimatedIn = false;
        /// <summary>
        /// Measured in anchored-position units: the slide starts 150 units above the resting y and
        /// settles over 0.5 seconds.
        /// </summary>
        private const float ButtonSlideDistance = 150f;
        private const float ButtonSlideDuration = 0.5f;
        private Tweener buttonSlideTween;
        /// <summary>
        /// Falls back to level 0 without progressUI, which keeps the generate button hidden.
        /// </summary>
        private int CurrentLevel => progressUI != null ? progressUI.CurrentLevel : 0;

        /// <summary>
        /// Holds the in-between scores still waiting for their popups; each popup arrival applies
        /// the oldest one.
        /// </summary>
        private readonly Queue<float> pendingScoreUpdates = new();
        /// <summary>
        /// Score at the tail of the queue, not the displayed score. A new update that arrives while
        /// popups are still in flight therefore continues from where the queue ends instead of
        /// restarting from the lagging fill.
        /// </summary>
        private float lastQueuedScore;

        // When a game idea is confirmed or generation has started, keep
        // the bar hidden even if a transient RefreshFromInspiration fires,
        // until the conjuring cinematic exits.
        private bool _conjuringSuppressed;

        List<Action> ISubscriber.UnsubscribeActions { get; set; }

        #region Lifecycle

        private void Start()
        {
            // Hide generate button initially
            var btnContainer = generateButtonContainer != null ? generateButtonContainer : generateButton?.gameObject;
            // Hidden first so that UpdateGenerateButtonVisibility later finds it inactive, which
            // is the only case in which it plays the slide-in.
            if (btnContainer != null)
                btnContainer.SetActive(false);

            PatchTmpEmojiFallback();

            // Wire level-change to celebration animations
            if (progressUI != null)
            {
                // Handlers run in subscription order, so the celebration plays before the button
                // state and visibility are updated; OnDestroy removes both.
                progressUI.OnLevelChanged += celebrationUI.PlayLevelUp;
                progressUI.OnLevelChanged += OnLevelChanged;
            }

            // Hide everything when a game idea is confirmed or generation starts,
            // and lift the suppression when the cinematic exits.
            if (CompanionManager.Obj != null)
            {
                SubscriptionTracker.Subscribe(this,
                    CompanionManager.Obj.GameIdeaConfirmedEvent,
                    () =>
                    {
                        // While this flag is set, RefreshFromInspiration returns at once, so
                        // updates that arrive during conjuring cannot reactivate the bar.
                        _conjuringSuppressed = true;
                        Hide();
                    });
                SubscriptionTracker.Subscribe<GamePrompt>(this,
                    CompanionManager.Obj.GenerationStartedEvent,
                    (_) =>
                    {
                        _conjuringSuppressed = true;
                        Hide();
                    });
                // Only lifts the block; the bar stays hidden until a later refresh or
                // initialization turns it back on.
                SubscriptionTracker.Subscribe(this,
                    CompanionManager.Obj.ConjuringExitedEvent,
                    () =>
                    {
                        _conjuringSuppressed = false;
                    });

                // The same entry point that a click on the generate button uses.
                SubscriptionTracker.Subscribe(this,
                    CompanionManager.Obj.ShowInspirationScreenRequest,
                    ShowInspirationUI.ShowWithStandardFlow);
            }

            SubscribeToEvents();

            // Set up button listener
            if (generateButton != null)
                generateButton.onClick.AddListener(HandleGenerateClick);
            else
                Debug.LogError("[InspirationBarUI] generateButton is not assigned!");

            // Wire popup arrival to UI updates
            if (textPopupsUI != null)
                textPopupsUI.OnPopupReachedBar += ApplyNextPendingScore;

            // Initialize from existing data
            var inspiration = CompanionManager.Obj?.CompanionData?.Inspiration;
            // SubscribeToEvents may also call InitializeFromInspiration through
            // OnCompanionDataInitialized, so that method can run twice; each run resets the score,
            // queue tail and button state from the data.
            if (inspiration != null && inspiration.Any())
                InitializeFromInspiration(inspiration);
            else
                InitializeEmpty();

            UpdateGenerateButtonVisibility();
        }

        private void Hide()
        {
            gameObject.SetActive(false);
        }

        private void SubscribeToEvents()
        {
            SubscriptionTracker.Subscribe<InspirationEntry>(this, Inspiration.InspirationUpdatedEvent, OnInspirationUpdated);
            SubscriptionTracker.Subscribe<InspirationImage>(this, Inspiration.InspirationImageUpdatedEvent, OnImageUpdated);
            SubscriptionTracker.Subscribe<InspirationVoice>(this, Inspiration.InspirationVoiceUpdatedEvent, OnVoiceUpdated);
            SubscriptionTracker.Subscribe(this, Inspiration.InspirationClearedEvent, () => HandleInspirationCleared());

            CompanionData.Initializer.RunIfOrWhenInitialized(this, OnCompanionDataInitialized);
        }

        private void OnCompanionDataInitialized()
        {
            var inspiration = CompanionManager.Obj?.CompanionData?.Inspiration;
            if (inspiration != null)
                InitializeFromInspiration(inspiration);
        }

        #endregion

        #region Event Handlers

        private void OnInspirationUpdated(InspirationEntry entry)
        {
            var inspiration = CompanionManager.Obj?.CompanionData?.Inspiration;
            // An entry popup is counted and shown only when the entry is still in the
            // inspiration's entry list.
            bool includeEntryPopup = entry != null && inspiration != null && inspiration.InspirationEntries.Contains(entry);

            // Runs before the popup is shown, so the queue already holds the step that this
            // popup's arrival will consume.
            RefreshFromInspiration(showBonuses: true, includeEntryPopup: includeEntryPopup);

            if (includeEntryPopup)
                textPopupsUI?.ShowEntryPopup(entry);
        }

        private void OnImageUpdated(InspirationImage _)
        {
            RefreshFromInspiration(showBonuses: true, includeEntryPopup: false);
        }

        private void OnVoiceUpdated(InspirationVoice _)
        {
            RefreshFromInspiration(showBonuses: true, includeEntryPopup: false);
        }

        #endregion

        #region Core Logic

        private void InitializeFromInspiration(Inspiration inspiration)
        {
            currentScore = inspiration.Score.TotalScore;
            lastQueuedScore = currentScore;
            progressUI?.Initialize(currentScore);
            // Snaps the button to the state for the current level without animating; the Levels
            // table is indexed by level number.
            animatedButtonController.SetState(InspirationLevelSystem.Levels[CurrentLevel].ButtonState, animate: false, true);
            hintBubble?.UpdateHints(InspirationHintGenerator.Generate(inspiration, currentScore));

            // The bar is visible only when the inspiration holds any data.
            gameObject.SetActive(inspiration.Any());

            bool canGenerate = CurrentLevel >= MinLevelToGenerate;
            var btnContainer = generateButtonContainer != null ? generateButtonContainer : generateButton?.gameObject;
            if (canGenerate && btnContainer != null)
            {
                // Shown at its resting position without the slide, and marked as animated in so a
                // later visibility update does not slide it.
                buttonHasAnimatedIn = true;
                btnContainer.SetActive(true);
            }
            else
            {
                UpdateGenerateButtonVisibility();
            }
        }

        private void InitializeEmpty()
        {
            currentScore = 0f;
            lastQueuedScore = 0f;
            progressUI?.Initialize(0f);
            animatedButtonController.SetState(AnimatedButtonController.ButtonState.Empty, animate: false, true);
            gameObject.SetActive(false);
        }

        private void RefreshFromInspiration(bool showBonuses, bool includeEntryPopup)
        {
            var inspiration = CompanionManager.Obj?.CompanionData?.Inspiration;
            if (inspiration == null) return;

            // Conjuring phase: suppress while a game idea is pending.
            if (_conjuringSuppressed)
                return;

            // Defensive: if the bar was previously hidden but
            // inspiration data is now present, restore it.
            if (!gameObject.activeSelf && inspiration.Any())
            {
                // Restored before the score work so a bar that InitializeEmpty or a clear had
                // hidden shows the new progress.
                gameObject.SetActive(true);
                UpdateGenerateButtonVisibility();
            }

            var score = inspiration.Score;
            float newScore = score.TotalScore;
            // Example: lastQueuedScore 10, new total 16, an entry popup plus two new bonuses gives
            // three popups, so 12, 14 and 16 are queued and each arriving popup moves the fill one
            // step.
            float fromScore = lastQueuedScore;
            lastQueuedScore = newScore;

            int popupCount = GetExpectedPopupCount(score, showBonuses, includeEntryPopup);
            if (popupCount > 0)
                QueueScoreUpdatesForPopupHits(fromScore, newScore, popupCount);
            else
                ApplyScoreImmediately(newScore);

            if (showBonuses && score.NewBonuses.Count > 0)
                textPopupsUI?.ShowBonusPopups(score.NewBonuses);

            hintBubble?.UpdateHints(InspirationHintGenerator.Generate(inspiration, newScore));
            UpdateGenerateButtonVisibility();
        }

        private int GetExpectedPopupCount(InspirationScore score, bool showBonuses, bool includeEntryPopup)
        {
            int count = 0;

            if (includeEntryPopup)
                count++;
            // One popup per new bonus, which matches the ShowBonusPopups call in
            // RefreshFromInspiration.
            if (showBonuses && score.NewBonuses.Count > 0)
                count += score.NewBonuses.Count;

            return count;
        }

        private void ApplyScoreImmediately(float score)
        {
            // Drops any steps still waiting, so popups already in flight later find an empty queue
            // and change nothing.
            pendingScoreUpdates.Clear();
            currentScore = score;
            progressUI?.SetTargetScore(currentScore);
            animatedButtonController.SetState(InspirationLevelSystem.Levels[CurrentLevel].ButtonState,
                 animate: true, true);
        }

        private void ApplyNextPendingScore()
        {
            // Popup arrivals beyond the queued steps are ignored.
            if (pendingScoreUpdates.Count == 0) return;

            float nextScore = pendingScoreUpdates.Dequeue();

            currentScore = nextScore;
            progressUI?.SetTargetScore(currentScore);
            animatedButtonController.SetState(InspirationLevelSystem.Levels[CurrentLevel].ButtonState, animate: true, true);
        }

        private void QueueScoreUpdatesForPopupHits(float fromScore, float toScore, int popupCount)
        {
            if (popupCount <= 0) return;

            // Delta can be negative, in which case the fill steps downward.
            float delta = toScore - fromScore;

            for (int i = 1; i <= popupCount; i++)
            {
                float t = (float)i / popupCount;
                // The last step is exactly toScore, so rounding in the interpolation cannot leave
                // the fill short of the real total.
                float score = (i == popupCount)
                    ? toScore
                    : fromScore + delta * t;

                pendingScoreUpdates.Enqueue(score);
            }
        }

        private void HandleInspirationCleared()
        {
            var inspiration = CompanionManager.Obj?.CompanionData?.Inspiration;
            // Inspiration still has data after a clear event, so the bar is rebuilt from it
            // instead of being zeroed.
            if (inspiration != null && inspiration.Any())
            {
                // Inspiration still holds data: re-initialize from it
                // rather than zeroing the UI.
                InitializeFromInspiration(inspiration);
                return;
            }

            currentScore = 0f;
            lastQueuedScore = 0f;
            pendingScoreUpdates.Clear();
            progressUI?.Reset();
            animatedButtonController.SetState(AnimatedButtonController.ButtonState.Empty, animate: true, true); // Reset to empty button
            buttonHasAnimatedIn = false;  // Reset so button animates in again on next generation
            // Stops a slide still in progress so it cannot move the button after the reset.
            buttonSlideTween?.Kill();
            UpdateGenerateButtonVisibility();

            // Hide container while empty
            gameObject.SetActive(false);
        }

        private void OnLevelChanged(int level)
        {
            if (animatedButtonController != null)
            {
                // Uses the level passed by the event rather than reading CurrentLevel.
                animatedButtonController.SetState(InspirationLevelSystem.Levels[level].ButtonState,
                    animate: true, true);
            }
            UpdateGenerateButtonVisibility();
        }

        private void UpdateGenerateButtonVisibility()
        {
            int currentLevel = CurrentLevel;
            bool canGenerate = currentLevel >= MinLevelToGenerate;
            var btnContainer = generateButtonContainer != null ? generateButtonContainer : generateButton?.gameObject;

            if (btnContainer == null) return;

            if (canGenerate)
            {
                // Slides only on the first eligibility and only when the container is currently
                // hidden; in every other case the container is just shown.
                if (!buttonHasAnimatedIn && !btnContainer.activeSelf)
                {
                    buttonHasAnimatedIn = true;
                    var rectTransform = btnContainer.GetComponent<RectTransform>();

                    if (rectTransform != null)
                    {
                        // Example: with a resting y of 0 the container jumps to 150 and eases back
                        // to 0 with an OutBack overshoot.
                        float targetY = rectTransform.anchoredPosition.y;
                        float startY = targetY + ButtonSlideDistance;
                        rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, startY);
                        btnContainer.SetActive(true);

                        // Killing the old tween first keeps two slides from fighting over the
                        // position.
                        buttonSlideTween?.Kill();
                        buttonSlideTween = DOVirtual.Float(startY, targetY, ButtonSlideDuration, (y) =>
                        {
                            // The callback may run after the object has been destroyed; Unity's
                            // null comparison catches that.
                            if (rectTransform != null)
                                rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, y);
                        }).SetEase(Ease.OutBack);
                    }
                    else
                    {
                        btnContainer.SetActive(true);
                    }
                }
                else
                {
                    btnContainer.SetActive(true);
                }
            }
            else
            {
                btnContainer.SetActive(false);
            }

            // The button is made interactable on every call, including when its container has just
            // been hidden.
            if (generateButton != null)
                generateButton.interactable = true;
        }

        #endregion

        #region User Actions

        private void HandleGenerateClick()
        {
            ShowInspirationUI.ShowWithStandardFlow();
        }

        #endregion

        #region Emoji Font Fallback

        private void PatchTmpEmojiFallback()
        {
            if (tmpEmojiFallbackPatched) return;
            // Set before the font check, so if the first bar to start has no font assigned, no
            // later instance patches either.
            tmpEmojiFallbackPatched = true;
            if (emojiFallbackFont == null) return;

            try
            {
                // These are global TMP settings lists, so the font becomes a fallback for any TMP
                // text that relies on the global settings, not just this bar.
                var fallbackFonts = TMP_Settings.fallbackFontAssets;
                var emojiTextAssets = TMP_Settings.emojiFallbackTextAssets;

                if (fallbackFonts != null && !fallbackFonts.Contains(emojiFallbackFont))
                    fallbackFonts.Add(emojiFallbackFont);
                if (emojiTextAssets != null && !emojiTextAssets.Contains(emojiFallbackFont))
                    emojiTextAssets.Add(emojiFallbackFont);
            }
            catch (Exception ex)
            {
                // A failure is only logged, and Start carries on.
                Debug.LogWarning($"[InspirationBarUI] Emoji fallback patch failed (non-fatal): {ex.Message}");
            }
        }

        #endregion

        #region Cleanup

        private void OnDestroy()
        {
            // Removes every subscription made through SubscriptionTracker in Start and
            // SubscribeToEvents, including the companion events.
            SubscriptionTracker.UnsubscribeAll(this);

            if (textPopupsUI != null)
                textPopupsUI.OnPopupReachedBar -= ApplyNextPendingScore;

            if (progressUI != null)
            {
                progressUI.OnLevelChanged -= celebrationUI.PlayLevelUp;
                progressUI.OnLevelChanged -= OnLevelChanged;
            }

            // Kills the tweens so none of them runs against destroyed objects.
            buttonSlideTween?.Kill();
            progressUI?.KillTweens();
            celebrationUI?.KillTweens();
        }

        #endregion
    }
}
