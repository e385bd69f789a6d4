/*
 * Dev console command that jumps to a chosen explicit branch step in the loaded game. It lists
 * those steps in a dropdown, fast-forwards through unfinished prerequisites in dependency order,
 * resets the step if a choice was already made, then completes it so the choice plays and starts
 * pre-rendering cutscenes. Prerequisites come from a depth-first walk over RequiresSteps names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using IngameDebugConsole;
using UnityEngine;

[DevCommands]
public static class BranchingDevCommands
{
    [DevCommand("Play Branch", "Game/Gameplay")]
    public static async void PlayBranch()
    {
        var gameDef = AIGameDefinition.CurrentGame;
        if (gameDef == null)
        {
            Debug.LogError("[BranchingDev] No game loaded");
            return;
        }

        // Find all choice-type branch steps
        var branchSteps = gameDef.Steps
            ?.Where(s => s.Branches?.Options?.Count > 0 && s.Branches.Type == BranchType.Explicit)
            .ToList();

        // Null here means the game has no Steps list at all.
        if (branchSteps == null || branchSteps.Count == 0)
        {
            UIInterface.CreateFloatingText?.Invoke("No choice branches in this game",
                new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0f, true, 2f);
            return;
        }

        // Build selection list
        var stepOptions = branchSteps.Select((s, i) =>
        {
            // Already-chosen steps stay listed and show their choice; the numeric prefix keeps
            // labels distinct even when step names repeat.
            var done = s.Branches.HasChosenBranch ? " [DONE: " + s.Branches.ChosenBranch + "]" : "";
            return (i + 1) + ". " + s.Name + " (" + s.Branches.Options.Count + " options)" + done;
        }).ToList();

        var selected = await UIInterface.PopupDropdown.Invoke(
            "Select a branch to play:", "Play Branch", stepOptions, "Step:", 0);

        if (string.IsNullOrEmpty(selected)) return;

        // The selected label maps back to its step by position, since labels and branchSteps share
        // the same order.
        var selectedStep = branchSteps[stepOptions.IndexOf(selected)];
        var allSteps = gameDef.Steps;

        // Complete all prerequisites that must finish first
        await CompletePrerequisites(selectedStep, allSteps);

        // If already chosen, reset so it can play again
        if (selectedStep.Branches.HasChosenBranch)
        {
            // Clearing both the choice and Complete lets StepCompleter.Complete present the choice
            // again.
            selectedStep.Branches.ChosenBranch = null;
            selectedStep.Complete = false;
        }

        Debug.Log($"<color=magenta>TRIGGERING CHOICE:</color> {selectedStep.Name}");
        await StepCompleter.Complete(selectedStep, false);
        CutsceneManager.PreRenderCutscenesAsync().Forget();
    }

    private static async UniTask CompletePrerequisites(AIStep targetStep, List<AIStep> allSteps)
    {
        // Use dependency graph to find all prerequisites
        var prereqs = GetPrerequisites(allSteps, targetStep)
            .Where(s => !s.Complete)
            .ToList();

        if (prereqs.Count == 0) return;

        Debug.Log($"<color=yellow>FAST-FORWARDING:</color> {prereqs.Count} prerequisites for '{targetStep.Name}'");

        // Fast-forward is switched on before prerequisites run and is not switched off here.
        GameFlow.EnableFastForward();

        foreach (var step in prereqs)
        {
            // A prerequisite that still has an open choice is given its first option so it can
            // complete.
            if (step.Branches?.Options?.Count > 0 && !step.Branches.HasChosenBranch)
            {
                StepCompleter.ApplyBranch(step, step.Branches.Options[0]);
                Debug.Log($"  Auto-branched: {step.Name} -> {step.Branches.Options[0].Name}");
            }

            await StepCompleter.Complete(step, false);
            Debug.Log($"  Completed: {step.Name}");
        }
    }

    private static List<AIStep> GetPrerequisites(List<AIStep> allSteps, AIStep target)
    {
        var result = new List<AIStep>();
        var visited = new HashSet<string>();
        Collect(allSteps, target, result, visited);
        return result;
    }

    /// <summary>
    /// Visits each name once and adds a prerequisite only after its own requirements, so for C
    /// requires B requires A the result for C is [A, B]. The target itself is not added, and names
    /// with no matching step are skipped.
    /// </summary>
    private static void Collect(List<AIStep> allSteps, AIStep step,
        List<AIStep> result, HashSet<string> visited)
    {
        if (visited.Contains(step.Name)) return;
        visited.Add(step.Name);

        foreach (var reqName in step.RequiresSteps ?? new List<string>())
        {
            var reqStep = allSteps.FirstOrDefault(s => s.Name == reqName);
            if (reqStep != null)
            {
                Collect(allSteps, reqStep, result, visited);
                if (!result.Contains(reqStep))
                    result.Add(reqStep);
            }
        }
    }
}
