/*
 * Shows one story node as an absolutely positioned card whose CSS class and glyph follow the node
 * kind. It carries a title and a subtitle of at most 60 characters, both read from the node's
 * step. The parent sets position and size, and the card reports clicks through Clicked with its
 * node. Selection and played-through states are only class toggles for styling. Refresh rereads
 * both texts from the step without rebuilding the card.
 */
using System;
using UnityEngine.UIElements;

namespace GameEditor.Internal.Views.Story
{
    /// <summary>
    /// Clickable node card in the Story graph: kind glyph, title and a short subtitle.
    /// </summary>
    internal class StoryNodeElement : VisualElement
    {
        private const int SubtitleMaxLength = 60;

        public KeyNode Node { get; }

        public event Action<KeyNode> Clicked;

        private readonly Label glyphLabel;
        private readonly Label titleLabel;
        private readonly Label subtitleLabel;

        public StoryNodeElement(KeyNode node)
        {
            Node = node;
            AddToClassList("story-node");
            AddToClassList(KindClass(node.Kind));
            style.position = Position.Absolute;
            focusable = true;

            glyphLabel = new Label(KindGlyph(node.Kind));
            glyphLabel.AddToClassList("story-node__glyph");
            Add(glyphLabel);

            var text = new VisualElement();
            text.AddToClassList("story-node__text");
            Add(text);

            titleLabel = new Label(NodeTitle(node));
            titleLabel.AddToClassList("story-node__title");
            text.Add(titleLabel);

            subtitleLabel = new Label(NodeSubtitle(node));
            subtitleLabel.AddToClassList("story-node__subtitle");
            text.Add(subtitleLabel);

            // Each click raises Clicked with this card's node, which the pane uses to select it
            // and fill the inspector.
            RegisterCallback<ClickEvent>(_ => Clicked?.Invoke(Node));
        }

        public void SetSelected(bool selected)
        {
            EnableInClassList("story-node--selected", selected);
        }

        public void SetPlayedThrough(bool played)
        {
            EnableInClassList("story-node--played-through", played);
        }

        public void Refresh()
        {
            titleLabel.text = NodeTitle(Node);
            subtitleLabel.text = NodeSubtitle(Node);
        }

        private static string KindClass(KeyNodeKind kind)
        {
            return kind switch
            {
                KeyNodeKind.Start => "story-node--start",
                KeyNodeKind.Choice => "story-node--choice",
                KeyNodeKind.Ending => "story-node--ending",
                _ => "",
            };
        }

        private static string KindGlyph(KeyNodeKind kind)
        {
            return kind switch
            {
                KeyNodeKind.Start => "▶",
                KeyNodeKind.Choice => "◆",
                KeyNodeKind.Ending => "★",
                _ => "•",
            };
        }

        /// <summary>
        /// An ending title is used only for Ending nodes that have one set. Otherwise the step name
        /// is turned into a display name, and a null name gives an empty title.
        /// </summary>
        private static string NodeTitle(KeyNode n)
        {
            var ending = n.Step.Ending;
            if (n.Kind == KeyNodeKind.Ending && ending != null && TextUtils.IsSet(ending.EndingTitle))
            {
                return ending.EndingTitle;
            }
            var name = n.Step.Name;
            return (name != null ? StringUtils.IdToDisplayName(name) : null) ?? "";
        }

        /// <summary>
        /// For Choice nodes the prompt is used when set, else the conversation hint; null branches
        /// give an empty subtitle. For Ending nodes, an empty but non-null ending description is
        /// kept rather than falling back to the step description.
        /// </summary>
        private static string NodeSubtitle(KeyNode n)
        {
            switch (n.Kind)
            {
                case KeyNodeKind.Start:
                    return Truncate(n.Step.Description, SubtitleMaxLength);
                case KeyNodeKind.Choice:
                    var branches = n.Step.Branches;
                    bool hasPrompt = branches != null && TextUtils.IsSet(branches.ChoicePrompt);
                    return Truncate(hasPrompt ? branches.ChoicePrompt : branches?.ConversationHint, SubtitleMaxLength);
                case KeyNodeKind.Ending:
                    return Truncate(n.Step.Ending?.EndingDescription ?? n.Step.Description, SubtitleMaxLength);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Example with max 60: a 75-character string keeps its first 59 characters, has trailing
        /// whitespace trimmed and gets an ellipsis added, so it never exceeds 60. Unset input gives
        /// an empty string.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (!TextUtils.IsSet(s)) return "";
            if (s.Length > max) return s.Substring(0, max - 1).TrimEnd() + "…";
            return s;
        }
    }
}
