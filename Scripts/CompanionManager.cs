using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AILib;
using UnityEngine.AI;
using Cysharp.Threading.Tasks;
using System.Threading.Tasks;
using PelnoRo;
using Backend;

public class CompanionManager : Singleton<CompanionManager>, ISubscriber
{
    [Header("Avatar References")]
    public CompanionAvatar AvatarPrefab;
    public Transform AvatarParent;

    private CompanionAvatar avatarInstance;
    public CompanionAvatar Avatar => avatarInstance;
    public CompanionData CompanionData;
    public CompanionTools Tools;
    public CompanionAI AI;
    public CompanionCamera Camera;
    public UniTask IntroTask;
    // True only on the game→Forge return path (OnGameExit sets it; StartCompanionMode clears it
    // once the intro runs). Gates the "you're back" conversation and first-session-debrief
    // affordance — a fresh load (title → new game) and the between-games speech must not claim
    // "you just returned from a game" or show the PostGameAffordance.
    public bool IsReturningFromGame { get; private set; }
    // "First play-through" gating for the PostGameAffordance: true until the player has
    // actually played at least one game (i.e., finished their first dialogue + first game).
    // The affordance bundles journal "favourite saves" + the Collect Session Debrief CTA,
    // which only makes sense once there is both a Forge dialogue AND a game session to collect.
    // PlayerPrefs is the persistent marker; it is never cleared on Forge entry so subsequent
    // Forge sessions don't re-arm the affordance.
    public bool HasCompletedFirstSession
    {
        // Reads the persistent marker; the setter saves immediately, so the flag survives a crash
        // straight after it is set.
        get => PlayerPrefs.GetInt("CompletedFirstSession", 0) == 1;
        set { PlayerPrefs.SetInt("CompletedFirstSession", value ? 1 : 0); PlayerPrefs.Save(); }
    }
    public DateTime ForgeConversationStartTime { get; private set; }
    public DateTime ForgeConversationEndTime { get; private set; }
    // The local Forge chat gates play-start: the opening coach/intro stays open while this
    // gate is pending. A new gate is created each time StartCompanionMode resets
    // per-world state; forgeIntroGateEngaged records that an intro had anything to gate on,
    // so an empty stage never makes the start path wait.
    public UniTaskCompletionSource ForgeIntroGate { get; private set; }
    private bool forgeIntroGateEngaged;
    public void NotifyForgeIntroGateEngaged() => forgeIntroGateEngaged = true;
    public bool IsConjuring { get; private set; } = false;
    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    public DreamEvent<GamePrompt> GenerationStartedEvent;
    public DreamEvent GameIdeaConfirmedEvent;
    public DreamEvent ConjuringExitedEvent;
    public DreamEvent ShowInspirationScreenRequest;
    public Initializer CompanionInit;
    public Initializer ForgeIntroDone;

    

    protected override void Awake()
    {
        base.Awake();

        if (CompanionData == null)
        {
            CompanionData = new CompanionData();
        }

        // The avatar is created up front so StartCompanionMode does not have to instantiate it on
        // first entry; it is recreated there if World mode destroyed it.
        PreloadAvatarInstance();

        SubscriptionTracker.Subscribe<GameModeType>(this, GameFlow.ModeChangedEvent, OnModeChanged);
        // Starting a saved game also shuts the companion down, so its tools and speech don't run
        // during play.
        SubscriptionTracker.Subscribe<AIGameDefinition>(this, SaveGameManager.OnPlayGame, _ => ShutdownCompanion());
    }

    private void OnDestroy()
    {
        Tools?.DisposeToolRegistrations();
        CompanionData?.Dispose();
        DestroyAvatarInstance();
        SubscriptionTracker.UnsubscribeAll(this);
    }

    private void PreloadAvatarInstance()
    {
        avatarInstance = Instantiate(AvatarPrefab, AvatarParent.transform.position, AvatarParent.transform.rotation, AvatarParent);
    }

    private void InitializeAvatarSystems()
    {
        // Dispose any registrations kept from the previous forge entry so the upcoming
        // RegisterTools() lays down a clean set without leaking handles.
        Tools?.DisposeToolRegistrations();
        // New tool and AI objects are built on every forge entry, so they capture the current
        // avatarInstance instead of one destroyed in World mode.
        Tools = new CompanionTools(CompanionData, avatarInstance);
        AI = new CompanionAI(CompanionData, Tools, avatarInstance);
    }

    private void DestroyAvatarInstance()
    {
        if (avatarInstance == null)
        {
            return;
        }

        avatarInstance.InterruptSpeech();

        Destroy(avatarInstance.gameObject);
        avatarInstance = null;
    }

    private void ShutdownCompanion()
    {
        Tools?.DisposeToolRegistrations();

        if (avatarInstance != null)
        {
            avatarInstance.InterruptSpeech();
        }
    }

    private void OnModeChanged(GameModeType mode)
    {
        if (mode == GameModeType.World)
        {
            ShutdownCompanion();
            DestroyAvatarInstance();

            // Runs after the avatar is destroyed, so its assets are no longer referenced and can
            // be unloaded.
            Resources.UnloadUnusedAssets();
        }
    }

    public void OnGameExit(bool preserveGamePromptForRetry = false)
    {
        // returning from game to generation should allow an auto response from the AI
        // (whether or not there was a previously played game)

        // Set prior to "About to Return to a new game" event; cleared in StartCompanionMode
        IsReturningFromGame = TextUtils.IsSet(AILib.LastPlaythroughSummary.Current);

        if (avatarInstance != null)
        {
            avatarInstance.InterruptSpeech();
        }

        if (!preserveGamePromptForRetry)
        {
            CompanionData?.ClearPrompt();
        }
    }

    public async void StartCompanionMode(bool playIntro = true)
    {
        if (playIntro)
        {
            // Persisted inspiration images are cleared only when the intro plays; companion-only
            // re-entry keeps them.
            Inspiration.CleanupPersistedImages();
        }
        if (avatarInstance == null)
        {
            PreloadAvatarInstance();
        }

        InitializeAvatarSystems();

        ForgeConversationStartTime = DateTime.UtcNow;

        CompanionData.Initialize();
        
        CompanionData.Cleanup();

        Camera?.ExitGenerationMode();

        // Conjuring flags are cleared only after the avatar has finished leaving generation.
        await avatarInstance.EndGeneration();
        IsConjuring = false;
        avatarInstance.IsConjuring = false;

        // Arm the intro gate before CompanionInit: the initializer can return before the
        // coach turn actually starts (the engaged signal fires at CONTINUE), and a confirm
        // racing that window would otherwise sail through as if there were no intro.
        ForgeIntroGate = new UniTaskCompletionSource();
        // Reset before Initialize, because the coach calls NotifyForgeIntroGateEngaged during it;
        // resetting afterwards would lose that signal.
        forgeIntroGateEngaged = false;

        CompanionInit.Initialize();

        if (forgeIntroGateEngaged)
        {
            // Waits only if something engaged the gate; otherwise nobody completes it and this
            // await would hang.
            await ForgeIntroGate.Task;
        }

        await AIManager.Init.WaitIfNotReady();
        // The shared AISwitchboard survives across forge visits, so reset its LLM locks
        // before any Forge turn waits on the switchboard.
        if (AISwitchboard.Obj != null)
        {
            AISwitchboard.Obj.ResetLLMLocks();
        }

        Tools.Initialize();
        // Re-wire each forge visit. YieldToPlayer is invoked from CompanionTools, whose
        // event must not keep a stale CompanionAI subscriber.
        Tools.YieldToPlayerEvent -= AI.HandleYieldToPlayer;
        Tools.YieldToPlayerEvent += AI.HandleYieldToPlayer;
        Tools.RegisterTools();

        if (!playIntro)
        {
            // Companion-only mode: skip the intro
            ForgeIntroDone.Initialize();
            // Cleared here too, so the next entry doesn't report a return that has already been
            // handled.
            IsReturningFromGame = false;
            return;
        }

        try
        {
            await AI.SetupContextAndIntro(IsReturningFromGame);
        }
        finally
        {
            // Always release the Title screen, even if intro animation/UI try fails.
            ForgeIntroDone.Initialize();
        }
        // Skipped if the intro throws, so the flag stays set until a later entry clears it.
        IsReturningFromGame = false;
    }

    public async UniTask GameIdeaConfirmed()
    {
        // Wait speech complete
        await UniTask.WaitUntil(() => !avatarInstance.IsSpeaking);

        // Backend generation can be blocked from starting. Check BEFORE starting generation
        // and speak the block reason as a Forge message so nothing fails silently after the confirmation.
        if (BackendGenerationClient.UseBackendGeneration)
        {
            // Checked before GameIdeaConfirmedEvent, so a blocked start lets the player keep
            // talking rather than leaving the flow half-switched.
            string startBlockReason = await BackendGenerationClient.GetStartBlockReason();
            if (TextUtils.IsSet(startBlockReason))
            {
                await avatarInstance.ForgeSpeaks(
                    $"Sorry, {startBlockReason}. Want to try again?",
                    "Generation failed to start");
                return;
            }
        }

        GameIdeaConfirmedEvent.Invoke();

        GamePrompt confirmedPrompt = CompanionData.GamePrompt;
        string confirmationAnnouncement;
        if (BackendGenerationClient.UseBackendGeneration)
        {
            // Backend owns all LLM calls from this point on, so a template confirmation is fine.
            confirmationAnnouncement = "I'm on it! I'll start conjuring your game now!";
        }
        else
        {
            string confirmationPrompt = "The player just confirmed their game idea! Say something short (12 words or less) about bringing their specific world to life — one sentence that names what makes this game theirs (for example, for a castle game, 'Let's bring your castle to life!').\n\nThe game:\nTitle: " + confirmedPrompt.GameTitle + "\nSummary: " + confirmedPrompt.GameSummary;
            // An empty LLM reply falls back to a fixed line, so the confirmation is never silent.
            confirmationAnnouncement = await AIManager.Obj.LLM.Get<string>(confirmationPrompt, "Confirmation Hype", AILogType.Creative);
            if (!TextUtils.IsSet(confirmationAnnouncement))
            {
                confirmationAnnouncement = "Alright — let's build this thing!";
            }
        }

        await avatarInstance.ForgeSpeaks(confirmationAnnouncement, "Forge is conjuring your game...", emotion: DraveVexAnimation.Comeon, expression: DraveVexExpression.Grin);

        ForgeConversationEndTime = DateTime.UtcNow;

        // The prompt is saved before GenerationStartedEvent so its listeners read the saved
        // version.
        CompanionData.GamePrompt.Save();

        avatarInstance.IsConjuring = true;
        // With backend generation only the avatar flag is set here; the manager flag can be set
        // later through SetConjuringState.
        if (!BackendGenerationClient.UseBackendGeneration)
        {
            IsConjuring = true;
        }
        GenerationStartedEvent.Invoke(CompanionData.GamePrompt);

        // A GenerationStartedEvent listener may clear the avatar's conjuring flag; in that case
        // the generation visuals below are skipped.
        if(!avatarInstance.IsConjuring)
        {
            return;
        }

        EmojiAtlasUtils.ClearAtlases();

        // Reset so that the next StartCompanionMode runs the companion initializer again.
        CompanionInit.Reset();
        avatarInstance.BeginGeneration();
        Camera.AdjustCameraForGeneration();
    }

    public void SetConjuringState(bool isConjuring)
    {
        IsConjuring = isConjuring;
    }

    void Update()
    {
        if (Tools != null)
        {
            Tools.Update();
        }
    }

    // 1-liner to start a random game from the companion system
    public async void StartGameNow()
    {
        string randomSuggestionPrompt = "Start a game with the inspiration you have collected:\n" + TextUtils.ToStringPretty(CompanionData.Inspiration, 0, SerializationType.SNAKE);
        randomSuggestionPrompt += "\nNotes on the type of game that can be generated:\n";
        randomSuggestionPrompt += "- The entire game takes place in exactly one room. There are no other rooms, secret rooms, hidden rooms, adjacent areas, or areas to discover or travel to.\n";
        randomSuggestionPrompt += "- The game must have at least 2 characters (counting the player), preferably 3, and at most 4.\n";
        randomSuggestionPrompt += "- The game must have a clear objective that the player is trying to achieve.\n";
        randomSuggestionPrompt += "- The player will always be in the room, but other characters will be able to enter and exit the room, and also die.\n";
        randomSuggestionPrompt += "- Every character must have a proper given name fitting the genre (e.g. 'Elena', 'Maro', 'Thorne'). Role labels like 'Player', 'Hero', 'Protagonist', or 'Adventurer' are not valid names.\n";
        randomSuggestionPrompt += "- Only include characters that are actual named people from the inspiration. Descriptions, roles, professions, or clothing describe existing characters — do not make them separate characters.\n";
        randomSuggestionPrompt += "- Never duplicate the same person as multiple characters.\n";
        randomSuggestionPrompt += "- Keep the concept grounded in a recognizable genre. The premise should feel like something you'd find in a good novel, film, or TV show - not an abstract experiment. Avoid surreal, meta, or overly conceptual premises.";

        // The LLM result is handed to SuggestGame unchecked; these rules constrain what a
        // generated game can support.
        GameSuggestion suggestion = await Singleton<AIManager>.Obj.LLM.Get<GameSuggestion>(randomSuggestionPrompt, "Start Game Now", AILogType.Creative, (ImageData[])null, 1024, null, "Default");

        Tools.SuggestGame(suggestion);
    }
}
