/*
 * Lays out the Story tab: a brief button, a two-axis scroll view around the graph canvas, and an
 * inspector panel beside it. RebuildGraph derives nodes and edges from the session's game and runs
 * the layout. It places one node card per laid-out node on an absolutely positioned inner
 * container, then hands edges, rects and canvas size to the edge layer and the navigation helper.
 * Clicking a card highlights it and fills the inspector for that node's kind, and the brief button
 * swaps in the story brief instead. The graph is rebuilt on session restore and after a
 * regeneration that reports a change, and each rebuild drops the selection and the inspector's
 * contents.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor.Internal.Views.Story
{
    /// <summary>
    /// View pane for the Story tab. Owns the graph canvas,
    /// the inspector panel, and the navigation overlay.
    /// </summary>
    internal class StoryGraphPane
    {
        public VisualElement Root { get; }

        private readonly EditSession session;
        private readonly VisualElement modalHost;
        private readonly VisualElement graphCanvas;
        private readonly VisualElement graphInner;
        private readonly StoryEdgeLayer edgeLayer;
        private readonly VisualElement inspectorPane;
        private readonly GraphNavigation navigation;
        /// <summary>
        /// Maps each node to its card so a click can find the card to highlight; refilled on every
        /// rebuild.
        /// </summary>
        private readonly Dictionary<KeyNode, StoryNodeElement> nodeElements = new();
        private StoryNodeElement selectedElement;

        public StoryGraphPane(EditSession session, VisualElement modalHost)
        {
            this.session = session;
            this.modalHost = modalHost;

            Root = new VisualElement();
            Root.AddToClassList("story-graph-pane");

            var briefBtn = new Button(ShowBriefInspector) { text = "📖  Story Brief" };
            briefBtn.AddToClassList("story-graph-pane__brief-banner");
            briefBtn.AddToClassList("editor-btn");
            briefBtn.AddToClassList("df-fx");
            Root.Add(briefBtn);

            var body = new VisualElement();
            body.AddToClassList("story-graph-pane__body");
            Root.Add(body);

            var scrollView = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
            scrollView.AddToClassList("story-graph-pane__scroll");
            body.Add(scrollView);

            graphCanvas = new VisualElement();
            graphCanvas.AddToClassList("story-graph-pane__canvas");
            graphCanvas.style.position = Position.Relative;
            scrollView.Add(graphCanvas);

            graphInner = new VisualElement();
            graphInner.AddToClassList("story-graph-pane__inner");
            graphInner.style.position = Position.Absolute;
            graphInner.style.left = 0;
            graphInner.style.top = 0;
            graphCanvas.Add(graphInner);

            edgeLayer = new StoryEdgeLayer();
            graphInner.Add(edgeLayer);

            navigation = new GraphNavigation(scrollView, graphCanvas, graphInner);

            inspectorPane = new VisualElement();
            inspectorPane.AddToClassList("story-graph-pane__inspector");
            body.Add(inspectorPane);

            // Rebuild whenever the session emits a RestoredEvent (undo/redo).
            session.RestoredEvent += OnSessionRestored;
            // Unsubscribing on detach stops the session from rebuilding a pane that is no longer
            // shown.
            Root.RegisterCallback<DetachFromPanelEvent>(_ => session.RestoredEvent -= OnSessionRestored);

            RebuildGraph();
        }

        public void RebuildGraph()
        {
            // Clearing the inner container also removes the edge layer, so it is added back first.
            // Later children draw on top, which keeps the lines under the cards.
            graphInner.Clear();
            graphInner.Add(edgeLayer);
            nodeElements.Clear();
            selectedElement = null;
            inspectorPane.Clear();

            var (nodes, edges) = SimplifiedGraphBuilder.Build(session.Game);
            var layout = SimplifiedGraphLayout.Compute(nodes, edges);

            // Sized from the layout's canvas size, which already includes padding on both sides.
            graphInner.style.width = layout.CanvasSize.x;
            graphInner.style.height = layout.CanvasSize.y;

            foreach (var node in nodes)
            {
                if (!layout.NodeRects.TryGetValue(node, out var rect)) continue;
                var el = new StoryNodeElement(node);
                el.style.left = rect.x;
                el.style.top = rect.y;
                el.style.width = rect.width;
                el.style.height = rect.height;
                el.Clicked += OnNodeClicked;
                // Mark sub-game entry points the player already visited (in-play path only).
                if (session.ReturnContext == ReturnContext.InPlay &&
                    node.Kind == KeyNodeKind.Choice &&
                    StoryRegenOrchestrator.IsPlayedThrough(session.Game, node.Step))
                {
                    el.SetPlayedThrough(true);
                }
                graphInner.Add(el);
                nodeElements[node] = el;
            }

            edgeLayer.SetGraph(edges, layout.NodeRects);
            navigation.SetContentSize(layout.CanvasSize);
        }

        private void OnNodeClicked(KeyNode node)
        {
            // The previous card is unhighlighted before the new one is highlighted, so at most one
            // card shows as selected.
            selectedElement?.SetSelected(false);
            if (nodeElements.TryGetValue(node, out var el))
            {
                el.SetSelected(true);
                selectedElement = el;
            }

            inspectorPane.Clear();
            switch (node.Kind)
            {
                // Choice nodes get the full inspector, with the same played-through test the card
                // uses and the regeneration callback. Kinds other than Start, Choice and Ending
                // leave the inspector empty.
                case KeyNodeKind.Choice:
                    bool playedThroughCache = session.ReturnContext == ReturnContext.InPlay &&
                                              StoryRegenOrchestrator.IsPlayedThrough(session.Game, node.Step);
                    var inspector = new ChoiceStepInspector(session, node, playedThroughCache, OnRegenerateRequested);
                    inspectorPane.Add(inspector.Root);
                    break;
                case KeyNodeKind.Start:
                case KeyNodeKind.Ending:
                    inspectorPane.Add(BasicStepInspector.Build(session, node));
                    break;
            }
        }

        private void ShowBriefInspector()
        {
            selectedElement?.SetSelected(false);
            selectedElement = null;
            inspectorPane.Clear();
            inspectorPane.Add(InspectorBuilder.BuildStoryBriefInspector(session));
        }

        private async UniTask OnRegenerateRequested(AIStep choiceStep)
        {
            bool changed = await StoryRegenOrchestrator.Run(session, choiceStep, modalHost);
            // The run is awaited, so the pane may have been detached in the meantime; a null panel
            // skips the rebuild.
            if (changed && Root.panel != null)
            {
                RebuildGraph();
            }
        }

        /// <summary>
        /// Undo or redo rebuilds everything, so any open inspector is closed.
        /// </summary>
        private void OnSessionRestored() => RebuildGraph();
    }
}
