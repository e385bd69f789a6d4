using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GameEditor.Internal.Views.Story
{
    /// <summary>
    /// Pure-data layout pass for the Story tab's graph. No UIElements dependency.
    /// Top-down hierarchy: Start at depth 0, Choice nodes at depth n+1, etc.
    /// Sibling nodes at the same depth are sorted by node kind (Start, Choice, Ending)
    /// so the visual flow is roughly left-to-right regardless of insertion order.
    /// </summary>
    internal static class SimplifiedGraphLayout
    {
        public const float NodeWidth = 180f;
        public const float NodeHeight = 72f;
        public const float HorizontalGap = 36f;
        public const float VerticalGap = 64f;
        public const float CanvasPadding = 24f;

        public class Result
        {
            public Dictionary<KeyNode, Rect> NodeRects = new();
            public Vector2 CanvasSize;
        }

        public static Result Compute(List<KeyNode> nodes, List<KeyEdge> edges)
        {
            var result = new Result();
            // Empty or null input gives no rects and a zero canvas size.
            if (nodes == null || nodes.Count == 0) return result;

            // Compute depth per node via BFS from all start nodes (no incoming edges).
            var incoming = nodes.ToDictionary(n => n, _ => 0);
            foreach (var e in edges)
            {
                // Assumes every edge target is in nodes; otherwise the indexer throws.
                incoming[e.To]++;
            }
            // Depths are reset because nodes keep Depth from a previous layout.
            foreach (var n in nodes) n.Depth = 0;

            var queue = new Queue<KeyNode>(nodes.Where(n => incoming[n] == 0));
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var outgoing in current.Outgoing)
                {
                    // Longest-path depth: a node is pushed down and re-queued whenever a deeper
                    // parent is found; depth stays below the node count so a cycle still ends.
                    if (outgoing.To.Depth < current.Depth + 1 && current.Depth + 1 < nodes.Count)
                    {
                        outgoing.To.Depth = current.Depth + 1;
                        queue.Enqueue(outgoing.To);
                    }
                }
            }

            // Group by depth, sort within a layer by node kind so Start/Choice/Ending
            // sit in a stable left-to-right order within every depth.
            var layers = nodes
                .GroupBy(n => n.Depth)
                .OrderBy(g => g.Key)
                .Select(g => g.OrderBy(n => OrderInLayer(n)).ToList())
                .ToList();

            // Widest layer sets the canvas width; narrower layers are centred inside it.
            var maxLayerWidth = layers.Max(l => l.Count * NodeWidth + (l.Count - 1) * HorizontalGap);

            for (int li = 0; li < layers.Count; li++)
            {
                var layer = layers[li];
                var layerWidth = layer.Count * NodeWidth + (layer.Count - 1) * HorizontalGap;
                // Example: widest layer of 3 is 612; a layer of 1 starts at 24 + (612 - 180) / 2 =
                // 240.
                var startX = CanvasPadding + (maxLayerWidth - layerWidth) * 0.5f;
                var y = CanvasPadding + li * (NodeHeight + VerticalGap);
                for (int i = 0; i < layer.Count; i++)
                {
                    var x = startX + i * (NodeWidth + HorizontalGap);
                    result.NodeRects[layer[i]] = new Rect(x, y, NodeWidth, NodeHeight);
                }
            }

            // Example: 3 layers give 3*72 + 2*64 = 344, plus 48 padding = 392.
            var totalHeight = layers.Count * NodeHeight + (layers.Count - 1) * VerticalGap;
            result.CanvasSize = new Vector2(maxLayerWidth + 2 * CanvasPadding, totalHeight + 2 * CanvasPadding);
            return result;
        }

        private static int OrderInLayer(KeyNode n)
        {
            return n.Kind switch
            {
                KeyNodeKind.Start => 0,
                KeyNodeKind.Choice => 1,
                KeyNodeKind.Ending => 2,
                _ => 3,
            };
        }
    }
}
