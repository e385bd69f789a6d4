using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using GameEvents.Internal;
using Steps.Internal;
using UnityEngine;

/// <summary>
/// Completes steps: applies the chosen branch, marks the step complete, runs its completion effects
/// and opens every step whose prerequisites are now all complete. Steps behind branches that were
/// not chosen are blocked.
/// </summary>
public static class StepCompleter
{
    /// <summary>Shows the choice screen for a step's explicit branch; the UI sets it. Returns the chosen option (null on error).</summary>
    public static Func<AIStep, UniTask<BranchOption>> ShowExplicitBranchUI;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    public static void Init()
    {
        RoomManager.RoomInitialized.RunIfOrWhenInitialized(null, () => UnlockAvailableSteps());
    }

    /// <summary>
    /// Completes <paramref name="step"/>. Unless <paramref name="overrideCheck"/> is set, only an open,
    /// unblocked step completes. An unresolved explicit branch is chosen first (through the choice UI,
    /// or its first option under fast-forward). Returns whether the step was completed.
    /// </summary>
    public static async UniTask<bool> Complete(AIStep step, bool overrideCheck)
    {
        if (step == null || step.Complete) return false;
        if (!overrideCheck && (!step.Open || GameplayStepsManager.IsBlocked(step.Name)))
        {
            Debug.LogWarning($"[Steps] '{step.Name}' is not open; not completing it.");
            return false;
        }

        if (step.HasExplicitBranch)
        {
            BranchOption choice = null;
            if (!GameFlow.FastForward && ShowExplicitBranchUI != null)
                choice = await ShowExplicitBranchUI(step);
            choice ??= step.Branches.Options.FirstOrDefault();
            if (choice != null)
            {
                if (choice.Events?.Count > 0) GameEventRunner.EnqueueEvents(choice.Events, step);
                ApplyBranch(step, choice);
            }
        }
        else if (step.Branches?.Options?.Count > 0 && !step.Branches.HasChosenBranch && step.Branches.Type == BranchType.Auto)
        {
            ApplyBranch(step, step.Branches.Options[0]);
        }

        if (step.Complete) return false;
        GameplayStepsManager.SetStepComplete(step);
        StepUnlockEffects.QueueStepCompletionEffects(step);
        UnlockAvailableSteps();
        return true;
    }

    /// <summary>
    /// Records <paramref name="branch"/> as the step's outcome and blocks the steps only the other
    /// branches unlock, with every step that depends on them.
    /// </summary>
    public static void ApplyBranch(AIStep step, BranchOption branch)
    {
        if (step?.Branches == null || branch == null) return;
        step.Branches.ChosenBranch = branch.Name;
        var chosen = new HashSet<string>(branch.UnlocksSteps ?? new List<string>());
        var losing = step.Branches.Options.Where(o => o != branch)
            .SelectMany(o => o.UnlocksSteps ?? new List<string>())
            .Where(n => !chosen.Contains(n))
            .ToHashSet();
        GameplayStepsManager.AddBlockedSteps(WithDependents(losing, GameplayStepsManager.AllSteps.ToList()));
        AIGameDefinition.CurrentGame?.MarkUpdated(true);
        GameplayStepsManager.FireBranchApplied(step, branch);
    }

    /// <summary>Opens every step that is not yet open, not blocked, and whose required steps are all complete.</summary>
    public static List<AIStep> UnlockAvailableSteps()
    {
        var steps = AIGameDefinition.CurrentGame?.Steps;
        var opened = new List<AIStep>();
        if (steps == null) return opened;
        var complete = steps.Where(s => s.Complete).Select(s => s.Name).ToHashSet();
        foreach (var step in steps.Where(s => !s.Open && !s.Complete && !GameplayStepsManager.IsBlocked(s.Name)).ToList())
        {
            if (step.RequiresSteps?.All(complete.Contains) ?? true)
            {
                GameplayStepsManager.SetStepOpen(step);
                opened.Add(step);
            }
        }
        if (opened.Count > 0) GameplayStepsManager.FireStepsUpdated();
        return opened;
    }

    /// <summary>
    /// <paramref name="target"/>'s prerequisites (transitively), in an order where every step comes
    /// after the steps it requires; the target itself last when <paramref name="includeTarget"/>.
    /// </summary>
    public static List<AIStep> GetStepAndPrerequisites(List<AIStep> allSteps, AIStep target, bool includeTarget)
    {
        var byName = allSteps.GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First());
        var result = new List<AIStep>();
        var visited = new HashSet<string>();
        void Visit(AIStep s)
        {
            if (s == null || !visited.Add(s.Name)) return;
            foreach (var req in s.RequiresSteps ?? new List<string>())
                Visit(byName.GetValueOrDefault(req));
            result.Add(s);
        }
        Visit(target);
        if (!includeTarget) result.Remove(target);
        return result;
    }

    /// <summary>
    /// Completes the given steps in order under fast-forward: an unresolved branch takes the option
    /// that unlocks one of the given steps (or the exempt one), else its first option, and the game
    /// waits until the queued effects have run. Steps that are blocked are skipped unless
    /// <paramref name="forceAll"/>. Returns how many steps were completed.
    /// </summary>
    public static async UniTask<int> FastForwardSteps(IEnumerable<AIStep> steps, bool showSpinner = false, string exemptStepName = null, bool forceAll = false)
    {
        var list = steps.Where(s => s != null && !s.Complete && s.Name != exemptStepName).ToList();
        if (list.Count == 0) return 0;
        var wanted = list.Select(s => s.Name).Append(exemptStepName).ToHashSet();
        Action release = showSpinner ? UIInterface.ClaimExclusiveUI?.Invoke(typeof(StepCompleter)) : null;
        int completed = 0;
        GameFlow.EnableFastForward();
        try
        {
            foreach (var step in list)
            {
                if (step.Complete) continue;
                if (!forceAll && GameplayStepsManager.IsBlocked(step.Name)) continue;
                if (step.Branches?.Options?.Count > 0 && !step.Branches.HasChosenBranch)
                    ApplyBranch(step, step.Branches.Options.FirstOrDefault(o => o.UnlocksSteps?.Any(wanted.Contains) == true) ?? step.Branches.Options[0]);
                if (await Complete(step, overrideCheck: true)) completed++;
            }
            await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, "FastForwardDone");
        }
        finally
        {
            GameFlow.DisableFastForward();
            release?.Invoke();
        }
        return completed;
    }

    private static HashSet<string> WithDependents(HashSet<string> names, List<AIStep> all)
    {
        var result = new HashSet<string>(names);
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var s in all)
                if (!result.Contains(s.Name) && s.RequiresSteps?.Any(result.Contains) == true)
                    grew = result.Add(s.Name) || grew;
        }
        return result;
    }
}
