/*
 * Draws the story graph's connecting lines and their option labels on an overlay that fills its
 * parent. SetGraph takes the edges and the node rects from the layout, rebuilds one label per
 * labelled edge and asks for a repaint. The repaint callback then strokes a curve from the bottom
 * centre of each source rect to the top centre of its target. Edges whose endpoints have no rect
 * get neither a line nor a label.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor.Internal.Views.Story
{
    /// <summary>
    /// Renders simplified-graph edges (Start-> Choice, Choice -> Ending) as bezier
    /// curves between node centers. Edge labels (option text when present)
    /// render as small absolute labels positioned at the midpoint.
    /// </summary>
    internal class StoryEdgeLayer : VisualElement
    {
        private static readonly Color EdgeColor = new Color(0.55f, 0.6f, 0.72f, 0.85f);
        private static readonly Color LabelTint = new Color(0.2f, 0.22f, 0.3f, 1f);
        private const float LineWidth = 2.5f;

        private List<KeyEdge> edges = new List<KeyEdge>();
        private Dictionary<KeyNode, Rect> rects = new Dictionary<KeyNode, Rect>();

        public StoryEdgeLayer()
        {
            AddToClassList("story-edge-layer");
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            // Ignoring picks lets clicks pass through the overlay to the node cards.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        public void SetGraph(List<KeyEdge> edges, Dictionary<KeyNode, Rect> rects)
        {
            this.edges = edges ?? new List<KeyEdge>();
            this.rects = rects ?? new Dictionary<KeyNode, Rect>();
            // Clear stale label children before rebuilding
            Clear();
            foreach (var edge in this.edges)
            {
                if (!TextUtils.IsSet(edge.OptionLabel)) continue;
                if (!this.rects.TryGetValue(edge.From, out var fromRect)) continue;
                if (!this.rects.TryGetValue(edge.To, out var toRect)) continue;
                var label = new Label(edge.OptionLabel);
                label.AddToClassList("story-edge__label");
                label.style.position = Position.Absolute;
                // Example: a source rect at y 24 with height 72 and a target at y 160 give midY
                // (96 + 160) / 2 = 128. The label's top is 118, and its left edge sits 60 to the
                // left of the midpoint x.
                float midX = (fromRect.center.x + toRect.center.x) * 0.5f;
                float midY = (fromRect.yMax + toRect.yMin) * 0.5f;
                label.style.left = midX - 60f;
                label.style.top = midY - 10f;
                Add(label);
            }
            MarkDirtyRepaint();
        }

        private void OnGenerateVisualContent(MeshGenerationContext ctx)
        {
            if (edges.Count == 0 || rects.Count == 0) return;
            var painter = ctx.painter2D;
            painter.strokeColor = EdgeColor;
            painter.lineWidth = LineWidth;
            painter.lineCap = LineCap.Round;

            foreach (var edge in edges)
            {
                if (!rects.TryGetValue(edge.From, out var from)) continue;
                if (!rects.TryGetValue(edge.To, out var to)) continue;

                var start = new Vector2(from.center.x, from.yMax);
                var end = new Vector2(to.center.x, to.yMin);
                // Example: a 64-unit vertical gap gives an offset of 28.8, and the vertically
                // placed control points make an S-curve. The floor of 1 keeps the offset positive
                // when a target is not below its source.
                var controlOffset = Mathf.Max(end.y - start.y, 1f) * 0.45f;
                var c1 = new Vector2(start.x, start.y + controlOffset);
                var c2 = new Vector2(end.x, end.y - controlOffset);

                painter.BeginPath();
                painter.MoveTo(start);
                painter.BezierCurveTo(c1, c2, end);
                painter.Stroke();
            }
        }
    }
}
