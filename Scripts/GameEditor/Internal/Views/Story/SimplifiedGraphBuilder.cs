namespace GameEditor.Internal.Views.Story
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Derives the simplified flowchart — start, ending, and choice milestones linked by
    /// edges — from a game's own data. Plain steps are left out: each edge walks forward
    /// through them to the next key node.
    ///
    /// Forward connectivity comes from inverting the <c>RequiresSteps</c> back-links; a choice
    /// node's edges start from each option's <c>UnlocksSteps</c>. This layer is derived, not
    /// stored.
    /// </summary>
    internal static class SimplifiedGraphBuilder
    {
        /// <summary>Derives the flowchart's nodes and edges; empty lists for an empty game.</summary>
        public static (List<KeyNode> nodes, List<KeyEdge> edges) Build(AIGameDefinition game)
        {
            List<AIStep> steps = game?.Steps;
            if (steps == null || steps.Count == 0)
            {
                return (new List<KeyNode>(), new List<KeyEdge>());
            }

            // The first step with no requirements is the start. If none exists there is no start
            // node, and only choice and ending nodes are shown.
            AIStep start = steps.FirstOrDefault(s => s.RequiresSteps == null || s.RequiresSteps.Count == 0);

            Dictionary<AIStep, KeyNode> nodeByStep = new Dictionary<AIStep, KeyNode>();
            List<KeyNode> nodes = new List<KeyNode>();

            // The first kind added wins: a start that is also a choice or an ending stays Start,
            // and a choice that is also an ending stays Choice.
            void AddNode(AIStep step, KeyNodeKind kind)
            {
                if (step == null || nodeByStep.ContainsKey(step))
                {
                    return;
                }
                KeyNode node = new KeyNode {Step = step, Kind = kind};
                nodeByStep[step] = node;
                nodes.Add(node);
            }

            if (start != null)
            {
                AddNode(start, KeyNodeKind.Start);
            }
            foreach (AIStep step in steps.Where(IsChoiceStep))
            {
                AddNode(step, KeyNodeKind.Choice);
            }
            foreach (AIStep step in steps.Where(IsEndingStep))
            {
                AddNode(step, KeyNodeKind.Ending);
            }

            Dictionary<string, List<AIStep>> successors = BuildSuccessorMap(steps);
            // ToDictionary throws if two steps share a name, ignoring case.
            Dictionary<string, AIStep> stepByName = steps.ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);

            List<KeyEdge> edges = new List<KeyEdge>();
            foreach (KeyNode node in nodes)
            {
                if (node.Kind == KeyNodeKind.Ending)
                {
                    continue;
                }
                if (node.Kind == KeyNodeKind.Start)
                {
                    KeyNode next = FindNextKeyFromStep(node.Step.Name, nodeByStep, stepByName, successors);
                    // Self-loops are dropped, so a choice option leading back to its own step
                    // draws no edge.
                    if (next != null && next != node)
                    {
                        edges.Add(AddEdge(node, next));
                    }
                    continue;
                }
                // Choice node: one edge per declared option.
                foreach (BranchOption option in node.Step.Branches.Options)
                {
                    KeyNode target = FindNextKeyFromOption(option, nodeByStep, stepByName, successors);
                    if (target != null && target != node)
                    {
                        edges.Add(AddEdge(node, target, option.Name, OptionLabel(option)));
                    }
                }
            }

            return (nodes, edges);
        }

        /// <summary>Whether a step's branch block declares a playable choice (two or more options).</summary>
        public static bool IsChoiceStep(AIStep s)
        {
            // A branch block with fewer than two options is not a choice, so the step is treated
            // as plain unless it is the start or an ending.
            return s.Branches?.Options != null && s.Branches.Options.Count >= 2;
        }

        /// <summary>True when the step is terminal — flagged final or carrying an ending record.</summary>
        public static bool IsEndingStep(AIStep s)
        {
            return s.IsFinalStep || s.Ending != null;
        }

        /// <summary>Connects two key nodes with an edge and registers it on the source node.</summary>
        private static KeyEdge AddEdge(KeyNode from, KeyNode to, string optionName = null,
            string optionLabel = null)
        {
            KeyEdge edge = new KeyEdge {From = from, To = to, OptionName = optionName ?? "", OptionLabel = optionLabel ?? ""};
            from.Outgoing.Add(edge);
            return edge;
        }

        /// <summary>Picks an edge label for a branch option: its description, else its name.</summary>
        private static string OptionLabel(BranchOption option)
        {
            // An empty or unset description falls back to the option name in display form.
            return TextUtils.IsSet(option.Description) ? option.Description : (option.Name != null ? StringUtils.IdToDisplayName(option.Name) : null) ?? "";
        }

        private static KeyNode FindNextKeyFromOption(BranchOption option, Dictionary<AIStep, KeyNode> nodeByStep,
            Dictionary<string, AIStep> stepByName, Dictionary<string, List<AIStep>> successors)
        {
            if (option?.UnlocksSteps == null)
            {
                return null;
            }
            // The first unlocked step whose walk reaches a key node decides the target; later
            // entries are not checked.
            foreach (string stepName in option.UnlocksSteps)
            {
                KeyNode found = FindNextKeyFromStep(stepName, nodeByStep, stepByName, successors, includeSelf: true);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Breadth-first walk over successor steps until a key node turns up. A step's own node
        /// doesn't count unless <paramref name="includeSelf"/> — that's the option case, where the
        /// option points directly at a key node and is itself a legitimate end.
        /// </summary>
        private static KeyNode FindNextKeyFromStep(string stepName, Dictionary<AIStep, KeyNode> nodeByStep,
            Dictionary<string, AIStep> stepByName, Dictionary<string, List<AIStep>> successors, bool includeSelf = false)
        {
            if (!stepByName.TryGetValue(stepName, out AIStep step))
            {
                return null;
            }

            // The start name is marked visited first, so a cycle back to it ends the walk instead
            // of looping.
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {stepName};
            Queue<AIStep> queue = new Queue<AIStep>();
            if (includeSelf)
            {
                // For an option the unlocked step itself is checked first; for a start the walk
                // begins at its successors.
                queue.Enqueue(step);
            }
            else if (successors.TryGetValue(stepName, out List<AIStep> direct))
            {
                foreach (AIStep s in direct)
                {
                    // Visited by name, ignoring case, so each step is queued at most once and
                    // cycles end.
                    visited.Add(s.Name);
                    queue.Enqueue(s);
                }
            }
            while (queue.Count > 0)
            {
                AIStep current = queue.Dequeue();
                // Breadth-first order returns the key node with the fewest plain steps in between;
                // ties go to the first in successor order.
                if (nodeByStep.TryGetValue(current, out KeyNode key))
                {
                    return key;
                }
                if (successors.TryGetValue(current.Name, out List<AIStep> next))
                {
                    foreach (AIStep s in next)
                    {
                        if (visited.Add(s.Name))
                        {
                            queue.Enqueue(s);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>Inverts RequiresSteps: step name → the steps that list it.</summary>
        private static Dictionary<string, List<AIStep>> BuildSuccessorMap(List<AIStep> steps)
        {
            Dictionary<string, List<AIStep>> map = new Dictionary<string, List<AIStep>>(StringComparer.OrdinalIgnoreCase);
            foreach (AIStep step in steps)
            {
                if (step.RequiresSteps == null)
                {
                    continue;
                }
                foreach (string dependency in step.RequiresSteps)
                {
                    if (!map.TryGetValue(dependency, out List<AIStep> successorList))
                    {
                        // Dependencies that name no step are still keys here; they are never
                        // reached because walks begin from real step names.
                        map[dependency] = successorList = new List<AIStep>();
                    }
                    successorList.Add(step);
                }
            }
            return map;
        }
    }
}
