/*
 * Fills the checklist of an inspiration card category by category, using whichever containers,
 * score labels and emoji labels were handed in. For each category it writes the formatted progress
 * and joins the entries' emojis into one label. It also toggles the complete and empty classes on
 * the container and swaps its item rows for freshly built ones. Populate can run again at any
 * time, because rows are found again by ItemClass.
 */
using System.Collections.Generic;
using System.Linq;
using AILib;
using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// The per-category checklist of the inspiration card: each category's progress, its emojis and
    /// one row per inspiration entry. Any of the elements may be missing and is then skipped.
    /// </summary>
    internal class InspirationChecklistView
    {
        public const string ItemClass = "inspiration-item";
        public const string CompleteClass = "category-complete";
        public const string EmptyClass = "category-empty";

        private readonly Dictionary<InspirationCategory, VisualElement> containers;
        private readonly Dictionary<InspirationCategory, Label> scores;
        private readonly Dictionary<InspirationCategory, Label> emojis;
        private readonly VisualTreeAsset itemTemplate;

        public InspirationChecklistView(Dictionary<InspirationCategory, VisualElement> containers,
                                        Dictionary<InspirationCategory, Label> scores,
                                        Dictionary<InspirationCategory, Label> emojis,
                                        VisualTreeAsset itemTemplate)
        {
            // Null dictionaries become empty ones, so Populate needs no null checks on them.
            this.containers = containers ?? new Dictionary<InspirationCategory, VisualElement>();
            this.scores = scores ?? new Dictionary<InspirationCategory, Label>();
            this.emojis = emojis ?? new Dictionary<InspirationCategory, Label>();
            this.itemTemplate = itemTemplate;
        }

        public void Populate(Inspiration inspiration)
        {
            if (inspiration == null) return;
            // The categories are all keys of the three dictionaries, so a category that has only a
            // score label is still updated.
            foreach (var category in containers.Keys.Union(scores.Keys).Union(emojis.Keys).ToList())
            {
                var entries = inspiration.InspirationEntries.Where(e => e.Category == category).ToList();
                float progress = inspiration.Progress(category);

                if (scores.TryGetValue(category, out var score) && score != null)
                    score.text = InspirationDisplayUtils.FormatProgress(progress);

                // Entries without emojis add nothing; the rest are joined with no separator.
                if (emojis.TryGetValue(category, out var emoji) && emoji != null)
                    emoji.text = string.Concat(entries.Select(e => e.Emojis).Where(s => !string.IsNullOrEmpty(s)));

                if (containers.TryGetValue(category, out var container) && container != null)
                {
                    // Progress is compared against 100, so a category reads complete at 100 or
                    // more.
                    container.EnableInClassList(CompleteClass, progress >= 100f);
                    container.EnableInClassList(EmptyClass, entries.Count == 0);
                    // Only rows this view added are replaced; the container's own children stay.
                    container.Query<VisualElement>(className: ItemClass).ToList().ForEach(e => e.RemoveFromHierarchy());
                    foreach (var entry in entries)
                        container.Add(BuildItem(entry));
                }
            }
        }

        private VisualElement BuildItem(InspirationEntry entry)
        {
            // The summary is shown when it is not empty, otherwise the full inspiration text.
            string text = string.IsNullOrEmpty(entry.InspirationSummary) ? entry.Inspiration : entry.InspirationSummary;
            VisualElement item;
            if (itemTemplate != null)
            {
                // Both named labels are optional in the template; a missing one is simply not
                // filled.
                item = itemTemplate.Instantiate();
                var textLabel = item.Q<Label>("item-text");
                if (textLabel != null) textLabel.text = text;
                var emojiLabel = item.Q<Label>("item-emoji");
                if (emojiLabel != null)
                {
                    InspirationDisplayUtils.EnableEmojiFallback(emojiLabel);
                    emojiLabel.text = entry.Emojis ?? string.Empty;
                }
            }
            else
            {
                // Without a template each row is a single label of the text, prefixed by the
                // emojis and a space when there are any.
                item = new Label(string.IsNullOrEmpty(entry.Emojis) ? text : $"{entry.Emojis} {text}");
            }
            // This class is what the next Populate queries to remove the row, so rows built any
            // other way would stay.
            item.AddToClassList(ItemClass);
            item.name = "item-" + entry.Id;
            return item;
        }
    }
}
