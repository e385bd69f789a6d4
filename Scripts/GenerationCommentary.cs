using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Drives Forge's commentary while the player waits for their game to generate.
/// Periodically pulls conjured assets from the generation log and has Forge share them,
/// plus a presentation summary when generation finishes.
/// </summary>
public class GenerationCommentary
{
    /// <summary>
    /// The delay between commentary ticks is drawn at random from this range; Random.Next excludes
    /// the upper bound, so the wait is 45 to just under 60 seconds.
    /// </summary>
    private const int MIN_INTERVAL_MS = 45000;
    private const int MAX_INTERVAL_MS = 60000;

    public const string GENERATION_INSTRUCTION = "Chat with Forge while your game is being conjured, or play other games from the Games menu.";

    private const string LOAD_GAME_INSTRUCTION = "Chat with Forge while he loads your game.";

    private const string COMMENTARY_BASE_SESSION_CONTEXT =
        "You are Forge in generation commentary mode. Do not mention the Generate button, start button, inspiration bar, inspiration level, collecting inspiration, or uploading images. Do not ask the player to click UI buttons. Do not ask for new game setup details. Keep every message to one short sentence, warm and magical. When responding, call SayToPlayer exactly once, then call YieldToPlayer.";

    private readonly CompanionAvatar avatar;
    private readonly ILLM client;
    private readonly CompanionTools tools;
    private readonly CompanionData companionData;

    private CancellationTokenSource cts;
    private bool playerSpeechPending;
    private bool isNewGame;
    private string gameTitle;
    private Action onStop;
    private Action<Action<string>> onOpenPlayerInput;
    private Action hidePlayerInput;
    private Func<bool> isPlayerTyping;
    private Func<bool> anyActiveBubbles;

    /// <summary>
    /// The avatar's speech handler as it was before Start, so Stop can put it back exactly.
    /// </summary>
    private Action<string, string, DraveVexAnimation, Action, Action> originalDisplaySpeech;

    private readonly StringBuilder contextLog = new StringBuilder();
    private readonly object contextLock = new object();
    private readonly List<Action> externalUnsubscribes = new List<Action>();

    public GenerationCommentary(CompanionAvatar avatar, ILLM client, CompanionTools tools, CompanionData companionData)
    {
        this.avatar = avatar;
        this.client = client;
        this.tools = tools;
        this.companionData = companionData;
    }

    /// <summary>
    /// Starts generation commentary. Forge opens with a short line of his own -- either a fresh-game
    /// reassurance or a welcome-back for a saved game -- while the text input box lets the player
    /// chat with him about anything.
    /// </summary>
    public void Start(bool isNewGame, string gameTitle, Action<Action<string>> onOpenPlayerInput, Action hidePlayerInput, Func<bool> isPlayerTyping, Func<bool> anyActiveBubbles, Action onStop)
    {
        this.isNewGame = isNewGame;
        this.gameTitle = gameTitle;
        this.onOpenPlayerInput = onOpenPlayerInput;
        this.hidePlayerInput = hidePlayerInput;
        this.isPlayerTyping = isPlayerTyping;
        this.anyActiveBubbles = anyActiveBubbles;
        this.onStop = onStop;

        string instruction = isNewGame ? GENERATION_INSTRUCTION : LOAD_GAME_INSTRUCTION;

        // Speech arriving while the player is typing is dropped outright.
        originalDisplaySpeech = avatar.DisplaySpeechEvent;
        // This wrapper replaces the avatar's handler until Stop. Every line has its emojis
        // stripped, and the summary argument is overwritten with the current instruction.
        avatar.DisplaySpeechEvent = (message, summary, emotion, onStart, onComplete) =>
        {
            if (isPlayerTyping?.Invoke() == true)
            {
                // onComplete must still fire for dropped speech, or anything awaiting the bubble
                // would wait forever.
                onComplete?.Invoke();
                return;
            }
            message = TextUtils.StripEmojis(message);
            originalDisplaySpeech?.Invoke(message, instruction, emotion, onStart, onComplete);
        };

        // Stop turns this back off; PauseLoop leaves it on.
        avatar.WaitForSpeechCompletion = true;

        cts = new CancellationTokenSource();
        // Tools are registered before the session swap so the model can call SayToPlayer on its
        // very first turn.
        tools.RegisterCommentaryTools();

        // Swap the session to a commentary-only context first, so Forge's opening line comes from a
        // short-speech session.
        TransitionToCommentaryMode().Forget();
    }

    /// <summary>
    /// This can be called from any thread, so it locks. Entries pile up until the next commentary
    /// tick or player message drains them.
    /// </summary>
    public void AddContext(string entry)
    {
        lock (contextLock)
        {
            contextLog.AppendLine("- " + entry);
        }
    }

    public void AddCleanup(Action unsubscribe)
    {
        externalUnsubscribes.Add(unsubscribe);
    }

    /// <summary>
    /// Called when generation is finished: pause the loop, hide the input box, get Forge to
    /// deliver a short presentation line, then wait until his speech bubbles are done.
    /// </summary>
    public async UniTask PresentGame()
    {
        // Cancelling here keeps the loop from starting another tick while the presentation line is
        // being produced.
        cts?.Cancel();
        cts?.Dispose();
        cts = null;

        hidePlayerInput?.Invoke();

        // The presentation prompt is sent only after EndGeneration finishes.
        await avatar.EndGeneration();

        string prompt = isNewGame
            ? "Tease the adventure in ONE short, vivid sentence — a glimpse of the story ahead. Don't say you're finished or done. You're unveiling the adventure, not wrapping up. "
            : $"The saved game{(TextUtils.IsSet(gameTitle) ? " \"" + gameTitle + "\"" : "")} is back! Welcome the player in ONE short, excited sentence. Don't talk about inspiration or generating. ";

        prompt += "Call SayToPlayer exactly ONCE, then call YieldToPlayer.";

        try
        {
            // The context is Fresh, so the prompt must carry everything the model needs; the
            // persona comes from the session set up earlier.
            await client.GetToolCallsOnly(AILib.ContextMode.Fresh, prompt, "Commentary: Game Intro", AILogType.Info, null, 1024);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[GenerationCommentary] Presentation speech failed: {e.Message}");
        }

        // Returns only after every speech bubble has closed, polling every 200 ms, so the caller
        // can go on without cutting Forge off.
        while (anyActiveBubbles?.Invoke() == true)
        {
            await UniTask.Delay(200);
        }
    }

    public void Stop()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = null;

        avatar.WaitForSpeechCompletion = false;
        // Putting the handler back while cts is already null means a late tick cannot reach the
        // wrapped handler.
        avatar.DisplaySpeechEvent = originalDisplaySpeech;
        UnsubscribeFromEvents();

        // onStop is invoked last, once teardown is complete.
        onStop?.Invoke();
    }

    /// <summary>
    /// Pauses the commentary loop without tearing down the speech-hooking state, so the loop
    /// can resume cleanly afterward.
    /// </summary>
    public void PauseLoop()
    {
        cts?.Cancel();
        cts?.Dispose();
        cts = null;
    }

    public void ResumeLoop()
    {
        // A non-null cts means a loop is already running, so calling this twice never starts a
        // second loop.
        if (cts != null) return;

        cts = new CancellationTokenSource();
        RunCommentaryLoop().Forget();
    }

    /// <summary>
    /// Called with whatever the player typed into Forge's input box during generation.
    /// Logs it like a normal player message and has Forge respond warmly, woven in with what's currently being produced.
    /// </summary>
    public void OnPlayerSpeech(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        companionData.AddToScript($"Player: {text}");
        avatar.SetState(DraveVexState.Thinking);

        // This flag makes the loop skip its ticks until the reply finishes, so Forge never talks
        // over himself.
        playerSpeechPending = true;
        HandlePlayerSpeechAsync(text).Forget();
    }

    private async UniTaskVoid HandlePlayerSpeechAsync(string text)
    {
        // Flushing here moves the pending context into the reply, so the next loop tick will not
        // repeat it.
        var combined = FlushContext();

        var prompt = new StringBuilder();
        prompt.AppendLine($"The player says: '{text.Trim()}'");
        if (combined.Length > 0)
        {
            prompt.AppendLine();
            prompt.AppendLine("Meanwhile, here's what you've been conjuring since you last spoke:");
            prompt.AppendLine(combined.ToString());
        }
        prompt.AppendLine();
        prompt.AppendLine("Respond to the player warmly while your magic keeps flowing. Keep it to one short sentence.");
        prompt.AppendLine("Call SayToPlayer exactly ONCE, then call YieldToPlayer.");

        try
        {
            await client.GetToolCallsOnly(AILib.ContextMode.Fresh, prompt.ToString(), "Player During Generation", AILogType.Info, null, 1024);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[GenerationCommentary] Player speech failed: {e.Message}");
        }
        finally
        {
            // The flag is cleared in finally, so a failed request still lets the loop speak again.
            playerSpeechPending = false;
        }
    }

    private async UniTaskVoid TransitionToCommentaryMode()
    {
        await ApplyCommentarySessionContext();

        // Stop or PresentGame may have run during the session update; if so, the player input is
        // not opened.
        if (cts == null || cts.Token.IsCancellationRequested) return;

        // Open the text input first so the player can type right away.
        onOpenPlayerInput?.Invoke(OnPlayerSpeech);

        await SayOpeningLine();

        if (cts == null || cts.Token.IsCancellationRequested) return;

        // The loop starts only after the opening line finishes; because its first tick does not
        // wait, it can speak right away if context has built up.
        RunCommentaryLoop().Forget();
    }

    /// <summary>
    /// Forge always opens with one short line of his own -- a fresh-game reassurance or a welcome-back for a saved game.
    /// Once he finishes, the commentary loop takes over.
    /// </summary>
    private async UniTask SayOpeningLine()
    {
        string prompt = isNewGame
            ? "You're just beginning to conjure the player's world. Say ONE short, excited sentence as you start weaving the magic into existence. Don't describe specifics yet -- you're only getting started. "
            : $"You're just beginning to reopen the saved game{(TextUtils.IsSet(gameTitle) ? " \"" + gameTitle + "\"" : "")}. Say ONE short, warm sentence as you start restoring it. ";

        prompt += "Call SayToPlayer exactly ONCE, then call YieldToPlayer.";

        try
        {
            await client.GetToolCallsOnly(AILib.ContextMode.Fresh, prompt, "Commentary: Opening Line", AILogType.Info, null, 1024);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[GenerationCommentary] Opening line failed: {e.Message}");
        }
    }

    /// <summary>
    /// Background commentary loop: while generation is active, drains the context logged since the last tick
    /// and asks Forge to share a vivid, story-flavored highlight -- never system-y step info.
    /// </summary>
    private async UniTaskVoid RunCommentaryLoop()
    {
        if (cts == null) return;
        var token = cts.Token;
        var rng = new System.Random();
        bool firstTick = true;

        while (!token.IsCancellationRequested)
        {
            if (!firstTick)
            {
                // On cancellation the delay returns instead of throwing, and the token check just
                // after it ends the loop.
                await UniTask.Delay(rng.Next(MIN_INTERVAL_MS, MAX_INTERVAL_MS), cancellationToken: token).SuppressCancellationThrow();
            }

            firstTick = false;

            if (token.IsCancellationRequested) break;

            // The context is flushed before the skip checks, so anything logged while a tick is
            // skipped is thrown away rather than saved for later.
            var combined = FlushContext();
            if (playerSpeechPending) continue;
            if (isPlayerTyping?.Invoke() == true) continue;
            if (anyActiveBubbles?.Invoke() == true) continue;
            // A busy client means a request is already in flight, such as a player reply or the
            // opening line.
            if (client.IsDoingStuff) continue;
            if (combined.Length == 0) continue;

            string prompt =
                $"Here's what you've been conjuring since you last spoke:\n{combined}\n"
                + "Share a vivid glimpse of what you just brought to life. One short sentence -- a character detail, plot thread, or magical image. Not technical steps.\n"
                + "Call SayToPlayer exactly ONCE, then call YieldToPlayer.";

            try
            {
                await client.GetToolCallsOnly(AILib.ContextMode.Fresh, prompt, "Commentary: Generation Update", AILogType.Info, null, 1024);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[GenerationCommentary] Commentary tick failed: {e.Message}");
            }
        }
    }

    private StringBuilder FlushContext()
    {
        lock (contextLock)
        {
            // Copying and clearing happen under one lock, so an entry added at the same moment
            // lands in exactly one flush.
            var combined = new StringBuilder(contextLog.ToString());
            contextLog.Clear();
            return combined;
        }
    }

    /// <summary>
    /// Swaps the persistent session over to a tight commentary-only persona/rule set. Called once, up front.
    /// </summary>
    private async UniTask ApplyCommentarySessionContext()
    {
        var context = new StringBuilder();
        context.AppendLine(COMMENTARY_BASE_SESSION_CONTEXT);

        if (isNewGame)
        {
            context.AppendLine("The player already confirmed their game idea. The world is being conjured now.");
            context.AppendLine("Speak as a magical creator actively weaving their world into existence.");
        }
        else
        {
            context.AppendLine($"The player is loading an existing saved game{(TextUtils.IsSet(gameTitle) ? " called \"" + gameTitle + "\"" : "")}.");
            context.AppendLine("This world already exists, so speak as someone restoring and reopening it.");
            context.AppendLine("Never imply you're gathering inspiration or starting generation from scratch.");
        }

        try
        {
            // If this fails, the warning is logged and the opening line still goes ahead with
            // whatever session context was there before.
            await client.UpdateSession(context.ToString(), null);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[GenerationCommentary] Failed to set session context: {e.Message}");
        }
    }

    private void UnsubscribeFromEvents()
    {
        // Each unsubscribe runs once, then the list is emptied, so calling Stop again does not run
        // them twice.
        foreach (var unsub in externalUnsubscribes)
            unsub?.Invoke();
        externalUnsubscribes.Clear();
    }
}
