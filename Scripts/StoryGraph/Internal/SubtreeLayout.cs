/*
 * Rearranges the horizontal positions of step cards that are already grouped into layers, changing
 * only x and mutating the positions dictionary in place. Apply first places each node under its
 * parents and spreads the children of branch options. It then runs eight passes, each sorting
 * every layer by x, pushing overlapping subtrees to the right, and centering parents over their
 * children from the bottom layer up. A final separation pass follows. Subtrees are walked
 * breadth-first, and a child with several parents joins a walk only if all its parents have been
 * visited.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StoryGraph.Internal
{
    /// <summary>
    /// Post-processes the BFS layout to group each branch's unlocked steps
    /// closer to the parent that chose the branch. Two passes:
    ///   1. Top-down: children center under their parents; branch-unlocked siblings are spread apart.
    ///   2. Bottom-up: parents center above their children.
    /// SeparateWithSubtrees handles overlap between nodes and within-row siblings.
    /// </summary>
    internal static class SubtreeLayout
    {
        /// <summary>
        /// Centering and spreading assume every card is this wide and ignore each rect's own width.
        /// </summary>
        private const float CardWidth = 155f;
        /// <summary>
        /// The gap between spread branch children, and also the smallest gap separation leaves
        /// between neighbouring subtrees.
        /// </summary>
        private const float ChildSpacing = 28f;

        public static void Apply(
            List<List<string>> layers,
            Dictionary<string, Rect> positions,
            Dictionary<string, AIStep> byName,
            Dictionary<string, List<string>> childrenOf,
            Dictionary<string, List<string>> parentsOf,
            bool debug = false)
        {
            PlaceTopDown(layers, positions, parentsOf, byName);

            if (debug) LogPositions("After PlaceTopDown", positions);

            // A fixed number of passes with no convergence check, which bounds the work even when
            // the layout keeps changing.
            const int maxPasses = 8;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                for (int l = 0; l < layers.Count; l++)
                {
                    // Shifts and centering can change the order, and separation only compares
                    // neighbours in x order, so each layer is sorted again first.
                    layers[l] = layers[l].OrderBy(n => positions[n].x).ToList();
                    SeparateWithSubtrees(layers[l], positions, childrenOf, parentsOf, pass, l, debug);
                }

                // Interleave: center each parent over its placed children.
                for (int l = layers.Count - 2; l >= 0; l--)
                    CenterOverChildren(layers[l], positions, childrenOf);

                if (debug) LogPositions($"After pass {pass}", positions);
            }

            // Final strict overlap resolution with re-ordering.
            for (int l = 0; l < layers.Count; l++)
            {
                // Because centering can bring nodes back into overlap, a separation pass is run
                // last; 99 only labels this pass in the debug log.
                layers[l] = layers[l].OrderBy(n => positions[n].x).ToList();
                SeparateWithSubtrees(layers[l], positions, childrenOf, parentsOf, 99, l, debug);
            }

            if (debug) LogPositions("After final overlap pass", positions);
        }

        private static void LogPositions(string phase, Dictionary<string, Rect> positions)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"=== [StoryGraph] {phase} ===");
            // Listed row by row, left to right.
            foreach (var kv in positions.OrderBy(kv => kv.Value.y).ThenBy(kv => kv.Value.x))
                sb.AppendLine($"  {kv.Key}: x={kv.Value.x:F1}");
            Debug.Log(sb.ToString());
        }

        // ─── Pass 1: Top-down — children align under their parents ───

        private static void PlaceTopDown(
            List<List<string>> layers,
            Dictionary<string, Rect> positions,
            Dictionary<string, List<string>> parentsOf,
            Dictionary<string, AIStep> byName)
        {
            // Layer 0 keeps its incoming positions; only later layers are moved under their
            // parents.
            for (int l = 1; l < layers.Count; l++)
            {
                foreach (var name in layers[l])
                {
                    // Nodes with no parents keep their current x.
                    if (!parentsOf.TryGetValue(name, out var parents) || parents.Count == 0)
                        continue;

                    // Center on the average of the placed parents' centers.
                    float sumX = 0f;
                    int cnt = 0;
                    foreach (var p in parents)
                    {
                        if (!positions.ContainsKey(p)) continue;
                        sumX += positions[p].center.x;
                        cnt++;
                    }
                    // If none of the parents has a position yet, the node stays where it is.
                    if (cnt == 0) continue;

                    var r = positions[name];
                    // Example: parents centred at 100 and 300 give an average of 200, so x = 200 −
                    // 77.5 = 122.5.
                    positions[name] = new Rect(
                        sumX / cnt - CardWidth / 2f,
                        r.y, r.width, r.height);
                }

                // If the parent unlocks ≥2 steps via branches, space them so
                // each subtree can grow independently (prevents overlap cascades).
                SpreadBranchChildren(layers[l], layers[l - 1], positions, byName);
            }
        }

        /// <summary>
        /// Among children placed in this layer, spread the ones that a parent
        /// in the previous layer unlocks through its branch options. Each
        /// branch-unlocked child gets its own slot centred under the parent.
        /// </summary>
        private static void SpreadBranchChildren(
            List<string> layer,
            List<string> parentLayer,
            Dictionary<string, Rect> positions,
            Dictionary<string, AIStep> byName)
        {
            // Only children placed in this layer are spread; unlocked steps that sit in other
            // layers are left alone.
            var childSet = new HashSet<string>(layer);

            foreach (var parentName in parentLayer)
            {
                if (!byName.TryGetValue(parentName, out var parent)) continue;
                if (parent.Branches?.Options == null) continue;

                var branchChildren = new List<string>();
                for (int i = 0; i < parent.Branches.Options.Count; i++)
                {
                    var opt = parent.Branches.Options[i];
                    foreach (var childName in opt.UnlocksSteps ?? new List<string>())
                    {
                        // A step unlocked by several options is counted once, and the order
                        // follows the option order.
                        if (childSet.Contains(childName) && !branchChildren.Contains(childName))
                            branchChildren.Add(childName);
                    }
                }

                // A single branch child keeps the centred position from PlaceTopDown.
                if (branchChildren.Count < 2) continue;

                // Spread them horizontally so each gets its own space.
                float parentX = positions[parentName].center.x;
                // Example: three children give totalW = 3·155 + 2·28 = 521; with the parent centre
                // at 400, startX = 139.5, so the cards sit at 139.5, 322.5 and 505.5 and the
                // middle one is centred at 400.
                float totalW = branchChildren.Count * CardWidth
                    + (branchChildren.Count - 1) * ChildSpacing;
                float startX = parentX - totalW / 2f;

                for (int i = 0; i < branchChildren.Count; i++)
                {
                    var r = positions[branchChildren[i]];
                    positions[branchChildren[i]] = new Rect(
                        startX + i * (CardWidth + ChildSpacing),
                        r.y, r.width, r.height);
                }
            }
        }

        // ─── Overlap resolution: shift whole subtrees apart ───

        /// <summary>
        /// Ensures no two nodes in a layer overlap, respecting that children
        /// unlocked by branch options must stay close to their parent.
        /// </summary>
        private static void SeparateWithSubtrees(
            List<string> layer,
            Dictionary<string, Rect> positions,
            Dictionary<string, List<string>> childrenOf,
            Dictionary<string, List<string>> parentsOf,
            int pass, int layerIdx, bool debug = false)
        {
            // Zero or one node has nothing to overlap with.
            if (layer.Count <= 1) return;

            for (int i = 1; i < layer.Count; i++)
            {
                var (prevExtents, prevSubtree) = SubtreeExtents(
                    layer[i - 1], positions, childrenOf, parentsOf);

                // A node that the left neighbour's walk has already reached is not pushed away
                // from it.
                if (prevSubtree.Contains(layer[i])) continue;

                var (currExtents, _) = SubtreeExtents(
                    layer[i], positions, childrenOf, parentsOf);

                float bestShift = 0f;
                float bestY = 0f;

                // For each row both subtrees occupy, the needed shift is the left span's right
                // edge plus spacing minus the right span's left edge; the largest is kept.
                // Example: 300 + 28 − 310 = 18.
                foreach (var (row, prevSpan) in prevExtents)
                {
                    if (!currExtents.TryGetValue(row, out var currSpan)) continue;

                    float overlap = (prevSpan.right + ChildSpacing)
                        - currSpan.left;
                    if (overlap > bestShift)
                    {
                        bestShift = overlap;
                        bestY = row;
                    }
                }

                // Shifts of half a pixel or less are ignored as float residue.
                if (bestShift > 0.5f)
                {
                    if (debug)
                    {
                        Debug.Log($"[StoryGraph] Shift pass={pass} layer={layerIdx}: " +
                                  $"'{layer[i]}' +{bestShift:F1}px (overlap with " +
                                  $"'{layer[i - 1]}' at y={bestY:F0})");
                    }
                    // Moves the right node's entire subtree, so shifts only ever go rightward.
                    ShiftSubtree(layer[i], bestShift, positions, childrenOf, parentsOf);
                }
            }
        }

        /// <summary>
        /// Extents are keyed by row y as exact float values, so rows match only when the nodes
        /// share an identical y.
        /// </summary>
        private static (Dictionary<float, (float left, float right)> extents,
                         HashSet<string> visited)
            SubtreeExtents(string root,
                           Dictionary<string, Rect> positions,
                           Dictionary<string, List<string>> childrenOf,
                           Dictionary<string, List<string>> parentsOf)
        {
            var extents = new Dictionary<float, (float, float)>();
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(root);
            visited.Add(root);

            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                // Names without a position stay in visited but add no span.
                if (!positions.ContainsKey(name)) continue;

                var r = positions[name];
                if (extents.TryGetValue(r.y, out var existing))
                    extents[r.y] = (Mathf.Min(existing.Item1, r.x), Mathf.Max(existing.Item2, r.xMax));
                else
                    extents[r.y] = (r.x, r.xMax);

                if (!childrenOf.TryGetValue(name, out var kids)) continue;
                foreach (var kid in kids)
                {
                    if (!visited.Add(kid)) continue;
                    // The child is marked visited before this check, so a child skipped here is
                    // not reconsidered later in the same walk.
                    if (parentsOf.TryGetValue(kid, out var kidParents) && kidParents.Count > 1)
                    {
                        if (!kidParents.All(p => visited.Contains(p)))
                            continue;
                    }
                    queue.Enqueue(kid);
                }
            }

            // Visited also holds the children skipped at the multi-parent check, and the caller's
            // containment test sees them.
            return (extents, visited);
        }

        /// <summary>
        /// Uses the same walk rules as SubtreeExtents, so the nodes moved are the ones that were
        /// measured.
        /// </summary>
        private static void ShiftSubtree(string root, float shift,
                                         Dictionary<string, Rect> positions,
                                         Dictionary<string, List<string>> childrenOf,
                                         Dictionary<string, List<string>> parentsOf)
        {
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            queue.Enqueue(root);
            visited.Add(root);

            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (!positions.ContainsKey(name)) continue;

                var r = positions[name];
                positions[name] = new Rect(r.x + shift, r.y, r.width, r.height);

                if (!childrenOf.TryGetValue(name, out var kids)) continue;
                foreach (var kid in kids)
                {
                    if (!visited.Add(kid)) continue;
                    if (parentsOf.TryGetValue(kid, out var kidParents) && kidParents.Count > 1)
                    {
                        if (!kidParents.All(p => visited.Contains(p)))
                            continue;
                    }
                    queue.Enqueue(kid);
                }
            }
        }

        // ─── Interleave: center each row's members over their children ───

        /// <summary>
        /// Moves each node in the layer horizontally to align its center over
        /// the average of its already-placed children's centers. Does not
        /// resolve overlaps (handled by <see cref="SeparateWithSubtrees"/>).
        /// </summary>
        private static void CenterOverChildren(
            List<string> layer,
            Dictionary<string, Rect> positions,
            Dictionary<string, List<string>> childrenOf)
        {
            foreach (var name in layer)
            {
                // Leaves keep their x.
                if (!childrenOf.TryGetValue(name, out var kids) || kids.Count == 0)
                    continue;

                float sumX = 0f;
                int cnt = 0;
                foreach (var k in kids)
                {
                    if (!positions.ContainsKey(k)) continue;
                    sumX += positions[k].center.x;
                    cnt++;
                }
                if (cnt == 0) continue;

                var r = positions[name];
                // Example: children centred at 100 and 400 give an average of 250, so x = 250 −
                // 77.5 = 172.5.
                positions[name] = new Rect(
                    sumX / cnt - CardWidth / 2f,
                    r.y, r.width, r.height);
            }
        }
    }
}
