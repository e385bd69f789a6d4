/*
 * Shows a grid of saved-game cards cloned from a template. With a creator id it fetches that
 * creator's games as a public library; without one it fetches the viewer's games. Cards are sized
 * through a shared grid layout helper, which reruns whenever the layout root or the grid changes
 * geometry. Cover images are loaded for visible cards after a refresh and on each scroll, with the
 * scroll case debounced through a flag. On mobile, card typography is re-applied a few times while
 * the layout settles.
 */
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.UIElements;
using UI.ButtonFX;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Games tab grid: fetches saved games via GamePersistenceClient and renders SavedGameCard clones.
    /// </summary>
    public class ProfileGamesView
    {
        private readonly VisualElement gridContainer;
        private readonly VisualElement tabRoot;
        private readonly VisualElement layoutRoot;
        private readonly VisualElement emptyStateLabel;
        private readonly System.Action<PelnoRo.Models.SharedGameDto> onGameTileClicked;
        private readonly VisualTreeAsset cardTemplate;
        private readonly ScrollView scrollView;
        private readonly string creatorId;
        /// <summary>
        /// Fixed at construction from whether a creator id was given; it picks the fetch filter and
        /// is passed to card binding.
        /// </summary>
        private readonly bool publicLibraryTab;
        private readonly EventCallback<GeometryChangedEvent> gridLayoutCallback;
        /// <summary>
        /// True while a cover load is queued, so bursts of scroll events queue only one.
        /// </summary>
        private bool coverLoadScheduled;

        public ProfileGamesView(
            VisualElement gridContainer,
            VisualElement tabRoot,
            ScrollView scrollView,
            VisualElement emptyStateLabel,
            System.Action<PelnoRo.Models.SharedGameDto> onGameTileClicked,
            VisualTreeAsset cardTemplate,
            string creatorId = null)
        {
            this.gridContainer = gridContainer;
            this.tabRoot = tabRoot;
            this.scrollView = scrollView;
            this.emptyStateLabel = emptyStateLabel;
            this.onGameTileClicked = onGameTileClicked;
            this.cardTemplate = cardTemplate;
            this.creatorId = creatorId;

            // The grid may sit inside a ScrollView rather than directly under tabRoot,
            // so watch both the layout root and the grid for geometry changes.
            publicLibraryTab = creatorId != null;
            // Prefers the ScrollView's viewport, then the ScrollView itself, then the tab root, so
            // sizing follows the area the cards actually fill.
            layoutRoot = scrollView?.contentViewport ?? (VisualElement)scrollView ?? tabRoot;
            // Kept in a field so the same delegate instance is registered on both elements.
            gridLayoutCallback = _ => RefreshGridLayout();
            layoutRoot?.RegisterCallback(gridLayoutCallback);
            gridContainer?.RegisterCallback(gridLayoutCallback);

            if (scrollView?.verticalScroller != null)
                scrollView.verticalScroller.valueChanged += OnScrollValueChanged;
        }

        private void OnScrollValueChanged(float _) => ScheduleCoverLoad();

        public void Refresh() => RefreshAsync().Forget();

        private async UniTaskVoid RefreshAsync()
        {
            Clear();
            List<SharedGameDto> games;
            if (publicLibraryTab)
            {
                // Filters the fetch to the single creator id; the own-games branch passes no
                // creator filter.
                games = await GamePersistenceClient.GetGames(null, true, new[] { creatorId });
            }
            else
            {
                games = await GamePersistenceClient.GetGames(null, true, null);
            }

            bool any = games.Count > 0;
            emptyStateLabel.EnableInClassList("df-hidden", any);
            if (!any) return;

            // Checked after the fetch, so a missing template still shows the empty state rather
            // than an empty grid.
            if (cardTemplate == null)
            {
                UnityEngine.Debug.LogWarning("[ProfileGamesView] SavedGameCard template missing — assign on GameViewUI.");
                emptyStateLabel.EnableInClassList("df-hidden", false);
                return;
            }

            foreach (var game in games)
            {
                var card = cardTemplate.CloneTree();
                // The game id is stored on the card element so code walking the grid can tell
                // which game a card shows.
                card.userData = game.gameId;
                card.tooltip = game.title ?? string.Empty;
                UI.Internal.RecentGames.LibraryGameCardBinding.Populate(card, game, publicLibraryTab);
                UI.Internal.RecentGames.LibraryMobileTypography.ApplyGameCard(card);

                // Each iteration's game is captured separately, so each card opens its own game.
                card.RegisterCallback<ClickEvent>(_ => onGameTileClicked?.Invoke(game));
                ButtonFXUtil.RegisterAll(card);
                gridContainer.Add(card);
            }

            // Runs once now and again 32 ms later, since sizes read straight after adding cards
            // may not be final yet.
            RefreshGridLayout();
            layoutRoot?.schedule.Execute(RefreshGridLayout).ExecuteLater(32);
            ScheduleMobileTypography();
            ScheduleCoverLoad();
        }

        private void ScheduleMobileTypography()
        {
            // Applied to every card now and re-applied a few more times shortly
            // after, while the layout settles its real size; the last call wins.
            void Apply()
            {
                foreach (var card in gridContainer.Children())
                    UI.Internal.RecentGames.LibraryMobileTypography.ApplyGameCard(card);
            }

            // When typography is not needed, no per-card pass and no delayed re-applies are
            // scheduled.
            if (!UI.Internal.RecentGames.LibraryMobileTypography.ShouldApply)
                return;

            Apply();
            tabRoot?.schedule.Execute(Apply).ExecuteLater(100);
            tabRoot?.schedule.Execute(Apply).ExecuteLater(500);
        }

        private void RefreshGridLayout()
        {
            UI.Internal.RecentGames.LibraryGameGridLayout.Refresh(layoutRoot, tabRoot, gridContainer);
        }

        private void ScheduleCoverLoad()
        {
            // Without a ScrollView, covers are never scheduled, neither after refresh nor on
            // scroll.
            if (scrollView == null || coverLoadScheduled) return;
            coverLoadScheduled = true;
            scrollView.schedule.Execute(() =>
            {
                // Reset before the load starts, so a scroll during loading can queue the next one.
                // Scroll events within 50 ms collapse into one load.
                coverLoadScheduled = false;
                UI.Internal.RecentGames.GameCoverLoader.LoadVisibleCovers(scrollView, gridContainer).Forget();
            }).ExecuteLater(50);
        }

        /// <summary>
        /// Only removes the cards; registered callbacks and the scroll handler stay in place for
        /// the next refresh.
        /// </summary>
        public void Clear() => gridContainer.Clear();
    }
}
