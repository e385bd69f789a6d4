using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.GenerationQueue {
    // Draws a circular progress stroke around a queue bubble: a faint full
    // track plus an arc that grows with progress, switching to a different
    // color once the generation is complete.
    public class ProgressRingElement : VisualElement {
        /// <summary>
        /// Arc color while in progress; ReadyColor replaces it once complete.
        /// </summary>
        static readonly Color DefaultColor = new(0.36f, 0.75f, 0.92f, 1f);
        static readonly Color ReadyColor = new(0.36f, 0.85f, 0.55f, 1f);

        float _progress;
        bool _isComplete;
        float _lineWidth = 1.8f;

        /// <summary>
        /// Each setter requests a repaint so the ring redraws on the next frame.
        /// </summary>
        public float Progress { get => _progress; set { _progress = value; MarkDirtyRepaint(); } }
        public bool IsComplete { get => _isComplete; set { _isComplete = value; MarkDirtyRepaint(); } }
        public float LineWidth { get => _lineWidth; set { _lineWidth = value; MarkDirtyRepaint(); } }
        // Pixels subtracted from half the element's width to get the ring's radius.
        public float RadiusOffset { get; set; } = 5f;

        public ProgressRingElement() {
            // Ignored by picking so clicks reach the tab entry beneath it.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerateVisualContent;
        }

        void OnGenerateVisualContent(MeshGenerationContext ctx) {
            float width = resolvedStyle.width;
            // Before layout the width is zero, so nothing is drawn. Height is not read; the ring
            // assumes a square element.
            if (width <= 0) return;

            var painter = ctx.painter2D;
            var center = new Vector2(width / 2f, width / 2f);
            // For a 40 px element with RadiusOffset 5, the radius is 15 px.
            float radius = width / 2f - RadiusOffset;
            float fraction = Mathf.Clamp01(_progress);
            var color = _isComplete ? ReadyColor : DefaultColor;

            // Faint full track first, then the filled arc from 12 o'clock.
            painter.strokeColor = new Color(1f, 1f, 1f, 0.15f);
            painter.lineWidth = 1f;
            painter.lineCap = LineCap.Round;
            painter.BeginPath();
            painter.Arc(center, radius, 0f, 360f, ArcDirection.Clockwise);
            painter.Stroke();

            // Below half a percent the arc is skipped, so a near-zero arc is not drawn as a
            // round-capped dot.
            if (fraction <= 0.005f) return;

            // Angles are in degrees; -90 is 12 o'clock and the arc sweeps
            // counter-clockwise by 360 * fraction.
            painter.strokeColor = color;
            painter.lineWidth = _lineWidth;
            painter.lineCap = LineCap.Round;
            painter.BeginPath();
            // At fraction 0.25 the arc runs from -90 to -180 degrees, a quarter circle.
            painter.Arc(center, radius, -90f, -90f - (fraction * 360f), ArcDirection.CounterClockwise);
            painter.Stroke();
        }
    }
}
