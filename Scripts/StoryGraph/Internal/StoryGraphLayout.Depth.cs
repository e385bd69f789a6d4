using System.Collections.Generic;
using Gameplay;

namespace StoryGraph.Internal
{
    internal static partial class StoryGraphLayout
    {
        /// <summary>
        /// Longest path from a root: a step with no known, non-implicit prerequisite sits at 0,
        /// any other at one more than its deepest prerequisite. A cycle is cut where it closes.
        /// </summary>
        static int Depth(string name, Dictionary<string, AIStep> byName, Dictionary<string, int> memo)
        {
            if (memo.TryGetValue(name, out int known)) return known;
            memo[name] = 0;
            int depth = 0;
            if (byName.TryGetValue(name, out var step) && !step.IsImplicit)
            {
                foreach (var parent in step.RequiresSteps ?? new List<string>())
                {
                    if (!byName.TryGetValue(parent, out var p) || p.IsImplicit) continue;
                    depth = System.Math.Max(depth, Depth(parent, byName, memo) + 1);
                }
            }
            memo[name] = depth;
            return depth;
        }
    }
}
