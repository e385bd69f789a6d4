/*
 * Shows a popup listing a game's endings as a grid of cards, one card per ending in the order
 * returned by EndingUtils.GetOrderedEndings. Show clones the template, stretches it over the root,
 * defers the entrance animation and fills the grid, then wires the backdrop and close button to
 * play the close sound and call Close. Whether a card is unlocked and which badge it gets come
 * from two index-keyed callbacks. ShowForCurrentGame supplies these from each ending's completion
 * flag and the sprite restyler, and ShowForGame supplies them from an explicit index set and
 * sprite array. Only one popup exists at a time, tracked in currentPopup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.EndingsGallery
{
    // Owns the discoverable-endings popup.
    public class EndingsGalleryController
    {
        private readonly VisualElement           root;
        private readonly VisualTreeAsset         template;
        /// <summary>
        /// Null whenever no popup is shown; Close relies on this to do nothing when called twice.
        /// </summary>
        private          VisualElement           currentPopup;

        public EndingsGalleryController(VisualElement root, VisualTreeAsset template)
        {
            this.root     = root;
            this.template = template;
        }

        public void Show(AIGameDefinition gameDef,
                         Func<int, bool> reachedPredicate,
                         Func<int, Sprite> badgeProvider)
        {
            // Closing first means a repeated Show replaces the existing popup instead of stacking
            // a second one on top of it.
            Close();

            currentPopup = template.CloneTree();
            ButtonFXUtil.RegisterAll(currentPopup, null);

            currentPopup.style.position = Position.Absolute;
            // With absolute positioning and all four offsets at 0, the popup covers the whole
            // root, so the backdrop receives clicks anywhere outside the content.
            currentPopup.style.left     = currentPopup.style.right  =
            currentPopup.style.top      = currentPopup.style.bottom = 0;

            root.Add(currentPopup);
            // The entrance runs on a later scheduler tick, after the popup has been added to the
            // root.
            currentPopup.schedule.Execute(() =>
                UIToolkitModalEntrance.Play(currentPopup));

            // This must run after currentPopup is assigned, because BuildGrid looks up the grid
            // inside it.
            BuildGrid(gameDef, reachedPredicate, badgeProvider);

            currentPopup.Q<VisualElement>("backdrop")
                .RegisterCallback<ClickEvent>(_ => { PlayCloseSound(); Close(); });

            currentPopup.Q<VisualElement>("close-btn")
                .RegisterCallback<ClickEvent>(_ => { PlayCloseSound(); Close(); });
        }

        public void Close()
        {
            if (currentPopup == null) return;
            // Cancels the entrance started in Show before the element is detached.
            UIToolkitModalEntrance.Cancel(currentPopup);
            currentPopup.RemoveFromHierarchy();
            currentPopup    = null;
        }

        // ---------------------------------------------------------------- grid

        private void BuildGrid(AIGameDefinition gameDef,
                               Func<int, bool> reachedPredicate,
                               Func<int, Sprite> badgeProvider)
        {
            var grid = currentPopup.Q<VisualElement>("endings-grid");
            // Emptied so that the grid holds only the generated cards.
            grid.Clear();

            var endings = EndingUtils.GetOrderedEndings(gameDef);
            for (int i = 0; i < endings.Count; i++)
            {
                var step        = endings[i];
                // The index i is the position in the ordered list, so both callbacks must use that
                // same ordering.
                bool reached    = reachedPredicate(i);
                // Locked cards get a null title and a null badge, and badgeProvider is never
                // called for them.
                grid.Add(BuildCard(reached,
                    reached ? step.Ending?.EndingTitle : null,
                    reached ? badgeProvider(i) : null));
            }
        }
        private static VisualElement BuildCard(bool reached, string title, Sprite badge)
        {
            var card = new VisualElement();
            card.AddToClassList("ending-card");
            if (!reached) card.AddToClassList("ending-card--locked");

            var badgeEl = new VisualElement();
            badgeEl.AddToClassList("ending-card__badge");
            if (badge != null)
                badgeEl.style.backgroundImage = new StyleBackground(badge);
            card.Add(badgeEl);

            // Shows "???" for locked cards and also for reached cards with no title, for example
            // when step.Ending is null.
            var label = new Label(reached && !string.IsNullOrEmpty(title) ? title : "???");
            label.AddToClassList("ending-card__title");
            card.Add(label);

            return card;
        }
        private static void PlayCloseSound()
        {
            var cfg = CloseButtonFXConfig.Default;
            // With no sound configured, nothing plays; a missing AudioManager or Sources is also
            // skipped through the null-conditionals.
            if (cfg.CloseSound == null) return;
            Singleton<AudioManager>.Obj?.Sources
                ?.PlayOneShotFaded(cfg.CloseSound, cfg.CloseVolume, 0f);
        }

        public void ShowForCurrentGame()
        {
            var gameDef = AIGameDefinition.CurrentGame;
            if (gameDef == null) return;

            // Fetched here so that endings[i] lines up with the indices BuildGrid passes to the
            // predicate.
            var endings = EndingUtils.GetOrderedEndings(gameDef);
            Show(
                gameDef,
                reachedPredicate: i => endings[i].Complete,
                badgeProvider: i => Singleton<UISpriteRestyler>.Obj.GetEndingBadge(i));
        }

        public void ShowForGame(
            AIGameDefinition gameDef,
            IReadOnlyCollection<int> reachedIndices,
            Sprite[] badgesByIndex)
        {
            // A null set counts as nothing reached, so every card is shown locked.
            IReadOnlyCollection<int> reached = reachedIndices ?? Array.Empty<int>();

            Show(
                gameDef,
                reachedPredicate: i => reached.Contains(i),
                badgeProvider: i => badgesByIndex != null && i >= 0 && i < badgesByIndex.Length ? badgesByIndex[i] : null);
        }
    }
}
