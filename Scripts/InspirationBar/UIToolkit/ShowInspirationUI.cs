/*
 * Runs the exclusive inspiration summary modal, which shows the current Inspiration's score
 * header, per-category checklist and bonus media cards, and lets the player continue into a game,
 * decline, or clear everything. Show stores the callbacks, builds the helper views on first use
 * through CacheReferences, starts the captured-voice attach, refreshes, and plays the entrance
 * animation. While the modal is enabled, inspiration update events feed a 200 ms debounced full
 * refresh, while local media edits go through OnMediaChanged, which animates only the score delta.
 * Continue shows a loading state and waits for a game suggestion before closing. Close unhooks
 * that suggestion handler and hides the object.
 */
using System;
using System.Collections.Generic;
using DraveVex.Internal;
using AILib;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using InspirationBar.UIToolkit.Internal;
using UI;
using UI.ButtonFX;
using UI.NewUI.Blur;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using EnumUtils = PelnoRo.EnumUtils;

namespace InspirationBar.UIToolkit
{
    public class ShowInspirationUI : UI.BaseUI<ShowInspirationUI>, ISubscriber
    {
        // ------------------------------------------------------------------
        // Inspector fields
        // ------------------------------------------------------------------
        [Header("Templates")]
        [SerializeField] private VisualTreeAsset categoryItemTemplate;

        [SerializeField] private VisualTreeAsset imageContextPopupTemplate;

        [Header("Animation")]
        [SerializeField] private float countUpDuration = 3.0f;

        // ------------------------------------------------------------------
        // Private state
        // ------------------------------------------------------------------
        private Action onContinue;
        private Action onNo;
        /// <summary>
        /// Last known inspiration; the refresh methods prefer the companion's live data and fall
        /// back to this value.
        /// </summary>
        private Inspiration currentInspiration;

        // UI Toolkit element references
        private VisualElement continueBtn;
        private VisualElement noBtn;
        private VisualElement startOverBtn;

        private InspirationLoadingState loadingState;
        private InspirationScoreAnimator scoreAnimator;
        private InspirationChecklistView checklistView;
        private InspirationBonusCardsView bonusCardsView;
        private InspirationMediaActions mediaActions;
        private ImageContextPopup contextPopup;
        /// <summary>
        /// Handle to a debounced refresh that has not run yet, so a newer event can pause it and
        /// OnDisable can cancel it.
        /// </summary>
        private IVisualElementScheduledItem pendingRefresh;

        // ------------------------------------------------------------------
        // BaseUI overrides
        // ------------------------------------------------------------------
        protected override bool IsExclusive => true;

        public List<Action> UnsubscribeActions { get; set; }

        // ------------------------------------------------------------------
        // Public API
        // ------------------------------------------------------------------
        public void Show(Inspiration inspiration, Action onContinue, Action onNo)
        {
            // With batch auto-accept the modal is skipped entirely and onContinue runs at once; no
            // callbacks or inspiration are stored.
            if (BatchModeFlags.IsActive && BatchModeFlags.AutoAcceptGames)
            {
                onContinue?.Invoke();
                return;
            }

            // In batch mode without auto-accept the popup is shown, so signal
            // that user attention is needed.
            if (BatchModeFlags.IsActive)
                BatchModeFlags.OnAttentionNeeded?.Invoke();

            this.onContinue = onContinue;
            this.onNo = onNo;
            currentInspiration = inspiration;
            gameObject.SetActive(true);
            NavigationUI.Obj?.SetOverlayMode(true);

            // loadingState doubles as the marker that CacheReferences has run, because Show can be
            // called before Start builds the references.
            if (loadingState == null)
                CacheReferences();

            // Both calls run fire-and-forget. TryAttach does nothing if the player declined the
            // consent prompt this session, so the consent prompt has to be awaited before Show for
            // the voice to be attached, as ShowWithStandardFlow does.
            CapturedVoiceAttacher.TryAttach(inspiration).Forget();
            if (GameConfig.Obj.DebugOpts.VoiceCapture)
                CapturedVoiceAttacher.DumpForDebug().Forget();

            RefreshUI();

            var root = GetComponent<UIDocument>()?.rootVisualElement;
            ShowInspirationModalEntrance.ApplyInitialState(root);
            ShowInspirationModalEntrance.SchedulePlay(root);
        }

        public static UniTask ConfirmVoiceCloningIfNeeded(Inspiration inspiration)
            => CapturedVoiceAttacher.ConfirmCloningIfNeeded(inspiration);

        public static async void ShowWithStandardFlow()
        {
            var inspiration = CompanionManager.Obj.CompanionData.Inspiration;
            var popup = ShowInspirationUI.Obj;
            // The order matters here: voice consent comes first, then the player picture prompt,
            // and only then the modal, so the attach started in Show sees the consent answer.
            await ConfirmVoiceCloningIfNeeded(inspiration);
            await PlayerPicturePrompt.PromptIfMissing(inspiration);

            popup.Show(
                inspiration,
                onContinue: () =>
                {
                    CompanionManager.Obj.StartGameNow();
                },
                onNo: () =>
                {
                    PlayerSpeechUI.Obj.Show("");
                }
            );
        }

        // ------------------------------------------------------------------
        // BaseUI lifecycle
        // ------------------------------------------------------------------
        protected override void Start()
        {
            base.Start();
            // Runs even if Show already cached references and replaces the helper objects;
            // CacheReferences unregisters before registering, so buttons and root are not wired
            // twice.
            CacheReferences();
            RefreshUI();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Always-subscribe pattern — also covers a caller that activates
            // the GameObject directly without going through Show()
            SubscriptionTracker.UnsubscribeAll(this);
            // Each event has a different payload type, but all of them lead to the same debounced
            // refresh.
            SubscriptionTracker.Subscribe<InspirationEntry>(this, Inspiration.InspirationUpdatedEvent, OnExternalChange);
            SubscriptionTracker.Subscribe<InspirationImage>(this, Inspiration.InspirationImageUpdatedEvent, OnExternalChange);
            SubscriptionTracker.Subscribe<InspirationVoice>(this, Inspiration.InspirationVoiceUpdatedEvent, OnExternalChange);

            // Escape is ignored while a game is being generated. Otherwise it acts like No, but it
            // calls onNo before closing, which is the reverse of OnNoClicked.
            EscapeHandler.Register(EscapeHandler.Priority.Popup,
                () => gameObject.activeSelf && !(loadingState?.IsLoading ?? false),
                () =>
                {
                    onNo?.Invoke();
                    Close();
                },
                this,
                true);

            // Skipped on the first enable, when Start does the initial build; later enables
            // re-cache so references point at the current root tree.
            if (loadingState != null)
            {
                CacheReferences();
                RefreshUI();
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EscapeHandler.Unregister(this);
            SubscriptionTracker.UnsubscribeAll(this);
            // Cancels any pending debounced refresh so that it does not run against a hidden
            // modal.
            pendingRefresh?.Pause();
            pendingRefresh = null;
            contextPopup?.Dismiss();
        }

        /// <summary>
        /// Any change to the inspiration data triggers a full refresh on a
        /// short debounce instead of a precise per-event update.
        /// </summary>
        private void OnExternalChange<T>(T _)
        {
            ScheduleDebouncedRefresh();
        }

        private void ScheduleDebouncedRefresh()
        {
            // Events are dropped while mediaActions reports IsSuppressing; local media edits reach
            // the views through OnMediaChanged instead.
            if (mediaActions != null && mediaActions.IsSuppressing) return;

            var root = GetComponent<UIDocument>()?.rootVisualElement;
            if (root == null) return;

            // Each new event pauses the previous timer and starts a fresh 200 ms one, so a burst
            // of three events within 100 ms ends in one RefreshUI call 200 ms after the last
            // event.
            pendingRefresh?.Pause();
            pendingRefresh = root.schedule.Execute(() =>
            {
                pendingRefresh = null;
                RefreshUI();
            }).StartingIn(200);
        }

        // ------------------------------------------------------------------
        // Element caching
        // ------------------------------------------------------------------
        private void CacheReferences()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;

            ButtonFXUtil.RegisterAll(root, null);
            // Responsive classes use a 1920-wide reference and are reapplied on every root
            // geometry change through OnRootGeometryChanged.
            ResponsiveUIClasses.Apply(root, 1920, 7f);
            // Unregistering before registering keeps exactly one geometry handler when
            // CacheReferences runs again from Start or OnEnable; the footer buttons use the same
            // pattern.
            root.UnregisterCallback<GeometryChangedEvent>(OnRootGeometryChanged);
            root.RegisterCallback<GeometryChangedEvent>(OnRootGeometryChanged);

            foreach (var card in root.Query<VisualElement>(className: "insp-section-card").Build())
                card.AddManipulator(new UIHoverScaleManipulator(1.04f, 0.97f, 120));

            // Cache footer buttons
            continueBtn = root.Q<VisualElement>("continue-btn");
            noBtn = root.Q<VisualElement>("no-btn");
            startOverBtn = root.Q<VisualElement>("startover-btn");

            // Build state helpers
            loadingState = new InspirationLoadingState(
                root.Q<VisualElement>("generate-spinner"),
                root.Q<Label>("generate-label"),
                continueBtn,
                noBtn);

            scoreAnimator = new InspirationScoreAnimator(
                root.Q<Label>("level-number"),
                root.Q<Label>("level-text"),
                root.Q<Label>("subtitle-text"),
                root.Q<Label>("score-text"),
                countUpDuration);

            checklistView = new InspirationChecklistView(
                BuildCategoryDict<VisualElement>(root, "{0}-container"),
                BuildCategoryDict<Label>(root, "{0}-score"),
                BuildEmojiDict(root),
                categoryItemTemplate);

            // The root is looked up lazily each time the popup shows or dismisses, rather than
            // captured once here.
            contextPopup = new ImageContextPopup(imageContextPopupTemplate, () => GetComponent<UIDocument>()?.rootVisualElement);

            bonusCardsView = new InspirationBonusCardsView(
                root.Q<VisualElement>("actions-container"),
                contextPopup);

            // Media edits report back through OnMediaChanged, which animates the score delta
            // rather than replaying the initial count-up.
            mediaActions = new InspirationMediaActions(OnMediaChanged);

            // Wire up footer button callbacks
            continueBtn.UnregisterCallback<ClickEvent>(OnContinueClicked);
            noBtn.UnregisterCallback<ClickEvent>(OnNoClicked);
            startOverBtn.UnregisterCallback<ClickEvent>(OnStartOverClicked);
            continueBtn.RegisterCallback<ClickEvent>(OnContinueClicked);
            noBtn.RegisterCallback<ClickEvent>(OnNoClicked);
            startOverBtn.RegisterCallback<ClickEvent>(OnStartOverClicked);

            loadingState.Reset();
        }

        /// <summary>
        /// Maps each InspirationCategory to the element whose name is nameFormat with the
        /// category's name in place of {0}, so "{0}-score" gives the category name followed by
        /// -score. A category with no matching element maps to null.
        /// </summary>
        private static Dictionary<InspirationCategory, T> BuildCategoryDict<T>(VisualElement root, string nameFormat) where T : VisualElement
        {
            var dict = new Dictionary<InspirationCategory, T>();
            foreach (var cat in EnumUtils.Entries<InspirationCategory>())
                dict[cat] = root.Q<T>(string.Format(nameFormat, cat));
            return dict;
        }

        private static Dictionary<InspirationCategory, Label> BuildEmojiDict(VisualElement root)
        {
            var dict = new Dictionary<InspirationCategory, Label>();
            foreach (var cat in EnumUtils.Entries<InspirationCategory>())
            {
                var label = root.Q<Label>($"{cat}-emojis");
                InspirationDisplayUtils.EnableEmojiFallback(label);
                dict[cat] = label;
            }
            return dict;
        }

        // ------------------------------------------------------------------
        // Button callbacks
        // ------------------------------------------------------------------
        private void OnContinueClicked(ClickEvent _)
        {
            if (loadingState.IsLoading) return;

            // Subscribe to game suggestion event on companion tools
            if (CompanionManager.Obj?.Tools != null)
                CompanionManager.Obj.Tools.GameSuggestedEvent += OnGameSuggested;

            loadingState.Show();
            onContinue?.Invoke();
        }

        private void OnNoClicked(ClickEvent _)
        {
            if (loadingState.IsLoading) return;
            Close();
            onNo?.Invoke();
        }

        private async void OnStartOverClicked(ClickEvent _)
        {
            if (loadingState.IsLoading) return;

            // The modal closes before the confirmation popup. If the player cancels, the modal is
            // reopened with the same callbacks and the companion's current inspiration, or it
            // stays closed when there is none.
            Close();
            if (!await PopupUI.YesNo("Are you sure you want to clear all inspiration? This cannot be undone.", "Clear Inspiration"))
            {
                var companionData = CompanionManager.Obj?.CompanionData;
                if (companionData?.Inspiration != null)
                    Show(companionData.Inspiration, onContinue, onNo);
            }
            else
            {
                CompanionUI.ResetInspirationAndComment();
            }
        }

        private void OnGameSuggested(GamePrompt newPrompt)
        {
            // Unsubscribes at once so that only the first suggestion after Continue closes the
            // modal.
            if (CompanionManager.Obj?.Tools != null)
                CompanionManager.Obj.Tools.GameSuggestedEvent -= OnGameSuggested;

            Close();
        }

        // ------------------------------------------------------------------
        // UI refresh
        // ------------------------------------------------------------------
        private void RefreshUI()
        {
            // The live companion data is preferred, then the last shown inspiration, then a
            // placeholder, so the views are never given null.
            currentInspiration = CompanionManager.Obj?.CompanionData?.Inspiration ?? currentInspiration;
            if (currentInspiration == null)
                currentInspiration = InspirationPlaceholderData.CreatePlaceholder();

            scoreAnimator.AnimateInitial(currentInspiration);
            checklistView.Populate(currentInspiration);
            bonusCardsView.Populate(currentInspiration, mediaActions);
        }

        /// <summary>
        /// Called after a local media change so the bonus cards, checklist
        /// and score header all reflect the new state.
        /// </summary>
        private void OnMediaChanged()
        {
            currentInspiration = CompanionManager.Obj?.CompanionData?.Inspiration ?? currentInspiration;
            scoreAnimator.AnimateDelta(currentInspiration);
            checklistView.Populate(currentInspiration);
            bonusCardsView.Populate(currentInspiration, mediaActions);
        }

        // ------------------------------------------------------------------
        // Close
        // ------------------------------------------------------------------
        private void Close()
        {
            // The suggestion handler is unhooked on every close path, including No, Escape and
            // Start Over, not only after a suggestion arrives.
            if (CompanionManager.Obj?.Tools != null)
                CompanionManager.Obj.Tools.GameSuggestedEvent -= OnGameSuggested;

            scoreAnimator?.Kill();
            loadingState?.Reset();
            gameObject.SetActive(false);
            NavigationUI.Obj?.SetOverlayMode(false);
        }

        private void OnRootGeometryChanged(GeometryChangedEvent _)
        {
            ResponsiveUIClasses.Apply(GetComponent<UIDocument>()?.rootVisualElement, 1920, 7f);
        }
    }
}
