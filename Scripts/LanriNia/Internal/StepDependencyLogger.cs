/*
 * Renders the step list as readable text for debugging. One method writes a full summary to the AI
 * debug log, and the other appends a compact graph to a caller's StringBuilder. Both place each
 * step on a row by its dependency depth. ComputeDepths finds that depth by walking each step's
 * required steps recursively and caching every result in a shared dictionary. Step names are the
 * keys throughout, so each name is expected to be unique.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LanriNia.Internal;

/// <summary>
/// Standalone helpers for logging step dependency information during generation.
/// </summary>
internal static class StepDependencyLogger
{
    /// <summary>
    /// Logs a comprehensive summary of step dependencies after all fixups are applied.
    /// </summary>
    public static void LogDependencySummary(List<AIStep> steps)
    {
        var sb = new StringBuilder();
        sb.AppendLine("\n=== Step Dependency Summary (post-fixup) ===");

        // A null Branches or Options lifts the comparison to false, so such steps are not counted
        // as branching.
        var branchingSteps = steps.Where(s => s.Branches?.Options?.Count > 0).ToList();
        var endingSteps = steps.Where(s => s.IsFinalStep).ToList();
        var implicitSteps = steps.Where(s => s.IsImplicit).ToList();

        sb.AppendLine($"Total steps: {steps.Count} | Branching: {branchingSteps.Count} | Endings: {endingSteps.Count} | Implicit (manual): {implicitSteps.Count}");

        // Branch structure
        if (branchingSteps.Count > 0)
        {
            sb.AppendLine("\nBranch structure:");
            foreach (var step in branchingSteps)
            {
                // The null-forgiving operator holds because the filter above only kept steps with
                // a non-empty option list.
                sb.AppendLine($"  [{step.Branches!.Type}] {step.Name}:");
                foreach (var opt in step.Branches.Options!)
                {
                    var unlocks = opt.UnlocksSteps?.CommaList() ?? "(none)";
                    sb.AppendLine($"    -> {opt.Name}: unlocks [{unlocks}]");
                }
            }
        }

        // Step tree by depth
        var (depths, maxDepth) = ComputeDepths(steps);

        // maxDepth is 0 for an empty step list, so the header still reads one layer while no rows
        // follow.
        sb.AppendLine($"\nStep graph ({maxDepth + 1} layers):");
        for (int depth = 0; depth <= maxDepth; depth++)
        {
            // Scanning the whole list once per depth keeps the steps of a row in their original
            // list order.
            var atDepth = steps.Where(s => depths.TryGetValue(s.Name, out var d) && d == depth).ToList();
            if (atDepth.Count == 0) continue;
            sb.AppendLine($"  Row {depth}:");
            foreach (var step in atDepth)
            {
                var tags = new List<string>();
                if (step.IsImplicit) tags.Add("MANUAL");
                if ((step.Branches?.Options?.Count ?? 0) > 0) tags.Add($"BRANCH:{step.Branches!.Type}");
                if (step.IsFinalStep) tags.Add("ENDING");
                var tagStr = tags.Count > 0 ? $" [{string.Join(", ", tags)}]" : "";
                var reqs = (step.RequiresSteps?.Count > 0) ? $" <- {step.RequiresSteps.CommaList()}" : "";
                sb.AppendLine($"    {step.Name}{tagStr}{reqs}");
            }
        }

        // Ending summary
        if (endingSteps.Count > 0)
        {
            sb.AppendLine($"\nEndings ({endingSteps.Count}):");
            foreach (var ending in endingSteps)
            {
                var title = ending.Ending?.EndingTitle ?? "(untitled)";
                var reqs = ending.RequiresSteps?.CommaList() ?? "(none)";
                sb.AppendLine($"  {ending.Name}: \"{title}\" <- {reqs}");
            }
        }

        sb.AppendLine("=== End Step Dependency Summary ===");
        // TrimEnd drops the final newline so the log entry ends on the closing marker.
        AIDebugLogger.Log(sb.ToString().TrimEnd(), AILogType.AI);
    }

    /// <summary>
    /// Appends an "implicit steps" and "final step graph" section to a generation log StringBuilder.
    /// </summary>
    public static void AppendPostFixupGraphSection(StringBuilder sb, AIGameDefinition gameDef, Dictionary<string, string> implicitStepsByItem)
    {
        // Keys are item names and values are the names of the steps that acquire them, as the
        // printed line shows.
        if (implicitStepsByItem.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"Implicit steps created: {implicitStepsByItem.Count}");
            foreach (var kvp in implicitStepsByItem)
            {
                sb.AppendLine($"  {kvp.Value} (acquires '{kvp.Key}')");
            }
        }

        var steps = gameDef.Steps;
        if (steps?.Count > 0)
        {
            var (depths, maxDepth) = ComputeDepths(steps);

            sb.AppendLine();
            sb.AppendLine($"Final step graph ({steps.Count} steps, {maxDepth + 1} layers):");

            for (int depth = 0; depth <= maxDepth; depth++)
            {
                var atDepth = steps.Where(s => depths.TryGetValue(s.Name, out var d) && d == depth).ToList();
                if (atDepth.Count == 0) continue;

                foreach (var step in atDepth)
                {
                    var verbName = step.Verb?.VerbName ?? "?";
                    // Only verbs implementing ITargetedVerb carry a target, so for any other verb,
                    // or a null verb, target is null.
                    var target = (step.Verb as ITargetedVerb)?.Target;
                    var reqStr = step.RequiresSteps?.Count > 0 ? $" <- {step.RequiresSteps.CommaList()}" : "";
                    var tags = new List<string>();
                    if (step.IsImplicit) tags.Add("manual");
                    if (step.IsFinalStep) tags.Add("ending");
                    if ((step.Branches?.Options?.Count ?? 0) > 0) tags.Add("branch");
                    var tagStr = tags.Count > 0 ? $" [{string.Join(",", tags)}]" : "";

                    sb.AppendLine($"  R{depth} {step.Name}: {verbName}{(target.IsSet() ? $" '{target}'" : "")}{tagStr}{reqStr}");
                }
            }
        }
    }

    #region Depth computation

    private static (Dictionary<string, int> depths, int maxDepth) ComputeDepths(List<AIStep> steps)
    {
        // ToDictionary throws if two steps share a name, so duplicate names stop the whole log.
        var byName = steps.ToDictionary(s => s.Name);
        var depths = new Dictionary<string, int>();

        foreach (var step in steps)
        {
            GetDepth(step.Name, byName, depths);
        }

        // DefaultIfEmpty keeps Max from throwing on an empty memo.
        int maxDepth = depths.Values.DefaultIfEmpty(0).Max();
        return (depths, maxDepth);
    }

    /// <summary>
    /// Depth is 0 for a step with no requirements or an unknown name, and otherwise one more than
    /// its deepest known requirement. Example: A needs nothing (0), B needs A (1), and C needs A
    /// and B, giving max(0, 1) + 1 = 2.
    /// </summary>
    private static int GetDepth(string name, Dictionary<string, AIStep> byName, Dictionary<string, int> memo)
    {
        if (memo.TryGetValue(name, out var val)) return val;

        if (!byName.TryGetValue(name, out var step) || step.RequiresSteps == null || step.RequiresSteps.Count == 0)
        {
            memo[name] = 0;
            return 0;
        }

        // Unknown requirement names are ignored. If all of them are unknown, the empty-string
        // fallback resolves to depth 0, so the step lands at depth 1 rather than 0. That fallback
        // also stores an entry for the empty name in memo.
        int max = step.RequiresSteps.Where(byName.ContainsKey).DefaultIfEmpty("").Max(r => GetDepth(r, byName, memo)) + 1;
        memo[name] = max;
        return max;
    }

    #endregion
}
