/*
 * Drives the app from launch to gameplay and back. Awake wires the event handlers, and when the AI
 * layer reports ready, StartFlow picks a startup path: batch run, deep-linked game id, last game,
 * last or random prompt, or the companion Forge. Most paths reach StartGame, which either starts a
 * backend generation or, through DoStartGame, runs audio, cover, visual jobs and game generation
 * concurrently, then builds the room and hands it to ShowRoom. The fields isActivelyGenerating,
 * activeJobProcessor, activeCommentary and slowGenCancel are shared by that pipeline, its failure
 * catch and CleanupFailedGeneration. Leaving a game goes through ReturnToForge or ReplayGame,
 * which fade to black, notify the companion and flush memory; ReturnToForge does nothing while a
 * replay is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanriNia;
using DraveVex.Internal;
using AILib;
using Analytics;
using Backend;
using PelnoRo.Models;
using PelnoRo.Shared;
using Cysharp.Threading.Tasks;
using Feedback;
using GameAnalyticsSDK;
using InspirationBar;
using UI;
using UI.NewUI;
using UI.NewUI.GenerationQueue;
using UI.Internal.RecentGames;
using Utils;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Global game flow controller that orchestrates initialization, state transitions, and cleanup.
/// Handles event subscription management.
/// </summary>
public class GlobalControl : MonoBehaviour, ISubscriber
{
    #region "Interfaces"

    /// <summary>
    /// Unsubscribe actions registered through the subscription tracker.
    /// </summary>
    List<Action> ISubscriber.UnsubscribeActions { get; set; }
    #endregion

    #region "Object References"
    [SerializeField]
    public CompanionManager CompanionManager;
    [SerializeField]
    public Canvas TopCanvas;
    [SerializeField]
    public Canvas DevCanvas;
    #endregion

    #region "Initialization and Teardown"

    /// <summary>
    /// Prompt of the latest DoStartGame call that passed the duplicate and limit checks; the retry
    /// subscription in Awake restarts generation with it.
    /// </summary>
    private GamePrompt prompt;
    /// <summary>
    /// True when DoStartGame got no saved definition and must generate one. It selects the
    /// own/shared completion event and gates the status upload, slow-generation monitor,
    /// commentary, notifications and purchase.
    /// </summary>
    private bool isNewGame;
    /// <summary>
    /// Rejects overlapping DoStartGame calls and is the stop signal polled by audio and cover
    /// generation. It is cleared on success, in every failure path, and at once on the backend
    /// path.
    /// </summary>
    private bool isActivelyGenerating;
    /// <summary>
    /// Processor of the local generation in progress, kept so the failure paths can stop it and
    /// destroy what it produced; nulled once the room is built.
    /// </summary>
    private VisualJobProcessor activeJobProcessor;
    private GenerationCommentary activeCommentary;
    /// <summary>
    /// Token for the slow-generation warning timer; cancelled when generation finishes or is
    /// cleaned up, and replaced each time a new monitor starts.
    /// </summary>
    private CancellationTokenSource slowGenCancel;
    /// <summary>
    /// Set from the start of ReplayGame until its fade and flush are done; while set, ReturnToForge
    /// returns at once.
    /// </summary>
    private bool replayPending;
    /// <summary>
    /// Upper bound on one random-prompt request; each retry in GenerateRandomAndStart gets a fresh
    /// 60 seconds.
    /// </summary>
    private static readonly TimeSpan RandomPromptTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Called when the object is first created.
    /// Used for early initialization tasks like setting up logging.
    /// </summary>
    void Awake()
    {
        // Creates a default prompt so the retry subscription below has something to pass to
        // StartGame even if nothing has been generated yet.
        if (prompt == null)
        {
            prompt = new GamePrompt();
        }
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Debug.unityLogger.logHandler = new CustomLogHandler();
        DebugManager.instance.enableRuntimeUI = false;
        TitleUI.Obj.gameObject.SetActive(false);
        UIInterface.TopCanvas = TopCanvas;
        UIInterface.DevCanvas = DevCanvas;
        TopCanvas.gameObject.SetActive(true);
        // UI dev mode returns before any flow subscription is made, so none of the handlers below
        // exist and the removals in OnDestroy have nothing to detach.
        if (GameConfig.Obj.Mode == StartupMode.UIDev)
        {
            Debug.Log("<color=magenta>[GlobalControl] UI Dev Mode - skipping all game flow initialization</color>");
            GameFlow.ChangeMode(GameModeType.None);
            return;
        }

        // The screen goes black as soon as the fader is ready, now or later, so nothing shows
        // until a flow fades in.
        FullscreenFader.AwakeInit.RunIfOrWhenInitialized(this, FullscreenFader.Obj.SetBlack);
        BasicBackendAuthConnection.LoginSuccessful += OnLoginSuccessful_StartEarlyIntro;

        // This is the only StartFlow(true) call; the intro cover is signalled first, then the
        // startup branch is chosen.
        SubscriptionTracker.Subscribe(this, AIManager.AiReady, () => {
            IntroCoverController.Obj?.SignalSystemReady();
            StartFlow(true);
        });

        SubscriptionTracker.Subscribe(this, GameFlow.GameCompletionEvent, OnGameCompleted);
        SubscriptionTracker.Subscribe(this, GameManager.GameExitEvent, () => ReturnToForge());
        SubscriptionTracker.Subscribe<string>(this, GameManager.ReplayRequestedEvent, ReplayGame);
        // Cleanup runs before the retry because it clears isActivelyGenerating; otherwise
        // DoStartGame would reject the retry as a duplicate. The retry reuses the prompt field of
        // the failed attempt.
        SubscriptionTracker.Subscribe(this, GenerationFailureHandler.RetryRequested, () => { CleanupFailedGeneration(); StartGame(prompt, null).Forget(); });
        SubscriptionTracker.Subscribe(this, GenerationFailureHandler.ReturnToForgeRequested, () => { CleanupFailedGeneration(); ReturnToForge(true, showFeedback: false); });
        // A prompt confirmed in the companion conversation counts as a new-game session start
        // before generation begins.
        SubscriptionTracker.Subscribe<GamePrompt>(this, CompanionManager.GenerationStartedEvent, (p) => {
            AnalyticsService.PendingStartType = SessionStartType.NewGame;
            StartGame(p, null).Forget();
        });
        // These are plain events, not SubscriptionTracker entries, so OnDestroy removes them by
        // hand.
        CompanionUI.OnConjuringCleanup += PauseCommentary;
        CompanionUI.OnConjuringResumed += ResumeCommentary;

        GenerationTracker.OnGameReady += _ => GameAnalytics.NewDesignEvent("game:created");
    }

    void OnDestroy()
    {
        // Tracker subscriptions, including the one added in Start, are released together by
        // UnsubscribeAll.
        BasicBackendAuthConnection.LoginSuccessful -= OnLoginSuccessful_StartEarlyIntro;
        CompanionUI.OnConjuringCleanup -= PauseCommentary;
        CompanionUI.OnConjuringResumed -= ResumeCommentary;
        SubscriptionTracker.UnsubscribeAll(this);
    }
    #endregion

    #region Event Handlers

    /// <summary>
    /// Fires the early intro as soon as login succeeds, so backend setup and logo video
    /// overlap. Skipped when the intro is disabled or a game id is set to be loaded.
    /// </summary>
    private void OnLoginSuccessful_StartEarlyIntro()
    {
        // Both checks mirror StartFlow: with a LoadGameId set, the initial start loads that game
        // directly instead of the companion intro.
        if (GameConfig.Obj.SkipIntro) return;
        if (TextUtils.IsSet(GameConfig.Obj.LoadGameId)) return;

        var covers = IntroCoverController.Obj;
        // Without an intro cover in the scene, login triggers nothing here.
        if (covers == null) return;

        covers.StartEarlyIntro().Forget();
    }

    private void OnGameCompleted()
    {
        GameCompletedUI.Obj.gameObject.SetActive(true);

        // The game may be null; the trace text then keeps only the id, and the elapsed time is
        // formatted as minutes and seconds, e.g. 185 s gives "3m 5s".
        var game = AIGameDefinition.CurrentGame;
        GameAnalytics.NewDesignEvent(isNewGame ? "game:completed:own" : "game:completed:shared");
        // Elapsed time is read once, before the session-end log, and the same value goes to both
        // the notification and the trace upload.
        var elapsed = TimeSpan.FromSeconds(AnalyticsService.CurrentSessionDurationSeconds);
        AnalyticsService.LogGameplaySessionEnd("game_completed");
        SlackNotifier.SendGameCompletedNotification(game, elapsed).Forget();
        GameTraceLog.UploadAsync("game_complete",
            $"{game?.StoryBrief?.StoryTitle} ({AIGameDefinition.CurrentGameId}) - {elapsed:m'm 's's'}").Forget();
    }

    private void ReturnToForge(bool preservePromptForIncompleteRetry = false, bool showFeedback = true)
    {
        if (replayPending) return;

        // These synchronous steps run while the current game and its id still describe the game
        // being left, before the async fade and flush.
        LastPlaythroughSummary.CaptureFromCurrentGame();
        FeedbackUI.RememberPlayedGameId(AIGameDefinition.CurrentGameId);
        GameTraceLog.Stop();
        ReturnToForgeAsync(preservePromptForIncompleteRetry, showFeedback).Forget();
    }

    private async UniTaskVoid ReturnToForgeAsync(bool preservePromptForIncompleteRetry = false, bool showFeedback = true)
    {
        // The failure handler passes showFeedback false, so after a failed generation the feedback
        // form is skipped and the fade starts at once.
        if (showFeedback && FeedbackUI.Obj != null)
        {
            await FeedbackUI.Obj.OpenAsync();
        }

        await FullscreenFader.Obj.FadeToBlack();
        CompanionManager.Obj.OnGameExit(preservePromptForIncompleteRetry);
        await FlushMemory();
        // With initialStart false, every startup branch in StartFlow is skipped, so this hides the
        // cover and re-enters the companion with the pool-grant check.
        StartFlow(false);
    }

    private void ReplayGame(string gameId)
    {
        // The flag is set before Exit so that a ReturnToForge reached while exiting returns early
        // and this path alone continues.
        replayPending = true;
        GameTraceLog.Stop();
        GameManager.Obj.Exit();
        ReplayAfterExitAsync(gameId).Forget();
    }

    private async UniTaskVoid ReplayAfterExitAsync(string gameId)
    {
        // Polls each frame until the game manager has finished exiting before fading.
        await UniTask.WaitUntil(() => !GameManager.Obj.Exiting);
        await FullscreenFader.Obj.FadeToBlack();
        CompanionManager.Obj.OnGameExit();
        await FlushMemory();
        // With Tools null, StartCommentary returns at once and DoStartGame skips the commentary
        // block, so a replay runs without live commentary.
        CompanionManager.Tools = null;
        GameFlow.ChangeMode(GameModeType.LOADING);
        // The flag is cleared only after fade and flush, so a return-to-Forge request arriving in
        // that window is still ignored.
        replayPending = false;
        LoadGameByIdAndStart(gameId).Forget();
    }
    #endregion

    public void Start()
    {
        JsonUtils.EnsureInitialized();
        // A saved game starts with its stored prompt and definition, so DoStartGame treats it as a
        // load rather than a new generation.
        SubscriptionTracker.Subscribe<AIGameDefinition>(this, SaveGameManager.OnPlayGame, game => StartGame(game.Prompt, game).Forget());
    }

    private void StartFlow(bool initialStart)
    {
        // Branches below are checked in order and the first match returns: batch, LoadGameId,
        // PlayLast, GenerateLast, RandomPrompt, then the default companion entry.
        if (initialStart) GameTraceLog.StartBuffering();

        if (!initialStart)
        {
            IntroCoverController.Obj?.Hide();
        }

        if (GameConfig.Obj.DebugOpts.Startup)
            Debug.Log($"<color=#ADD8E6>[Startup]</color> [GlobalControl] StartFlow initialStart={initialStart} Mode={GameConfig.Obj.Mode} LoadGameId='{GameConfig.Obj.LoadGameId}' BatchMode={BatchModeFlags.IsActive} RegenCaptureId='{BatchModeFlags.RegenerateCaptureGameId}'");

        // Start-fresh is applied before any branch, so even the deep-link or PlayLast paths see
        // reset persisted state.
        if (initialStart && GameConfig.Obj.StartFresh)
        {
            CompanionData.ApplyStartFreshToPersistedState();
        }

        if (initialStart && BatchModeFlags.IsActive)
        {
            // The regen-capture restart carries the id to re-capture; load that game
            // instead of starting a fresh companion session. A normal batch run clears any
            // stale save so it always starts from a clean state.
            if (TextUtils.IsSet(BatchModeFlags.RegenerateCaptureGameId))
            {
                var captureId = BatchModeFlags.RegenerateCaptureGameId;
                GameFlow.ChangeMode(GameModeType.LOADING);
                LoadGameByIdAndStart(captureId).Forget();
                return;
            }

            CompanionData.ApplyStartFreshToPersistedState();
            GameConfig.Obj.LoadGameId = null;
            GameFlow.ChangeMode(GameModeType.LOADING);
            CompanionManager.StartCompanionMode();
            return;
        }

        // The id is cleared and saved before loading, so the next launch does not take this branch
        // again.
        if (initialStart && TextUtils.IsSet(GameConfig.Obj.LoadGameId))
        {
            var gameId = GameConfig.Obj.LoadGameId;
            Debug.Log($"[GlobalControl] StartFlow: taking LoadGameId branch with id='{gameId}'");
            GameConfig.Obj.LoadGameId = null;
            GameConfig.Obj.Save();
            AnalyticsService.PendingStartType = SessionStartType.DeepLink;
            LoadGameByIdAndStart(gameId).Forget();
            return;
        }

        // With no saved game, PlayLast falls through; the later mode checks cannot match, so it
        // ends at the companion entry.
        if (initialStart && GameConfig.Obj.Mode == StartupMode.PlayLast)
        {
            var recentGame = SaveGameManager.GetMostRecentGame();
            if (recentGame != null)
            {
                IntroCoverController.Obj?.Hide();
                GameFlow.ChangeMode(GameModeType.LOADING);
                StartGame(recentGame.Prompt, recentGame).Forget();
                return;
            }
        }

        if (initialStart && GameConfig.Obj.Mode == StartupMode.GenerateLast && GamePrompt.HasLastGamePrompt())
        {
            // This local prompt shadows the field; the field is only set when DoStartGame accepts
            // it.
            var prompt = GamePrompt.Load();
            if (prompt.IsValid())
            {
                GameFlow.ChangeMode(GameModeType.LOADING);
                AnalyticsService.PendingStartType = SessionStartType.NewGame;
                // Start Forge without auto-start; the prompt is handed off once it is ready.
                CompanionManager.StartCompanionMode(playIntro: false);
                HandOffPromptToForge(prompt).Forget();
                return;
            }

            // An invalid saved prompt is logged and the flow falls through to the default
            // companion entry.
            Debug.LogError("[GlobalControl] Can't start in GenerateLast: Invalid last prompt: " + TextUtils.ToStringPretty(prompt));
        }

        if (initialStart && GameConfig.Obj.Mode == StartupMode.RandomPrompt)
        {
            GameFlow.ChangeMode(GameModeType.LOADING);
            AnalyticsService.PendingStartType = SessionStartType.NewGame;
            CompanionManager.StartCompanionMode(playIntro: false);
            GenerateRandomAndStart().Forget();
            return;
        }

        // Initial startup only: resume any active backend generation before Forge starts.
        if (initialStart && BackendGenerationClient.UseBackendGeneration)
        {
            // Only the initial backend-mode start resumes an unfinished remote generation; returns
            // to the Forge skip this.
            GenerationTracker.Initialize();
            BackendGenerationClient.CheckAndResumeActiveGeneration().Forget();
        }
        EnterCompanionWithPoolGrantPopup().Forget();
    }

    private async UniTaskVoid EnterCompanionWithPoolGrantPopup()
    {
        GameFlow.ChangeMode(GameModeType.LOADING);
        CompanionManager.StartCompanionMode(playIntro: true);

        // Show a modal pool-grant message after the intro finishes, then claim the grant.
        var player = PlayerManager.Obj.CurrentPlayer;
        // The popup and claim run only when the player record carries a non-blank grant message.
        if (player != null && !string.IsNullOrWhiteSpace(player.pendingPoolGrantMessage))
        {
            // Wait for the intro animation to finish before showing anything.
            await CompanionManager.Obj.CompanionInit.WaitIfNotReady();
            // Waits for companion init and then the intro task, so the modal appears after the
            // intro animation.
            await CompanionManager.Obj.IntroTask;

            // The "{amount}" placeholder is replaced with poolGrantAmount, e.g. "You got {amount}
            // credits" with 50 becomes "You got 50 credits".
            await PopupUI.PopupOk(
                player.pendingPoolGrantMessage.Replace("{amount}", player.poolGrantAmount.ToString()),
                "Free Credits!");
            try
            {
                // Posts an empty JSON object, then refetches the player so the local record
                // reflects the claim.
                await BackendNetworkUtils.HttpPostJsonWithBearer(
                    BackendAuthProvider.Obj.ApiBaseUrl + "/players/me/claim-pool-grant",
                    "{}", 60);
                await PlayerManager.Obj.FetchPlayerFromBackend();
            }
            catch (Exception ex)
            {
                // A failed claim is only logged; the popup has already been dismissed.
                Debug.LogWarning($"[PoolGrantPopup] Claim POST failed; will retry next login: {ex.Message}");
            }
        }
    }

    private async UniTask LoadGameByIdAndStart(string gameId)
    {
        GameFlow.ChangeMode(GameModeType.LOADING);
        var gameDef = await SaveGameManager.LoadGameByIdFromCloud(gameId);
        // A null result sends the player to the companion instead of starting a game.
        if (gameDef == null)
        {
            CompanionManager.StartCompanionMode();
            return;
        }
        GamePersistenceClient.AcknowledgeGame(gameId).Forget();
        // A definition without a prompt gets one titled from its story title, or "Untitled" if
        // that is missing.
        var prompt = gameDef.Prompt ?? new GamePrompt { GameTitle = gameDef.StoryBrief?.StoryTitle ?? "Untitled" };
        StartGame(prompt, gameDef).Forget();
    }

    private async UniTask GenerateRandomAndStart()
    {
        // A timeout is handled the same as a null result.
        var (result, timedOut) = await LanriNia.GamePromptGenerator.GenerateRandomPrompt().WithTimeoutResult(RandomPromptTimeout);
        var prompt = timedOut ? null : result;

        if (prompt == null)
        {
            Debug.LogError($"[GlobalControl] Random prompt generation {(timedOut ? "timed out" : "failed")} — prompting retry");

            var retry = await PopupUI.YesNo(
                "Couldn't reach the pelnoro to conjure your game. Check your connection and try again.",
                "Generation Failed",
                null,
                null,
                "Retry",
                "Cancel");
            if (retry)
            {
                // Each retry recurses and starts a new timeout; Cancel leaves the companion mode
                // started in StartFlow running with no prompt handed over.
                await GenerateRandomAndStart();
            }
            return;
        }

        await HandOffPromptToForge(prompt);
    }

    private async UniTask HandOffPromptToForge(GamePrompt prompt)
    {
        // Waits for companion init because StartCompanionMode was just called; the active quality
        // level then overrides the tier of the supplied prompt.
        await CompanionManager.Obj.CompanionInit.WaitIfNotReady();
        prompt.QualityTier = PelnoRo.SwitchboardConfigExtensions.ActiveQualityLevel;
        CompanionManager.CompanionData.GamePrompt = prompt;
        CompanionManager.Obj.GameIdeaConfirmed().Forget();
    }

    private async UniTask StartGame(GamePrompt prompt, AIGameDefinition game)
    {
        try
        {
            await DoStartGame(prompt, game);
        }
        catch (Exception ex)
        {
            // Local generation state is reset before reporting, so audio and cover waits stop and
            // the job processor stops producing.
            isActivelyGenerating = false;
            activeJobProcessor?.Stop();
            StopCommentary();

            var failedGame = AIGameDefinition.CurrentGame;
            // With no current game the phase falls back to "Initialization".
            var failedPhase = failedGame?.DetermineGenerationPhase() ?? "Initialization";
            // External failure reporting runs only for new generations; a failed load of a saved
            // game goes straight to ReportFatalError.
            if (isNewGame && failedGame != null)
            {
                GameGenerator.LogFatalError(failedPhase, ex);
                await GenerationTimingTracker.EndGeneration();
                CompanionManager.CompanionData.UploadForgeConversationToBlob().Forget();
                SlackNotifier.SendGameFailedNotification(
                    failedGame, prompt, ex,
                    failedPhase).Forget();
                GameTraceLog.UploadAsync("generation_failed",
                    $"Failed at '{failedPhase}' - {ex.GetType().Name}: {ex.Message} ({AIGameDefinition.CurrentGameId})").Forget();
            }

            await GenerationFailureHandler.ReportFatalError(ex, failedPhase);
        }
    }

    private async UniTask DoStartGame(GamePrompt prompt, AIGameDefinition game)
    {
        if (isActivelyGenerating)
        {
            Debug.LogWarning("[GlobalControl] Generation already in progress — ignoring duplicate StartGame call");
            return;
        }

        // When the creation limit is reached the call returns quietly, before the prompt field or
        // the generating flag changes.
        if (GameCreationLimitTracker.Obj != null && !GameCreationLimitTracker.Obj.CanCreateGame())
            return;

        this.prompt = prompt;
        isActivelyGenerating = true;

        // Backend path: generation runs remotely, so the flag is cleared at once and progress
        // arrives through GenerationTracker events instead of a local pipeline.
        if (game == null && BackendGenerationClient.UseBackendGeneration)
        {
            isActivelyGenerating = false;
            GenerationTracker.Initialize();
            // The conversation length in seconds is sent along with the prompt and script.
            var backendConvDuration = CompanionManager.Obj.ForgeConversationEndTime - CompanionManager.Obj.ForgeConversationStartTime;
            var backendConvDurationSeconds = backendConvDuration.TotalSeconds;
            string failure = await BackendGenerationClient.StartRemoteGeneration(
                prompt, CompanionManager.CompanionData.GetScript(), backendConvDurationSeconds);

            // A non-null string is a failure reason spliced into the avatar line, e.g. "Sorry,
            // {failure}. Want to try again?".
            if (failure != null)
            {
                // Backend-reported failure: leave the conjuring state and let Forge report the error.
                CompanionManager.Obj.Avatar.IsConjuring = false;
                await UniTask.Yield();
                CompanionUI.Obj.ExitConjuringState();
                CompanionManager.Obj.Avatar.ForgeSpeaks(
                    $"Sorry, {failure}. Want to try again?",
                    "Generation failed to start").Forget();
                return;
            }

            // The remote variant skips the AI ready call and atlas clearing done for local
            // generation.
            PrepareUIForGeneration(isRemote: true);
            CompanionUI.Obj.EnterRemoteConjuringState();

            CompanionManager.CompanionData.ClearPrompt();
            StartCommentary(prompt?.GameTitle);
            if (activeCommentary != null)
            {
                activeCommentary.AddContext("You are conjuring a new game: " + (prompt?.GameTitle ?? "a mysterious world"));
                SubscribeCommentaryToRemoteTracker(activeCommentary);
            }
            return;
        }

        // Local path: a null game means generate new; a supplied game is loaded from its
        // definition.
        prompt.ApplyQualityToSwitchboard();

        if (game == null)
        {
            // Only a fresh generation is marked started; loaded games keep their prompt state.
            prompt.MarkGenerationStarted();
        }

        PrepareUIForGeneration();
        AssetLibraryProvider.ResetUsedAssets();

        // Caches are flushed before the game is created and set as current, so the previous game's
        // data can be released first.
        await FlushMemory();
        isNewGame = game == null;
        GameConfig.Obj.IsLoadingCachedGame = !isNewGame;
        CompanionManager?.SetConjuringState(true);

        game ??= AIGameDefinition.CreateNew();
        AIGameDefinition.SetCurrentGame(game);
        GameTraceLog.Start(game.StoryBrief?.StoryTitle ?? prompt.GameTitle, game.GameId);
        if (isNewGame)
        {
            // A new game is recorded with status "Generating" before any asset work, and upload
            // state is reset for it.
            await GamePersistenceClient.UpdateGameDefinition(game, "Generating");
            GamePersistenceClient.ResetUploadState();
        }

        if (isNewGame)
        {
            CompanionManager.CompanionData?.ClearPrompt();
        }

        if (isNewGame) MonitorSlowGeneration(game, prompt).Forget();

        // Loaded games already have a cast, so GenerateCover's first wait passes immediately.
        if (!isNewGame) game.CastGenerated = true;

        // Audio and cover start now and run concurrently with the visual jobs and the game
        // generator started below.
        var audioTask = UniTaskBridge.Track(GenerateAudioTracked(game), "GenerateAudio");
        var coverTask = UniTaskBridge.Track(GenerateCover(game), "GenerateCover");

        // Loading a saved game outside an active title flow fades to black and shows the loading
        // overlay instead.
        if (!isNewGame && !TitleUI.Obj.IsTitleFlowActive)
        {
            await FullscreenFader.Obj.FadeToBlack();
            FullscreenFader.Obj.ShowLoadingOverlay();
        }

        // The processor starts before game generation so visuals can be processed as they are
        // produced; SignalAllVisualsAdded later tells it no more are coming.
        var jobProcessor = new VisualJobProcessor(game, prompt);
        activeJobProcessor = jobProcessor;
        jobProcessor.Start();

        if (isNewGame && CompanionManager.Tools != null)
        {
            StartCommentary(game.StoryBrief?.StoryTitle);
            if (activeCommentary != null)
            {
                SubscribeCommentaryToGenerationEvents(activeCommentary);
                SubscribeCommentaryToJobProcessor(activeCommentary, jobProcessor);
            }
        }

        // Game generation starts but is awaited only after audio, cover and the title.
        // GenerateGameFailFast clears the flag on failure, so the audio and cover waits, which
        // poll it, end early.
        var gameTask = UniTaskBridge.Track(GenerateGameFailFast(prompt, game), "GameGenerator.GenerateGame");
        await UniTaskBridge.Track(UniTask.WhenAll(audioTask, coverTask), "Audio & Cover");

        if (isNewGame && activeCommentary != null)
        {
            using (var _ = GenerationTimingTracker.Track("Present Game", "UI"))
                await activeCommentary.PresentGame();
        }

        // Commentary stops after the game is presented and before the title is shown.
        StopCommentary();

        using (var _ = GenerationTimingTracker.Track("Clear Emoji Atlases", "Setup"))
            EmojiAtlasUtils.ClearAtlases();
        // The title appears while game generation may still be running; its loading status follows
        // the job processor.
        ShowTitle(game);

        TitleUI.Obj.UpdateLoadingStatusFromJobProcessor(jobProcessor).Forget();

        // An exception from game generation surfaces here and propagates to StartGame's catch.
        await gameTask;

        if (isNewGame)
        {
            CompanionManager.CompanionData.UploadForgeConversationToBlob().Forget();
        }

        jobProcessor.SignalAllVisualsAdded();
        // Returns every generated object once the queued visuals are done; they become the input
        // for room generation.
        var allGameObjects = await UniTaskBridge.Track(jobProcessor.WaitForCompletion(), "Visual Generation");

        MeshLoader.ClearCache();
        var room = await UniTaskBridge.Track(RoomGenerator.Obj.GenerateRoom(
            game,
            allGameObjects,
            TitleUI.Obj.SetLoadingProgress), "RoomGenerator");
        GenerationTimingTracker.RegisterPendingAltMeshes(AlternateStateGenerator.GetPendingAltMeshNames(game));
        // Alternate meshes are generated in the background with a predicate that always returns
        // true; the pending names are registered with timing first.
        GenerateAltMeshesInBackground(game, prompt, () => true).Forget();
        SaveGameManager.SaveGame(game);
        prompt.MarkGenerationCompleted();
        isActivelyGenerating = false;
        // Success clears the flag, cancels the slow-generation warning and drops the processor
        // reference, so later failure cleanup does not touch these objects.
        slowGenCancel?.Cancel();
        activeJobProcessor = null;
        await GamePersistenceClient.UpdateGameDefinition(game, game.Prompt?.GameSummary);
        PreRenderCutscenesInBackground().Forget();
        await GenerationTimingTracker.EndGeneration();
        PlayerManager.Obj.NotifyBackendGamePlayed(game.GameId).Forget();
        if (isNewGame)
        {
            // The price is computed from tier selections with the VIP discount and only reported
            // here; the actual purchase happens after ShowRoom.
            var tierSelections = prompt.BuildSelections();
            var baseTierPrice = GenerationTierConfig.GetTotalPrice(tierSelections);
            var isVip = PlayerManager.Obj?.CurrentPlayer?.isVip == true;
            var charged = GenerationTierConfig.ApplyVipDiscount(baseTierPrice, isVip);
            GameAnalytics.NewDesignEvent("game:created");
            SlackNotifier.SendGameCreatedNotification(game, GenerationTimingTracker.GetTitleDisplayTime(), charged).Forget();
            // Notifications are on by default; any stored value other than 1 turns them off.
            var notify = PlayerPrefs.GetInt("NotifyGameCreation", 1) == 1;
            var convScore = Mathf.RoundToInt(CompanionManager.Obj.CompanionData.Inspiration.Score.TotalScore);
            PlayerManager.Obj.NotifyBackendGameCreated(game.GameId, notify, convScore).Forget();
            GameCreationLimitTracker.Obj?.RefreshGameCreationLimit().Forget();
        }
        // The room is shown only after the title sequence completes and memory is flushed again.
        await UniTaskBridge.Track(TitleUI.Obj.WaitTillCompletion(), "Wait TitleCompletion");

        await FlushMemory();
        await UniTaskBridge.Track(ShowRoom(room, game), "ShowRoom");

        if (isNewGame)
        {
            // Purchase comes last, so a failure anywhere earlier in DoStartGame means no purchase.
            await PlayerManager.Obj.BuyGameCreation(prompt.BuildSelections());
        }
    }

    private async UniTaskVoid MonitorSlowGeneration(AIGameDefinition game, GamePrompt prompt)
    {
        // A previous monitor is cancelled so only one timer runs.
        slowGenCancel?.Cancel();
        slowGenCancel = new CancellationTokenSource();
        const int thresholdMinutes = 8;
        // Unscaled delay; cancelling the token ends the wait with cancellation, so the warnings
        // below run only when generation is still going after 8 minutes.
        await UniTask.Delay(TimeSpan.FromMinutes(thresholdMinutes), ignoreTimeScale: true, cancellationToken: slowGenCancel.Token);
        GameTraceLog.Write($"[SlowGen] Generation still running after {thresholdMinutes} min — phase: {game.DetermineGenerationPhase()}");
        var timingSummary = GenerationTimingTracker.GetInProgressSummary();
        SlackNotifier.SendSlowGenerationWarning(game, prompt, thresholdMinutes, timingSummary).Forget();
        GameTraceLog.UploadAsync("slow_generation",
            $"Still running after {thresholdMinutes}min — phase: {game.DetermineGenerationPhase()} ({AIGameDefinition.CurrentGameId})").Forget();
    }

    /// <summary>
    /// Called before a retry or return after a failure: stops commentary, clears the flag and
    /// timer, closes the title, destroys generated objects and drops the current game.
    /// </summary>
    private void CleanupFailedGeneration()
    {
        StopCommentary();
        isActivelyGenerating = false;
        slowGenCancel?.Cancel();

        if (TitleUI.Obj != null && TitleUI.Obj.IsTitleFlowActive)
        {
            TitleUI.Obj.Finish();
            TitleUI.Obj.gameObject.SetActive(false);
        }

        if (activeJobProcessor != null)
        {
            activeJobProcessor.Stop();
            // Objects the processor already created are destroyed individually, skipping already
            // destroyed ones, then the list is emptied.
            foreach (var obj in activeJobProcessor.GeneratedObjects)
            {
                if (obj != null) Destroy(obj);
            }
            activeJobProcessor.GeneratedObjects.Clear();
        }
        activeJobProcessor = null;
        AIGameDefinition.DestroyCurrentGameTextures();
        AIGameDefinition.ClearCurrentGame();
        FlushStaticCaches();
    }

    /// <summary>
    /// Clears the static caches, waits a frame, then collects, unloads unused assets and collects
    /// again, so managed objects freed by the unload are also reclaimed.
    /// </summary>
    static async UniTask FlushMemory()
    {
        FlushStaticCaches();
        await UniTask.Yield();

        GC.Collect();
        await Resources.UnloadUnusedAssets();
        GC.Collect();
    }

    private static void FlushStaticCaches()
    {
        ImageProcessingUtils.ClearAllCaches();
        GameCoverLoader.ClearCache();
        VignetteUtils.ClearCache();
    }

    /// <summary>
    /// isRemote true skips the AI ready call and atlas clearing, which only the local pipeline
    /// needs.
    /// </summary>
    private void PrepareUIForGeneration(bool isRemote = false)
    {
        GenerationSequenceController.Obj.OnGenerationBegin(isRemote);
        PlayerSpeechUI.Obj?.Hide();
        InspirationPanelController.Obj?.ClearAllPanels(saveState: false);
        FindObjectOfType<InspirationBarUI>()?.gameObject.SetActive(false);
        GameCoverLoader.ClearCache();

        if (!isRemote)
        {
            AIManager.Obj.GameReady();
            EmojiAtlasUtils.ClearAtlases();
        }
    }

    private void StopCommentary()
    {
        activeCommentary?.Stop();
        activeCommentary = null;
    }

    private void PauseCommentary()
    {
        activeCommentary?.PauseLoop();
    }

    private void ResumeCommentary()
    {
        activeCommentary?.ResumeLoop();
    }

    private void StartCommentary(string gameTitle)
    {
        // Without companion tools no commentary is created; callers check activeCommentary for
        // null afterwards.
        if (CompanionManager.Tools == null) return;

        var headerText = "Chat with Forge while your game is being conjured, or play other games from the Games menu.";
        activeCommentary = new GenerationCommentary(CompanionManager.Avatar, AIManager.Obj.GetCompanionClient(), CompanionManager.Tools, CompanionManager.CompanionData);
        // The callbacks let the commentary open and hide player input, check for typing or pending
        // bubbles before speaking, and clear bubbles on stop.
        activeCommentary.Start(
            isNewGame: true,
            gameTitle: gameTitle,
            onOpenPlayerInput: (sendCallback) =>
            {
                PlayerSpeechUI.Obj.Open(
                    OnInput: (userText, _) => sendCallback(userText),
                    onBye: null,
                    features: PlayerSpeechFeatures.Send,
                    headerText: headerText);
            },
            hidePlayerInput: () => PlayerSpeechUI.Obj?.Hide(),
            isPlayerTyping: () => PlayerSpeechUI.Obj != null && PlayerSpeechUI.Obj.IsPlayerActivelyTyping(),
            anyActiveBubbles: () => SpeechBubbleManagerUI.Obj != null && SpeechBubbleManagerUI.Obj.AnyActiveOrPendingBubbles(),
            onStop: () =>
            {
                SpeechBubbleManagerUI.Obj?.Clear();
                PlayerSpeechUI.Obj?.Hide();
            }
        );
    }

    private void SubscribeCommentaryToJobProcessor(GenerationCommentary commentary, VisualJobProcessor jobProcessor)
    {
        // Uses VisualName, falling back to Name when it is null.
        Action<AIVisualBase> onStarted = (visual) => commentary.AddContext("You began conjuring: " + (visual.VisualName ?? visual.Name));
        Action<AIVisualBase, GameObject> onCompleted = (visual, _) => commentary.AddContext("You brought to life: " + (visual.VisualName ?? visual.Name));

        jobProcessor.OnVisualStarted += onStarted;
        jobProcessor.OnVisualCompleted += onCompleted;

        // Cleanup keeps the same delegate instances so they can be removed from the processor's
        // events.
        commentary.AddCleanup(() =>
        {
            jobProcessor.OnVisualStarted -= onStarted;
            jobProcessor.OnVisualCompleted -= onCompleted;
        });
    }

    private void SubscribeCommentaryToGenerationEvents(GenerationCommentary commentary)
    {
        Action<string, float, float> onProgress = (description, _, _) => commentary.AddContext("You're weaving: " + description);
        GameGenerator.OnGenerationProgressed += onProgress;
        commentary.AddCleanup(() => GameGenerator.OnGenerationProgressed -= onProgress);
    }

    private void SubscribeCommentaryToRemoteTracker(GenerationCommentary commentary)
    {
        // Known steps become context lines, e.g. "CharacterMeshReady" with message "Knight" gives
        // "A character took physical form: Knight"; unknown steps map to null and add nothing.
        Action<TrackedGeneration, string, string> onAsset = (_, step, message) =>
        {
            string text = step switch
            {
                "CharacterImageReady" => "A character portrait appeared: " + message,
                "CharacterMeshReady" => "A character took physical form: " + message,
                "ObjectImageReady" => "An object image appeared: " + message,
                "ObjectMeshReady" => "An object materialized: " + message,
                "CoverImageReady" => "The cover image crystallized",
                "CoverVideoReady" => "The cover video came alive",
                "ThemeMusicReady" => "Theme music began to play",
                "BackgroundMusicReady" => "Background music drifted in",
                "GoalIconComplete" => "The goal icon appeared",
                _ => null,
            };
            if (text != null) commentary.AddContext(text);
        };

        GenerationTracker.OnAssetReady += onAsset;
        commentary.AddCleanup(() => GenerationTracker.OnAssetReady -= onAsset);
    }

    private async UniTask GenerateAltMeshesInBackground(AIGameDefinition game, GamePrompt prompt, Func<bool> allDescriptionsPopulated)
    {
        // Order: load existing alternate objects, generate pending meshes, copy results to the
        // pristine copy, persist it, then save the alternate objects.
        await AlternateStateMeshGenerator.LoadAlternateStateObjects(game);
        await AlternateStateGenerator.GeneratePendingAltMeshes(game, prompt, allDescriptionsPopulated);
        SyncAltMeshSpecifiersToPristine(game);
        GamePersistenceClient.PersistPristineGame();
        await AlternateStateMeshGenerator.SaveAlternateStateObjects(game);
    }

    /// <summary>
    /// Copies the alternate-state mesh specifiers and rendered image paths of the runtime game
    /// into the matching elements of AIGameDefinition.CurrentPristineGame, so the pristine copy
    /// persisted afterwards includes them.
    /// </summary>
    private static void SyncAltMeshSpecifiersToPristine(AIGameDefinition runtimeGame)
    {
        var pristine = AIGameDefinition.CurrentPristineGame;
        // When there is no pristine copy, or it is the runtime object itself, there is nothing to
        // copy.
        if (pristine == null || ReferenceEquals(pristine, runtimeGame))
            return;

        foreach (var runtimeElement in runtimeGame.AllElements)
        {
            // Only object visuals with at least one alternate-state specifier are copied; they are
            // matched by name in the pristine game.
            if (runtimeElement.Visual is not AIVisualObject runtimeVisual ||
                runtimeVisual.AlternateStateMeshSpecifiers.Count == 0)
                continue;

            if (pristine.GetElement(runtimeVisual.Name)?.Visual is not AIVisualObject pristineVisual)
                continue;

            // New lists are created so the pristine copy does not share list instances with the
            // runtime game.
            pristineVisual.AlternateStateMeshSpecifiers = new List<string>(runtimeVisual.AlternateStateMeshSpecifiers);
            pristineVisual.AlternateStateRenderedImagePaths = new List<string>(runtimeVisual.AlternateStateRenderedImagePaths);
        }
    }

    private async UniTask GenerateAudioTracked(AIGameDefinition game)
    {
        using var _ = GenerationTimingTracker.Track("Audio Generation", "Audio");
        // The stop predicate is true once isActivelyGenerating is false, i.e. after a failure or
        // after success.
        await AudioManager.Obj.Generation.GenerateAllAudio(game, GameConfig.Obj.SkipTitle, () => !isActivelyGenerating);
    }

    private async UniTask GenerateGameFailFast(GamePrompt prompt, AIGameDefinition game)
    {
        try
        {
            await GameGenerator.Obj.GenerateGame(prompt, game);
        }
        catch
        {
            // Clears the flag before rethrowing so the concurrent audio and cover tasks stop
            // waiting.
            isActivelyGenerating = false;
            throw;
        }
    }

    private async UniTask GenerateCover(AIGameDefinition game)
    {
        // No cover is needed when the title is skipped.
        if (GameConfig.Obj.SkipTitle)
        {
            return;
        }

        // Card-only title mode needs no animated cover.
        if (GameConfig.Obj.TitleMode == TitleMediaMode.CardOnly)
        {
            return;
        }

        // Each wait also ends when generation stops; the checks after them return without building
        // a cover.
        await UniTaskBridge.Track(UniTask.WaitUntil(() => game.CastGenerated || !isActivelyGenerating), "Wait CastGenerated");
        if (!isActivelyGenerating)
        {
            return;
        }

        // Waits until the story brief has a set title.
        await UniTaskBridge.Track(UniTask.WaitUntil(() => (game.StoryBrief?.StoryTitle.IsSet() ?? false) || !isActivelyGenerating), "Wait StoryTitle");
        if (!isActivelyGenerating)
        {
            return;
        }

        await CoverImageGenerator.CreateAnimatedCoverImage(game, game.Characters.ToList()).Track("CoverImageGenerator");
    }

    private void ShowTitle(AIGameDefinition game)
    {
        // Creating and disposing the tracker at once records a single point in time.
        GenerationTimingTracker.Track("Title Displayed", "UI").Dispose();
        if (GameConfig.Obj.SkipTitle)
        {
            // With the title skipped, the screen stays black until ShowRoom fades in.
            FullscreenFader.Obj.SetBlack();
            return;
        }

        // An active title flow is already showing and receives loading progress separately.
        if (TitleUI.Obj.IsTitleFlowActive)
        {
            return;
        }

        ShowTitleAsync(game).Forget();
    }

    private async UniTaskVoid ShowTitleAsync(AIGameDefinition game)
    {
        try
        {
            await TitleUI.Obj.ShowTitle(game);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[GlobalControl] Title screen failed: {ex.Message}");
            // Finish is still called on failure, so the title flow ends instead of staying open.
            TitleUI.Obj.Finish();
        }
    }

    private async UniTaskVoid PreRenderCutscenesInBackground()
    {
        try
        {
            await CutsceneManager.PreRenderCutscenesAsync();
        }
        catch (Exception ex)
        {
            Debug.LogError($"[GlobalControl] Cutscene pre-rendering failed: {ex.Message}");
        }
    }

    private async UniTask ShowRoom(UnityRoom room, AIGameDefinition game)
    {
        MobileUtils.ForceLandscape();

        // Read before the room is shown and picks which fade-in path runs.
        var hasImmediateCutscene = game?.StoryBrief?.Intro?.HasImmediateCutscene == true;

        ObjectPreview.CleanupAll();

        // Set LOADED mode BEFORE StartGame so the GameManager.Update loop
        // sees the correct mode when LoadGame completes and enables player input.
        GameFlow.ChangeMode(GameModeType.LOADED);

        TitleUI.Obj.Finish();
        TitleUI.Obj.gameObject.SetActive(false);
        await GameManager.Obj.StartGame(room, game);

        // Immediate cutscene: it plays first and GameFadedIn skips it; otherwise the fader fades
        // in without being awaited.
        if (hasImmediateCutscene)
        {
            await GameManager.Obj.PlayImmediateCutscene(game);
            GameManager.Obj.GameFadedIn(room, game, skipFirstCutscene: true);
        }
        else
        {
            FullscreenFader.Obj.FadeInView().Forget();
            GameManager.Obj.GameFadedIn(room, game, skipFirstCutscene: false);
        }

        await UniTask.DelayFrame(10);    // Wait a bit of time for objects to resolve
    }
}
