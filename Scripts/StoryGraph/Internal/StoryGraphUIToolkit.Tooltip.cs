/*
 * Shows one shared tooltip box for any registered element. Attach and AttachRich store text or a
 * content builder keyed by element and hook pointer enter and leave. On enter, EnsureContainer
 * finds or creates the box under the element's top ancestor; the box is then refilled, placed
 * beside the element, and a scheduled ClampToPanel pulls it inside the panel once layout has sized
 * it. All state is static, so one box serves every element under one top ancestor at a time.
 */
using System;
using System.Collections.Generic;
using PelnoRo.Core.AILib;
using UnityEngine;
using UnityEngine.UIElements;

namespace StoryGraph.Internal
{
    internal static class GraphTooltip
    {
        /// <summary>
        /// An element present in both maps shows rich content, because OnPointerEnter checks
        /// richBuilders first. Attaching again replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<VisualElement, string> plainTexts = new Dictionary<VisualElement, string>();
        private static readonly Dictionary<VisualElement, Func<VisualElement>> richBuilders = new Dictionary<VisualElement, Func<VisualElement>>();
        /// <summary>
        /// The live box and the ancestor it was added to; ClampToPanel measures against
        /// tooltipParent.
        /// </summary>
        private static VisualElement tooltipContainer;
        private static VisualElement tooltipParent;

        public static void Attach(VisualElement element, string text)
        {
            if (element == null || !TextUtils.IsSet(text)) return;
            plainTexts[element] = text;
            // Position picking lets the element receive pointer enter and leave events even if it
            // was set to Ignore earlier.
            element.pickingMode = PickingMode.Position;
            element.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            element.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        public static void AttachRich(VisualElement element, Func<VisualElement> contentBuilder)
        {
            if (element == null || contentBuilder == null) return;
            richBuilders[element] = contentBuilder;
            element.pickingMode = PickingMode.Position;
            element.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            element.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        }

        private static void OnPointerEnter(PointerEnterEvent evt)
        {
            if (evt.currentTarget is not VisualElement target)
                return;

            VisualElement container = EnsureContainer(target);
            container.Clear();

            // The builder runs on every hover, so rich content reflects current data. An element
            // with no entry leaves the box emptied without changing its display.
            if (richBuilders.TryGetValue(target, out Func<VisualElement> builder))
                container.Add(builder());
            else if (plainTexts.TryGetValue(target, out string plainText))
                container.Add(MakePlainLabel(plainText));
            else
                return;

            container.style.display = DisplayStyle.Flex;
            container.BringToFront();

            // Starts 6 px to the right of the element's world bounds, with top edges aligned.
            Rect worldBound = target.worldBound;
            container.style.left = worldBound.xMax + 6;
            container.style.top = worldBound.yMin;

            // Clamping is deferred because the box's resolved size is known only after layout runs
            // on the new content.
            container.schedule.Execute(() => ClampToPanel(container));
        }

        /// <summary>
        /// Hides the box on any leave, without checking which element left.
        /// </summary>
        private static void OnPointerLeave(PointerLeaveEvent evt)
        {
            if (tooltipContainer != null)
                tooltipContainer.style.display = DisplayStyle.None;
        }

        private static Label MakePlainLabel(string text)
        {
            return new Label(text)
            {
                style =
                {
                    fontSize = 11,
                    color = new Color(0.90f, 0.90f, 0.96f),
                    whiteSpace = WhiteSpace.Normal,
                },
                pickingMode = PickingMode.Ignore,
            };
        }

        private static VisualElement EnsureContainer(VisualElement reference)
        {
            VisualElement panel = reference;
            // Climbs to the ancestor just below the root: for root, A, B, target the loop stops at
            // A. An element with no parent uses itself.
            while (panel.parent != null && panel.parent.parent != null)
                panel = panel.parent;

            // Reused while hovering under the same top ancestor; a different ancestor gets a fresh
            // box and the old one is removed from its tree.
            if (tooltipContainer != null && tooltipParent == panel)
                return tooltipContainer;

            tooltipContainer?.RemoveFromHierarchy();

            tooltipContainer = new VisualElement();
            tooltipParent = panel;

            tooltipContainer.pickingMode = PickingMode.Ignore;
            tooltipContainer.style.display = DisplayStyle.None;
            tooltipContainer.style.position = Position.Absolute;
            tooltipContainer.style.backgroundColor = new Color(0.078f, 0.078f, 0.125f);
            tooltipContainer.style.borderTopLeftRadius = tooltipContainer.style.borderTopRightRadius =
                tooltipContainer.style.borderBottomLeftRadius = tooltipContainer.style.borderBottomRightRadius = 6;
            tooltipContainer.style.borderTopWidth = tooltipContainer.style.borderBottomWidth =
                tooltipContainer.style.borderLeftWidth = tooltipContainer.style.borderRightWidth = 1;
            tooltipContainer.style.borderTopColor = tooltipContainer.style.borderBottomColor =
                tooltipContainer.style.borderLeftColor = tooltipContainer.style.borderRightColor =
                    new Color(0.51f, 0.39f, 0.78f, 0.5f);
            tooltipContainer.style.paddingTop = 8;
            tooltipContainer.style.paddingBottom = 10;
            tooltipContainer.style.paddingLeft = 12;
            tooltipContainer.style.paddingRight = 12;
            tooltipContainer.style.maxWidth = 340;

            panel.Add(tooltipContainer);
            return tooltipContainer;
        }

        private static void ClampToPanel(VisualElement container)
        {
            // Does nothing if the pointer left before this ran or layout has not yet given the box
            // a size.
            if (container.style.display == DisplayStyle.None)
                return;

            VisualElement panel = tooltipParent;
            float panelW = panel.resolvedStyle.width;
            float panelH = panel.resolvedStyle.height;
            float ownW = container.resolvedStyle.width;
            float ownH = container.resolvedStyle.height;

            if (ownW <= 0 || ownH <= 0)
                return;

            float left = container.resolvedStyle.left;
            float top = container.resolvedStyle.top;

            // Keeps an 8 px margin from each panel edge. With a panel width of 800, a box width of
            // 300 and a left of 600, 900 exceeds 792, so left becomes 492. The left and top checks
            // run last, so a box larger than the panel is pinned at 8, 8.
            if (left + ownW > panelW - 8f)
                left = panelW - ownW - 8f;
            if (top + ownH > panelH - 8f)
                top = panelH - ownH - 8f;
            if (left < 8f) left = 8f;
            if (top < 8f) top = 8f;

            container.style.left = left;
            container.style.top = top;
        }
    }
}
