using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace StoryGraph.Internal
{
    /// <summary>
    /// Creates the visual tree inside a canvas: step cards, connector lines,
    /// and status refresh. Shared by both the sandbox and live editor.
    /// </summary>
    internal static class StoryGraphRenderer
    {
        /// <summary>
        /// Returns the connector layer and each step's depth; both are null/empty when there are no
        /// steps. Step names must be unique, since the index lookup below throws on a duplicate
        /// name.
        /// </summary>
        public static (StepConnectorElement, Dictionary<string, int>) Build(
            VisualElement canvas, List<AIStep> steps,
            System.Action<string> onNodeClicked = null,
            System.Action<string, Vector2> onNodeRightClicked = null)
        {
            // Clearing first makes a rebuild replace the previous tree instead of stacking a
            // second graph on top of it.
            canvas.Clear();

            if (steps == null || steps.Count == 0)
            {
                canvas.Add(new Label("No steps defined.")
                {
                    style = { color = new Color(0.5f, 0.5f, 0.6f) }
                });
                // An empty depth map rather than null, so callers can read it without a null
                // check; the connector is null here.
                return (null, new Dictionary<string, int>());
            }

            var layout = StoryGraphLayout.Compute(steps);

            // Size the canvas to the layout and allocate a full-size inner container.
            canvas.style.width = StyleKeyword.Auto;
            // Height is pinned but width only has a minimum, so the canvas can grow wider than the
            // layout while the inner container keeps the exact layout size.
            canvas.style.height = layout.CanvasSize.y;
            canvas.style.minWidth = layout.CanvasSize.x;

            var inner = new VisualElement();
            inner.style.width = layout.CanvasSize.x;
            inner.style.height = layout.CanvasSize.y;
            inner.style.position = Position.Relative;
            // Without flexShrink 0 the canvas could squeeze the inner container below the layout
            // width and nodes would overflow it.
            inner.style.flexShrink = 0;
            canvas.Add(inner);

            // Connector lines (bottom layer)
            var connector = new StepConnectorElement();
            connector.style.position = Position.Absolute;
            connector.style.left = 0;
            connector.style.top = 0;
            connector.style.width = layout.CanvasSize.x;
            connector.style.height = layout.CanvasSize.y;
            // Added before any node, so it sits under the cards in draw order.
            inner.Add(connector);

            // Build step-to-position lookup for nodes
            var stepIndex = steps.Select((s, i) => (s.Name, i)).ToDictionary(x => x.Name, x => x.i);

            // Collect all node elements for reflow
            var allNodeElements = new Dictionary<string, VisualElement>();

            foreach (var step in steps)
            {
                // Steps the layout did not place get no card and no entry in the element map.
                if (!layout.NodeRects.TryGetValue(step.Name, out var r))
                    continue;

                var depth = layout.Depths.TryGetValue(step.Name, out var d) ? d : 0;
                var node = new StepNodeElement(step, stepIndex[step.Name], depth);
                node.style.left = r.x;
                node.style.top = r.y;
                node.style.width = r.width;
                if (onNodeClicked != null)
                    node.Clicked += onNodeClicked;
                if (onNodeRightClicked != null)
                    node.RightClicked += onNodeRightClicked;
                // Dragging moves a card without changing the stored rects, so the lines are
                // repainted to follow it.
                node.Dragged += () => connector.MarkDirtyRepaint();
                inner.Add(node);
                allNodeElements[step.Name] = node;
            }

            // Lines are first drawn from the estimated rects; the deferred reflow replaces them
            // with measured ones.
            connector.SetData(layout.Edges, layout.NodeRects, allNodeElements);
            connector.CreateBranchLabels(inner, steps);

            // After layout resolves actual step heights, reposition each row so
            // tall nodes can't overlap their children. Deferred because the first
            // frame has no resolved heights.
            connector.schedule.Execute(() => ReflowByActualHeights(layout, inner, connector, allNodeElements, canvas))
                .ExecuteLater(50);

            // Apply existing branch choices
            foreach (var step in steps)
            {
                // Restored after the reflow is only scheduled, so chosen branches show on the
                // first frame rather than waiting 50 ms.
                if (step.Branches?.HasChosenBranch == true)
                    connector.SetChosenBranch(step.Name, step.Branches.ChosenBranch);
            }

            return (connector, layout.Depths);
        }

        /// <summary>
        /// Repositions each topological row from the measured node heights and
        /// resizes the canvas and connector layer to match.
        /// </summary>
        private static void ReflowByActualHeights(
            StoryGraphLayout.Result layout,
            VisualElement inner,
            StepConnectorElement connector,
            Dictionary<string, VisualElement> nodeElements,
            VisualElement canvas)
        {
            // Rows are grouped by the estimated y. Two rows whose y values are distinct but
            // approximately equal could both collect the same nodes.
            var rows = layout.NodeRects.Values
                .Select(r => r.y)
                .Distinct()
                .OrderBy(y => y)
                .Select(y => layout.NodeRects.Where(kv => Mathf.Approximately(kv.Value.y, y))
                                              .Select(kv => kv.Key).ToList())
                .ToList();

            // A copy, so the layout's own rects stay as the estimates and only the connector sees
            // measured positions.
            var newRects = new Dictionary<string, Rect>(layout.NodeRects);
            const float PostMeasureSpacingY = 30f;
            const float MinRowBand = 80f;

            // Cumulative row offset. Each row's top = previous row's top + max(measured
            // node height in that row) + spacing.
            float currentY = 0f;
            foreach (var row in rows)
            {
                // A height of 1 or less means the card has not been measured yet. Such rows fall
                // back to an 80 px band instead of collapsing.
                float rowHeight = MinRowBand;
                foreach (var name in row)
                {
                    if (nodeElements.TryGetValue(name, out var el) && el.layout.height > 1f)
                        rowHeight = Mathf.Max(rowHeight, el.layout.height);
                }
                foreach (var name in row)
                {
                    if (!nodeElements.TryGetValue(name, out var el)) continue;
                    el.style.top = currentY;
                    var r = newRects[name];
                    newRects[name] = new Rect(r.x, currentY,
                        r.width,
                        el.layout.height > 1f ? el.layout.height : r.height);
                }
                // Example: measured heights 95 and 120 in one row give 120 + 30, so the next row
                // starts 150 px lower.
                currentY += rowHeight + PostMeasureSpacingY;
            }

            // The first row starts at 0, so the total also includes one trailing 30 px gap after
            // the last row.
            var totalHeight = currentY;
            inner.style.height = totalHeight;
            canvas.style.height = totalHeight;
            connector.style.height = totalHeight;
            connector.SetData(layout.Edges, newRects, nodeElements);
        }

        /// <summary>
        /// Refreshes node status indicators and message highlights.
        /// Returns the first open but incomplete step name (for auto-scroll), or null.
        /// </summary>
        public static string RefreshStatuses(VisualElement canvas, List<AIStep> steps)
        {
            // Throws on duplicate step names, same as Build.
            var byName = steps.ToDictionary(s => s.Name);
            var unchosen = CollectUnchosenSteps(steps, byName);

            canvas.Query<StepConnectorElement>().ForEach(c => c.SetUnchosenSteps(unchosen));

            string firstOpen = null;

            canvas.Query<StepNodeElement>().ForEach(node =>
            {
                if (byName.TryGetValue(node.StepName, out var step))
                {
                    // An unchosen step is greyed even if it is open, but it can still be reported
                    // as the first open step below.
                    node.ApplyStatus(step, unchosen.Contains(step.Name));

                    // Nodes are visited in visual-tree order, which is the step list order used by
                    // Build.
                    if (firstOpen == null && step.Open && !step.Complete)
                        firstOpen = step.Name;
                }
            });

            return firstOpen;
        }

        /// <summary>
        /// Walks the dependency graph forward from the steps unlocked by the
        /// branch options the user did not choose. Those direct targets and
        /// everything they transitively feed through RequiresSteps are
        /// "unchosen" — the path the user did not take. Steps unlocked by a
        /// chosen option stay active.
        /// </summary>
        private static HashSet<string> CollectUnchosenSteps(
            List<AIStep> steps, Dictionary<string, AIStep> byName)
        {
            // Targets of options not taken; these seed the unchosen walk.
            var directStarts = new HashSet<string>();
            // Targets of the chosen option. The walk never marks them, even when an unchosen path
            // also leads to them.
            var chosenStarts = new HashSet<string>();
            foreach (var step in steps)
            {
                if (step.Branches?.HasChosenBranch != true) continue;
                foreach (var opt in step.Branches.Options)
                {
                    bool isChosen = opt.Name == step.Branches.ChosenBranch;
                    foreach (var unlocked in opt.UnlocksSteps ?? new List<string>())
                    {
                        // Unlock names that match no step are ignored.
                        if (!byName.ContainsKey(unlocked)) continue;
                        (isChosen ? chosenStarts : directStarts).Add(unlocked);
                    }
                }
            }

            // Build inverse edge map (parent → children) from RequiresSteps.
            var childrenOfParent = new Dictionary<string, List<string>>();
            foreach (var child in steps)
            {
                foreach (var parent in child.RequiresSteps ?? new List<string>())
                {
                    if (!byName.ContainsKey(parent)) continue;
                    if (!childrenOfParent.TryGetValue(parent, out var kids))
                        childrenOfParent[parent] = kids = new List<string>();
                    kids.Add(child.Name);
                }
            }

            // This set holds the unchosen steps: the direct starts plus every
            // descendant reached from them.
            directStarts.ExceptWith(chosenStarts);
            var unchosen = new HashSet<string>(directStarts);
            var queue = new Queue<string>(directStarts);
            while (queue.Count > 0)
            {
                var name = queue.Dequeue();
                if (!childrenOfParent.TryGetValue(name, out var kids)) continue;
                foreach (var kid in kids)
                {
                    if (unchosen.Contains(kid)) continue;
                    // Stops the walk at a chosen-branch target, so a step that both paths feed
                    // into stays active, along with its own subtree.
                    if (chosenStarts.Contains(kid)) continue;
                    unchosen.Add(kid);
                    queue.Enqueue(kid);
                }
            }
            return unchosen;
        }
    }
}
