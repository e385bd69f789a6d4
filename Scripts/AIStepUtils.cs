/*
 * Static helpers over a story's step graph, where each step lists its prerequisites in
 * RequiresSteps and branching steps offer options that unlock further steps. Depth, chain and
 * ancestor queries use recursion with a visiting set to stop at cycles, and memo caches where
 * present; cycle detection instead repeats passes that mark steps whose known prerequisites are
 * already reachable. ReduceTransitiveDependencies edits RequiresSteps lists in place. Branch
 * analysis turns each option into the set of steps it transitively unlocks, then either enumerates
 * every combination of option choices or maps steps to the options governing them. ToDetailEntries
 * flattens one step into indented display rows.
 */
using System;
using AILib;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static AILib.ValidatedReferenceExtensions;

/// <summary>
/// Shared utilities for working with AIStep graphs.
/// All methods are static and operate on already-parsed AIStep objects.
/// </summary>
public static class AIStepUtils
{
    /// <summary>
    /// Compute the longest dependency chain depth for a step, counting only incomplete steps.
    /// </summary>
    public static int GetStepDepth(AIStep step, Dictionary<string, AIStep> stepsByName,
        HashSet<string> incompleteSteps)
    {
        // Both collections are created per call, so nothing is cached between calls; visiting
        // compares names case-insensitively while memo uses the default comparer.
        var memo = new Dictionary<string, int>();
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The walk starts from the step's name, so a step that is not itself in stepsByName yields
        // 0.
        return GetStepDepthRecursive(step.Name, stepsByName, incompleteSteps, memo, visiting);
    }

    private static int GetStepDepthRecursive(string stepName,
        Dictionary<string, AIStep> stepsByName, HashSet<string> incompleteSteps,
        Dictionary<string, int> memo, HashSet<string> visiting)
    {
        // Example: A requires B and B requires C, all incomplete; C gives 1, B gives 2, A gives 3.
        // If B were complete, A would give 2, because a complete step adds nothing but still
        // passes on its prerequisites' depth.
        if (memo.TryGetValue(stepName, out int cached))
            return cached;
        // A name already on the current recursion path means a cycle; it contributes 0 and is not
        // memoized, so the loop is cut instead of recursing forever.
        if (visiting.Contains(stepName))
            return 0; // break cycles defensively
        // Prerequisite names with no matching step contribute 0 and are not stored in memo.
        if (!stepsByName.TryGetValue(stepName, out var step))
            return 0;

        int isIncomplete = incompleteSteps.Contains(stepName) ? 1 : 0;

        if (step.RequiresSteps == null || step.RequiresSteps.Count == 0)
        {
            memo[stepName] = isIncomplete;
            return isIncomplete;
        }

        // The step is marked before recursing so a back edge hits the visiting check; the finally
        // removes it even if recursion throws, so a step reached again through another branch is
        // not mistaken for a cycle.
        visiting.Add(stepName);
        try
        {
            // Max cannot see an empty sequence here because the empty case returned above.
            int maxPrereq = step.RequiresSteps
                .Select(req => GetStepDepthRecursive(req, stepsByName, incompleteSteps, memo, visiting))
                .Max();
            int depth = maxPrereq + isIncomplete;
            memo[stepName] = depth;
            return depth;
        }
        finally
        {
            visiting.Remove(stepName);
        }
    }

    /// <summary>
    /// Returns true if any step in the step's transitive dependency chain has a name in the given set.
    /// </summary>
    public static bool HasMatchingStepInDependencyChain(AIStep step,
        Dictionary<string, AIStep> stepsByName, HashSet<string> matchingStepNames)
    {
        // One visited set serves the whole search, so each prerequisite name is examined at most
        // once even when several paths reach it.
        var visited = new HashSet<string>();
        return HasMatchingStepInChainRecursive(step, stepsByName, matchingStepNames, visited);
    }

    private static bool HasMatchingStepInChainRecursive(AIStep step,
        Dictionary<string, AIStep> stepsByName, HashSet<string> matchingStepNames,
        HashSet<string> visited)
    {
        // The starting step's own name is never tested; only names reached through RequiresSteps
        // can match.
        if (step.RequiresSteps == null)
            return false;

        foreach (var req in step.RequiresSteps)
        {
            if (visited.Contains(req))
                continue;
            // Names are marked before lookup, so a name missing from stepsByName is recorded but
            // neither matched nor expanded; only existing steps can produce a match.
            visited.Add(req);

            if (stepsByName.TryGetValue(req, out var prereq))
            {
                if (matchingStepNames.Contains(req))
                    return true;
                if (HasMatchingStepInChainRecursive(prereq, stepsByName, matchingStepNames, visited))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Build the stepsByName dictionary and incompleteSteps set from a story step list.
    /// </summary>
    public static (Dictionary<string, AIStep> stepsByName, HashSet<string> incompleteSteps) BuildStepLookups(List<AIStep> steps)
    {
        // ToDictionary throws on duplicate step names, and lookups are case-sensitive with the
        // default comparer.
        var stepsByName = steps.ToDictionary(s => s.Name);
        var incompleteSteps = new HashSet<string>(
            steps.Where(s => !s.Complete).Select(s => s.Name));
        return (stepsByName, incompleteSteps);
    }

	/// <summary>
	/// Validates that the provided step ordering does not contain circular dependencies.
	/// </summary>
	/// <param name="stepOrderings">The list of step requirements to validate.</param>
	/// <returns>A descriptive error message if a circular dependency is found, otherwise <c>null</c>.</returns>
    public static string CheckForCircularDependencies(List<StepRequirements> stepOrderings)
    {
		// Throws on duplicate Ids; the dictionary serves only to tell which required Ids belong to
		// listed steps.
		var idToRequirements = stepOrderings.ToDictionary(
			s => s.Id,
			s => s.RequiresSteps ?? []);

		var reachable = new HashSet<string>();
		// Repeats passes until one adds nothing. Example: A has no requirements, B requires A, C
		// and D require each other, E requires C. Pass one marks A and B, pass two adds none, so
		// C, D and E are reported; E is listed although it only depends on the cycle.
		bool progress = true;
		while (progress)
		{
			progress = false;
			foreach (var step in stepOrderings)
			{
				if (reachable.Contains(step.Id)) continue;
				var reqs = step.RequiresSteps ?? [];
				// Requirements naming an Id that is not in the list count as satisfied, so
				// dangling references are not reported as cycles.
				if (reqs.Count == 0 || reqs.All(r => !idToRequirements.ContainsKey(r) || reachable.Contains(r)))
				{
					reachable.Add(step.Id);
					progress = true;
				}
			}
		}

		var cyclic = stepOrderings.Where(s => !reachable.Contains(s.Id)).Select(s => s.Id).ToList();
		// Returns null when every step became reachable.
		return cyclic.Any() ? $"Steps {TextUtils.CommaList(cyclic)} have circular dependencies" : null;
	}

	/// <summary>
	/// Reduces transitive dependencies for the provided steps.
	/// </summary>
	/// <param name="steps">Steps whose dependency lists may contain inherited transitive dependencies.</param>
	public static void ReduceTransitiveDependencies(List<AIStep> steps)
	{
		// Names are matched case-insensitively; two steps whose names differ only by case make
		// ToDictionary throw.
		var byName = steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
		// The (start, ancestor) cache is shared across every step in this call, so reachability
		// found for one step is reused for the rest.
		var cache = new Dictionary<(string, string), bool>();
		var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int dropped = 0;

		foreach (var step in steps)
		{
			// A step with fewer than two requirements cannot have one implied by another.
			if (step.RequiresSteps == null || step.RequiresSteps.Count < 2)
				continue;

			var toRemove = new List<string>();
			// A requirement is dropped when any other direct requirement reaches it. Example: C
			// requires [A, B] and B requires A; A is reachable from B, so C keeps only [B].
			// Removals are collected first so the scan still sees the full original list.
			for (int i = 0; i < step.RequiresSteps.Count; i++)
			{
				string candidate = step.RequiresSteps[i];
				for (int j = 0; j < step.RequiresSteps.Count; j++)
				{
					if (i == j) continue;
					// The visiting set tracks only the current search path, so it is emptied
					// before each fresh query.
					visiting.Clear();
					if (IsTransitiveAncestor(step.RequiresSteps[j], candidate, byName, cache, visiting))
					{
						toRemove.Add(candidate);
						break;
					}
				}
			}

			foreach (var t in toRemove)
				step.RequiresSteps.Remove(t);
			dropped += toRemove.Count;
		}

		// Logs only when at least one link was pruned.
		if (dropped > 0)
			AIDebugLogger.Log($"<color=cyan>[TransitiveReduction] Pruned {dropped} redundant dependency link(s)</color>", AILogType.Story);
	}

	/// <summary>
	/// Returns whether <paramref name="ancestor"/> is reachable from <paramref name="start"/> through RequiresSteps links.
	/// </summary>
	/// <param name="start">Starting step name.</param>
	/// <param name="ancestor">Potential ancestor step name.</param>
	/// <param name="byName">Steps indexed by name.</param>
	/// <param name="cache">Memoization cache for previously computed pairs.</param>
	/// <returns><c>true</c> when <paramref name="ancestor"/> can be reached from <paramref name="start"/>; otherwise <c>false</c>.</returns>
	public static bool IsTransitiveRequirement(string start, string ancestor,
		Dictionary<string, AIStep> byName, Dictionary<(string, string), bool> cache)
	{
		// Supplies a fresh visiting set; the caller's cache may be reused across calls.
		return IsTransitiveAncestor(start, ancestor, byName, cache, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
	}

	private static bool IsTransitiveAncestor(string start, string ancestor,
		Dictionary<string, AIStep> byName, Dictionary<(string, string), bool> cache,
		HashSet<string> visiting)
	{
		// Cached answers are checked before the cycle guard.
		if (cache.TryGetValue((start, ancestor), out var cached))
			return cached;
		// Hitting a name already on the current path returns false without caching, which stops
		// cycles.
		if (visiting.Contains(start))
			return false;
		// Unknown names and steps with no requirements cannot reach anything, and that answer is
		// cached.
		if (!byName.TryGetValue(start, out var step) || step.RequiresSteps == null)
		{
			cache[(start, ancestor)] = false;
			return false;
		}

		visiting.Add(start);
		try
		{
			foreach (var req in step.RequiresSteps)
			{
				// The direct match uses ordinal, case-sensitive equality, while step lookups in
				// byName ignore case.
				if (req == ancestor || IsTransitiveAncestor(req, ancestor, byName, cache, visiting))
				{
					cache[(start, ancestor)] = true;
					return true;
				}
			}

			cache[(start, ancestor)] = false;
			return false;
		}
		finally
		{
			visiting.Remove(start);
		}
	}

	/// <summary>
	/// Enumerates every plausible "branch path" through the story structure.
	/// </summary>
	/// <param name="steps">Story steps.</param>
	/// <returns>List of node-name sets, one per branch path.</returns>
	public static List<HashSet<string>> EnumerateAllBranchPaths(List<AIStep> steps)
	{
		// Duplicate step names make ToDictionary throw.
		var stepsByName = steps.ToDictionary(s => s.Name);
		var branchingSteps = steps.Where(s => s.Branches?.Options?.Count > 0).ToList();

		// Without branching there is exactly one path holding every step.
		if (branchingSteps.Count == 0)
			return [new HashSet<string>(steps.Select(s => s.Name))];

		var governedPerOption = new Dictionary<string, HashSet<string>>();
		foreach (var step in branchingSteps)
			foreach (var option in step.Branches.Options)
			{
				// Keys take the form "stepName:optionName". Example: option X unlocks P and R
				// requires P, so key S:X governs {P, R}.
				string optKey = step.Name + ":" + option.Name;
				governedPerOption[optKey] = CollectTransitiveUnlocks(
					option.UnlocksSteps ?? [], stepsByName);
			}

		// Steps governed by any option appear only on paths that choose that option; all others
		// form the base shared by every path.
		var allGoverned = governedPerOption.Values.SelectMany(s => s).ToHashSet();
		// Only branching steps outside every option's governed set start the enumeration; nested
		// branching steps are reached once an option that governs them is chosen.
		var ungovernedBranchingSteps = branchingSteps.Where(s => !allGoverned.Contains(s.Name)).ToList();
		var ungovernedSteps = steps.Select(s => s.Name).Where(n => !allGoverned.Contains(n)).ToHashSet();

		var results = new List<HashSet<string>>();
		EnumeratePathsRecursive(ungovernedBranchingSteps, 0, ungovernedSteps,
			governedPerOption, branchingSteps, results);

		// Guarantees the caller never receives an empty list; the fallback path contains every
		// step.
		if (results.Count == 0)
			results.Add(new HashSet<string>(steps.Select(s => s.Name)));

		return results;
	}

	private static void EnumeratePathsRecursive(
		List<AIStep> branchingSteps, int branchIdx,
		HashSet<string> currentPath,
		Dictionary<string, HashSet<string>> governed,
		List<AIStep> allBranchingSteps,
		List<HashSet<string>> results)
	{
		// Every branching step on this path has been decided, so a copy of the path is stored as
		// one result.
		if (branchIdx >= branchingSteps.Count)
		{
			results.Add(new HashSet<string>(currentPath));
			return;
		}

		var step = branchingSteps[branchIdx];
		// A branching step absent from this path belongs to an option not chosen here, so it is
		// skipped without forking.
		if (!currentPath.Contains(step.Name))
		{
			EnumeratePathsRecursive(branchingSteps, branchIdx + 1, currentPath,
				governed, allBranchingSteps, results);
			return;
		}

		// Each option forks its own copy of the path. Two independent top-level branching steps
		// with 2 and 3 options give 6 paths.
		foreach (var option in step.Branches.Options)
		{
			string optKey = step.Name + ":" + option.Name;
			var forkedPath = new HashSet<string>(currentPath);

			if (governed.TryGetValue(optKey, out var optGoverned))
				forkedPath.UnionWith(optGoverned);

			// Branching steps brought in only by this option are handled first, followed by the
			// remaining steps after the current index, skipping duplicates; the recursion restarts
			// at index 0 on that combined list.
			var downstreamBranching = allBranchingSteps
				.Where(b => b.Name != step.Name && forkedPath.Contains(b.Name) && !currentPath.Contains(b.Name))
				.ToList();

			if (downstreamBranching.Count > 0)
				EnumeratePathsRecursive(downstreamBranching
						.Concat(branchingSteps.Skip(branchIdx + 1).Where(b => !downstreamBranching.Contains(b)))
						.ToList(), 0, forkedPath,
					governed, allBranchingSteps, results);
			else
				EnumeratePathsRecursive(branchingSteps, branchIdx + 1, forkedPath,
					governed, allBranchingSteps, results);
		}
	}

	/// <summary>
	/// Builds a set of step names reachable through seed steps plus all transitive downstream steps.
	/// </summary>
	private static HashSet<string> CollectTransitiveUnlocks(List<string> seeds, Dictionary<string, AIStep> stepsByName)
	{
		// Breadth-first walk over dependents: each dequeued name adds every step whose
		// RequiresSteps contains it. Example: seeds [P], R requires P, T requires R gives {P, R,
		// T}. Seeds are kept even when no step has that name, and each dequeue scans all steps.
		var collected = new HashSet<string>();
		var queue = new Queue<string>(seeds.Where(s => TextUtils.IsSet(s)));
		while (queue.Count > 0)
		{
			string name = queue.Dequeue();
			// Add returns false for a name already collected, so repeats are ignored.
			if (!collected.Add(name)) continue;
			foreach (var candidate in stepsByName.Values)
				if (candidate.RequiresSteps?.Contains(name) == true && !collected.Contains(candidate.Name))
					queue.Enqueue(candidate.Name);
		}
		return collected;
	}

	/// <summary>
	/// Converts an <see cref="AIStep"/> into a flat list of label-value pairs suitable for
	/// display in a detail panel or inspector.
	/// </summary>
	public static List<(int indent, string label, string value, DetailValueHint hint)> ToDetailEntries(AIStep step)
	{
		// Row order is display order; indent 0 holds top-level fields and deeper indents hold
		// nested detail.
		var rows = new List<(int, string, string, DetailValueHint)>();
		AddField(rows, 0, "Name", step.Name);
		AddField(rows, 0, "Description", step.Description);

		if (step.Verb != null)
		{
			AddField(rows, 0, "Verb", "[" + step.Verb.VerbName + "]");
			// The Character row appears only for verbs implementing ICharacterTargetVerb with a
			// set character.
			if (step.Verb is ICharacterTargetVerb condVerb && TextUtils.IsSet(condVerb.Character))
				AddField(rows, 1, "Character", condVerb.Character, DetailValueHint.Character);
			// Talk-to verbs show their conversation fields below instead of object requirements.
			if (step.Verb is not TalkToVerb)
			{
				// Requirements split into inventory items and everything else, shown as world
				// targets.
				var invObjects = step.Verb.ObjectsRequired.Where(r => r.type == ItemRequirementType.InInventory).Select(r => r.Name).ToList();
				if (invObjects.Count > 0)
					AddField(rows, 1, "Inventory items", TextUtils.CommaList(invObjects), DetailValueHint.Object);

				var worldObjects = step.Verb.ObjectsRequired.Where(r => r.type != ItemRequirementType.InInventory).Select(r => r.Name).ToList();
				if (worldObjects.Count > 0)
					AddField(rows, 1, "World target(s)", TextUtils.CommaList(worldObjects), DetailValueHint.Object);

				// The generic target is shown only when neither requirement list produced a row.
				if (invObjects.Count == 0 && worldObjects.Count == 0 && step.Verb.GetTarget().IsSet())
					AddField(rows, 1, "Target", step.Verb.GetTarget(), DetailValueHint.Object);
			}

			if (step.Verb is TalkToVerb talkToVerb)
			{
				if (talkToVerb.RequiredResultToSucceedTheStep.IsSet())
					AddField(rows, 1, "Required Result To Succeed The Step", talkToVerb.RequiredResultToSucceedTheStep);
				if (talkToVerb.RequiredInventoryItem.IsSet())
					AddField(rows, 1, "Required Inventory Item", talkToVerb.RequiredInventoryItem, DetailValueHint.Object);
				AddField(rows, 1, "Conversation Type", talkToVerb.ConversationType.ToString());
			}
		}

		if (step.NewInformationLearned.IsSet())
			AddField(rows, 0, "New Information Learned", step.NewInformationLearned);
		AddListField(rows, 0, "Receive Items", step.ReceiveItems, DetailValueHint.Object);
		AddListField(rows, 0, "Consume Items", step.ConsumeItems, DetailValueHint.Object);
		// Name, Description, Clue, Complete and Open rows are always emitted, with an empty value
		// when unset.
		AddField(rows, 0, "Clue", step.Clue);
		if (step.IsFinalStep) AddField(rows, 0, "Is Final Step", "True");
		if (step.IsImplicit) AddField(rows, 0, "Is Implicit", "True");

		if (step.Branches?.Options?.Count > 0)
		{
			// Example value: "Choice (3 options)" for a branch type rendering as Choice.
			AddField(rows, 0, "Branches", $"{step.Branches.Type} ({step.Branches.Options.Count} options)");
			if (step.Branches.ChoicePrompt.IsSet())
				AddField(rows, 1, "Prompt", step.Branches.ChoicePrompt);
			if (step.Branches.ConversationHint.IsSet())
				AddField(rows, 1, "Conversation Hint", step.Branches.ConversationHint);
			if (step.Branches.HasChosenBranch)
				AddField(rows, 1, "Chosen", step.Branches.ChosenBranch);
			foreach (var option in step.Branches.Options)
			{
				AddField(rows, 1, option.Name, option.Description);
				if (option.ConversationCondition.IsSet())
					AddField(rows, 2, "Condition", option.ConversationCondition);
				if (option.UnlocksSteps?.Count > 0)
					AddField(rows, 2, "Unlocks", TextUtils.CommaList(option.UnlocksSteps));
				if (option.Events?.Count > 0)
				{
					// Example: one event reads "(1 entry)", three read "(3 entries)".
					AddField(rows, 2, "Events", $"({option.Events.Count} {(option.Events.Count == 1 ? "entry" : "entries")})");
					for (int i = 0; i < option.Events.Count; i++)
						AddEventEntries(rows, option.Events[i], i + 1, baseIndent: 2);
				}
			}
		}

		if (step.Ending != null)
		{
			AddField(rows, 0, "Ending", step.Ending.EndingTitle);
			if (step.Ending.EndingDescription.IsSet())
				AddField(rows, 1, "", step.Ending.EndingDescription);
		}

		if (step.Events?.Count > 0)
		{
			AddField(rows, 0, "Events", $"({step.Events.Count} {(step.Events.Count == 1 ? "entry" : "entries")})");
			for (int i = 0; i < step.Events.Count; i++)
				AddEventEntries(rows, step.Events[i], i + 1, baseIndent: 0);
		}

		// Unlike AddField, list rows are omitted entirely when the list is null or has no set
		// items.
		AddListField(rows, 0, "Requires Steps", step.RequiresSteps);
		AddField(rows, 0, "Complete", step.Complete.ToString());
		AddField(rows, 0, "Open", step.Open.ToString());

		return rows;
	}

	private static void AddEventEntries(
		List<(int, string, string, DetailValueHint)> rows,
		AIGameEvent evt,
		int index,
		int baseIndent)
	{
		// Header row with an empty value; the event's fields sit one level deeper.
		AddField(rows, baseIndent + 1, $"Entry {index}", "");
		AddField(rows, baseIndent + 2, "Event Type", evt.EventType.ToString());
		if (evt.Target.IsSet()) AddField(rows, baseIndent + 2, "Target", evt.Target, DetailValueHint.Character);
		if (evt.SecondaryTarget.IsSet()) AddField(rows, baseIndent + 2, "Secondary Target", evt.SecondaryTarget, DetailValueHint.Character);
		if (evt.Description.IsSet()) AddField(rows, baseIndent + 2, "Description", evt.Description);
		if (evt.InteractionType.HasValue) AddField(rows, baseIndent + 2, "Interaction", evt.InteractionType.ToString());
		AddField(rows, baseIndent + 2, "Timing", evt.Timing.ToString());

		if (evt.DialogLines?.Count > 0)
		{
			AddField(rows, baseIndent + 2, "Dialog Lines", $"({evt.DialogLines.Count} {(evt.DialogLines.Count == 1 ? "entry" : "entries")})");
			// Each dialog line uses the speaker as label and the spoken line as value.
			foreach (var line in evt.DialogLines)
				AddField(rows, baseIndent + 3, line.Speaker, line.Line, DetailValueHint.Character);
		}

		if (evt.AfterDialogLines?.Count > 0)
		{
			AddField(rows, baseIndent + 2, "After Dialog Lines", $"({evt.AfterDialogLines.Count} {(evt.AfterDialogLines.Count == 1 ? "entry" : "entries")})");
			foreach (var line in evt.AfterDialogLines)
				AddField(rows, baseIndent + 3, line.Speaker, line.Line, DetailValueHint.Character);
		}

		if (evt.SoliloquyLine.IsSet()) AddField(rows, baseIndent + 2, "Soliloquy Line", evt.SoliloquyLine);
		// The style is shown only when it differs from Neutral.
		if (evt.SoliloquyStyle != TalkingStyle.Neutral) AddField(rows, baseIndent + 2, "Soliloquy Style", evt.SoliloquyStyle.ToString());

		if (evt.NarrationText.IsSet()) AddField(rows, baseIndent + 2, "Narration Text", evt.NarrationText);
		if (evt.CutsceneData != null) AddField(rows, baseIndent + 2, "Cutscene Data", FormatCutscene(evt.CutsceneData));
		if (evt.UltraCutsceneData != null) AddField(rows, baseIndent + 2, "Ultra Cutscene Data", FormatUltraCutscene(evt.UltraCutsceneData));

		if (evt.EntranceObject.IsSet()) AddField(rows, baseIndent + 2, "Entrance Object", evt.EntranceObject, DetailValueHint.Object);
		if (evt.EffectType != VisualEffectType.None) AddField(rows, baseIndent + 2, "Effect Type", evt.EffectType.ToString());
		// "0.##" keeps at most two decimals and drops trailing zeros: 2.333 gives "2.33", 2.0
		// gives "2".
		if (evt.EffectDurationSeconds > 0) AddField(rows, baseIndent + 2, "Effect Duration (s)", evt.EffectDurationSeconds.ToString("0.##"));
		if (evt.RoomEffectType != RoomEffectType.None) AddField(rows, baseIndent + 2, "Room Effect Type", evt.RoomEffectType.ToString());

		if (evt.TargetObject.IsSet()) AddField(rows, baseIndent + 2, "Target Object", evt.TargetObject, DetailValueHint.Object);
		if (evt.StateDescription.IsSet()) AddField(rows, baseIndent + 2, "State Description", evt.StateDescription);
		if (evt.RequiresBranch.IsSet()) AddField(rows, baseIndent + 2, "Requires Branch", evt.RequiresBranch);
	}

	/// <summary>
	/// Values that TextUtils.IsSet rejects are stored as empty strings, so the row is still added.
	/// </summary>
	private static void AddField(List<(int, string, string, DetailValueHint)> rows, int indent, string label, string value, DetailValueHint hint = DetailValueHint.None)
	{
		if (!TextUtils.IsSet(value))
			value = "";
		rows.Add((indent, label, value, hint));
	}

	private static void AddListField(List<(int, string, string, DetailValueHint)> rows, int indent,
		string label, List<string> items, DetailValueHint hint = DetailValueHint.None)
	{
		// A null list makes filtered null, and the null-conditional check then adds no row.
		var filtered = items?.Where(i => i.IsSet()).ToList();
		if (filtered?.Count > 0)
			AddField(rows, indent, label, TextUtils.CommaList(filtered), hint);
	}

	/// <summary>
	/// The property pattern fails when Panels is null or empty, giving "(empty)"; three panels give
	/// "3 panel(s)".
	/// </summary>
	static string FormatCutscene(CutsceneDescription c) =>
		c is { Panels.Count: > 0 } ? $"{c.Panels.Count} panel(s)" : "(empty)";

	static string FormatUltraCutscene(UltraCutsceneDescription c) =>
		c is { Clips.Count: > 0 } ? $"{c.Clips.Count} clip(s)" : "(empty)";

	/// <summary>
	/// Builds a mapping from each step name to the list of "stepName:optionName" keys
	/// whose branch-unlock chain includes that step.
	/// </summary>
	public static Dictionary<string, List<string>> BuildBranchGroups(List<AIStep> steps)
	{
		// Both the result map and step lookups ignore case.
		var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
		var stepsByName = steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);

		foreach (var step in steps)
		{
			// Steps without branch options govern nothing and are skipped.
			if (step.Branches?.Options == null) continue;
			foreach (var option in step.Branches.Options)
			{
				string optKey = $"{step.Name}:{option.Name}";
				var governed = CollectTransitiveUnlocks(option.UnlocksSteps ?? [], stepsByName);
				foreach (var stepName in governed)
				{
					if (!map.TryGetValue(stepName, out var list))
					{
						list = [];
						map[stepName] = list;
					}
					// Each key is listed once per step, even if two options of one step share a
					// name.
					if (!list.Contains(optKey, StringComparer.OrdinalIgnoreCase))
						list.Add(optKey);
				}
			}
		}
		return map;
	}

	/// <summary>
	/// True if two steps are governed by branch options from the same branch step but different options.
	/// </summary>
	public static bool AreOnExclusiveBranchPaths(
		string stepA, string stepB,
		Dictionary<string, List<string>> branchGroups)
	{
		// A step governed by no option is never on an exclusive path.
		if (!branchGroups.TryGetValue(stepA, out var groupsA)) return false;
		if (!branchGroups.TryGetValue(stepB, out var groupsB)) return false;

		// Example: A has [S:X] and B has [S:Y], so they are exclusive. If B has [S:X, S:Y], the
		// shared S:X means both can occur together, so the result is false.
		foreach (var optA in groupsA)
		{
			// Cutting at the last colon keeps a branch step name that itself contains colons
			// whole.
			string branchStepA = optA[..optA.LastIndexOf(':')];
			foreach (var optB in groupsB)
			{
				string branchStepB = optB[..optB.LastIndexOf(':')];
				// Two steps are exclusive when some pair of their keys shares a branch step but
				// picks different options, and no option of that branch step governs both.
				if (string.Equals(branchStepA, branchStepB, StringComparison.OrdinalIgnoreCase) &&
					!string.Equals(optA, optB, StringComparison.OrdinalIgnoreCase) &&
					!groupsA.Intersect(groupsB, StringComparer.OrdinalIgnoreCase)
						.Any(o => string.Equals(o[..o.LastIndexOf(':')], branchStepA, StringComparison.OrdinalIgnoreCase)))
					return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Describes a step and the steps it requires.
	/// </summary>
	public class StepRequirements
    {
		/// <summary>
		/// Ids must be unique within a list passed to CheckForCircularDependencies, whose
		/// ToDictionary throws on duplicates.
		/// </summary>
		[System.ComponentModel.Description("The ID of the step that's being defined.")]
		public string Id;
		/// <summary>
		/// Null is treated like an empty list, and entries naming no listed Id count as satisfied
		/// during cycle checks.
		/// </summary>
		[System.ComponentModel.Description("The IDs of the steps that must be completed before this step can be started, if any.")]
		public List<string> RequiresSteps;
    }

	/// <summary>
	/// ToDetailEntries sets Character or Object on values naming a character or object; None marks
	/// plain text and is the default.
	/// </summary>
	public enum DetailValueHint
	{
		None, Character, Object
	}
}
