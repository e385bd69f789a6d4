namespace GameEditor.Internal.Views.Story
{
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Pan/zoom for the story graph: middle-drag pan, threshold-gated left-drag pan, and wheel
    /// zoom clamped to a range, applied as a scale on the inner element with the canvas resized
    /// to match.
    /// </summary>
    internal class GraphNavigation
    {
        public GraphNavigation(ScrollView scroll, VisualElement canvas, VisualElement inner)
        {
            this.scroll = scroll;
            this.canvas = canvas;
            this.inner = inner;
            // Pan handlers run in the bubble phase, so nodes see the press first; zoom trickles
            // down so the wheel is claimed before the ScrollView scrolls.
            scroll.RegisterCallback<PointerDownEvent>(OnPanStart, TrickleDown.NoTrickleDown);
            scroll.RegisterCallback<PointerMoveEvent>(OnPanMove, TrickleDown.NoTrickleDown);
            scroll.RegisterCallback<PointerUpEvent>(OnPanEnd, TrickleDown.NoTrickleDown);
            scroll.RegisterCallback<WheelEvent>(OnZoom, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Content size in unzoomed space — resets zoom on each rebuild (new graph = fresh view).
        /// </summary>
        public void SetContentSize(Vector2 size)
        {
            this.contentSize = size;
            // Zoom goes back to 1 before ApplyZoom, so the canvas is resized to the new content at
            // its natural size.
            this.zoom = 1f;
            this.ApplyZoom();
        }

        private void OnPanStart(PointerDownEvent e)
        {
            if (e.button == 2)
            {
                // Middle-drag pan: immediate.
                this.panning = true;
                this.panButton = 2;
                this.panPointerId = e.pointerId;
                this.panStartPointer = e.position;
                this.panStartScroll = this.scroll.scrollOffset;
                this.scroll.CapturePointer(e.pointerId);
                // A middle press is consumed at once; it never reaches the nodes.
                e.StopPropagation();
            }
            else if (e.button == 0)
            {
                // Left-drag pan is threshold-gated: below the threshold the PointerUp is a click
                // and must reach the nodes untouched (selection, edge drags).
                this.panPending = true;
                this.panButton = 0;
                this.panPointerId = e.pointerId;
                this.panStartPointer = e.position;
                // The pointer is not captured and propagation is not stopped yet, so a short left
                // press still acts as a click.
                this.panStartScroll = this.scroll.scrollOffset;
            }
        }

        private void OnPanMove(PointerMoveEvent e)
        {
            if (this.panPending && !this.panning)
            {
                // Movement under 5 pixels from the press point leaves the gesture as a pending
                // click.
                if (((Vector2)e.position - this.panStartPointer).magnitude < PanThreshold)
                {
                    return;
                }
                this.panning = true;
                this.panPending = false;
                this.scroll.CapturePointer(e.pointerId);
            }
            // Moves from a pointer the ScrollView does not hold are ignored.
            if (!this.panning || !this.scroll.HasPointerCapture(e.pointerId))
            {
                return;
            }
            // Content moves with the pointer: dragging 30 px to the right lowers the scroll x by
            // 30 from where the drag began.
            this.scroll.scrollOffset = this.panStartScroll - ((Vector2)e.position - this.panStartPointer);
        }

        private void OnPanEnd(PointerUpEvent e)
        {
            // A left release without a drag only disarms; the event continues to the nodes as a
            // click.
            if (this.panPending && e.button == 0)
            {
                this.panPending = false;
            }
            // Only the button that started the pan ends it; for example a left release does not
            // end a middle-drag pan.
            if (!this.panning || e.button != this.panButton)
            {
                return;
            }
            this.panning = false;
            this.scroll.ReleasePointer(e.pointerId);
        }

        private void OnZoom(WheelEvent e)
        {
            e.StopImmediatePropagation();
            float prev = this.zoom;
            // A wheel delta of 3 lowers zoom by 0.15; the result is held between 0.2 and 2.5.
            this.zoom = Mathf.Clamp(this.zoom - e.delta.y * ZoomStep, ZoomMin, ZoomMax);
            // At a limit the zoom does not change, so the scroll is left alone.
            if (Mathf.Approximately(prev, this.zoom))
            {
                return;
            }
            // Keep the point under the cursor roughly stationary.
            VisualElement contentView = this.scroll.contentViewport;
            Vector2 local = e.mousePosition - new Vector2(contentView.worldBound.x, contentView.worldBound.y);
            // Converts the cursor point into unzoomed content space. At zoom 1, scroll 100 and
            // cursor 50 the anchor is 150; at zoom 2 the new scroll is 150*2-50 = 250.
            Vector2 anchor = (this.scroll.scrollOffset + local) / prev;
            this.ApplyZoom();
            Vector2 newScroll = anchor * this.zoom - local;
            // Deferred so it runs after the canvas resize has been laid out; set now, it could be
            // clamped to the old content size.
            this.scroll.schedule.Execute(() => this.scroll.scrollOffset = newScroll);
        }

        private void ApplyZoom()
        {
            inner.style.scale = new Scale(new Vector3(zoom, zoom, 1f));
            // Scaling from the top-left corner keeps unzoomed coordinates times zoom equal to the
            // on-screen position, which the anchor math relies on.
            inner.style.transformOrigin = new TransformOrigin(0f, 0f);
            // Until a content size is set the canvas keeps its layout size.
            if (contentSize.x > 0f)
            {
                canvas.style.width = contentSize.x * zoom;
                canvas.style.height = contentSize.y * zoom;
            }
        }

        private readonly ScrollView scroll;
        private readonly VisualElement canvas;
        private readonly VisualElement inner;
        private Vector2 contentSize;

        private bool panning;
        /// <summary>Left press armed a potential pan; the threshold decides pan vs click.</summary>
        private bool panPending;
        private int panButton;
        private int panPointerId;
        private Vector2 panStartPointer;
        private Vector2 panStartScroll;
        /// <summary>Left-drag displacement below this stays a click for the nodes.</summary>
        private const float PanThreshold = 5f;

        private float zoom = 1f;
        private const float ZoomMin = 0.2f;
        private const float ZoomMax = 2.5f;
        private const float ZoomStep = 0.05f;
    }
}
