using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;

/// <summary>The active game's step collection: open, blocked and hintable queries, completion and
/// unlock events, and dev commands that fast-forward through steps.</summary>
[DevCommands]
public static class GameplayStepsManager {
    // The active game's definition; its Steps hold the full step history, completed steps included.
    private static AIGameDefinition Def;

    // Cache of GetOpenStepObjectNames; invalidated by each room's setup, and by SetStepComplete,
    // SetStepOpen and AddBlockedSteps so an event subscriber that re-queries sees a fresh
    // post-change set.
    private static HashSet<string> cachedOpenStepObjects;

    // Hydration and mutation both need an event so the step UI refreshes without polling.
    public static event Action StepsUpdatedEvent;
    public static event Action<AIStep> StepCompletedEvent;
    public static event Action<AIStep> StepUnlockedEvent;
    public static event Action<AIStep, BranchOption> BranchAppliedEvent;      // step appliedBranch fired
    public static void FireStepsUpdated() => StepsUpdatedEvent?.Invoke();

    // Active step list, owned by the cached game definition.
    private static List<AIStep> Steps => Def?.Steps;

    /// <summary>Find a step by exact name; null if not found.
    /// O(n) over the active step list.</summary>
    public static AIStep Step(string stepName) {
        var list = Steps;
        return list?.FirstOrDefault(s => s.Name == stepName);
    }

    /// <summary>Steps that are not complete, marked Open, and not blocked.</summary>
    public static IEnumerable<AIStep> OpenSteps =>
        Steps?.Where(s => !s.Complete && s.Open && !IsBlocked(s.Name)) ?? Enumerable.Empty<AIStep>();

    /// <summary>Every step in the active game's collection, complete or not — no
    /// open filter.</summary>
    public static IEnumerable<AIStep> AllSteps => Steps ?? Enumerable.Empty<AIStep>();

    /// <summary>True if this step name is in the blocked set. Separate from OpenSteps/Complete so
    /// the two states can't conflate.</summary>
    public static bool IsBlocked(string stepName) => BlockedSteps.Contains(stepName);

    /// <summary>Open steps the game is willing to surface to the player for hinting and movie
    /// mode: OpenSteps minus implicit steps that aren't relevant yet. While any non-implicit step
    /// is open, implicit steps are left out altogether.</summary>
    public static IEnumerable<AIStep> HintableOpenSteps {
        get {
            // The list is built once so the check for any non-implicit step below doesn't rerun
            // OpenSteps.
            var steps = OpenSteps.Where(s => !s.IsImplicit || IsImplicitStepRelevant(s)).ToList();
            // Implicit steps only surface when nothing else is open.
            if (!steps.Any(s => !s.IsImplicit)) return steps;
            // Example: with one open regular step and two relevant implicit ones, only the regular
            // step is returned.
            return steps.Where(s => !s.IsImplicit);
        }
    }

    /// <summary>Whether an implicit step currently matters to the player. True when no step
    /// requires it; when some step that requires it shares a phase with a non-implicit step that
    /// is open or complete; or when some unblocked step that requires it has every other
    /// required step complete.</summary>
    public static bool IsImplicitStepRelevant(AIStep implicitStep) {
        var consumers = AllSteps.Where(
            s => s.RequiresSteps?.Contains(implicitStep.Name) ?? false).ToList();
        // An implicit step that no other step requires is always relevant.
        if (!consumers.Any()) return true; // no registered consumer: nothing to gate on
        // Activated: some consumer's phase already holds a live non-implicit step.
        if (consumers.Select(s => s.PhaseIndex).Any(
                phase => AllSteps.Any(s => s.PhaseIndex == phase && !s.IsImplicit && (s.Open || s.Complete)))) return true;
        // Otherwise relevant once some unblocked consumer needs nothing but this step.
        return consumers.Any(c => {
            if (IsBlocked(c.Name)) return false;
            // Example: a consumer needing this step and step A counts once A is complete; it does
            // not count if it is blocked.
            if (!c.RequiresSteps.All(req => req == implicitStep.Name
                                           || AllSteps.Any(s => s.Name == req && s.Complete))) return false;
            return true;
        });
    }

    /// <summary>Open step objects, memoized. Lives over OpenSteps because some
    /// consumers read it often.</summary>
    public static HashSet<string> GetOpenStepObjectNames() {
        // The cached set is shared and returned as it is, so a caller that changes it changes
        // every later result until the next invalidation.
        if (cachedOpenStepObjects != null) return cachedOpenStepObjects;
        var objects = new HashSet<string>();
        foreach (var step in OpenSteps) {
            foreach (var obj in step.AllObjectsMentioned()) objects.Add(obj);
        }
        cachedOpenStepObjects = objects;
        return objects;
    }

    /// <summary>The open steps' targets, characters and required items, uncached.</summary>
    public static IEnumerable<string> GetOpenStepTargetNames() => GetTargetNamesFrom(OpenSteps);

    /// <summary>Targets, characters and required items of the hintable open steps.</summary>
    public static IEnumerable<string> GetHintableStepTargetNames() =>
        GetTargetNamesFrom(HintableOpenSteps);

    /// <summary>The hintable open steps' required item ids, non-empty and deduped.</summary>
    public static IEnumerable<string> GetHintableStepInventoryItemNames() =>
        HintableOpenSteps.SelectMany(s => s.Verb?.ObjectsRequired.Select(r => r.Item1) ?? Enumerable.Empty<string>())
            .Where(id => TextUtils.IsSet(id)).Distinct();

    /// <summary>Every non-empty name a step acts on — targets, characters and required
    /// items — deduped.</summary>
    private static IEnumerable<string> GetTargetNamesFrom(IEnumerable<AIStep> steps) {
        var names = new HashSet<string>();
        foreach (var step in steps) {
            var target = step.Verb?.GetTarget();
            if (TextUtils.IsSet(target)) names.Add(target);
            // GetCharacter's result is cast to a string so it can go through the same IsSet check
            // as the other names.
            string character = (string)step.Verb?.GetCharacter();
            if (TextUtils.IsSet(character)) names.Add(character);
            if (step.Verb != null)
                foreach (var req in step.Verb.ObjectsRequired)
                    if (TextUtils.IsSet(req.Item1)) names.Add(req.Item1);
        }
        return names;
    }

    /// <summary>
    /// Defers setup until the room is initialized (runs at once if it already is).
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    public static void Init() {
        // Passing null as the first argument to this call lets setup run at once if the room is
        // already up.
        RoomManager.RoomInitialized.RunIfOrWhenInitialized(null, InitAfterRoomReady);
    }

    private static void InitAfterRoomReady() {

        // Cache the active game's definition.
        Def = AIGameDefinition.CurrentGame;
        cachedOpenStepObjects = null;
        // With no steps the blocked set is left as it was, but Def is still replaced.
        if (Def?.Steps == null) return;

        // Blocked steps are per room; each room starts with a clean set.
        BlockedSteps.Clear();
    }

    /// <summary>Mark a step complete and notify subscribers.</summary>
    public static void SetStepComplete(AIStep step) {
        step.Complete = true;
        cachedOpenStepObjects = null;
        // The definition is flagged as updated before the events fire, so subscribers read the
        // persisted state.
        Def.MarkUpdated(true);
        StepCompletedEvent?.Invoke(step);
        StepsUpdatedEvent?.Invoke();
    }

    /// <summary>Mark a step as Open (available for the player to discover) and notify subscribers.</summary>
    public static void SetStepOpen(AIStep step) {
        // Unlike completion, opening a step does not raise StepsUpdatedEvent and does not mark the
        // definition updated.
        step.Open = true;
        cachedOpenStepObjects = null;
        StepUnlockedEvent?.Invoke(step);
    }

    /// <summary>Add step names to the blocked set. Re-adding the same name is a no-op; a null
    /// list adds nothing.</summary>
    public static void AddBlockedSteps(IEnumerable<string> stepNames) {
        // A HashSet makes a duplicate name harmless; the cache is cleared even when nothing was
        // added.
        foreach (var name in stepNames ?? Enumerable.Empty<string>()) BlockedSteps.Add(name);
        cachedOpenStepObjects = null;
    }

    /// <summary>Fire BranchAppliedEvent for a step whose branch choice was applied.</summary>
    public static void FireBranchApplied(AIStep step, BranchOption branch) =>
        BranchAppliedEvent?.Invoke(step, branch);

    /// <summary>
    /// Completes the selected step and all its prerequisites.
    /// This is intended for rapid testing and development.
    /// </summary>
    [DevCommand("Complete Through Step", "Game/Gameplay")]
    public static async void CompleteThroughStep() => await CompleteStepsCommand(includeTarget: true);

    /// <summary>As CompleteThroughStep, but leaves the chosen step itself incomplete — its prerequisites are done.</summary>
    [DevCommand("Complete Up To Step", "Game/Gameplay")]
    public static async void CompleteUpToStep() => await CompleteStepsCommand(includeTarget: false);

    private static async UniTask CompleteStepsCommand(bool includeTarget) {
        if (AIGameDefinition.CurrentGame == null) return;
        var allSteps = AllSteps.ToList();
        if (!allSteps.Any()) {
            Debug.Log("No steps found!");
            return;
        }

        // Create dropdown options with step names (order matches allSteps)
        var stepOptions = allSteps.Select((s, i) => $"{i + 1}. {s.Name}").ToList();
        var commandName = includeTarget ? "Complete Through Step" : "Complete Up To Step";
        var title = includeTarget
            ? "Complete selected step and all its prerequisites:"
            : "Complete all prerequisites (not including selected step):";
        var selectedOption = await UIInterface.PopupDropdown(title, commandName, stepOptions, "Step:");

        // Null or empty means the popup was cancelled.
        if (string.IsNullOrEmpty(selectedOption)) return; // User cancelled

        // The index always matches allSteps, because the options were built from allSteps in the
        // same order.
        var selectedIndex = stepOptions.IndexOf(selectedOption);
        var selectedStep = allSteps[selectedIndex];

        var completed = await StepCompleter.FastForwardSteps(
            StepCompleter.GetStepAndPrerequisites(allSteps, selectedStep, includeTarget), showSpinner: true,
            exemptStepName: includeTarget ? null : selectedStep.Name);

        Debug.Log($"<b><color=cyan>{commandName.ToUpper()}:</color></b> '{selectedStep.Name}' - completed {completed} steps");
    }

    /// <summary>
    /// A HashSet gives constant-time lookups for IsBlocked, which the OpenSteps filter calls for
    /// every step.
    /// </summary>
    private static HashSet<string> BlockedSteps = new HashSet<string>();
}
