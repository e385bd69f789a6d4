using System.Collections.Generic;
using System.Linq;
using Gameplay;
using UnityEngine;

namespace StoryGraph.Internal
{
    /// <summary>
    /// Depth layout using parent-aware push layout.
    /// 
    /// Algorithm:
    /// 1. DEPTH: Longest-path from root. depth = max(parent_depths) + 1.
    ///    Guarantees: for any edge A → B, depth(B) ≥ depth(A) + 1.
    /// 2. PUSH-TO-LATEST (reverse toposort): Process layers from deepest to shallowest.
    ///    Each parent is pushed toward the latest depth its children's depths allow.
    ///    Parents with no children keep their depth.
    /// 3. BRANCH POST-PROCESS: Children unlocked BY a branch always at parent_depth + 1
    ///    (overrides push-to-latest to ensure directly adjacent columns).
    /// 4. PACKING: Each layer is packed and centered, then rearranged by subtree.
    /// </summary>
    internal static partial class StoryGraphLayout
    {
        public const float NodeWidth = 155f;
        public const float NodeHeight = 80f;
        public const float HorizontalGap = 28f;
        public const float VerticalGap = 30f;

        private static readonly Color[] BranchColors = new[]
        {
            new Color(0.30f, 0.65f, 0.95f, 1f),
            new Color(0.95f, 0.55f, 0.30f, 1f),
            new Color(0.55f, 0.85f, 0.45f, 1f),
            new Color(0.85f, 0.45f, 0.75f, 1f),
            new Color(0.95f, 0.85f, 0.35f, 1f),
            new Color(0.45f, 0.80f, 0.80f, 1f),
        };

        private static readonly Color DefaultEdgeColor = new Color(0.45f, 0.45f, 0.55f, 0.7f);

        public class Result
        {
            public Dictionary<string, Rect> NodeRects;
            public List<Edge> Edges;
            public Vector2 CanvasSize;
            public Dictionary<string, int> Depths;
        }

        public struct Edge
        {
            public string From;
            public string To;
            public string BranchOption; // the option name that unlocks this edge, or null
            public Color Color;
        }

        public static Result Compute(List<AIStep> steps)
        {
            // ToDictionary throws on duplicate step names, so names must be unique.
            var byName = steps.ToDictionary(s => s.Name);
            var nameToIdx = steps.Select((s, i) => (s.Name, i)).ToDictionary(x => x.Name, x => x.i);

            // Build parent→children and child→parents maps
            var childrenOf = new Dictionary<string, List<string>>(); // reverse of RequiresSteps
            var parentsOf = new Dictionary<string, List<string>>();   // RequiresSteps directly

            var implicitSet = new HashSet<string>(steps.Where(s => s.IsImplicit).Select(s => s.Name));

            foreach (var step in byName.Values)
            {
                // Implicit steps get no parent or child links, and links to them are dropped too,
                // so they cannot affect any other step's row. They are placed later by
                // InsertImplicitSteps.
                if (step.IsImplicit) continue; // handle implicit specially later

                foreach (var parent in step.RequiresSteps ?? new List<string>())
                {
                    if (!byName.ContainsKey(parent) || implicitSet.Contains(parent)) continue;

                    // Missing prerequisites are skipped, so a RequiresSteps entry naming an
                    // unknown step adds no link.
                    if (!childrenOf.TryGetValue(parent, out var ch)) ch = childrenOf[parent] = new List<string>();
                    ch.Add(step.Name);

                    if (!parentsOf.TryGetValue(step.Name, out var pa)) pa = parentsOf[step.Name] = new List<string>();
                    pa.Add(parent);
                }
            }

            // ─── Depth via longest-path (memoized DFS) ───

            var depths = ComputeDepths(steps, byName);

            // ─── Push-to-latest (reverse toposort) ───

            // Process deepest layers first. Each parent is pushed toward the latest
            // depth that still satisfies its children's constraints.
            // Parent with no children → keeps its depth.
            depths = PushToLatest(depths, childrenOf);

            // ─── Branch post-process ───

            // Children unlocked by a branch → depth = parent_depth + 1
            AlignBranchSiblings(depths, byName, childrenOf);

            // ─── Exclude implicit from layout ───

            foreach (var name in implicitSet)
                depths.Remove(name);

            // ─── Group into layers & pack ───

            int maxLayer = depths.Values.DefaultIfEmpty(0).Max();
            // Inside a layer, steps keep their order in the input list, so the packing is
            // deterministic. Layers with no steps stay as empty lists so that the row index still
            // matches the depth.
            var layers = Enumerable.Range(0, maxLayer + 1)
                .Select(d => depths
                    .Where(kv => kv.Value == d)
                    .Select(kv => kv.Key)
                    .OrderBy(n => nameToIdx.TryGetValue(n, out var ix) ? ix : int.MaxValue)
                    .ToList())
                .ToList();

            // Debug: log layer assignment
            var _config = GameConfig.Obj;
            // GameConfig.Obj or DebugOpts may be null, and logging runs only when the flag is
            // explicitly true.
            if (_config?.DebugOpts?.StoryGraph == true)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== [StoryGraph] Layer Assignment ===");
                sb.AppendLine($"Total steps: {steps.Count}, Non-implicit: {depths.Count}, Layers: {layers.Count}");
                for (int d = 0; d < layers.Count; d++)
                    sb.AppendLine($"  Layer {d}: [{string.Join(", ", layers[d])}]");
                
                sb.AppendLine("--- Parent → Children ---");
                foreach (var kv in childrenOf.OrderBy(kv => kv.Key))
                    sb.AppendLine($"  {kv.Key} → [{string.Join(", ", kv.Value)}]");
                
                sb.AppendLine("--- Child → Parents ---");
                foreach (var kv in parentsOf.OrderBy(kv => kv.Key))
                    sb.AppendLine($"  {kv.Key} ← [{string.Join(", ", kv.Value)}]{(kv.Value.Count > 1 ? " [CONVERGENCE]" : "")}");
                
                Debug.Log(sb.ToString());
            }

            var positions = PackLayers(layers);

            if (_config?.DebugOpts?.StoryGraph == true)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== [StoryGraph] After PackLayers ===");
                foreach (var kv in positions.OrderBy(kv => kv.Value.y).ThenBy(kv => kv.Value.x))
                    sb.AppendLine($"  {kv.Key}: x={kv.Value.x:F1}");
                Debug.Log(sb.ToString());
            }

            // Sibling-subtree layout: children centered under parents left→right with
            // subtree width accounting. Overrides PackLayers' flat packing.
            SubtreeLayout.Apply(layers, positions, byName, childrenOf, parentsOf, _config?.DebugOpts?.StoryGraph == true);

            // Insert implicit (internal) steps
            InsertImplicitSteps(steps, implicitSet, positions, depths);

            // Edges are built before the final x shift. They store names only, so the shift does
            // not invalidate them.
            var edges = BuildEdges(steps, byName, positions);

            // Shift all nodes so the leftmost sits at x=56 (padding).
            // Uniform offset keeps relative layout intact.
            float minX = positions.Values.Select(r => r.x).DefaultIfEmpty(0f).Min();
            float maxRightEdge = positions.Values.Select(r => r.xMax).DefaultIfEmpty(0f).Max();
            float canvasWidth = (maxRightEdge - minX) + 2 * 56f; // left + right padding
            // Uses the same 110-unit row pitch as PackLayers. Implicit depths are already in the
            // map at this point, so their rows count toward the height.
            float canvasHeight = (depths.Values.DefaultIfEmpty(0).Max() + 1) * 110f + VerticalGap;

            float offsetX = 56f - minX;
            // Skips a no-op pass when the layout already starts at the padding.
            if (Mathf.Abs(offsetX) > 0.1f)
            {
                var keys = positions.Keys.ToList();
                foreach (var k in keys)
                {
                    var r = positions[k];
                    positions[k] = new Rect(r.x + offsetX, r.y, r.width, r.height);
                }
            }

            if (_config?.DebugOpts?.StoryGraph == true)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"=== [StoryGraph] Final Positions (offsetX={offsetX:F1}, canvas={canvasWidth:F0}x{canvasHeight:F0}) ===");
                foreach (var kv in positions.OrderBy(kv => kv.Value.y).ThenBy(kv => kv.Value.x))
                    sb.AppendLine($"  {kv.Key}: x={kv.Value.x:F1} y={kv.Value.y:F1}");
                Debug.Log(sb.ToString());
            }

            return new Result
            {
                NodeRects = positions,
                Edges = edges,
                CanvasSize = new Vector2(canvasWidth, canvasHeight),
                Depths = depths,
            };
        }

        /// <summary>Convert layers into positioned rects. Nodes in each layer are centered.</summary>
        static Dictionary<string, Rect> PackLayers(List<List<string>> layers)
        {
            var rects = new Dictionary<string, Rect>();

            for (int d = 0; d < layers.Count; d++)
            {
                var layer = layers[d];
                // The row pitch is 110, which is NodeHeight plus a 30 gap. The 15 is a top margin.
                // Example: depth 2 gives y = 235.
                float y = d * 110f + 15f;
                float x = 0f;

                foreach (var name in layer)
                {
                    rects[name] = new Rect(x, y, NodeWidth, NodeHeight);
                    x += NodeWidth + HorizontalGap;
                }

                // Center this layer
                if (layer.Count > 0)
                {
                    // Example: 3 nodes give 3*155 + 2*28 = 521 wide, so x starts at -260.5 and the
                    // layer is centred on x = 0.
                    float totalWidth = layer.Count * NodeWidth + (layer.Count - 1) * HorizontalGap;
                    float offsetX = -totalWidth / 2f;
                    foreach (var name in layer)
                    {
                        var r = rects[name];
                        rects[name] = new Rect(r.x + offsetX, r.y, r.width, r.height);
                    }
                }
            }

            return rects;
        }

        // ---------------- Memoized depth (longest path from root) ----------------

        static Dictionary<string, int> ComputeDepths(List<AIStep> steps, Dictionary<string, AIStep> byName)
        {
            var memo = new Dictionary<string, int>();
            foreach (var s in steps)
                Depth(s.Name, byName, memo);
            return memo;
        }

        /// <summary>
        /// Reverse-toposort pass. Pushes each parent to the deepest layer it can occupy
        /// without violating any descendant constraint. Parents with no children keep
        /// their depth.
        /// 
        /// Constraint: for edge parent→child, depth(child) ≥ depth(parent) + 1,
        /// therefore depth(parent) ≤ depth(child) - 1.
        ///
        /// Processes layers from deepest to shallowest, so the children of a node
        /// are already settled when it is processed.
        /// </summary>
        static Dictionary<string, int> PushToLatest(Dictionary<string, int> earliest, Dictionary<string, List<string>> childrenOf)
        {
            int maxDepth = earliest.Values.DefaultIfEmpty(0).Max();
            var latest = new Dictionary<string, int>(earliest.Count);

            // Process deepest layer first — those nodes keep their depths (they have no
            // children below them to push beyond). Then each shallower layer processes:
            // by then all its children have been assigned to latest positions already.
            for (int d = maxDepth; d >= 0; d--)
            {
                // Re-reads only nodes whose input depth equals d, so a node pushed deeper in this
                // pass is not visited a second time.
                foreach (var kv in earliest.Where(kv => kv.Value == d))
                {
                    if (!childrenOf.TryGetValue(kv.Key, out var children) || children.Count == 0)
                    {
                        // No constraints — keep the current depth.
                        latest[kv.Key] = kv.Value;
                        continue;
                    }

                    // Child constraints use latest depths; pushing parent deeper is limited
                    // by the child that lands at the minimum latest depth.
                    var presentChildren = children.Where(c => latest.ContainsKey(c)).ToList();
                    // A parent never moves shallower than its earliest depth. Example: parent at
                    // 1, children settled at 4 and 6, so it moves to min(4,6)-1 = 3. Children
                    // missing from the map (implicit steps) put no limit on it.
                    latest[kv.Key] = presentChildren.Count > 0
                        ? Mathf.Max(kv.Value, presentChildren.Min(c => latest[c]) - 1)
                        : kv.Value;
                }
            }

            return latest;
        }

        /// <summary>
        /// Children unlocked through a branch move to parent_depth + 1.
        /// Overrides the longest-path rule for those children.
        /// </summary>
        static void AlignBranchSiblings(
            Dictionary<string, int> depths,
            Dictionary<string, AIStep> byName,
            Dictionary<string, List<string>> childrenOf)
        {
            var alreadyAligned = new HashSet<string>();

            foreach (var step in byName.Values)
            {
                if (step.Branches?.Options == null) continue;
                if (!depths.ContainsKey(step.Name)) continue;

                int parentDepth = depths[step.Name];

                foreach (var option in step.Branches.Options)
                {
                    foreach (var unlockName in option.UnlocksSteps ?? new List<string>())
                    {
                        if (!depths.ContainsKey(unlockName)) continue;
                        // Overwrites the depth even when it is shallower than the longest-path
                        // depth, so an unlocked step can end up on the same row as, or above, a
                        // non-branch prerequisite. If two branches unlock the same step, the last
                        // one visited in dictionary order decides the row.
                        depths[unlockName] = parentDepth + 1;
                        alreadyAligned.Add(unlockName);
                    }
                }
            }

            // Re-run PushToLatest for the other nodes, keeping aligned nodes at parent+1.
            var adjusted = PushToLatest(depths, childrenOf);
            foreach (var kv in adjusted)
            {
                if (alreadyAligned.Contains(kv.Key)) continue;
                depths[kv.Key] = kv.Value;
            }
        }

        // ---------------- Implicit step insertion ----------------

        static void InsertImplicitSteps(List<AIStep> steps,
                                         HashSet<string> implicitNames,
                                         Dictionary<string, Rect> positions,
                                         Dictionary<string, int> depths)
        {
            if (implicitNames.Count == 0) return;

            foreach (var name in implicitNames)
            {
                // Implicit steps get position based on the steps that reference them
                var parents = steps.Where(s => !s.IsImplicit && (s.RequiresSteps?.Contains(name) ?? false)
                                              && depths.ContainsKey(s.Name))
                                   .ToList();

                int depth = parents.Count > 0
                    ? Mathf.Max(0, parents.Min(s => depths[s.Name]) - 1)
                    : 0;

                depths[name] = depth;
                float y = depth * 110f + 15f;

                // Find x: center among parents with collision handling
                float avgX = parents.Count > 0
                    ? parents.Where(s => positions.ContainsKey(s.Name))
                             .Average(s => positions[s.Name].center.x)
                             - NodeWidth / 2f
                    : 0f;

                float finalX = FindNonOverlappingX(avgX, y, positions);
                positions[name] = new Rect(finalX, y, NodeWidth, NodeHeight);
            }
        }

        /// <summary>
        /// Find an X position for a node at the given Y that doesn't overlap with existing nodes.
        /// Returns desiredX if it is free; otherwise the closer of the slot right of the
        /// rightmost node and the slot left of the leftmost node.
        /// </summary>
        static float FindNonOverlappingX(float desiredX, float y,
                                          Dictionary<string, Rect> positions)
        {
            // Get all existing X positions at this Y level
            var existing = positions.Values
                .Where(r => Mathf.Approximately(r.y, y))
                .OrderBy(r => r.x) // sorted left to right for easier packing
                .ToList();

            if (existing.Count == 0) return desiredX;

            // Check if desiredX overlaps any existing node (with gap)
            bool Overlaps(float x, float myW = NodeWidth) =>
                existing.Any(r => x < r.xMax + HorizontalGap && x + myW > r.x - HorizontalGap);

            if (!Overlaps(desiredX)) return desiredX;

            // Find first position to the right (continuing right of rightmost node)
            float rightX = existing.Max(r => r.xMax) + 56f;
            // Find first position to the left (continuing left of leftmost node)
            float leftX = existing.Min(r => r.x) - NodeWidth - 56f;

            // Prefer the right side when both are equally close
            if (Mathf.Abs(rightX - desiredX) <= Mathf.Abs(leftX - desiredX))
                return rightX;

            return leftX;
        }

        // ---------------- Edge building ----------------

        static List<Edge> BuildEdges(List<AIStep> steps,
                                      Dictionary<string, AIStep> byName,
                                      Dictionary<string, Rect> positions)
        {
            var edges = new List<Edge>();
            var branchUnlocks = new Dictionary<string, (string parent, string branchOption, int idx)>();

            // Collect all branch unlocks
            foreach (var step in steps)
            {
                if (step.Branches?.Options == null) continue;
                for (int i = 0; i < step.Branches.Options.Count; i++)
                {
                    var opt = step.Branches.Options[i];
                    foreach (var unlockName in opt.UnlocksSteps ?? new List<string>())
                    {
                        // The first option that unlocks a step wins. Later options that unlock the
                        // same step are ignored for colouring.
                        if (!branchUnlocks.ContainsKey(unlockName))
                            branchUnlocks[unlockName] = (step.Name, opt.Name, i);
                    }
                }
            }

            foreach (var step in steps)
            {
                if (step.RequiresSteps == null) continue;
                foreach (var req in step.RequiresSteps)
                {
                    if (!positions.ContainsKey(req)) continue;
                    if (!positions.ContainsKey(step.Name)) continue; // skip edges to excluded steps

                    var edge = new Edge { From = req, To = step.Name };
                    // Only the edge from the unlocking step is coloured. A step unlocked by a
                    // branch that also has other prerequisites draws those edges in the default
                    // colour.
                    if (branchUnlocks.TryGetValue(step.Name, out var unlock) && unlock.parent == req)
                    {
                        edge.BranchOption = unlock.branchOption;
                        // The colour follows the option's index within its step, so option 0 of
                        // every branching step gets the same colour. Indexes past the palette size
                        // wrap around, so index 6 reuses colour 0.
                        edge.Color = BranchColors[unlock.idx % BranchColors.Length];
                    }
                    else
                    {
                        edge.Color = DefaultEdgeColor;
                    }

                    edges.Add(edge);
                }
            }

            return edges;
        }
    }
}
