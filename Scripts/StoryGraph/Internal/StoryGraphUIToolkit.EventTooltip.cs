/*
 * Turns a list of game events into a UI Toolkit tree for a tooltip: a bold header with the event
 * count, a divider, then one row per event. Build lays out each row as a right-aligned index, an
 * emoji and a column holding the spaced type name plus the fields AddEventFields picks for that
 * event type. AddField and AddDialogLine drop values that TextUtils.IsSet rejects, so an event
 * only lists what it carries. Every element uses PickingMode.Ignore, so the tooltip content never
 * receives pointer events.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using AILib;
using LanriNia;
using UnityEngine;
using UnityEngine.UIElements;
using PelnoRo.Core.AILib;

namespace StoryGraph.Internal
{
    internal static class EventTooltipBuilder
    {
        /// <summary>
        /// Base text sizes; other labels are offsets from these, such as the header at 12 and
        /// dialog lines at 9.
        /// </summary>
        private const float FontSize = 11f;
        private const float LabelFontSize = 10f;
        private const float FieldSpacing = 1f;

        private static readonly Color HeaderColor = new Color(0.94f, 0.86f, 0.55f);
        private static readonly Color TypeColor = new Color(0.65f, 0.55f, 0.90f);
        private static readonly Color FieldLabelColor = new Color(0.55f, 0.75f, 0.85f);
        private static readonly Color FieldValueColor = new Color(0.85f, 0.85f, 0.90f);
        private static readonly Color DialogColor = new Color(0.72f, 0.72f, 0.78f);
        /// <summary>
        /// White at 8% alpha, so dividers show as a faint line rather than a solid bar.
        /// </summary>
        private static readonly Color DividerColor = new Color(1f, 1f, 1f, 0.08f);
        private static readonly Color IndexColor = new Color(0.50f, 0.50f, 0.58f);

        /// <summary>
        /// Builds a new root on every call with nothing cached. An empty list yields only the
        /// header, reading "(0)", and one divider.
        /// </summary>
        internal static VisualElement Build(List<AIGameEvent> events, string header = "Events")
        {
            VisualElement root = new VisualElement();
            root.pickingMode = PickingMode.Ignore;

            Label headerLabel = new Label($"⚡ {header} ({events.Count})");
            headerLabel.pickingMode = PickingMode.Ignore;
            headerLabel.style.fontSize = FontSize + 1f;
            headerLabel.style.color = HeaderColor;
            headerLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
            headerLabel.style.marginBottom = 6;
            root.Add(headerLabel);

            root.Add(MakeDivider());

            for (int i = 0; i < events.Count; i++)
            {
                // Separators go only between entries, since the header already ends with a
                // divider; three events get two groups of spacer, divider, spacer.
                if (i > 0)
                {
                    root.Add(MakeSpacer(4f));
                    root.Add(MakeDivider());
                    root.Add(MakeSpacer(2f));
                }

                AIGameEvent evt = events[i];

                VisualElement entryRow = new VisualElement();
                entryRow.pickingMode = PickingMode.Ignore;
                entryRow.style.flexDirection = FlexDirection.Row;
                entryRow.style.alignItems = Align.FlexStart;

                // Numbered from 1. The 18 px minimum width and right alignment keep the emoji
                // column lined up for one- and two-digit indexes.
                Label indexLabel = new Label($"{i + 1}.");
                indexLabel.pickingMode = PickingMode.Ignore;
                indexLabel.style.fontSize = LabelFontSize + 1f;
                indexLabel.style.color = IndexColor;
                indexLabel.style.minWidth = 18f;
                indexLabel.style.unityTextAlign = TextAnchor.UpperRight;
                indexLabel.style.marginRight = 4f;
                entryRow.Add(indexLabel);

                // The icon is whatever StepNodeElement.EventTypeEmoji returns for this type; the
                // -1 top margin lifts it by one pixel.
                Label emojiLabel = new Label(StepNodeElement.EventTypeEmoji(evt.EventType));
                emojiLabel.pickingMode = PickingMode.Ignore;
                emojiLabel.style.fontSize = FontSize + 2f;
                emojiLabel.style.marginRight = 6;
                emojiLabel.style.marginTop = -1f;
                entryRow.Add(emojiLabel);

                VisualElement entryCol = new VisualElement();
                entryCol.pickingMode = PickingMode.Ignore;

                Label typeLabel = new Label(FormatEventTypeName(evt.EventType));
                typeLabel.pickingMode = PickingMode.Ignore;
                typeLabel.style.fontSize = LabelFontSize + 1f;
                typeLabel.style.color = TypeColor;
                typeLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                typeLabel.style.marginBottom = 2;
                entryCol.Add(typeLabel);

                AddEventFields(entryCol, evt);

                entryRow.Add(entryCol);
                root.Add(entryRow);
            }

            return root;
        }

        /// <summary>
        /// Fields come in a fixed order: Timing first, then those the event type's case reads, then
        /// Requires Branch when set. Members a case does not read are never shown, even if filled.
        /// </summary>
        private static void AddEventFields(VisualElement col, AIGameEvent evt)
        {
            AddField(col, "Timing", evt.Timing.ToString());

            switch (evt.EventType)
            {
                case AIGameEventType.MoveCharacter:
                    AddField(col, "Character", evt.Target);
                    // With no entrance object the row shows "door" instead of being dropped;
                    // Receiver and Approaches below fall back to "player" the same way.
                    AddField(col, "Via", evt.EntranceObject.IsSet() ? evt.EntranceObject.GetValue() : "door");
                    AddField(col, "Description", evt.Description, wrap: true);
                    break;

                case AIGameEventType.ShowCharacter:
                case AIGameEventType.HideCharacter:
                    AddField(col, "Character", evt.Target);
                    AddField(col, "Description", evt.Description, wrap: true);
                    break;

                case AIGameEventType.CharacterInteract:
                    AddField(col, "Performer", evt.Target);
                    AddField(col, "Receiver", evt.SecondaryTarget.IsSet() ? evt.SecondaryTarget.GetValue() : "player");
                    // A null InteractionType is shown as Message rather than omitted.
                    AddField(col, "Interaction", (evt.InteractionType ?? CharacterInteractionType.Message).ToString());
                    AddField(col, "Description", evt.Description, wrap: true);
                    // A null list makes the comparison false, so nothing is added. Before-lines
                    // are listed ahead of after-lines, each tagged "(before)" or "(after)".
                    if (evt.DialogLines?.Count > 0)
                    {
                        foreach (ScriptedDialogLine dl in evt.DialogLines)
                            AddDialogLine(col, dl.Speaker, $"(before) {dl.Line}");
                    }
                    if (evt.AfterDialogLines?.Count > 0)
                    {
                        foreach (ScriptedDialogLine dl in evt.AfterDialogLines)
                            AddDialogLine(col, dl.Speaker, $"(after) {dl.Line}");
                    }
                    break;

                case AIGameEventType.CharacterDialog:
                    AddField(col, "Initiator", evt.Target);
                    AddField(col, "Approaches", evt.SecondaryTarget.IsSet() ? evt.SecondaryTarget.GetValue() : "player");
                    // The Lines count row appears only when at least one line exists.
                    if (evt.DialogLines?.Count > 0)
                    {
                        AddField(col, "Lines", $"{evt.DialogLines.Count}");
                        foreach (ScriptedDialogLine dl in evt.DialogLines)
                            AddDialogLine(col, dl.Speaker, dl.Line);
                    }
                    break;

                case AIGameEventType.Soliloquy:
                    AddField(col, "Character", evt.Target);
                    AddField(col, "Line", evt.SoliloquyLine, wrap: true);
                    break;

                case AIGameEventType.NarrationPopup:
                    AddField(col, "Text", evt.NarrationText, wrap: true);
                    break;

                case AIGameEventType.NarratorSpeech:
                    AddField(col, "Description", evt.Description, wrap: true);
                    break;

                case AIGameEventType.AnimateCharacter:
                    AddField(col, "Character", evt.Target);
                    AddField(col, "Object", evt.TargetObject);
                    // A null InteractAnim shows as "-" instead of producing an empty value.
                    AddField(col, "Animation", evt.InteractAnim?.ToString() ?? "-");
                    AddField(col, "Line", evt.InteractLine, wrap: true);
                    AddField(col, "Description", evt.Description, wrap: true);
                    break;

                case AIGameEventType.ChangeObjectState:
                    AddField(col, "Object", evt.Target);
                    AddField(col, "New State", evt.StateDescription, wrap: true);
                    break;

                // These two types share a layout built on EffectType; FadeRoom and
                // FlashPuzzlePieces below use RoomEffectType and show no target.
                case AIGameEventType.FadeCharacter:
                case AIGameEventType.SpawnParticle:
                    AddField(col, "Target", evt.Target);
                    AddField(col, "Effect", evt.EffectType.ToString());
                    break;

                case AIGameEventType.FadeRoom:
                case AIGameEventType.FlashPuzzlePieces:
                    AddField(col, "Effect", evt.RoomEffectType.ToString());
                    break;

                // Any type not listed above falls back to Target and Description, with Description
                // left unwrapped here.
                default:
                    AddField(col, "Target", evt.Target);
                    AddField(col, "Description", evt.Description);
                    break;
            }

            if (TextUtils.IsSet(evt.RequiresBranch))
                AddField(col, "Requires Branch", evt.RequiresBranch);
        }

        /// <summary>
        /// Appends one "Label: value" row; a value TextUtils.IsSet rejects produces no row at all,
        /// which is how absent fields vanish from the tooltip.
        /// </summary>
        private static void AddField(VisualElement parent, string label, string value, bool wrap = false)
        {
            if (!TextUtils.IsSet(value))
                return;

            VisualElement row = new VisualElement();
            row.pickingMode = PickingMode.Ignore;
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.FlexStart;
            row.style.marginTop = FieldSpacing;

            Label keyLabel = new Label(label + ": ");
            keyLabel.pickingMode = PickingMode.Ignore;
            keyLabel.style.fontSize = LabelFontSize;
            keyLabel.style.color = FieldLabelColor;
            // Keeps the key from being squeezed when a long value fills the row.
            keyLabel.style.flexShrink = 0;
            row.Add(keyLabel);

            Label valueLabel = new Label(value);
            valueLabel.pickingMode = PickingMode.Ignore;
            valueLabel.style.fontSize = LabelFontSize;
            valueLabel.style.color = FieldValueColor;

            // Wrapped values break onto new lines within 220 px; unwrapped ones stay on a single
            // line.
            if (wrap)
            {
                valueLabel.style.whiteSpace = WhiteSpace.Normal;
                valueLabel.style.maxWidth = 220f;
            }

            row.Add(valueLabel);
            parent.Add(row);
        }

        /// <summary>
        /// Adds one indented, quoted dialog line. Only the line is checked; the speaker is used as
        /// given.
        /// </summary>
        private static void AddDialogLine(VisualElement parent, string speaker, string line)
        {
            if (!TextUtils.IsSet(line))
                return;

            // Lines over 60 characters are cut to 57 plus "...", so the shown text never exceeds
            // 60: a 75-character line shows its first 57 characters and the ellipsis, while a
            // 60-character one stays whole.
            string display = line.Length > 60 ? line.Substring(0, 57) + "..." : line;
            Label dlLabel = new Label($"  {speaker}: \"{display}\"");
            dlLabel.pickingMode = PickingMode.Ignore;
            dlLabel.style.fontSize = LabelFontSize - 1f;
            dlLabel.style.color = DialogColor;
            dlLabel.style.whiteSpace = WhiteSpace.Normal;
            dlLabel.style.maxWidth = 260f;
            dlLabel.style.marginTop = FieldSpacing;
            dlLabel.style.marginLeft = 4f;
            parent.Add(dlLabel);
        }

        private static string FormatEventTypeName(AIGameEventType type)
        {
            // Inserts a space wherever a lowercase letter is followed by an uppercase one, so
            // MoveCharacter becomes "Move Character".
            return Regex.Replace(type.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// A 1 px bar in DividerColor with 2 px above and 4 px below.
        /// </summary>
        private static VisualElement MakeDivider()
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style =
                {
                    height = 1,
                    backgroundColor = DividerColor,
                    marginTop = 2,
                    marginBottom = 4,
                }
            };
        }

        private static VisualElement MakeSpacer(float height)
        {
            return new VisualElement
            {
                pickingMode = PickingMode.Ignore,
                style = { height = height }
            };
        }
    }
}
