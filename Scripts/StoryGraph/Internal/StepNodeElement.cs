/*
 * Draws one AIStep as a draggable card in a UI Toolkit story graph. The constructor builds
 * everything from the step once: a header with a status dot, the 1-based number and the formatted
 * name, then an optional rich-text detail label, badges and corner icons. Only ApplyStatus can be
 * called again later, to restyle the card's status. A left press captures the pointer. Movement
 * past the threshold repositions the node and raises Dragged. A release with no drag counts as a
 * tap and raises Clicked, or RightClicked when it follows another tap quickly. Listeners always
 * receive the raw StepName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using AILib;

namespace StoryGraph.Internal
{
    internal class StepNodeElement : VisualElement
    {
        /// <summary>
        /// These values go inside rich-text color tags built by TintCharacter and TintItem, so they
        /// must stay in a form Unity's rich text accepts; StripRichText removes the tags again for
        /// tooltips.
        /// </summary>
        const string CharacterColor = "#F0DC8C"; // warm gold
        const string ItemColor = "#82B9F0";       // light blue

        readonly Label numberLabel;
        readonly Label nameLabel;
        readonly VisualElement statusDot;
        readonly VisualElement card;

        // Drag state
        bool isDragging;
        Vector2 dragStartPointer;
        Vector2 dragStartPos;
        /// <summary>
        /// The pointer's distance from the press point is compared against this, so small jitter
        /// during a tap does not count as a drag.
        /// </summary>
        const float DragThreshold = 4f; // pixels before drag starts
        /// <summary>
        /// Once set it stays true until the next press, even if the pointer moves back inside the
        /// threshold. OnPointerUp uses it to tell a drag from a tap.
        /// </summary>
        bool dragThresholdMet;

        // Double-tap detection
        float lastTapTime;
        /// <summary>
        /// Tap times come from Time.unscaledTime, in seconds, so time scaling does not affect them.
        /// </summary>
        const float DoubleTapWindow = 0.4f;

        /// <summary>
        /// Holds the unformatted step name, which identifies the node in every event.
        /// </summary>
        public string StepName { get; }
        public event Action<string> Clicked;
        public event Action<string, Vector2> RightClicked;
        public event Action Dragged;

        public StepNodeElement(AIStep step, int index, int row)
        {
            StepName = step.Name;
            // Absolute positioning lets OnPointerMove move the node by writing style.left and
            // style.top directly.
            pickingMode = PickingMode.Position;
            style.position = Position.Absolute;
            AddToClassList("sg-node-wrapper");

            // Outer card
            card = new VisualElement();
            card.AddToClassList("sg-node");
            Add(card);

            // Header: status dot + number + name
            var header = new VisualElement();
            header.AddToClassList("sg-node-header");
            statusDot = new VisualElement();
            statusDot.AddToClassList("sg-status-dot");
            header.Add(statusDot);
            numberLabel = new Label($"#{index + 1}");
            numberLabel.AddToClassList("sg-node-number");
            header.Add(numberLabel);
            // FormatName turns underscored names into spaced title case, for example "open_door"
            // becomes "Open Door".
            nameLabel = new Label(FormatName(step.Name));
            nameLabel.AddToClassList("sg-node-name");
            header.Add(nameLabel);
            card.Add(header);

            // Verb detail text
            string detailText = BuildDetailText(step);
            if (detailText.Length > 0)
            {
                var detail = new Label(detailText);
                // Rich text must be on so the color tags from BuildDetailText render instead of
                // showing as raw text.
                detail.enableRichText = true;
                detail.AddToClassList("sg-node-detail");
                card.Add(detail);
            }

            // Final step / ending badge
            if (step.IsFinalStep || step.Ending != null)
            {
                // An ending's title takes precedence. "FINAL" shows when only IsFinalStep is set,
                // or when the ending has no title.
                var badge = new Label(step.Ending?.EndingTitle ?? "FINAL");
                badge.AddToClassList("sg-ending-badge");
                card.Add(badge);
            }

            // Branch badge
            if (step.Branches?.Options?.Count > 0)
            {
                // Any branch type other than Explicit is labelled "Conv"; for example, an explicit
                // branch with 3 options shows "BRANCH (Choice, 3)".
                var typeLabel = step.Branches.Type == BranchType.Explicit ? "Choice" : "Conv";
                var badge = new Label($"BRANCH ({typeLabel}, {step.Branches.Options.Count})");
                badge.AddToClassList("sg-branch-badge");
                card.Add(badge);
            }

            // Implicit badge
            if (step.IsImplicit)
            {
                var badge = new Label("IMPLICIT");
                badge.AddToClassList("sg-manual-badge");
                card.Add(badge);
            }

            // Phase badge
            if (TextUtils.IsSet(step.PhaseName))
            {
                var badge = new Label($"P{step.PhaseIndex}: {FormatName(step.PhaseName)}");
                badge.AddToClassList("sg-phase-badge");
                card.Add(badge);
            }

            // Corner icons for events and branches
            AddCornerIcons(step);

            // This runs after the header is built because ApplyStatus colors statusDot.
            ApplyStatus(step);

            // Build tooltip text: include step name + detail info
            string tooltipText = FormatName(step.Name);
            if (detailText.Length > 0)
            {
                // The tooltip is plain text, so the color tags are stripped from the detail lines
                // first.
                tooltipText += "\n" + StripRichText(detailText);
            }
            GraphTooltip.Attach(card, tooltipText);

            // Register pointer events on the card
            card.RegisterCallback<PointerDownEvent>(OnPointerDown);
            card.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            card.RegisterCallback<PointerUpEvent>(OnPointerUp);
        }

        void OnPointerDown(PointerDownEvent e)
        {
            // A right press is handled at once and sets no drag state, so the matching release
            // returns early in OnPointerUp.
            if (e.button == 1) // Right click
            {
                RightClicked?.Invoke(StepName, e.position);
                e.StopPropagation();
                return;
            }
            if (e.button != 0) return;

            isDragging = true;
            dragThresholdMet = false;
            dragStartPointer = e.position;
            // The start position is read from this wrapper's resolved layout, because the wrapper,
            // not the card, is the element that moves.
            dragStartPos = new Vector2(resolvedStyle.left, resolvedStyle.top);
            // Capture keeps move and up events coming to the card even when the pointer leaves it
            // during a fast drag.
            card.CapturePointer(e.pointerId);
            e.StopPropagation();
        }

        void OnPointerMove(PointerMoveEvent e)
        {
            if (!isDragging || !card.HasPointerCapture(e.pointerId)) return;

            Vector2 delta = (Vector2)e.position - dragStartPointer;
            // For example, a delta of (3,2) has a magnitude of about 3.6 and is ignored, while
            // (3,3) is about 4.24 and starts the drag. The node then follows the full delta from
            // the press point, so it jumps past the threshold distance at once.
            if (!dragThresholdMet && delta.magnitude < DragThreshold) return;
            dragThresholdMet = true;

            style.left = dragStartPos.x + delta.x;
            style.top = dragStartPos.y + delta.y;

            // Tell parent to redraw lines
            schedule.Execute(() => Dragged?.Invoke());
        }

        void OnPointerUp(PointerUpEvent e)
        {
            if (!isDragging) return;
            isDragging = false;
            card.ReleasePointer(e.pointerId);

            // A release that never crossed the threshold counts as a tap, whatever the press
            // duration.
            if (!dragThresholdMet)
            {
                // Double-tap detection for mobile right-click
                float now = Time.unscaledTime;
                // For example, taps at 10.0 s and 10.3 s differ by 0.3, under 0.4, so the second
                // raises RightClicked; the first already raised Clicked. Resetting to 0 makes a
                // third tap at 10.5 s a fresh single Clicked.
                if (now - lastTapTime < DoubleTapWindow)
                {
                    lastTapTime = 0f;
                    RightClicked?.Invoke(StepName, e.position);
                }
                else
                {
                    lastTapTime = now;
                    Clicked?.Invoke(StepName);
                }
            }
            else
            {
                // A final notice after release lets listeners use the node's last position.
                Dragged?.Invoke();
            }

            e.StopPropagation();
        }

        void AddCornerIcons(AIStep step)
        {
            // Top-left: branch icon
            if (step.Branches?.Options?.Count > 0)
            {
                string branchIcon = step.Branches.Type == BranchType.Explicit ? "🔀" : "💬";
                AddIcon(branchIcon, "sg-icon-tl");
            }

            // Bottom-right: aggregated event icons
            AddEventIcons(step.Events, "sg-icon-br");
        }

        void AddEventIcons(List<AIGameEvent> events, string positionClass)
        {
            // Events of type None are dropped. A null list gives null here, and then no icon is
            // added.
            var filtered = events?.Where(e => e.EventType != AIGameEventType.None).ToList();
            if (filtered == null || filtered.Count == 0) return;

            // Each event type shows one emoji, in first-seen order. The lazily built tooltip still
            // receives the full filtered list, duplicates included.
            var distinct = filtered.Select(e => e.EventType).Distinct();
            string emojis = string.Join("", distinct.Select(EventTypeEmoji));

            var label = new Label(emojis);
            label.AddToClassList("sg-icon");
            label.AddToClassList(positionClass);

            GraphTooltip.AttachRich(label, () => EventTooltipBuilder.Build(filtered, "Events"));
            card.Add(label);
        }

        void AddIcon(string emoji, string positionClass)
        {
            var icon = new Label(emoji);
            icon.AddToClassList("sg-icon");
            icon.AddToClassList(positionClass);
            card.Add(icon);
        }

        /// <summary>
        /// Any type not listed here falls back to the lightning emoji.
        /// </summary>
        internal static string EventTypeEmoji(AIGameEventType type) => type switch
        {
            AIGameEventType.StoryTeller => "🎬",
            AIGameEventType.GenerateScript => "📜",
            AIGameEventType.Navigation => "🚪",
            AIGameEventType.MovingObject => "🚶",
            AIGameEventType.KillObject => "💀",
            AIGameEventType.Dialog => "💬",
            AIGameEventType.SimpleDialog => "💭",
            AIGameEventType.BotTasksInteraction => "🤝",
            AIGameEventType.ResultNotification => "✨",
            AIGameEventType.Exception => "❌",
            AIGameEventType.NavigateToScene => "🌊",
            AIGameEventType.StopSpawnEnemies => "🚫",
            AIGameEventType.SpawnEnemies => "🔧",
            AIGameEventType.DialogReroll => "🔄",
            _ => "⚡"
        };

        /// <summary>
        /// The status classes are cleared on both the card and the wrapper and then set again, so
        /// repeated calls never stack classes. Complete takes precedence over Open, and anything
        /// else counts as locked. A call that omits isUnchosen also clears the unchosen class; when
        /// given, it is added alongside one of the three states.
        /// </summary>
        public void ApplyStatus(AIStep step, bool isUnchosen = false)
        {
            // Clear all status classes
            card.RemoveFromClassList("sg-node--complete");
            card.RemoveFromClassList("sg-node--open");
            card.RemoveFromClassList("sg-node--locked");
            card.RemoveFromClassList("sg-node--unchosen");
            RemoveFromClassList("sg-node--complete");
            RemoveFromClassList("sg-node--open");
            RemoveFromClassList("sg-node--locked");
            RemoveFromClassList("sg-node--unchosen");

            if (isUnchosen)
            {
                card.AddToClassList("sg-node--unchosen");
                AddToClassList("sg-node--unchosen");
            }

            if (step.Complete)
            {
                card.AddToClassList("sg-node--complete");
                AddToClassList("sg-node--complete");
                statusDot.style.backgroundColor = new Color(0.55f, 0.55f, 0.61f);
            }
            else if (step.Open)
            {
                card.AddToClassList("sg-node--open");
                AddToClassList("sg-node--open");
                statusDot.style.backgroundColor = ColorUtils.StatusSuccess;
            }
            else
            {
                card.AddToClassList("sg-node--locked");
                AddToClassList("sg-node--locked");
                statusDot.style.backgroundColor = ColorUtils.StatusWarning;
            }
        }

        /// <summary>
        /// Builds up to four lines joined by "\n": the verb line, Receive, Consume and Need. A
        /// separator is added only when text already exists, and an empty result means the
        /// constructor adds no detail label.
        /// </summary>
        static string BuildDetailText(AIStep step)
        {
            var sb = new StringBuilder();

            // Verb line with colored inline mentions
            if (step.Verb != null)
            {
                string verbName = step.Verb.VerbName;
                string target = step.Verb.GetTarget();
                string character = step.Verb.GetCharacter();
                // Only requirements of type InInventory are listed; Item1 holds the item name.
                var itemsRequired = step.Verb.ObjectsRequired
                    .Where(r => r.Item2 == ItemRequirementType.InInventory)
                    .Select(r => r.Item1)
                    .ToList();

                // The cases are checked in order: talk-to with a character, then items with a
                // target, then items with a character, then the bare verb. Only this first case
                // formats names; the others tint them as they are.
                if (step.Verb is TalkToVerb && TextUtils.IsSet(character))
                {
                    sb.Append($"talk to {TintCharacter(FormatName(character))}");
                    if (itemsRequired?.Count > 0)
                        sb.Append($". With item {string.Join(", ", itemsRequired.Select(i => TintItem(FormatName(i))))}");
                }
                else if (itemsRequired?.Count > 0 && TextUtils.IsSet(target))
                {
                    // For example, verb "use", items ["key"] and target "door" give "use key on
                    // door", with both nouns wrapped in ItemColor tags.
                    sb.Append($"{verbName} {TintItems(itemsRequired)} on {TintItem(target)}");
                }
                else if (itemsRequired?.Count > 0 && TextUtils.IsSet(character))
                {
                    sb.Append($"{verbName} {TintItems(itemsRequired)} to {TintCharacter(character)}");
                }
                else
                {
                    // In the fallback, a target wins over a character when both are set.
                    sb.Append(verbName);
                    if (TextUtils.IsSet(target)) sb.Append($" {TintItem(target)}");
                    else if (TextUtils.IsSet(character)) sb.Append($" {TintCharacter(character)}");
                }
            }

            // Items receive/consume
            var receive = step.ReceiveItems.ToList();
            var consume = step.ConsumeItems.ToList();
            if (receive?.Count > 0)
            {
                if (sb.Length > 0) sb.Append("\n");
                sb.Append($"Receive: {TintItems(receive)}");
            }
            if (consume?.Count > 0)
            {
                if (sb.Length > 0) sb.Append("\n");
                sb.Append($"Consume: {TintItems(consume)}");
            }

            // Talk result
            if (step.Verb is TalkToVerb ttv && TextUtils.IsSet(ttv.RequiredResultToSucceedTheStep))
            {
                // The required talk result is shown as is, with no tint or formatting.
                if (sb.Length > 0) sb.Append("\n");
                sb.Append($"Need: {ttv.RequiredResultToSucceedTheStep}");
            }

            return sb.ToString();
        }

        static string TintItem(string name) => $"<color={ItemColor}>{name}</color>";
        static string TintCharacter(string name) => $"<color={CharacterColor}>{name}</color>";
        static string TintItems(List<string> items) => string.Join(", ",
            items.Select(TintItem));

        /// <summary>Strips Unity rich text tags for plain-text tooltips.</summary>
        static string StripRichText(string text) =>
            System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]+>", "");

        /// <summary>
        /// Splits on underscores and capitalizes the first letter of each piece, leaving the rest
        /// unchanged. Empty pieces stay empty, so "old__key" becomes "Old  Key" with a double
        /// space.
        /// </summary>
        public static string FormatName(string name)
        {
            return string.Join(" ", name.Split('_').Select(w =>
                w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w));
        }
    }
}
