/*
 * Drives the navigation bar and the AI "thinking" spinner, and a staggered entrance for one UI
 * Toolkit modal. NavigationUI recomputes which buttons and audio toggles are visible in
 * RefreshVisibility, which runs on button clicks, mode changes, UI claim changes, game start,
 * title display and companion readiness. Each frame Update decides whether the AI is busy with
 * nothing visible, RequestSpinner turns that into a grow or shrink coroutine, and LateUpdate
 * positions the spinner and adds an idle breathe. The spinner is moved in Start onto its own
 * overlay canvas that survives scene loads and is destroyed in OnDestroy.
 * ShowInspirationModalEntrance hides the modal's sections and then schedules their reveals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PelnoRo.Shared;
using GameEvents.Internal;
using UI.NewUI.Notifications;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;

namespace UI.Dialogs.Internal
{
    /// <summary>
    /// Navigation UI for the game.
    /// </summary>
    [RequireComponent(typeof(DevModeUnlockTracker))]
    public class NavigationUI : Singleton<NavigationUI>, ISubscriber
    {
        /// <summary>
        /// Sort order used while the games view is open; MaxSortingOrderNavigation(false) restores
        /// the order recorded in Start instead.
        /// </summary>
        const int MAX_SORTING_ORDER = 10013;

        /// <summary>
        /// The games button opens the game view and the forge button closes it; RefreshVisibility
        /// shows them under opposite GameViewUI.IsOpen conditions.
        /// </summary>
        [SerializeField] NavigationButtonUI gamesButton;
        [SerializeField] NavigationButtonUI forgeButton;
        /// <summary>
        /// Active only while no exclusive UI claim is held.
        /// </summary>
        [SerializeField, Tooltip("Container that gets hidden during game view")] GameObject hideFromGameView;

        [SerializeField, Tooltip("Toggle for disabling music - when checked, music is muted")] Toggle musicDisableToggle;
        [SerializeField, Tooltip("Toggle for disabling sound effects - when checked, SFX are muted")] Toggle sfxDisableToggle;

        [SerializeField] GameObject menuButton;

        /// <summary>
        /// Reparented in Start onto the standalone orb canvas; its direct children are the visuals
        /// that get scaled.
        /// </summary>
        [SerializeField, Tooltip("Spinner shown during dead air while waiting on AI")] GameObject aiLoadingSpinner;

        /// <summary>
        /// Hidden in Start and shown only when the action queue reports busy during Gameplay.
        /// </summary>
        [SerializeField, Tooltip("Fast-forward button to skip through queued events instantly")] Button fastForwardButton;

        [SerializeField, Tooltip("Optional; on same GameObject if unset")] DevModeUnlockTracker devModeUnlockTracker;

        // Anti-flicker timing
        const float SPINNER_DELAY = 0.35f;

        // Pop-in visuals: back-eased grow/shrink, slightly faster grow than shrink.
        const float SPINNER_STACK_GAP = 24f;   // vertical gap between the tip stack's bottom and the spinner's top
        /// <summary>
        /// Durations are in unscaled seconds, because ScaleSpinner steps with
        /// Time.unscaledDeltaTime.
        /// </summary>
        const float SPINNER_GROW_DURATION = 0.22f;
        const float SPINNER_SHRINK_DURATION = 0.16f;
        /// <summary>
        /// Back-easing overshoot; at 2.4 a grow from 0 peaks near 1.18 and a shrink from 1 first
        /// swells to about 1.18.
        /// </summary>
        const float SPINNER_OVERSHOOT = 2.4f;
        /// <summary>
        /// Multiplied into each visual's home scale in Start; 1 leaves the prefab scales as they
        /// are.
        /// </summary>
        const float SPINNER_SIZE = 1f;
        // Idle scale oscillation while the spinner is shown (see LateUpdate).
        const float SPINNER_BREATHE_AMOUNT = 0.09f;
        /// <summary>
        /// Radians per unscaled second: sin(t*3) repeats about every 2.1 s and the 1.7x term about
        /// every 1.2 s.
        /// </summary>
        const float SPINNER_BREATHE_SPEED = 3f;
        // Sort order of the spinner's own standalone canvas.
        const int SPINNER_SORTING_ORDER = 30000;

        private const string ORB_SOUND_RESOURCE = "Audio/UI/orbSound";
        private const float ORB_SOUND_VOLUME = 0.8f;

        /// <summary>
        /// Null until OnCompanionReady runs; Update treats a null client as not busy.
        /// </summary>
        ILLM companionClient;
        /// <summary>
        /// Null until room objects are registered; a null controller counts as not moving.
        /// </summary>
        MoveController playerMoveController;

        // When the busy-but-no-visible-output condition actually became true.
        // The spinner only shows after it has held for SPINNER_DELAY,
        // so quick visuals never flash it.
        float? busySinceTime;

        /// <summary>
        /// Set by SetOverlayMode; when true, RefreshVisibility hides the nav buttons and both audio
        /// toggles.
        /// </summary>
        bool overlayMode = false;
        /// <summary>
        /// The canvas sort order read in Start, before any MaxSortingOrderNavigation call can
        /// change it.
        /// </summary>
        int currentSortingOrderNavigation;

        // Pop-in state - the spinner lives on a dedicated standalone canvas
        // (sortingOrder SPINNER_SORTING_ORDER) so its sort order is independent
        // of whichever screen happens to be active.
        RectTransform spinnerRect;
        /// <summary>
        /// Read before Start changes the anchors to top-right. LateUpdate uses it as is, and its x
        /// also caps how far right the stacked spinner may sit.
        /// </summary>
        Vector2 spinnerHomePos;
        // The spinner's child visuals and their home scales.
        Transform[] spinnerVisuals;
        /// <summary>
        /// Home scales already include SPINNER_SIZE, so ApplySpinnerScale only multiplies by the
        /// animated factors.
        /// </summary>
        Vector3[] spinnerVisualHomeScales;
        /// <summary>
        /// 0 when hidden and 1 when fully grown; mid-animation the back easing pushes it past those
        /// bounds.
        /// </summary>
        float spinnerScale;       // current animated scale multiplier
        /// <summary>
        /// Refreshed only in LateUpdate while the spinner is active, so it keeps its last value
        /// while hidden.
        /// </summary>
        float spinnerBreath;      // current idle breathe multiplier (separate, so animations compose)
        bool? spinnerShownTarget; // what we're animating toward — dedupes every-frame Update calls
        /// <summary>
        /// The running grow or shrink coroutine, or null once it finishes. It is stopped before a
        /// new one starts, so the two never run together.
        /// </summary>
        Coroutine spinnerAnim;

        /// <summary>
        /// Loaded lazily on the first show; if the load returns null it is retried on every later
        /// show.
        /// </summary>
        AudioClip orbSound;

        // Root canvas whose CanvasScaler settings the orb's standalone canvas copies.
        Canvas rootCanvas;

        /// <summary>
        /// Marked DontDestroyOnLoad, so nothing removes it on scene change; OnDestroy destroys it
        /// explicitly.
        /// </summary>
        GameObject orbOverlayGo;

        List<Action> ISubscriber.UnsubscribeActions { get; set; }

        /// <summary>
        /// The spinner is set inactive first so its first GrowSpinner sees it inactive and starts
        /// from scale 0. Start also needs a Canvas on this GameObject, which is read here, again
        /// for the sort order, and in MaxSortingOrderNavigation.
        /// </summary>
        private void Start()
        {
            aiLoadingSpinner.SetActive(false);
            var panel = (RectTransform)aiLoadingSpinner.transform;
            spinnerRect = panel;
            spinnerHomePos = panel.anchoredPosition;
            // Anchor and pivot top-right so LateUpdate can stack the spinner below the tip pile.
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(1f, 1f);

            // Children are captured once, so visuals added to the spinner later are not scaled.
            var childCount = panel.childCount;
            spinnerVisuals = new Transform[childCount];
            spinnerVisualHomeScales = new Vector3[childCount];
            for (int i = 0; i < childCount; i++)
            {
                spinnerVisuals[i] = panel.GetChild(i);
                spinnerVisualHomeScales[i] = spinnerVisuals[i].localScale * SPINNER_SIZE;
            }
            // Matches the inactive spinner, so Update's first RequestSpinner(false) returns early
            // instead of running a shrink.
            spinnerShownTarget = false;

            rootCanvas = GetComponent<Canvas>().rootCanvas;

            // This local shadows the field, which is assigned after setup.
            var orbOverlayGo = new GameObject("AIThinkingOrbCanvas", typeof(Canvas), typeof(CanvasScaler));
            var orbCanvas = orbOverlayGo.GetComponent<Canvas>();
            orbCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            orbCanvas.sortingOrder = SPINNER_SORTING_ORDER;
            // Copies the root scaler so the orb canvas scales like the main UI at any resolution;
            // without a root scaler the orb keeps CanvasScaler defaults.
            var rootScaler = rootCanvas != null ? rootCanvas.GetComponent<CanvasScaler>() : null;
            if (rootScaler != null)
            {
                var orbScaler = orbOverlayGo.GetComponent<CanvasScaler>();
                orbScaler.uiScaleMode = rootScaler.uiScaleMode;
                orbScaler.referenceResolution = rootScaler.referenceResolution;
                orbScaler.screenMatchMode = rootScaler.screenMatchMode;
                orbScaler.matchWidthOrHeight = rootScaler.matchWidthOrHeight;
                orbScaler.referencePixelsPerUnit = rootScaler.referencePixelsPerUnit;
            }
            DontDestroyOnLoad(orbOverlayGo);
            // worldPositionStays is false, so the panel keeps its local layout values under the
            // new canvas rather than its world position.
            panel.SetParent(orbCanvas.transform, false);
            this.orbOverlayGo = orbOverlayGo;

            // The view is opened or closed before RefreshVisibility, so the refresh sees the
            // view's new state.
            gamesButton.button.onClick.AddListener(() =>
            {
                GameViewUI.Obj.Open();
                RefreshVisibility();
                MaxSortingOrderNavigation(true);
            });
            forgeButton.button.onClick.AddListener(() =>
            {
                GameViewUI.Obj.Close();
                RefreshVisibility();
                MaxSortingOrderNavigation(false);
            });

            // Sync without notify, so the initial value does not fire the listener and its
            // dev-mode tracker call.
            musicDisableToggle.SetIsOnWithoutNotify(AudioManager.Obj.MusicDisabled);
            musicDisableToggle.onValueChanged.AddListener(OnMusicDisableToggleChanged);

            sfxDisableToggle.SetIsOnWithoutNotify(AudioManager.Obj.SfxDisabled);
            sfxDisableToggle.onValueChanged.AddListener(OnSfxDisableToggleChanged);
            // One SFX toggle drives both the SFX and the voice mute flags through two listeners.
            sfxDisableToggle.onValueChanged.AddListener(OnVoiceDisableToggleChanged);

            if (fastForwardButton != null)
            {
                fastForwardButton.onClick.AddListener(() => GameEvents.Internal.GameEventRunner.OfferSkipEvent());
                fastForwardButton.gameObject.SetActive(false);
            }
            GameFlow.ActionQueue.BusyChanged += OnActionQueueBusyChanged;

            // OnModeChanged resets the audio flags before RefreshVisibility, so toggles that
            // become visible resync to the new flags.
            SubscriptionTracker.Subscribe(this, GameFlow.ModeChangedEvent, mode =>
            {
                OnModeChanged(mode);
                RefreshVisibility();
            });
            TitleUI.TitleShownEvent += OnTitleShown;

            // Until OnCompanionReady fills companionClient, the Dating branch of Update never
            // counts as busy.
            Singleton<CompanionManager>.Obj.CompanionInit.RunIfOrWhenInitialized(this, OnCompanionReady);

            SubscriptionTracker.Subscribe(this, SaveGameManager.OnPlayGame, _ => RefreshVisibility());
            SubscriptionTracker.Subscribe(this, UIManager.Obj.UIClaims.ClaimsChanged, RefreshVisibility);

            RoomManager.RoomObjectsRegistered.RunIfOrWhenInitialized(this, CachePlayerMoveController);

            // Recorded here so MaxSortingOrderNavigation(false) can return to the authored order.
            currentSortingOrderNavigation = this.gameObject.GetComponent<Canvas>().sortingOrder;

            // RequireComponent(typeof(DevModeUnlockTracker)) ensures the tracker exists on the prefab
            if (devModeUnlockTracker == null)
            {
                devModeUnlockTracker = GetComponent<DevModeUnlockTracker>();
            }
            if (devModeUnlockTracker == null)
            {
                devModeUnlockTracker = gameObject.AddComponent<DevModeUnlockTracker>();
            }

            RefreshVisibility();
        }

        // When the companion client is created, grab reference and refresh visibility
        private void OnCompanionReady()
        {
            companionClient = Singleton<AIManager>.Obj.GetCompanionClient();
            RefreshVisibility();
        }

        /// <summary>
        /// Shows the AI loading spinner once the AI has been busy for a while with no visible output.
        /// </summary>
        private void Update()
        {
            // Busy means the mode's LLM is working, or blocking speech is being prepared, while no
            // speech bubble is visible. For example, in Gameplay with the LLM busy, no bubble and
            // the player standing still, this is true; if the player starts moving, it becomes
            // false.
            var mode = GameFlow.CurrentMode;
            var speech = SpeechBubbleManagerUI.Obj;
            bool hasVisibleBubble = speech != null && speech.HasVisibleBubble;
            // Voiced speech whose clip is still being prepared also counts as busy,
            // as long as no bubble is visible.
            bool preparingSpeechNoBubble = speech != null && speech.IsPreparingBlockingSpeech;
            bool busyNoVisibleOutput;
            switch (mode)
            {
                case GameModeType.Dating:
                    busyNoVisibleOutput = ((companionClient?.IsDoingStuff ?? false) || preparingSpeechNoBubble) && !hasVisibleBubble;
                    break;
                case GameModeType.Gameplay:
                    busyNoVisibleOutput = ((AIManager.Obj?.GameplayLLM?.IsDoingStuff ?? false) || preparingSpeechNoBubble)
                        && !hasVisibleBubble && !(playerMoveController?.IsMoving ?? false);
                    break;
                // Every other mode never shows the spinner.
                default:
                    busyNoVisibleOutput = false;
                    break;
            }

            bool show;
            if (busyNoVisibleOutput)
            {
                // Only the first busy frame sets this. If busy starts at Time.time 10.00, the
                // spinner shows on the first frame at or after 10.35; any non-busy frame before
                // then restarts the wait. The delay is measured on scaled Time.time.
                busySinceTime ??= Time.time;
                show = Time.time - busySinceTime.Value >= SPINNER_DELAY;
            }
            else
            {
                busySinceTime = null;
                show = false;
            }
            // Called every frame; RequestSpinner ignores repeats of the current target.
            RequestSpinner(show);
        }

        /// <summary>
        /// Restarts the animation only when the target flips. A shrink that interrupts a grow, or
        /// the reverse, continues from the current spinnerScale.
        /// </summary>
        private void RequestSpinner(bool show)
        {
            if (show == spinnerShownTarget)
            {
                return;
            }
            spinnerShownTarget = show;

            if (spinnerAnim != null)
            {
                StopCoroutine(spinnerAnim);
            }
            spinnerAnim = StartCoroutine(show ? GrowSpinner() : ShrinkSpinner());

            if (show)
            {
                // The sound plays only on a transition to shown, not on every frame while shown.
                PlayOrbSound();
            }
        }

        /// <summary>
        /// Does nothing when the clip cannot be loaded or the audio manager or its sources are
        /// missing.
        /// </summary>
        private void PlayOrbSound()
        {
            if (orbSound == null)
            {
                orbSound = Resources.Load<AudioClip>(ORB_SOUND_RESOURCE);
            }
            var audioManager = AudioManager.Obj;
            if (orbSound != null && audioManager != null && audioManager.Sources != null)
            {
                audioManager.Sources.PlayOneShotFaded(orbSound, ORB_SOUND_VOLUME, 0f);
            }
        }

        /// <summary>
        /// If the spinner is still active (an interrupted shrink), its current scale is kept so it
        /// grows from there instead of popping to 0.
        /// </summary>
        private IEnumerator GrowSpinner()
        {
            if (!aiLoadingSpinner.activeSelf)
            {
                spinnerScale = 0f;
                ApplySpinnerScale();
                aiLoadingSpinner.SetActive(true);
            }
            yield return ScaleSpinner(1f, SPINNER_GROW_DURATION, EaseOutBack);
            spinnerAnim = null;
        }

        private IEnumerator ShrinkSpinner()
        {
            yield return ScaleSpinner(0f, SPINNER_SHRINK_DURATION, EaseInBack);
            // Reached only when the shrink completes; if a grow interrupts it, StopCoroutine means
            // the spinner is never deactivated.
            aiLoadingSpinner.SetActive(false);
            spinnerAnim = null;
        }

        // Inline tween on unscaled time.
        private IEnumerator ScaleSpinner(float target, float duration, Func<float, float> ease)
        {
            // The start value is captured once, so the tween goes from wherever the scale was when
            // it began.
            float from = spinnerScale;
            for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
            {
                float eased = ease(t / duration);
                // Unclamped: EaseOutBack/EaseInBack both intentionally exceed the
                // 0..1 track by design; a plain Mathf.Lerp here would silently
                // clamp that exact overshoot back off.
                spinnerScale = Mathf.LerpUnclamped(from, target, eased);
                ApplySpinnerScale();
                yield return null;
            }
            // The loop exits once t reaches duration, before eased hits exactly 1. With duration
            // 0.22 and 0.1 s frames, the last eased sample is at 0.909, so this snap lands the
            // exact target. A zero duration skips the loop and only snaps.
            spinnerScale = target;
            ApplySpinnerScale();
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1 and rises above 1 between them. At t 0.5 the shifted t is -0.5,
        /// giving 1 + 0.25*(3.4*-0.5 + 2.4) = 1.175.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            t -= 1f;
            return 1f + t * t * ((SPINNER_OVERSHOOT + 1f) * t + SPINNER_OVERSHOOT);
        }

        private static float EaseInBack(float t)
        {
            // Maps 0 to 0 and 1 to 1, dipping to about -0.175 at t 0.5. Lerping 1 to 0 by that
            // value gives scale 1.175, so the shrink swells before collapsing.
            return t * t * ((SPINNER_OVERSHOOT + 1f) * t - SPINNER_OVERSHOOT);
        }

        // Scales each visual relative to its home scale by the pop-in and breathe multipliers.
        private void ApplySpinnerScale()
        {
            // Null before Start has built the arrays.
            if (spinnerVisuals == null)
            {
                return;
            }
            // The two multipliers compose: scale 0.5 with breath 1.05 gives 0.525 of each home
            // scale.
            float total = spinnerScale * spinnerBreath;
            for (int i = 0; i < spinnerVisuals.Length; i++)
            {
                // Visuals destroyed since Start are skipped.
                if (spinnerVisuals[i] != null)
                {
                    spinnerVisuals[i].localScale = spinnerVisualHomeScales[i] * total;
                }
            }
        }

        private void LateUpdate()
        {
            // Positioning and breathing run only while the spinner is active.
            if (spinnerRect == null || !aiLoadingSpinner.activeSelf)
            {
                return;
            }
            // The orb's canvas is screen-space overlay, so no camera is passed.
            // With no tip stack on screen the spinner sits at its home position;
            // otherwise it is stacked just below the tips.
            Camera cam = null;
            var parentRect = (RectTransform)spinnerRect.parent;
            var tipStackBottom = NotificationBellHost.StackBottomScreen;
            if (tipStackBottom == null)
            {
                spinnerRect.anchoredPosition = spinnerHomePos;
            }
            else if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, tipStackBottom.Value, cam, out var bottomLocal))
            {
                var parentBounds = parentRect.rect;
                // With anchor and pivot at the top-right, anchoredPosition is the spinner's
                // top-right corner relative to the parent's top-right. The tip point plus half the
                // spinner's width centers the spinner on the tips, capped at the home offset.
                // Example: xMax 960, yMax 540, tip bottom (700, 300), width 100, home x -20 gives
                // min(750, 940) = 750 and a position of (-210, 300 - 24 - 540 = -264).
                var tipAlignedX = Mathf.Min((bottomLocal.x + spinnerRect.rect.width * 0.5f), parentBounds.xMax + spinnerHomePos.x);
                spinnerRect.anchoredPosition = new Vector2(tipAlignedX - parentBounds.xMax, (bottomLocal.y - SPINNER_STACK_GAP) - parentBounds.yMax);
            }

            // Two differently-periodic sines summed for a non-mechanical breathe
            // feel. Unscaled Time: keep animating even if the game pauses the
            // scene-level Time.timeScale for a modal/pause menu.
            var t = Time.unscaledTime;
            // The multiplier stays within 1 ± 0.135 (0.09 + 0.045).
            spinnerBreath = 1f
                + SPINNER_BREATHE_AMOUNT * Mathf.Sin(t * SPINNER_BREATHE_SPEED)
                + 0.045f * Mathf.Sin(t * SPINNER_BREATHE_SPEED * 1.7f + 1.3f);
            ApplySpinnerScale();
        }

        private void OnDestroy()
        {
            // Static events outlive this object, so handlers are removed here. Destroying the orb
            // canvas also removes the spinner parented to it.
            GameFlow.ActionQueue.BusyChanged -= OnActionQueueBusyChanged;
            TitleUI.TitleShownEvent -= OnTitleShown;
            SubscriptionTracker.UnsubscribeAll(this);
            if (orbOverlayGo != null)
            {
                Destroy(orbOverlayGo);
            }
        }

        /// <summary>
        /// Runs only when the busy state changes, so a mode change alone does not update the
        /// button.
        /// </summary>
        private void OnActionQueueBusyChanged(bool busy)
        {
            if (fastForwardButton != null)
            {
                fastForwardButton.gameObject.SetActive(busy && GameFlow.CurrentMode == GameModeType.Gameplay);
            }
        }

        /// <summary>
        /// Showing the title unmutes music, SFX and voice, and RefreshVisibility then resyncs any
        /// visible toggle to those values.
        /// </summary>
        private void OnTitleShown()
        {
            AudioManager.Obj.MusicDisabled = false;
            AudioManager.Obj.SfxDisabled = false;
            AudioManager.Obj.VoiceDisabled = false;
            RefreshVisibility();
        }

        private void OnMusicDisableToggleChanged(bool disabled)
        {
            if (GameConfig.Obj.DebugOpts.Music)
            {
                Debug.Log($"<color=cyan>[MusicMute]</color> Toggle clicked: disabled={disabled} (toggle.isOn={musicDisableToggle.isOn}, interactable={musicDisableToggle.interactable}, active={musicDisableToggle.gameObject.activeInHierarchy})");
            }
            // The tracker is told about every user change of the music toggle; Start's initial
            // sync skips this because it does not notify.
            devModeUnlockTracker?.OnGameplayMusicMuteUserToggled();
            AudioManager.Obj.MusicDisabled = disabled;
        }

        private void OnSfxDisableToggleChanged(bool disabled)
        {
            AudioManager.Obj.SfxDisabled = disabled;
        }

        /// <summary>
        /// Listens on the SFX toggle, so voice always follows the SFX toggle's value.
        /// </summary>
        private void OnVoiceDisableToggleChanged(bool disabled)
        {
            AudioManager.Obj.VoiceDisabled = disabled;
        }

        /// <summary>
        /// Entering Dating unmutes music, and entering Gameplay unmutes SFX and voice. Other modes
        /// leave every flag as it is.
        /// </summary>
        private void OnModeChanged(GameModeType mode)
        {
            if (mode == GameModeType.Dating)
            {
                AudioManager.Obj.MusicDisabled = false;
            }
            if (mode == GameModeType.Gameplay)
            {
                AudioManager.Obj.SfxDisabled = false;
                AudioManager.Obj.VoiceDisabled = false;
            }
        }

        private void RefreshVisibility()
        {
            // This is true when no exclusive UI claim is held. The hideable
            // container and several buttons only show then.
            var isUnclaimed = !UIManager.Obj.UIClaims.HasExclusiveClaim;

            hideFromGameView.SetActive(isUnclaimed);

            var gameMode = GameFlow.CurrentMode;
            var isGameplay = gameMode == GameModeType.Gameplay;
            var genericGaming = gameMode == GameModeType.Game;

            var titleOpen = TitleUI.Obj != null && TitleUI.Obj.IsTitleFlowActive;

            // activeInHierarchy, so the music toggle yields while the game-completed
            // screen is actually shown.
            var gameCompletedOpen = GameCompletedUI.Obj != null
                && GameCompletedUI.Obj.gameObject.activeInHierarchy;

            bool escapeMenuOpen = EscapeMenuUI.Obj?.isOpen ?? false;
            // Nav buttons stay hidden in overlay mode, while the escape menu is open, or while a
            // popup is open.
            bool navActive = !overlayMode && !escapeMenuOpen && !UIInterface.IsPopupOpen;

            // Requires the game view to be closed, while the forge button requires it open, so the
            // two never show together.
            gamesButton.gameObject.SetActive(navActive && isUnclaimed && !isGameplay && !genericGaming && !titleOpen && !(CompanionManager.Obj?.IsConjuring ?? false) && !(GameViewUI.Obj?.IsOpen ?? false));
            // The menu button stays visible under an exclusive claim when the game view is open.
            menuButton.SetActive(navActive && (isUnclaimed || (GameViewUI.Obj?.IsOpen ?? false)));

            // The music toggle is shown only in Gameplay or during the title flow, and is hidden
            // while the game-completed screen is active.
            SetMusicToggleVisible(!overlayMode && (isGameplay || titleOpen) && !gameCompletedOpen);

            var genQueueAlive = NewUI.GenerationQueue.GenerationQueueUI.IsOpen;
            SetSfxToggleVisible(!overlayMode && !titleOpen && GameFlow.CurrentMode != GameModeType.Gameplay && !(GameViewUI.Obj?.IsOpen ?? false) && !genQueueAlive);

            forgeButton.gameObject.SetActive(navActive && (GameViewUI.Obj?.IsOpen ?? false));
        }

        /// <summary>Re-evaluates which navigation widgets are visible.</summary>
        public void RefreshNavVisibility()
        {
            RefreshVisibility();
        }

        /// <summary>The menu button's rect transform. Null if unset/destroyed.</summary>
        public RectTransform MenuButtonRect
            => menuButton != null ? menuButton.transform as RectTransform : null;

        /// <summary>
        /// Passing true hides the nav buttons and both audio toggles, and forwards the same flag to
        /// the escape menu.
        /// </summary>
        public void SetOverlayMode(bool hidden)
        {
            overlayMode = hidden;
            EscapeMenuUI.Obj?.SetOverlayMode(hidden);
            RefreshVisibility();
        }

        /// <summary>
        /// Shows/hides the music toggle, re-syncing its isOn to the real AudioManager state whenever it
        /// becomes visible, since the music state may have been changed elsewhere while it was hidden.
        /// </summary>
        private void SetMusicToggleVisible(bool visible)
        {
            if (musicDisableToggle == null) return;
            musicDisableToggle.gameObject.SetActive(visible);
            // While hidden, isOn is left alone; the resync happens only when the toggle is shown.
            if (!visible) return;

            var audioManager = AudioManager.Obj;
            if (audioManager == null) return;
            var actual = audioManager.MusicDisabled;
            if (musicDisableToggle.isOn != actual && GameConfig.Obj.DebugOpts.Music)
            {
                Debug.Log($"<color=cyan>[MusicMute]</color> Toggle resync on show: visual={musicDisableToggle.isOn} → state={actual}");
            }
            musicDisableToggle.SetIsOnWithoutNotify(actual);
        }

        private void SetSfxToggleVisible(bool visible)
        {
            // The SFX value is synced before activation, so the toggle never appears showing a
            // stale state.
            if (visible) sfxDisableToggle.SetIsOnWithoutNotify(AudioManager.Obj.SfxDisabled);
            sfxDisableToggle.gameObject.SetActive(visible);
        }

        /// <summary>
        /// true sets 10013; false restores the sort order recorded in Start. The games and forge
        /// buttons call this after opening or closing the view.
        /// </summary>
        public void MaxSortingOrderNavigation(bool max)
        {
            this.gameObject.GetComponent<Canvas>().sortingOrder = max ? MAX_SORTING_ORDER : currentSortingOrderNavigation;
        }

        private void CachePlayerMoveController()
        {
            // Stays null if the room manager, player or controller is absent; Update then treats
            // the player as not moving.
            playerMoveController = Singleton<RoomManager>.Obj?.Player?.GetComponent<MoveController>();
        }
    }

    /// <summary>
    /// First-open entrance reveal for the show inspiration modal only (inside shell below <c>dialog-panel</c>).
    /// </summary>
    public static class ShowInspirationModalEntrance
    {
        /// <summary>
        /// Hides the shell and each section that SchedulePlay later reveals, so the modal starts in
        /// its pre-entrance state. It returns without changes if the root or the dialog-panel
        /// element is missing.
        /// </summary>
        public static void ApplyInitialState(VisualElement uiRoot)
        {
            if (uiRoot == null)
            {
                return;
            }

            var shellRoot = uiRoot.Q<VisualElement>("dialog-panel");
            if (shellRoot == null)
            {
                return;
            }

            ModalStackedScreenEntrance.ApplyRootInitial(shellRoot);
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>(className: "insp-header-rail--left"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>(className: "insp-header-title-band"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>(className: "insp-header-rail--right"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<Label>("subtitle-text"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-section-characters"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-section-objectives"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-section-relationship"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-section-location"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-photo-voice-block"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("insp-entrance-footer-block"));
        }

        /// <summary>
        /// Uses the same root guards and the same elements as ApplyInitialState. The three header
        /// pieces share delay index 0, then the subtitle uses 1 and each following block the next
        /// index, up to the footer at 7.
        /// </summary>
        public static void SchedulePlay(VisualElement uiRoot)
        {
            if (uiRoot == null)
            {
                return;
            }

            var shellRoot = uiRoot.Q<VisualElement>("dialog-panel");
            if (shellRoot == null)
            {
                return;
            }

            ModalStackedScreenEntrance.ScheduleRootSlide(uiRoot, shellRoot);
            var sequence = 0;
            var p = ModalStackedScreenEntrance.SectionDelayMs(sequence++);
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>(className: "insp-header-rail--left"), p);
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>(className: "insp-header-title-band"), p);
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>(className: "insp-header-rail--right"), p);
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<Label>("subtitle-text"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-section-characters"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-section-objectives"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-section-relationship"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-section-location"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-photo-voice-block"), ModalStackedScreenEntrance.SectionDelayMs(sequence++));
            // The last reveal reads sequence without incrementing it, because no later reveal
            // needs another index.
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("insp-entrance-footer-block"), ModalStackedScreenEntrance.SectionDelayMs(sequence));
        }
    }
}
