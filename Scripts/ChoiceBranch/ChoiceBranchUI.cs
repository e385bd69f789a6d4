/*
 * Runs a full-screen branch choice. ShowChoice builds fresh helper objects, loads the media and
 * voice clips, fades the panel in and runs narration. It then awaits a click on one of the zones
 * laid over the image and plays a selection animation before returning the chosen option. Awake
 * hooks ShowChoice into StepCompleter.ShowExplicitBranchUI, so callers reach it through that
 * delegate. A click completes a UniTaskCompletionSource, and clicks are ignored until the
 * narration object reports the choice as selectable. Teardown runs in Hide, called from the
 * fade-out tween's completion or from the error path; it deactivates the GameObject and clears the
 * current step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using UnityEngine.UIElements;

namespace ChoiceBranch
{
    /// <summary>
    /// Choice Branch UI - Full-screen presentation for player branch decisions.
    /// </summary>
    public class ChoiceBranchUI : UI.BaseUI<ChoiceBranchUI>
    {
        /// <summary>
        /// Optional clip for the moment of selection; when it is unassigned, the shared button
        /// click sound plays instead.
        /// </summary>
        [Header("Audio")]
        [SerializeField] AudioClip choiceSelectSound;

        /// <summary>
        /// A new source is made for every ShowChoice call; OnChoiceSelected completes it, which
        /// resumes ShowChoice at its wait for selection.
        /// </summary>
        UniTaskCompletionSource<BranchOption> selectionCompletion;
        AIStep currentStep;
        StepBranches currentBranches;
        /// <summary>
        /// Holds one element per branch option, in the order of Options, so an index here is an
        /// option index; hover narration and selection tinting both rely on that.
        /// </summary>
        List<VisualElement> choiceZones = new List<VisualElement>();
        /// <summary>
        /// Endless rotation of the loading spinner; it is killed before each restart and whenever
        /// loading is hidden.
        /// </summary>
        Tweener spinnerTween;
        /// <summary>
        /// Root fade-out started by the last selection; its OnComplete tears the screen down, and
        /// ShowChoice forces it to finish before the UI is reused.
        /// </summary>
        Tweener fadeOutTween;

        // Subsystems
        Internal.ChoiceBranchAudio choiceAudio;
        /// <summary>
        /// The four helpers are rebuilt at the start of every ShowChoice, so each holds state for
        /// one choice only.
        /// </summary>
        Internal.ChoiceBranchMedia media;
        Internal.ChoiceBrightenEffect brighten;
        Internal.ChoiceNarrationSequencer narration;

        // UI cached references
        VisualElement root;
        /// <summary>
        /// Filled by CacheReferences on each enable, by looking up element names in the UIDocument
        /// tree.
        /// </summary>
        VisualElement contentContainer;
        VisualElement mediaContainer;
        VisualElement imageFrame;
        VisualElement imageDisplay;
        VisualElement buttonsOverlay;
        VisualElement loadingContainer;
        VisualElement loadingSpinner;
        Label loadingText;

        protected override bool IsExclusive => true;

        protected override void Awake()
        {
            base.Awake();

            // This is an assignment, so the last instance to run Awake is the one StepCompleter
            // calls for explicit branches.
            StepCompleter.ShowExplicitBranchUI = async (step) =>
            {
                return await ShowChoice(step);
            };
        }

        /// <summary>
        /// Show the choice UI with branch options from a step.
        /// Returns the selected BranchOption or null on error.
        /// </summary>
        public async UniTask<BranchOption> ShowChoice(AIStep step)
        {
            // Null steps, null branches and empty option lists are rejected before any state is
            // touched, with null as the error result.
            if (step?.Branches?.Options == null || step.Branches.Options.Count == 0)
            {
                Debug.LogError("[ChoiceBranchUI] Cannot show choice - step has no branch options");
                return null;
            }

            try
            {
                // Finish any fade-out still running from the previous choice so its teardown
                // happens now rather than on this screen.
                if (fadeOutTween != null && fadeOutTween.IsActive()) fadeOutTween.Complete(true);
                fadeOutTween = null;

                // Setup state
                currentStep = step;
                currentBranches = step.Branches;
                selectionCompletion = new UniTaskCompletionSource<BranchOption>();

                // Create subsystems
                choiceAudio = new Internal.ChoiceBranchAudio();
                media = new Internal.ChoiceBranchMedia(gameObject);
                brighten = new Internal.ChoiceBrightenEffect();
                narration = new Internal.ChoiceNarrationSequencer();

                // Activating runs OnEnable, which re-caches the element references that SetupUI
                // uses next. It also undoes the deactivation done by a previous fade-out that was
                // just completed above.
                gameObject.SetActive(true);

                // Setup UI
                SetupUI();
                // Escape only skips narration, and only while the narration object reports
                // IsNarrating.
                RegisterEscapeHandler();

                // Load video and voices
                await UniTaskBridge.Track(media.Load(currentStep, currentBranches, imageDisplay, loadingText), $"ChoiceBranchUI:LoadMedia:{currentStep.Name}");
                // Zones are laid out only after the media has loaded, because layout reads
                // MediaAspect and LoadedTexture, which the loader sets.
                PositionChoiceZones();

                await UniTaskBridge.Track(choiceAudio.Load(currentBranches), $"ChoiceBranchUI:LoadAudio:{currentStep.Name}");

                // Show UI with fade in
                await FadeIn();
                // Narration gets the zones and the content container; clicks count only once the
                // narration object reports IsSelectable.
                await UniTaskBridge.Track(narration.RunNarration(choiceAudio, choiceZones, contentContainer), $"ChoiceBranchUI:RunNarration:{currentStep.Name}");

                // Wait for player selection
                BranchOption selected = await UniTaskBridge.Track(selectionCompletion.Task, $"ChoiceBranchUI:WaitForSelection:{currentStep.Name}");

                // Play selection animation
                await UniTaskBridge.Track(PlaySelectionAnimation(selected), $"ChoiceBranchUI:PlaySelectionAnimation:{currentStep.Name}");

                // At this point the fade-out tween has only been started; the teardown in its
                // OnComplete runs after ShowChoice has returned.
                return selected;
            }
            catch (Exception ex)
            {
                // Any throw ends here, including the media loader's exception when no image can be
                // produced. Hide tears down whatever was built, and null tells the caller the
                // choice failed.
                Debug.LogError($"[ChoiceBranchUI] ShowChoice failed for step '{step.Name}': {ex.Message}\n{ex.StackTrace}");
                Hide();
                return null;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // References are refreshed on every enable, so the SetActive(true) in ShowChoice
            // leaves them current before SetupUI runs.
            CacheReferences();
        }

        void CacheReferences()
        {
            root = GetComponent<UIDocument>().rootVisualElement;

            contentContainer = root.Q<VisualElement>("content-container");
            mediaContainer = root.Q<VisualElement>("media-container");
            imageFrame = root.Q<VisualElement>("image-frame");
            imageDisplay = root.Q<VisualElement>("image-display");
            buttonsOverlay = root.Q<VisualElement>("buttons-overlay");
            loadingContainer = root.Q<VisualElement>("loading-container");
            loadingSpinner = root.Q<VisualElement>("loading-spinner");
            loadingText = root.Q<Label>("loading-text");
        }

        void SetupUI()
        {
            // Removes the previous choice's zones along with their click and hover callbacks.
            buttonsOverlay.Clear();
            choiceZones.Clear();

            // Reset state (prevents flash of stale image from previous encounter)
            imageFrame.style.width = StyleKeyword.Null;
            imageFrame.style.height = StyleKeyword.Null;
            imageDisplay.style.backgroundImage = (Texture2D)null;

            // Root opacity must be restored because the last fade-out drove it to zero; the media
            // container starts hidden until FadeIn.
            contentContainer.style.opacity = 1;
            mediaContainer.style.opacity = 0;
            root.style.opacity = 1;

            // While loading, the spinner shows and the buttons overlay is hidden.
            ShowLoading(true);
        }

        void ShowLoading(bool show)
        {
            loadingContainer.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            buttonsOverlay.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;

            if (show) StartSpinnerAnimation();
            else StopSpinnerAnimation();
        }

        void StartSpinnerAnimation()
        {
            spinnerTween?.Kill();

            // Tweens a value from 0 to 360 degrees over one second and writes it as the spinner's
            // rotation; infinite Restart loops with linear easing give a steady spin.
            spinnerTween = DOTween.To(
                    () => 0f,
                    x => loadingSpinner.style.rotate = new Rotate(x),
                    360f, 1f)
                .SetLoops(-1, LoopType.Restart)
                .SetEase(Ease.Linear);
        }

        void StopSpinnerAnimation()
        {
            spinnerTween?.Kill();
        }

        async UniTask FadeIn()
        {
            // Swaps the loading view for the buttons overlay, which also stops the spinner.
            ShowLoading(false);

            DOTween.To(() => 0f, v => mediaContainer.style.opacity = v, 1f, Internal.ChoiceBranchConstants.FadeDuration)
                .SetEase(Ease.OutCubic).Kill();

            // Force synchronous visibility.
            mediaContainer.style.opacity = 1f;
        }

        void PositionChoiceZones()
        {
            // Register layout handler only when video constrains the frame aspect (letterbox/pillarbox)
            if (media.MediaAspect > 0)
            {
                // Fits the frame at once, then fits it again whenever the container's layout
                // changes.
                FitImageFrame();
                mediaContainer.RegisterCallback<GeometryChangedEvent>(_ => FitImageFrame());
            }

            // The top share of the image kept for the title; for example, 0.2 puts the overlay's
            // top at 20% and makes it 80% tall.
            float titleFrac = currentBranches.TitleHeightFraction;

            // Buttons fill the image below the title
            buttonsOverlay.style.top = Length.Percent(titleFrac * 100f);
            buttonsOverlay.style.height = Length.Percent((1f - titleFrac) * 100f);

            // Create brighten overlay (prepended first = below all zones)
            if (media.LoadedTexture != null)
            {
                // Built before any zone is added, so the effect lies beneath all zones in the
                // overlay.
                brighten.Create(media.LoadedTexture, titleFrac, imageFrame, buttonsOverlay);
            }

            int optionCount = currentBranches.Options.Count;

            // Tight feather for choice zones (hard edges between zones)
            Texture2D featherSprite = ImageProcessingUtils.GetFeatherTexture(
                128, 64, 0.04f, 0.04f);

            // Create a zone for each option
            for (int i = 0; i < optionCount; i++)
            {
                // Create zone element
                var zoneElement = new VisualElement();
                // The feather texture is the zone's background image, and SetZoneTint later
                // changes its tint when a choice is made.
                zoneElement.AddToClassList("choice-zone");
                zoneElement.style.backgroundImage = new StyleBackground(featherSprite);

                // Store option reference in closure
                var option = currentBranches.Options[i];

                // Register click handler
                zoneElement.RegisterCallback<ClickEvent>(evt => OnChoiceSelected(option));

                // Register hover handlers for narrator switching
                int zoneIdx = i;
                // Uses zoneIdx, a per-iteration copy of i; a for loop's variable is shared by
                // every closure and would read as optionCount once the loop ends.
                zoneElement.RegisterCallback<MouseEnterEvent>(_ => narration.OnZoneMouseEnter(zoneIdx, choiceZones));
                zoneElement.RegisterCallback<MouseLeaveEvent>(_ => narration.OnZoneMouseLeave());

                // Add to overlay and track
                buttonsOverlay.Add(zoneElement);
                // Zones are added in option order, which keeps choiceZones indices aligned with
                // Options.
                choiceZones.Add(zoneElement);
            }
        }

        void FitImageFrame()
        {
            // Resolved sizes are zero before the first layout pass; the method then returns and
            // waits for a later GeometryChangedEvent.
            float cw = mediaContainer.resolvedStyle.width;
            float ch = mediaContainer.resolvedStyle.height;
            if (cw <= 0 || ch <= 0 || media.MediaAspect <= 0) return;

            // Media wider than the container fills the width, otherwise it fills the height. A
            // 1000x1000 container with 16:9 media (about 1.78) gives 1000x562.5, and a 2000x800
            // container (2.5) gives about 1422x800.
            float cardAspect = cw / ch;
            float fw, fh;
            if (media.MediaAspect > cardAspect)
            {
                fw = cw; fh = cw / media.MediaAspect;
            }
            else
            {
                fh = ch; fw = ch * media.MediaAspect;
            }
            imageFrame.style.width = fw;
            imageFrame.style.height = fh;
        }

        // =========================================================================
        // ESCAPE HANDLER
        // =========================================================================

        void RegisterEscapeHandler()
        {
            // Registered with this as owner, so UnregisterEscapeHandler can remove the handler by
            // owner alone.
            EscapeHandler.Register(
                EscapeHandler.Priority.CHOICE_NARRATION,
                () => narration.IsNarrating,
                OnEscapePressed,
                owner: this);
        }

        void UnregisterEscapeHandler()
        {
            EscapeHandler.Unregister(this);
        }

        void OnEscapePressed()
        {
            narration.SkipNarration(choiceAudio);
        }

        // =========================================================================
        // SELECTION ANIMATION
        // =========================================================================

        async UniTask PlaySelectionAnimation(BranchOption selected)
        {
            // Stop idle pulse immediately so selected doesn't keep throbbing
            narration.StopIdlePulse();

            // Play selection sound or click SFX
            if (choiceSelectSound != null)
                Singleton<AudioManager>.Obj?.Sources?.PlayOneShot(AudioSourceType.OneShot, choiceSelectSound);
            else
                UI.ButtonFX.ButtonFXCore.PlayClickSound(UI.ButtonFX.ButtonFXConfig.Default);

            // Because zones were created in option order, this index is also the selected zone's
            // index.
            int selectedIndex = currentBranches.Options.IndexOf(selected);

            // Selected zone: clear all tint (fresh look, no leftover dark/idle tint)
            // Non-selected zones: heavy darken
            for (int i = 0; i < choiceZones.Count; i++)
            {
                // The selected zone loses all tint while every other zone is heavily darkened.
                var color = i == selectedIndex
                    ? Internal.ChoiceBranchConstants.ClearTint
                    : Internal.ChoiceBranchConstants.HeavyDarkTint;
                Internal.ChoiceBranchConstants.SetZoneTint(choiceZones[i], color);
            }

            // Pulse the brighten effect on the selected zone
            await brighten.PulseForSelection(selectedIndex, choiceZones.Count, currentBranches.TitleHeightFraction);

            // Death sequence: preemptively black out before fading to transparent,
            // so the room behind is black while the UI fades away.
            if (selected.Events?.FirstOrDefault()?.EventType == AIGameEventType.CharacterDeath)
                Singleton<FullscreenFader>.Obj.SetBlack();

            // Fade root to transparent
            fadeOutTween = DOTween.To(() => 1f, v => root.style.opacity = v, 0f, Internal.ChoiceBranchConstants.FadeDuration)
                .SetEase(Ease.InQuad)
                .OnComplete(() =>
                {
                    // Runs when the fade finishes, or at once when the next ShowChoice completes
                    // the tween early.
                    UnregisterEscapeHandler();
                    choiceAudio.StopAll();
                    choiceAudio.Cleanup();
                    Hide();
                });
        }

        // =========================================================================
        // EVENT HANDLERS
        // =========================================================================

        void OnChoiceSelected(BranchOption option)
        {
            // Guard against clicks during narration, idle pulse, or animation
            if (!narration.IsSelectable) return;

            // Locking before completing means a second click fails IsSelectable; TrySetResult
            // would also ignore any later result.
            narration.LockSelection();

            Debug.Log($"[ChoiceBranchUI] Player selected: {option.Name}");
            // Completing the source resumes ShowChoice, which then plays the selection animation.
            selectionCompletion?.TrySetResult(option);
        }

        // =========================================================================
        // CLEANUP
        // =========================================================================

        void Hide()
        {
            // Every helper is null-checked because Hide can run before the first ShowChoice has
            // built them.
            narration?.Cleanup();
            StopSpinnerAnimation();
            choiceAudio?.StopAll();
            UnregisterEscapeHandler();

            media?.Cleanup();
            brighten?.Cleanup();

            // Reset opacity for next use (OnDisable may not fire if parent is inactive)
            if (mediaContainer != null) mediaContainer.style.opacity = 1;
            if (root != null) root.style.opacity = 1;

            // Deactivating triggers OnDisable, which stops the idle pulse and the spinner.
            gameObject.SetActive(false);
            // Clearing the step and branches leaves nothing from this choice for the next
            // ShowChoice.
            currentStep = null;
            currentBranches = null;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Stops the idle pulse on any deactivation, not only through Hide.
            narration?.StopIdlePulse();
            StopSpinnerAnimation();
        }

        // =========================================================================
        // TEST
        // =========================================================================

        protected override void OnTesting()
        {
            // Single, test step with 3 branches
            var testStep = new AIStep
            {
                Name = "the_crossroads",
                Description = "The party reaches a fork in the enchanted forest.",
                Branches = new StepBranches
                {
                    StepName = "the_crossroads",
                    Type = BranchType.Explicit,
                    ChoicePrompt = "Which path do you take?",
                    Options = new List<BranchOption>
                    {
                        new BranchOption { Name = "dark_cave", Description = "Enter the dark cave", PanelDescription = "A shadowy cave entrance with glowing crystals" },
                        new BranchOption { Name = "sunlit_bridge", Description = "Cross the sunlit bridge", PanelDescription = "A golden bridge arching over a misty ravine" },
                        new BranchOption { Name = "hidden_passage", Description = "Take the hidden passage", PanelDescription = "A narrow path concealed behind a waterfall" }
                    }
                }
            };
            // Forget starts the async test without awaiting it.
            RunTestChoice(testStep).Forget();
        }

        async UniTaskVoid RunTestChoice(AIStep step)
        {
            // Waits until AIManager reports ready before showing the choice.
            await AIManager.Init.WaitIfNotReady();
            Debug.Log("[ChoiceBranchUI] AI ready, showing test choice");
            var selected = await ShowChoice(step);
            Debug.Log($"[ChoiceBranchUI] Test selection: {selected?.Name} - {selected?.Description}");
        }
    }
}
