/*
 * Builds the bonus cards for an inspiration: one card for each character named by a Character
 * entry or shown in a picture, then always one location card. A card shows either an
 * existing-picture chip, which opens the context popup with remove and replace actions, or an add
 * button; character cards also show a voice label or an add-voice button. Every action only
 * forwards to the media callbacks and never changes the inspiration here. Populate discards and
 * rebuilds every card, and names and states are captured at build time, so it must run again after
 * a callback changes the inspiration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using UnityEngine.UIElements;

namespace InspirationBar.UIToolkit.Internal
{
    /// <summary>
    /// The bonus cards under the checklist: one per character (picture and voice) and one for the
    /// location (picture). Each shows the score multiplier it earns and offers add, or replace and
    /// remove through the context popup, via the media callbacks.
    /// </summary>
    internal class InspirationBonusCardsView
    {
        public const string CardClass = "bonus-card";
        public const string EarnedClass = "bonus-earned";

        private readonly VisualElement container;
        private readonly ImageContextPopup contextPopup;

        public InspirationBonusCardsView(VisualElement container, ImageContextPopup contextPopup)
        {
            this.container = container;
            this.contextPopup = contextPopup;
        }

        public void Populate(Inspiration inspiration, IInspirationMediaCallbacks callbacks)
        {
            // Without a container or an inspiration the old cards stay as they are.
            if (container == null || inspiration == null) return;
            // The popup may be open for a chip that Clear is about to remove.
            contextPopup?.Dismiss();
            container.Clear();

            foreach (var name in CharacterNames(inspiration))
                container.Add(BuildCharacterCard(inspiration, name, callbacks));
            container.Add(BuildLocationCard(inspiration, callbacks));
        }

        /// <summary>
        /// Names from Character entries come before names found on pictures, and blank names are
        /// skipped. A name in both lists, in any casing, yields a single card.
        /// </summary>
        private static IEnumerable<string> CharacterNames(Inspiration inspiration) =>
            inspiration.InspirationEntries
                .Where(e => e.Category == InspirationCategory.Character && !string.IsNullOrWhiteSpace(e.CharacterName))
                .Select(e => e.CharacterName)
                .Concat(inspiration.GetAllCharacterNamesWithPictures().Where(n => !string.IsNullOrWhiteSpace(n)))
                .Distinct(StringComparer.OrdinalIgnoreCase);

        private VisualElement BuildCharacterCard(Inspiration inspiration, string characterName, IInspirationMediaCallbacks callbacks)
        {
            var card = NewCard("character-card-" + characterName, characterName);

            // The first picture listing this character among its People, compared ignoring case,
            // is the one the card offers for removal or replacement.
            var picture = inspiration.InspirationImages.FirstOrDefault(i =>
                i.People != null && i.People.Any(p => string.Equals(p.CharacterName, characterName, StringComparison.OrdinalIgnoreCase)));
            if (picture != null)
            {
                card.Add(ExistingPicture(picture.Name, $"Picture ×{InspirationScore.CharacterImageMultiplier}",
                    () => callbacks?.RemoveCharacterImage(characterName, picture.Name),
                    () => callbacks?.ReplaceCharacterPicture(characterName, picture.Name)));
            }
            else
            {
                card.Add(ActionButton("add-picture", $"Add Picture ×{InspirationScore.CharacterImageMultiplier}",
                    () => callbacks?.AddCharacterPicture(characterName)));
            }

            bool hasVoice = inspiration.CharacterHasVoice(characterName);
            if (hasVoice)
                card.Add(new Label($"Voice ×{InspirationScore.CharacterVoiceMultiplier}") { name = "voice-added" });
            else
                card.Add(ActionButton("add-voice", $"Add Voice ×{InspirationScore.CharacterVoiceMultiplier}",
                    () => callbacks?.AddCharacterVoice(characterName)));

            // A card counts as earned as soon as either bonus, picture or voice, is present.
            card.EnableInClassList(EarnedClass, picture != null || hasVoice);
            return card;
        }

        private VisualElement BuildLocationCard(Inspiration inspiration, IInspirationMediaCallbacks callbacks)
        {
            // Only the first Location entry names the card; with none, the title reads Location
            // and the card is still built.
            var location = inspiration.InspirationEntries.FirstOrDefault(e => e.Category == InspirationCategory.Location);
            var card = NewCard("location-card", location?.LocationName ?? "Location");

            // Any image flagged as containing locations counts, whichever location it shows.
            var picture = inspiration.InspirationImages.FirstOrDefault(i => i.ContainsLocations);
            if (picture != null)
            {
                card.Add(ExistingPicture(picture.Name, $"Picture ×{InspirationScore.LocationImageMultiplier}",
                    () => callbacks?.RemoveLocationImage(picture.Name),
                    () => callbacks?.ReplaceLocationPicture(picture.Name)));
            }
            else
            {
                card.Add(ActionButton("add-picture", $"Add Picture ×{InspirationScore.LocationImageMultiplier}",
                    () => callbacks?.AddLocationPicture()));
            }
            card.EnableInClassList(EarnedClass, picture != null);
            return card;
        }

        private static VisualElement NewCard(string name, string title)
        {
            var card = new VisualElement { name = name };
            card.AddToClassList(CardClass);
            card.Add(new Label(title) { name = "card-title" });
            return card;
        }

        private static Button ActionButton(string name, string text, Action onClick) =>
            new Button(onClick) { name = name, text = text };

        private VisualElement ExistingPicture(string imageName, string text, Action onRemove, Action onReplace)
        {
            // The chip is a button with no click action of its own; its only behaviour is the
            // ClickEvent handler below.
            var chip = new Button { name = "picture-" + imageName, text = text };
            // The click stops here: the popup closes on clicks that reach the root.
            chip.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                contextPopup?.Show(chip, onRemove, onReplace);
            });
            return chip;
        }
    }
}
