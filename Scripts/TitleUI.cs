using System.Collections.Generic;
using System;
using System.Threading;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using TMPro;
using Backend;
using UnityEngine.Events;
using Utils;
using LanriNia;
using DraveVex;
using DraveVex.Internal;
using DG.Tweening;
using PelnoRo;
using UI;
using Analytics;
using UI.NewUI.GenerationQueue;
using UI.NewUI.GenerationQueue.Bubble;
using Random = UnityEngine.Random;

/// <summary>
/// Title screen shown between a story's generation and actually showing the story.
///
/// <para>Extends <see cref="Singleton{TitleUI}"/>; shows the game's cover video, cover image or title text,
/// a loading bar and the theme music, and waits for the player to start.</para>
/// </summary>
public class TitleUI : Singleton<TitleUI>
{
    public Button StartButton;
    public Button ReplayThemeButton;
    public GameObject LoadingText;
    public TextMeshProUGUI TitleText;
    public GameObject TitleContainer;
    public TextMeshProUGUI LoadingStatusText;
    public Image CoverImage;
    public VideoPlayer CoverVideo;

    /// <summary>
    /// Async callback triggered before the title screen is displayed.
    /// Returns a UniTask for async subscriber tracking.
    /// </summary>
    public static Func<UniTask> BeforeTitleShownEvent;

    /// <summary>
    /// Callback triggered when the title screen is shown and ready (past awake, but might still be loading)
    /// </summary>
    public static Action TitleShownEvent;

    private Slider loadingBar;
    private CancellationTokenSource simulatedProgressCts;
    /// <summary>The simulated bar starts here.</summary>
    private const float SimulatedStartProgress = 0.5f;
    /// <summary>The simulated bar parks here and holds until <see cref="Finish"/>.</summary>
    private const float SimulatedMaxProgress = 0.99f;
    /// <summary>How long the simulated ramp takes to reach the cap.</summary>
    private const float SimulatedDurationSeconds = 90f;
    private UniTaskCompletionSource<object> titleCompletionSource;
    private static readonly float MaxMusicVolume = 0.5f;
    private static readonly float CrossFadeDuration = 1f;
    private static readonly float ReplayButtonFadeDuration = 0.5f;
    private UniTaskCompletionSource titleSetupSource;
    private UniTaskCompletionSource loadingBarReady;
    private AIGameDefinition currentGame;
    private bool isThemePlaying = false;
    private bool wasSkipTitleEnabled = false;
    private bool hasStartedBackgroundMusic = false;
    public bool HasStartedBackgroundMusic => hasStartedBackgroundMusic;
    public bool IsTitleFlowActive => titleCompletionSource != null;

    private bool isPreviewMode = false;
    private TrackedGeneration previewGen;

    /// <summary>True while the title flow is previewing <paramref name="gen"/>.</summary>
    public bool IsPreviewingGen(TrackedGeneration gen) => isPreviewMode && ReferenceEquals(previewGen, gen) && IsTitleFlowActive;

    /// <summary>Same as <see cref="IsPreviewingGen"/> but keyed by the saved game id instead of the tracked generation.</summary>
    public bool IsPreviewingGame(string gameId)
    {
        if (!isPreviewMode || !IsTitleFlowActive || !TextUtils.IsSet(gameId)) { return false; }
        return previewGen?.GameId == gameId;
    }

    private AudioClip CurrentThemeMusic => previewGen?.ThemeMusic ?? Singleton<AudioManager>.Obj.Generation.CurrentThemeMusic;
    public bool IsPreviewActive => isPreviewMode && IsTitleFlowActive && BackToForgeButton.gameObject.activeSelf;
    public Button BackToForgeButton;
    protected override void Awake()
    {
        Singleton<TitleUI>.Obj = this;

        BackToForgeButton.onClick.AddListener(ExitPreview);
        BackToForgeButton.gameObject.SetActive(false);
    }

    public void SetLoadingStatus(string status)
    {
        if (LoadingStatusText != null)
        {
            LoadingStatusText.text = status;
        }
    }


    /// <summary>
    /// Shows the title screen with story information
    /// </summary>
    /// <param name="game">Game definition</param>
    public async UniTask ShowTitle(AIGameDefinition game)
    {
        currentGame = game;
        // A new completion source per call makes IsTitleFlowActive true from here on, so Update
        // and the delayed theme start treat the title as live even during the pre-title await.
        titleCompletionSource = new UniTaskCompletionSource<object>();
        titleSetupSource = new UniTaskCompletionSource();
        loadingBarReady = new UniTaskCompletionSource();
        hasStartedBackgroundMusic = false;
        // Snapshot of SkipTitle taken at entry; Update only reacts when the setting flips from off
        // to on while the title is up, not when it was already on.
        wasSkipTitleEnabled = GameConfig.Obj.SkipTitle;
        // Captured before any await because Finish() nulls titleCompletionSource; awaiting the
        // field later would miss a Finish() that runs while the fade or video prepare is pending.
        UniTask<object> completionTask = titleCompletionSource.Task; // Local reference; Finish() clears the field

        // Pre-title subscribers get a chance to do work before we fade to black and show the title.
        if (BeforeTitleShownEvent != null)
        {
            await BeforeTitleShownEvent();
        }

        await FullscreenFader.Obj.FadeToBlack();
        MobileUtils.ForceLandscape();

        // Actually show the gameobject (we need the fade period before enabling since we need to wait a single frame after setting it active)
        this.gameObject.SetActive(true);
        SpeechBubbleManagerUI.Obj?.Clear();
        CompanionManager.Obj?.Avatar?.InterruptSpeech();
        GenerationBubbleWidgetUI.RefreshVisibility();
        PlayerSpeechUI.Obj?.Hide();

        // Set initial state
        SetState(TitleDialogState.Loading);

        // Start simulated progress immediately.
        if (loadingBar == null)
        {
            loadingBar = LoadingText.GetComponentInChildren<Slider>();
        }
        loadingBar.value = SimulatedStartProgress;
        // Releases UpdateLoadingStatusFromJobProcessor, which waits on this so status text never
        // lands before the bar is found and reset.
        loadingBarReady?.TrySetResult();
        // The ramp starts before the cover video is prepared, so the bar moves even if preparing
        // takes a while.
        RunSimulatedProgress().Forget();

        // Show/hide title vs cover image.
        // True video support is TitleMode == Video and a stored cover video path; otherwise the title
        // falls back to a static cover image.
        bool hasVideoMode = GameConfig.Obj.TitleMode == TitleMediaMode.Video
            && CoverVideo != null
            && TextUtils.IsSet(game.CoverVideoPath);
        // The title text shows only when there is neither a usable video mode nor a cover image; a
        // video that later fails to prepare still leaves the title hidden.
        bool showTitle = !hasVideoMode && game.CoverImage == null;
        if (TitleContainer != null)
        {
            TitleContainer.SetActive(showTitle);
        }
        else
        {
            TitleText.gameObject.SetActive(showTitle);
        }
        if (showTitle)
        {
            TitleText.text = game.StoryBrief.StoryTitle;
        }

        // Show cover video, cover image, or neither.
        if (hasVideoMode)
        {
            // Hide image, show video
            CoverImage.gameObject.SetActive(false);
            CoverVideo.gameObject.SetActive(true);
            // Prepare failure hides the video object rather than falling back to the cover image.
            bool prepared = await CoverVideo.SetupAndPrepareAsync(DreamFile.GetLocalPath(game.CoverVideoPath), loop: true);
            if (prepared)
            {
                CoverVideo.Play();
            }
            else
            {
                CoverVideo.gameObject.SetActive(false);
            }
        }
        else if (game.CoverImage != null)
        {
            // Hide video, show image
            CoverImage.gameObject.SetActive(true);
            UIUtil.SetupImageWithTexture(CoverImage, game.CoverImage?.ToTexture2D());
            if (CoverVideo != null) CoverVideo.gameObject.SetActive(false);
        }
        else
        {
            // Hide both
            CoverImage.gameObject.SetActive(false);
            if (CoverVideo != null) CoverVideo.gameObject.SetActive(false);
        }

        TitleShownEvent?.Invoke();

        StartButton.onClick.RemoveAllListeners();
        StartButton.onClick.AddListener(Go);

        if (isPreviewMode)
        {
            // In preview the Start button stays hidden; the game starts automatically once the
            // generation completes, and only the loading indicator tracks completion.
            LoadingText.SetActive(previewGen?.IsComplete != true);
            StartButton.gameObject.SetActive(false);
            BackToForgeButton.gameObject.SetActive(true);

            // If the generation completed before the title was shown, auto-start the post-title pipeline now.
            if (previewGen?.IsComplete == true)
            {
                AutoStartPipelineFromPreview();
            }
        }
        else
        {
            BackToForgeButton.gameObject.SetActive(false);
        }

        if (ReplayThemeButton != null)
        {
            ReplayThemeButton.gameObject.SetActive(false);
            ReplayThemeButton.onClick.RemoveAllListeners();
            ReplayThemeButton.onClick.AddListener(OnReplayThemeClicked);
        }

        // WaitTillCompletion waits on this so it cannot switch to WaitingForClick before the Start
        // listener and preview buttons are configured.
        titleSetupSource?.TrySetResult();

        // Hide loading overlay once the frame rate has settled
        await UniTaskUtils.WaitForStableFrameRate(stableFrameThreshold: 0.022f, stableFrameCount: 10, maxWaitTime: 6f);
        FullscreenFader.Obj.HideLoadingOverlay();
        FullscreenFader.Obj.FadeInView().Forget();

        // Start playing theme song with a small delay
        StartThemeMusicDelayed().Forget();

        // Wait for user to click Start button or explicit code calling Finish()
        await completionTask;
    }

    private void Update()
    {
        if (titleCompletionSource != null)
        {
            // Handle intro state transitions
            if (!wasSkipTitleEnabled && GameConfig.Obj.SkipTitle)
            {
                StopTitleSequence();
            }
        }

        // Check if theme song finished playing
        if (isThemePlaying && !Singleton<AudioManager>.Obj.Sources.IsPlaying(AudioSourceType.ThemeSong))
        {
            OnThemeSongCompleted();
        }
    }

    private void OnThemeSongCompleted()
    {
        isThemePlaying = false;
        CrossfadeToBackgroundMusic();

        // Show replay button when theme song completes naturally (title screen still active)
        if (titleCompletionSource != null)
        {
            ShowReplayButton();
        }
    }

    private void CrossfadeToBackgroundMusic()
    {
        // Fades the theme only if it is still playing; when called after natural completion there
        // is nothing to fade.
        if (isThemePlaying)
        {
            Singleton<AudioManager>.Obj.Sources.FadeOut(AudioSourceType.ThemeSong, CrossFadeDuration);
        }
        isThemePlaying = false;

        var backgroundMusic = Singleton<AudioManager>.Obj.Generation.CurrentBackgroundMusic;
        // Does not restart music that is already playing, so repeated calls (Go, skip, exit) do
        // not stack fades.
        if (backgroundMusic != null && !Singleton<AudioManager>.Obj.Sources.IsPlaying(AudioSourceType.BackgroundMusic))
        {
            Singleton<AudioManager>.Obj.Sources.FadeIn(AudioSourceType.BackgroundMusic, backgroundMusic, MaxMusicVolume, CrossFadeDuration);
        }

        hasStartedBackgroundMusic = true;
    }

    private void ShowReplayButton()
    {
        if (ReplayThemeButton == null || CurrentThemeMusic == null) return;
        ReplayThemeButton.gameObject.FadeIn(duration: ReplayButtonFadeDuration, showInstantly: true).Forget();
    }

    private void HideReplayButton()
    {
        if (ReplayThemeButton == null || !ReplayThemeButton.gameObject.activeSelf) return;
        ReplayThemeButton.gameObject.FadeOut(false, ReplayButtonFadeDuration).Forget();
    }

    private void OnReplayThemeClicked()
    {
        // Ignored while the theme is playing so the clip is not restarted over itself.
        if (isThemePlaying) return;
        var themeClip = CurrentThemeMusic;
        if (themeClip == null) return;

        HideReplayButton();
        Singleton<AudioManager>.Obj.Sources.FadeOut(AudioSourceType.BackgroundMusic, CrossFadeDuration);
        Singleton<AudioManager>.Obj.Sources.Play(AudioSourceType.ThemeSong, themeClip).Forget();
        isThemePlaying = true;
    }

    private async UniTaskVoid StartThemeMusicDelayed()
    {
        // Small delay to ensure clean transition
        await UniTask.Delay(TimeSpan.FromSeconds(0.6f));

        // The title may have been dismissed during the delay
        if (titleCompletionSource == null) return;

        // If there's no theme music, just crossfade to background music
        var themeClip = CurrentThemeMusic;
        if (themeClip == null)
        {
            CrossfadeToBackgroundMusic();
            return;
        }

        // Start theme song - no need for full fade out first since we're coming from black
        Singleton<AudioManager>.Obj.Sources.Play(AudioSourceType.ThemeSong, themeClip).Forget();
        isThemePlaying = true;
    }

    /// <summary>
    /// Stop the title sequence when skipping the title gets switched on while it's active
    /// </summary>
    private void StopTitleSequence()
    {
        if (ReplayThemeButton != null)
        {
            ReplayThemeButton.gameObject.SetActive(false);
        }

        CrossfadeToBackgroundMusic();
        StopTitleSequenceAsync().Forget();
    }

    private async UniTaskVoid StopTitleSequenceAsync()
    {
        await FullscreenFader.Obj.FadeToBlack();
        Finish();
    }

    /// <summary>
    /// Action when player starts
    /// </summary>
    private void Go()
    {
        Analytics.AnalyticsService.LogGameplaySessionStart(currentGame?.GameId, currentGame?.StoryBrief?.StoryTitle);
        StartButton.gameObject.SetActive(false);
        if (ReplayThemeButton != null)
        {
            ReplayThemeButton.gameObject.SetActive(false);
        }
        BackToForgeButton.gameObject.SetActive(false);

        // Crossfade to background music
        CrossfadeToBackgroundMusic();

        GoAsync().Forget();
    }

    private async UniTaskVoid GoAsync()
    {
        await FullscreenFader.Obj.FadeToBlack();
        Finish();
    }

    /// <summary>
    /// Done with title stuff
    /// </summary>
    public void Finish()
    {
        // Drops a toast deferred for this title so it cannot fire on a later title's
        // WaitingForClick.
        pendingReadyToast = null;
        simulatedProgressCts?.Cancel();

        // Stop video playback and release cover resources
        if (CoverVideo != null && CoverVideo.isPlaying)
        {
            CoverVideo.Stop();
        }
        // Checks the AudioManager for null since Finish can run during teardown.
        if (isThemePlaying && Singleton<AudioManager>.Obj != null)
        {
            Singleton<AudioManager>.Obj.Sources.Stop(AudioSourceType.ThemeSong);
            isThemePlaying = false;
        }

        // Release the decoded cover image once the title is dismissed.
        if (currentGame?.CoverImage != null)
        {
            // Dropping the reference lets the decoded image be freed; a later ShowTitle for the
            // same definition shows the title text instead.
            currentGame.CoverImage = null;
        }
        if (CoverVideo != null)
        {
            CoverVideo.Stop();
            CoverVideo.ClearRenderTexture();
            CoverVideo.url = null;
        }

        // Completes the awaited ShowTitle; TrySetResult makes a second Finish call harmless.
        titleCompletionSource?.TrySetResult(null);
        titleCompletionSource = null;
        titleSetupSource?.TrySetResult();
        titleSetupSource = null;

        if (isPreviewMode)
        {
            CleanupPreview();
        }
    }

    public void SetState(TitleDialogState state)
    {
        // Any state other than Loading stops the ramp, leaving the bar at its current value.
        if (state is not TitleDialogState.Loading)
        {
            simulatedProgressCts?.Cancel();
        }

        LoadingText.SetActive(state == TitleDialogState.Loading);
        StartButton.gameObject.SetActive(state == TitleDialogState.WaitingForClick);
        if (state == TitleDialogState.WaitingForClick)
        {
            // Toasts deferred while loading run exactly when the Start button appears.
            FlushPendingReadyToast();
        }
    }

    /// <summary>True while the title flow for <paramref name="gameId"/> is active and the
    /// <see cref="StartButton"/> isn't shown yet.</summary>
    public bool IsAwaitingPlayFor(string gameId) =>
        IsTitleFlowActive && !StartButton.gameObject.activeSelf && currentGame != null && currentGame.GameId == gameId;

    private Action pendingReadyToast;

    /// <summary>Runs <paramref name="show"/> right away if the Start button is showing, otherwise the moment the
    /// title switches to waiting for a click.</summary>
    public void DeferReadyToast(Action show)
    {
        if (show == null) return;
        if (StartButton.gameObject.activeSelf) { show(); return; }
        // Only the latest deferred toast is kept; an earlier pending one is replaced.
        pendingReadyToast = show;
    }

    private void FlushPendingReadyToast()
    {
        Action toShow = pendingReadyToast;
        pendingReadyToast = null;
        if (toShow == null) return;
        toShow();
    }

    public async UniTask ShowTitlePreview(AIGameDefinition previewDef, TrackedGeneration gen)
    {
        isPreviewMode = true;
        previewGen = gen;
        // Subscribed before ShowTitle so readiness during the fade or video prepare still triggers
        // auto-start; CleanupPreview unsubscribes.
        GenerationTracker.OnGameReady += OnGameReadyDuringPreview;

        gen.Textures.TryGetValue("CoverImageReady", out var cardTex);
        if (UISpriteRestyler.Obj != null)
        {
            UISpriteRestyler.Obj.Restyle(cardTex, AISwitchboard.Obj.UIRestylerGenerator, gen.GameId).Forget();
        }

        GamePersistenceClient.AcknowledgeGame(gen.GameId).Forget();

        await ShowTitle(previewDef);
    }

    private void OnGameReadyDuringPreview(TrackedGeneration gen)
    {
        // Ignores readiness of other generations and events arriving after the preview ended.
        if (!isPreviewMode || !ReferenceEquals(gen, previewGen)) return;
        AutoStartPipelineFromPreview();
    }

    private void AutoStartPipelineFromPreview()
    {
        BackToForgeButton.gameObject.SetActive(false);
        // Values are copied before CleanupPreview clears previewGen.
        string gameId = previewGen?.GameId;
        string jobId = previewGen?.JobId;
        AIGameDefinition cachedDef = previewGen?.CachedGameDef;
        CleanupPreview();
        PlayFromPreview(gameId, jobId, cachedDef).Forget();
    }

    private async UniTaskVoid PlayFromPreview(string gameId, string jobId, AIGameDefinition cachedDef)
    {
        if (jobId != null)
        {
            GenerationTracker.Remove(jobId);
            GenerationBubbleWidgetUI.RemoveBubble(jobId);
        }
        GamePersistenceClient.AcknowledgeGame(gameId).Forget();

        // Falls back to loading the saved definition when no cached one exists; a null result
        // starts nothing.
        AIGameDefinition def = cachedDef ?? await GamePersistenceClient.LoadGameDefinition(gameId);
        if (def != null)
        {
            SaveGameManager.PlayGame(def);
        }
    }

    /// <summary>
    /// Exits the title preview back to the forge.
    /// </summary>
    public async void ExitPreview()
    {
        // Guards against repeat clicks and calls after the preview already auto-started.
        if (!isPreviewMode) return;
        BackToForgeButton.gameObject.SetActive(false);
        CleanupPreview();
        CrossfadeToBackgroundMusic();

        await FullscreenFader.Obj.FadeToBlack();

        Finish();
        // Unlike Go, exiting also hides this screen itself because no game follows.
        this.gameObject.SetActive(false);
        GenerationBubbleWidgetUI.RefreshVisibility();
        CompanionUI.Obj?.RestoreFromPausedConjuring();
        await FullscreenFader.Obj.FadeInView();
    }

    private void CleanupPreview()
    {
        isPreviewMode = false;
        GenerationTracker.OnGameReady -= OnGameReadyDuringPreview;
        previewGen = null;
    }

    public async UniTask WaitTillCompletion()
    {
        // Wait for loading setup to complete before allowing title display
        if (titleSetupSource != null)
        {
            await titleSetupSource.Task;
        }

        // Only a title still pending moves to WaitingForClick; a title already finished is left
        // alone.
        if (titleCompletionSource?.Task.Status == UniTaskStatus.Pending)
        {
            SetState(TitleDialogState.WaitingForClick);

            // Hide preview buttons
            BackToForgeButton.gameObject.SetActive(false);
        }

        if (titleCompletionSource != null)
        {
            await titleCompletionSource.Task;
        }
    }

    public async UniTask UpdateLoadingStatusFromJobProcessor(VisualJobProcessor jobProcessor)
    {
        // Wait for loading bar setup to complete
        if (loadingBarReady != null)
        {
            await loadingBarReady.Task;
        }

        // Keeps polling until at least one visual has started and all started visuals are
        // generated; loops forever if none ever start.
        while (jobProcessor.TotalVisualsStarted == 0 || jobProcessor.GeneratedObjects.Count < jobProcessor.TotalVisualsStarted)
        {
            // Check if we have any images that have gone through
            if (jobProcessor.TotalVisualsStarted > 0)
            {
                // Update the status text
                SetLoadingStatus($"{jobProcessor.GeneratedObjects.Count}/{jobProcessor.TotalVisualsStarted} complete - {jobProcessor.LastStartedVisualName}");
            }

            await UniTask.Delay(200);
        }
    }

    /// <summary>
    /// Status-text-only update (no progress-bar semantics); the value is ignored.
    /// </summary>
    public void SetLoadingProgress(float value, string status)
    {
        SetLoadingStatus(status);
    }

    /// <summary>
    /// Ramps the loading bar from <see cref="SimulatedStartProgress"/> up to <see cref="SimulatedMaxProgress"/>.
    /// Cancelled by <see cref="Finish"/> or by leaving the loading state.
    /// </summary>
    private async UniTaskVoid RunSimulatedProgress()
    {
        simulatedProgressCts?.Cancel();
        simulatedProgressCts = new CancellationTokenSource();
        var token = simulatedProgressCts.Token;

        if (loadingBar == null)
        {
            loadingBar = LoadingText.GetComponentInChildren<Slider>();
        }
        if (loadingBar == null) return;

        const float tickSeconds = 0.2f;
        float elapsed = 0f;

        // Decelerate toward the cap: fast at first (the user sees the bar move), slowing down
        // as it approaches.
        while (elapsed < SimulatedDurationSeconds)
        {
            // Real-time delay so a paused time scale does not freeze the bar; returns quietly on
            // cancellation.
            if (await UniTask.Delay(TimeSpan.FromSeconds(tickSeconds), ignoreTimeScale: true, cancellationToken: token).SuppressCancellationThrow())
            {
                return;
            }

            elapsed += tickSeconds;
            // Over 90 s in 0.2 s ticks, 450 steps; after 45 s t is 0.5, eased 0.75, bar about 0.5
            // + 0.49 × 0.75 ≈ 0.87.
            float t = elapsed / SimulatedDurationSeconds;
            // Quadratic ease-out: 1 - (1 - t)^2.
            float tEased = 1f - (1f - t) * (1f - t);
            loadingBar.value = Mathf.Lerp(SimulatedStartProgress, SimulatedMaxProgress, tEased);
        }

        // Hold at the cap until Finish() runs.
        loadingBar.value = SimulatedMaxProgress;
    }
}
