using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Handles manual hint button presses: escalates hint levels, manages the
/// pre-hint glow, and resets the escalation on step completion.
/// </summary>
public class ManualHintController
{
    private const int MaxSpokenHintLevel = 4;
    private const float HintActivatedPopupSeconds = 2f;

    private readonly HintManager manager;
    private int pressCount = 0;
    private bool hintInProgress;

    public bool HintInProgress => hintInProgress;

    public ManualHintController(HintManager manager)
    {
        this.manager = manager;
    }

    public void Initialize()
    {
        GameplayStepsManager.StepCompletedEvent += OnStepCompleted;

        // In ManualOnly mode the panel glow is suppressed until the first press.
        if (HintManager.ManualOnly)
            manager.ObjectiveHighlighter.SetGlowEnabled(false);
    }

    public void Shutdown()
    {
        GameplayStepsManager.StepCompletedEvent -= OnStepCompleted;
    }

    public void OnHintButtonPressed()
    {
        // Presses while a hint is still speaking are dropped and don't advance the level.
        if (!HintManager.ManualEnabled || hintInProgress)
            return;

        UIInterface.SpeechDisplay?.ShowTransientMessage("Hint Activated", HintActivatedPopupSeconds);

        // The count increases before the ManualOnly check, so the glow-only press uses slot 1.
        pressCount++;

        // First press in ManualOnly mode just lights the panel; no spoken hint.
        if (HintManager.ManualOnly && pressCount == 1)
        {
            manager.ObjectiveHighlighter.SetGlowEnabled(true);
            return;
        }

        // In ManualOnly the first actual hint is L1; otherwise pressCount maps directly to a level.
        int level = Mathf.Clamp(HintManager.ManualOnly ? pressCount - 1 : pressCount, 1, MaxSpokenHintLevel);
        RunHint(level).Forget();
    }

    private async UniTaskVoid RunHint(int level)
    {
        hintInProgress = true;
        try
        {
            await manager.HintController.TriggerHintAtLevel(level);
            // Without this frame the speech display may not be open yet and the wait would end at
            // once.
            await UniTask.NextFrame(); // let the popup open before we start polling
            // The hint counts as finished when the speech display closes, or at once if there is
            // none.
            await UniTask.WaitUntil(() => UIInterface.SpeechDisplay == null || !UIInterface.SpeechDisplay.IsOpen());
        }
        finally
        {
            // Cleared in finally so a failed hint can't lock out later presses.
            hintInProgress = false;
        }
    }

    private void OnStepCompleted(AIStep step)
    {
        // Reset count for next step
        pressCount = 0;

        // In ManualOnly the panel goes dark again until the next first press.
        if (HintManager.ManualOnly)
            manager.ObjectiveHighlighter.SetGlowEnabled(false);
    }
}
