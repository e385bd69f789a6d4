/*
 * Draws the story graph's edges as cubic Bezier curves with arrowheads on an overlay, and places a
 * coloured label for each branch option near its curve's midpoint. SetData supplies the edges and
 * two sources of node rects, and ResolveRect prefers a node's live layout over its precomputed
 * rect. The chosen-branch, hidden and unchosen setters only store state and request a repaint;
 * OnGenerateVisualContent reads that state to skip or dim edges, then moves the labels to follow
 * the nodes. CreateBranchLabels reads the current edge list, so it should run after SetData.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using GameEvents.Internal;
using AILib;

namespace StoryGraph.Internal
{
    /// <summary>
    /// Overlay that draws Bezier+arrowhead edge curves via generateVisualContent.
    /// Rects are read live from step elements so curves track node positions after user drags.
    /// </summary>
    internal class StepConnectorElement : VisualElement
    {
        private List<StoryGraphLayout.Edge> edges = new();
        private Dictionary<string, Rect> fallbackRects = new();
        private Dictionary<string, VisualElement> nodeElements = new();

        /// <summary>
        /// Used together with chosenBranchParent; while this is null, ComputeEdgeAlpha does no
        /// branch highlighting.
        /// </summary>
        private string chosenBranch;
        private string chosenBranchParent;
        /// <summary>
        /// A null set means no step is hidden.
        /// </summary>
        private HashSet<string> hiddenSteps;
        private HashSet<string> unchosenSteps;
        /// <summary>
        /// Labels created by CreateBranchLabels; they are removed from their container before each
        /// rebuild.
        /// </summary>
        private readonly List<BranchLabel> branchLabels = new();

        /// <summary>
        /// OptionIndex and SiblingCount spread labels sideways when several options leave the same
        /// step.
        /// </summary>
        private struct BranchLabel
        {
            public Label Element;
            public StoryGraphLayout.Edge Edge;
            public int OptionIndex;
            public int SiblingCount;
        }

        public StepConnectorElement()
        {
            // Ignoring picking lets pointer events pass through the overlay to the step nodes
            // underneath.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        public void SetData(List<StoryGraphLayout.Edge> edgeList,
            Dictionary<string, Rect> rects,
            Dictionary<string, VisualElement> nodes)
        {
            // The collections are kept as passed, so later changes to them appear on the next
            // repaint.
            edges = edgeList;
            fallbackRects = rects;
            nodeElements = nodes;
            MarkDirtyRepaint();
        }

        public void SetChosenBranch(string parentStep, string optionName)
        {
            chosenBranchParent = parentStep;
            chosenBranch = optionName;
            MarkDirtyRepaint();
        }

        public void SetHiddenSteps(HashSet<string> hidden)
        {
            hiddenSteps = hidden;
            MarkDirtyRepaint();
        }

        public void SetUnchosenSteps(HashSet<string> unchosen)
        {
            unchosenSteps = unchosen;
            MarkDirtyRepaint();
        }

        public void CreateBranchLabels(VisualElement labelContainer, List<AIStep> steps = null)
        {
            // Clearing the old labels first keeps repeated calls from stacking duplicate labels.
            foreach (var entry in branchLabels)
                entry.Element.RemoveFromHierarchy();
            branchLabels.Clear();

            // Build event lookup per step+option
            Dictionary<string, BranchOption> optionEvents = new();
            // Keys use the same "step|option" form as edgeKey below, so the two lookups match.
            if (steps != null)
            {
                foreach (var step in steps)
                {
                    if (step.Branches?.Options == null) continue;
                    foreach (var opt in step.Branches.Options)
                        optionEvents[$"{step.Name}|{opt.Name}"] = opt;
                }
            }

            HashSet<string> seenEdges = new();
            Dictionary<string, int> siblingCount = new();
            Dictionary<string, int> optionIndex = new();

            // The first pass numbers each distinct option per source step in edge order. For
            // example, edges A|yes, A|no, A|yes give yes index 0, no index 1, and a sibling count
            // of 2 for A.
            foreach (var edge in edges)
            {
                if (edge.BranchOption == null) continue;

                string fromKey = edge.From;
                string edgeKey = $"{edge.From}|{edge.BranchOption}";
                if (!optionIndex.ContainsKey(edgeKey))
                {
                    siblingCount.TryGetValue(fromKey, out int cur);
                    optionIndex[edgeKey] = cur;
                    siblingCount[fromKey] = cur + 1;
                }
            }

            foreach (var edge in edges)
            {
                if (edge.BranchOption == null) continue;

                string edgeKey = $"{edge.From}|{edge.BranchOption}";
                // Several edges for the same step and option produce only one label.
                if (!seenEdges.Add(edgeKey)) continue;

                // Build label: name on first line, event emojis below
                string labelText = edge.BranchOption;
                List<AIGameEvent> captured = null;
                if (optionEvents.TryGetValue(edgeKey, out BranchOption option))
                {
                    // INFORM events are left out of both the emoji line and the tooltip.
                    var nonInform = option.Events?.Where(e => e.EventType != AIGameEventType.INFORM).ToList();
                    captured = nonInform;
                    if (nonInform?.Count > 0)
                    {
                        string emojis = string.Join("", nonInform.Select(e => e.EventType).Distinct()
                            .Select(StepNodeElement.EventTypeEmoji));
                        labelText = $"{edge.BranchOption}\n{emojis}";
                    }
                }

                var label = new Label(labelText);
                label.AddToClassList("sg-branch-label");
                // The background is the edge colour at 30% brightness with 0.9 alpha; the text
                // keeps the full edge colour.
                label.style.backgroundColor = new StyleColor(new Color(
                    edge.Color.r * 0.3f, edge.Color.g * 0.3f, edge.Color.b * 0.3f, 0.9f));
                label.style.color = edge.Color;
                label.pickingMode = PickingMode.Ignore;
                if (captured?.Count > 0)
                    GraphTooltip.AttachRich(label, () => EventTooltipBuilder.Build(captured, edge.BranchOption));

                labelContainer.Add(label);
                branchLabels.Add(new BranchLabel
                {
                    Element = label,
                    Edge = edge,
                    OptionIndex = optionIndex[edgeKey],
                    SiblingCount = siblingCount[edge.From]
                });
            }

            // If node layout is not ready yet, BezierMidpoint returns zero, so labels sit near the
            // origin until the next repaint moves them.
            RepositionBranchLabels();
        }

        private void RepositionBranchLabels()
        {
            foreach (var entry in branchLabels)
            {
                Vector2 midpoint = BezierMidpoint(entry.Edge);
                // This centres the group on the midpoint with 50 px spacing. Three siblings give
                // offsets -50, 0 and 50; two give -25 and 25.
                float offset = (entry.OptionIndex - (entry.SiblingCount - 1) * 0.5f) * 50f;
                entry.Element.style.left = midpoint.x + offset;
                entry.Element.style.top = midpoint.y;
            }
        }

        private Rect ResolveRect(string name)
        {
            // A zero width means the element has not been laid out, so the precomputed rect is
            // used instead. A name found in neither source yields an empty Rect, which callers
            // treat as not drawable.
            if (nodeElements.TryGetValue(name, out var ve) && ve.layout.width > 0)
                return ve.layout;
            fallbackRects.TryGetValue(name, out var rect);
            return rect;
        }

        private Vector2 BezierMidpoint(StoryGraphLayout.Edge edge)
        {
            var sourceRect = ResolveRect(edge.From);
            var targetRect = ResolveRect(edge.To);
            if (sourceRect.width == 0 || targetRect.width == 0)
                return Vector2.zero;

            // These control points match those in OnGenerateVisualContent, so the label sits on
            // the drawn curve.
            var p0 = new Vector2(sourceRect.center.x, sourceRect.yMax + 2);
            var p3 = new Vector2(targetRect.center.x, targetRect.yMin - 9);
            float dy = p3.y - p0.y;
            var p1 = new Vector2(p0.x, p0.y + dy * 0.4f);
            var p2 = new Vector2(p3.x, p3.y - dy * 0.3f);
            // This is the cubic Bezier at t = 0.5, where the Bernstein weights are 1/8, 3/8, 3/8
            // and 1/8.
            return 0.125f * p0 + 0.375f * p1 + 0.375f * p2 + 0.125f * p3;
        }

        private void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            var painter = ctx.painter2D;

            foreach (var edge in edges)
            {
                if (hiddenSteps != null &&
                    (hiddenSteps.Contains(edge.From) || hiddenSteps.Contains(edge.To)))
                    continue;

                var sourceRect = ResolveRect(edge.From);
                var targetRect = ResolveRect(edge.To);
                if (sourceRect.width == 0 || targetRect.width == 0) continue;

                Vector2 p0 = new Vector2(sourceRect.center.x, sourceRect.yMax + 2);
                // The arrowhead tip touches the target's top edge. The curve stops 9 px higher,
                // which equals the arrowhead height of 6 × 1.5, so the curve meets the arrowhead's
                // base.
                Vector2 p3 = new Vector2(targetRect.center.x, targetRect.yMin);
                Vector2 p3Adjusted = new Vector2(targetRect.center.x, targetRect.yMin - 9);

                float alpha = ComputeEdgeAlpha(edge);
                Color c = edge.Color;
                c.a = alpha;
                painter.strokeColor = c;
                // Branch edges are drawn thicker than plain edges.
                painter.lineWidth = edge.BranchOption != null ? 2.5f : 1.5f;
                painter.lineCap = LineCap.Round;

                float dy = p3Adjusted.y - p0.y;
                Vector2 p1 = new Vector2(p0.x, p0.y + dy * 0.4f);
                Vector2 p2 = new Vector2(p3Adjusted.x, p3Adjusted.y - dy * 0.3f);

                painter.BeginPath();
                painter.MoveTo(p0);
                painter.BezierCurveTo(p1, p2, p3Adjusted);
                painter.Stroke();

                DrawArrowhead(painter, p3, c, 6f);
            }

            // Labels are repositioned on every repaint so they follow nodes after drags.
            RepositionBranchLabels();
        }

        /// <summary>
        /// The checks run in order, so dimming for an unchosen target overrides even the chosen
        /// branch's full alpha.
        /// </summary>
        private float ComputeEdgeAlpha(StoryGraphLayout.Edge edge)
        {
            // Dim edges leading to unchosen targets
            if (unchosenSteps != null && unchosenSteps.Contains(edge.To))
                return 0.15f;

            // No chosen branch set, or not a branch edge
            if (chosenBranch == null || edge.BranchOption == null)
                return edge.Color.a;

            // Not from the chosen parent step — normal alpha
            if (edge.From != chosenBranchParent)
                return edge.Color.a;

            // The chosen branch edge: full alpha
            // All other branch edges from chosenBranchParent: dim
            return edge.BranchOption == chosenBranch ? 1.0f : 0.15f;
        }

        /// <summary>
        /// The triangle points down: its tip is at the target, and its base is size × 1.5 above the
        /// tip and 2 × size wide.
        /// </summary>
        private static void DrawArrowhead(Painter2D painter, Vector2 tip, Color color, float size)
        {
            painter.fillColor = color;
            painter.BeginPath();
            painter.MoveTo(tip);
            painter.LineTo(new Vector2(tip.x - size, tip.y - size * 1.5f));
            painter.LineTo(new Vector2(tip.x + size, tip.y - size * 1.5f));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
