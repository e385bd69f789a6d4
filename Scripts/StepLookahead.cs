using System.Collections.Generic;
using System.Linq;

/// <summary>Which steps the player can reach soon: open steps and the steps that follow them.</summary>
public static class StepLookahead
{
    /// <summary>
    /// Names of the incomplete, unblocked steps at most <paramref name="maxStepsFromOpen"/> steps after
    /// an open step (open steps themselves count as distance 0).
    /// </summary>
    public static HashSet<string> GetReachableStepNames(int maxStepsFromOpen)
    {
        var steps = AIGameDefinition.CurrentGame?.Steps ?? new List<AIStep>();
        var result = new HashSet<string>();
        var frontier = steps.Where(s => s.Open && !s.Complete && !GameplayStepsManager.IsBlocked(s.Name)).Select(s => s.Name).ToList();
        foreach (var n in frontier) result.Add(n);
        for (int depth = 1; depth <= maxStepsFromOpen && frontier.Count > 0; depth++)
        {
            var known = new HashSet<string>(frontier);
            frontier = steps.Where(s => !s.Complete && !GameplayStepsManager.IsBlocked(s.Name) && !result.Contains(s.Name) &&
                                        s.RequiresSteps?.Any(known.Contains) == true)
                .Select(s => s.Name).ToList();
            foreach (var n in frontier) result.Add(n);
        }
        return result;
    }
}
