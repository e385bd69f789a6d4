using System;
using System.Text;
using Cysharp.Threading.Tasks;
using PelnoRo.Shared;
using LanriNia;
using AILib;
using System.Linq;
using Gameplay.GameFramework;
using UnityEngine;

/// <summary>
/// Core hint system logic. Monitors player activity and triggers hints when they appear stuck.
/// Uses dynamic verb-based detection when steps are open:
/// - Counts examine/talk verbs until a step is completed
/// - Resets counter on any step completion
/// </summary>
[DevCommands]
public class HintController
{
    public bool EnableLogging = true;

    // Dynamic verb counting
    private const int MinVerbsBeforeHint = 3;
    /// <summary>
    /// The threshold is drawn from 3 to 5 inclusive each cycle, so hints don't come at a fixed
    /// rhythm.
    /// </summary>
    private const int MaxVerbsBeforeHint = 5;
    /// <summary>
    /// Compared against Time.time, which is scaled game time, so pausing with timeScale also pauses
    /// the cooldown.
    /// </summary>
    private const float HintCooldownSeconds = 30f; // Prevent spamming hints

    private int verbsSinceLastStepCompletion;
    /// <summary>
    /// Drives the escalation level: 1 Subtle, 2 Moderate, 3 Direct, 4 or more Explicit.
    /// </summary>
    private int consecutiveHintCycles; // How many hint triggers since last step completion
    private int currentVerbThreshold; // Random threshold for this cycle
    private float lastHintTime;
    private bool isRequestingHint;

    private readonly HintManager manager;

    public HintController(HintManager manager)
    {
        this.manager = manager;
        // Rolls an initial threshold; without it the threshold would be 0 and the first counted
        // verb could trigger a hint.
        this.ResetHintCycle();
    }

    /// <summary>
    /// Initializes the controller by subscribing to game events.
    /// </summary>
    public void Initialize()
    {
        // Shutdown must be called before this object is dropped, or the static events keep it
        // alive and it keeps counting.
        GameFlow.VerbPerformedEvent += OnVerbPerformed;
        GameplayStepsManager.StepCompletedEvent += OnStepCompleted;
        GameplayStepsManager.StepUnlockedEvent += OnStepUnlocked;
    }

    /// <summary>
    /// Shuts down the controller by unsubscribing from game events.
    /// </summary>
    public void Shutdown()
    {
        GameFlow.VerbPerformedEvent -= OnVerbPerformed;
        GameplayStepsManager.StepCompletedEvent -= OnStepCompleted;
        GameplayStepsManager.StepUnlockedEvent -= OnStepUnlocked;
    }

    #region Event Handlers

    private void OnVerbPerformed(AIVerb verb)
    {
        // Only count ExamineVerb and TalkToVerb
        if (!(verb is ExamineVerb) && !(verb is TalkToVerb))
        {
            return;
        }

        // Counts keep rising while the cooldown or an in-flight hint blocks a trigger, so a hint
        // can fire on the first verb after the block ends.
        this.verbsSinceLastStepCompletion++;

        // Check if we should trigger a hint
        if (this.ShouldTriggerHint())
        {
            this.TriggerAutomaticHint();
        }
    }

    /// <summary>
    /// Any completed step counts as progress and returns escalation to the subtle level.
    /// </summary>
    private void OnStepCompleted(AIStep step)
    {
        // Reset hint cycle when any step is completed (progress made)
        this.ResetHintCycle();
    }

    private void OnStepUnlocked(AIStep step)
    {
        // Just an optional info event
    }

    #endregion

    #region Trigger Logic

    private bool ShouldTriggerHint()
    {
        // Automatic hinting must be enabled even when only the manual button is offered.
        if (!HintManager.AutomaticEnabled)
        {
            return false;
        }

        // Skip when another hint is in flight.
        if (this.isRequestingHint)
        {
            return false;
        }

        // Check cooldown
        if (Time.time - this.lastHintTime < HintController.HintCooldownSeconds)
        {
            return false;
        }

        // Only hint when there are steps the player can complete.
        if (!GameplayStepsManager.HintableOpenSteps.Any())
        {
            return false;
        }

        // Counts, cooldown and threshold are checked only here, on each counted verb, never on a
        // timer.
        return this.verbsSinceLastStepCompletion >= this.currentVerbThreshold;
    }

    private void TriggerAutomaticHint()
    {
        if (HintManager.ManualEnabled)
        {
            // In manual mode the player is offered a button instead; escalation does not advance
            // because RequestHint isn't called.
            this.OfferHintButton();
            return;
        }

        this.RequestHint().Forget();
    }

    private void OfferHintButton()
    {
        // Counting restarts so the button isn't re-offered on every verb after this one.
        this.verbsSinceLastStepCompletion = 0;
        RollNewThreshold();
        UIInterface.ShowHintButton?.Invoke();
        if (this.EnableLogging)
        {
            Debug.Log("<color=yellow>Offering Hint button</color> (player appears stuck - waiting for them to ask).");
        }
    }

    /// <summary>
    /// True while a hint reaction is queued or running.
    /// </summary>
    public bool IsRequestingHint => this.isRequestingHint;

    /// <summary>
    /// Queues an immediate hint at the given severity level, bypassing cooldown and verb counting.
    /// </summary>
    public UniTask TriggerHintAtLevel(int level)
    {
        // Returns without queuing when a hint is already pending or nothing is open to hint at.
        if (this.isRequestingHint || !GameplayStepsManager.HintableOpenSteps.Any())
        {
            return UniTask.CompletedTask;
        }

        // RequestHint adds one, so the requested level becomes the cycle count; level 0 or less is
        // treated as 1.
        this.consecutiveHintCycles = Mathf.Max(0, level - 1);
        return this.RequestHint();
    }

    #endregion

    #region AI Query

    private void ResetHintCycle()
    {
        this.verbsSinceLastStepCompletion = 0;
        this.consecutiveHintCycles = 0;
        RollNewThreshold();
    }

    /// <summary>
    /// Rolls a fresh random verb threshold for the next hint.
    /// </summary>
    private void RollNewThreshold()
    {
        this.currentVerbThreshold = UnityEngine.Random.Range(HintController.MinVerbsBeforeHint, HintController.MaxVerbsBeforeHint + 1);
    }

    private async UniTask RequestHint()
    {
        // Set before queuing so further verbs can't queue a second hint while this one waits in
        // the action queue.
        this.isRequestingHint = true;
        // The cooldown starts at queuing time, not when the hint is spoken.
        this.lastHintTime = Time.time;
        // Incremented before the prompt is built so this request uses the next escalation level.
        this.consecutiveHintCycles++;
        
        string prompt = this.BuildHintPrompt();

        if (this.EnableLogging)
        {
            Debug.Log($"<color=yellow>Queuing hint:</color> (cycle {this.consecutiveHintCycles})...\n{prompt}");
        }

        await GameFlow.ActionQueue.Enqueue(async () =>
        {
            try
            {
                await AIManager.Obj.GameplayLLM.GetToolCallsOnly(ContextMode.Default, prompt, "Player Hint", AILogType.Debug);
                // Counting restarts only after the model has answered, so verbs made while the hint
                // was pending don't count toward the next one.
                this.verbsSinceLastStepCompletion = 0;
                RollNewThreshold();
            }
            finally
            {
                // This flag is cleared once the model call ends, whether it returns or throws.
                this.isRequestingHint = false;
            }
        }, "PlayerHint");
    }

    private string BuildHintPrompt()
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("The player appears to be stuck and needs a hint.");
        sb.AppendLine();
        sb.AppendLine("Currently available steps the player can complete:");

        // Lists only hintable open steps, the same set the trigger checks required to be
        // non-empty.
        foreach (AIStep step in GameplayStepsManager.HintableOpenSteps)
        {
            sb.AppendLine(step.DescribeSimple());
        }

        sb.AppendLine();
        sb.AppendLine(this.GetProgressiveHintInstructions());

        sb.AppendLine();
        sb.AppendLine("You can provide a hint by:");
        sb.AppendLine("  - Having a nearby character speak (use 'Say' with that character as speaker)");
        sb.AppendLine();
        sb.AppendLine("Provide one helpful hint now, and call any other tools you want, then call YieldToPlayer.");

        return sb.ToString();
    }

    #endregion

    #region Debug Commands
    
    private string GetProgressiveHintInstructions()
    {
        string escalationText;
        // Reads the count already incremented by RequestHint, so the first hint after progress is
        // level 1.
        switch (this.consecutiveHintCycles)
        {
            case 1:
                escalationText =
"HINT LEVEL: Subtle\n" +
"Give a vague, atmospheric hint. Reference the general area or theme without being specific.\n" +
"Example: 'I feel like I'm missing something obvious here...' or 'Maybe I should look around more carefully.'";
                break;
            case 2:
                escalationText =
"HINT LEVEL: Moderate\n" +
"Point the player toward the right object or character, but don't tell them exactly what to do.\n" +
"Example: 'That [object] looks interesting...' or 'I wonder if [character] knows something.'";
                break;
            case 3:
                escalationText =
"HINT LEVEL: Direct\n" +
"Clearly indicate what object/character to interact with and suggest the type of action.\n" +
"Example: 'I should try talking to [character] about [topic]' or 'Maybe I can use [item] on [object].'";
                break;
            default:
                escalationText =
"HINT LEVEL: Explicit\n" +
"The player is very stuck. Give them a very clear, specific hint about exactly what to do next.\n" +
"Be explicit about the action, the target, and any items needed.\n" +
"Example: 'I need to use the [specific item] on the [specific object] to [achieve goal].'";
                break;
        }

        return escalationText;
    }
    
    [DevCommand("Give Hint", "Game/Gameplay")]
    public static async void ForceHint()
    {
        HintManager hintManager = GameManager.Obj?.HintManager;
        if (hintManager == null)
        {
            Debug.LogWarning("HintManager not available");
            return;
        }

        var levels = new System.Collections.Generic.List<string> { "1 - Subtle", "2 - Moderate", "3 - Direct", "4 - Explicit" };
        string pick = await UIInterface.PopupDropdown("Select hint severity:", "Force Hint", levels, "Level:", 0);
        // An empty choice means the popup was cancelled.
        if (string.IsNullOrEmpty(pick))
        {
            return;
        }

        // Levels are 1-based; the list index of the chosen label plus one gives the level.
        int level = levels.IndexOf(pick) + 1;
        // Set one below the target because RequestHint increments it before building the prompt.
        hintManager.HintController.consecutiveHintCycles = level - 1;
        // Unlike TriggerHintAtLevel, this skips the in-flight and open-step checks.
        hintManager.HintController.RequestHint().Forget();
    }

    /// <summary>
    /// Resets all state (used when switching games).
    /// </summary>
    public void ResetState()
    {
        ResetHintCycle();
    }

    #endregion
}
