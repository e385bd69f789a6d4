/*
 * Builds the Games tab of a profile by cloning its UXML into the given container and wiring the
 * cloned list, empty label and enclosing ScrollView into a ProfileGamesView. Clicking a card opens
 * that shared game through GameViewUI. The gallery's cards are cleared once the list leaves the
 * panel.
 */
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    public class GamesTabView : IProfileTabView
    {
        private const string Uxml = "UI/Profile/Tabs/GamesTab";

        private readonly ProfileGamesView gallery;

        public GamesTabView(VisualElement container, string viewedPlayerId)
        {
            var asset = UnityEngine.Resources.Load<VisualTreeAsset>(Uxml);
            // If the UXML asset fails to load, nothing is cloned, so the queries below return
            // null.
            if (asset != null) asset.CloneTree(container);

            var gamesList = container.Q<VisualElement>("pg-list");
            var tabRoot = container.Q<VisualElement>("games-tab-root");
            var scrollView = container.GetFirstAncestorOfType<ScrollView>();
            var emptyState = container.Q<Label>("pg-empty");
            // An empty id becomes null, which ProfileGamesView treats as the viewer's own games
            // rather than a creator's public games.
            string creatorId = string.IsNullOrEmpty(viewedPlayerId) ? null : viewedPlayerId;
            var cardTemplate = GameViewUI.Obj?.SavedGameCardTemplate;
            gallery = new ProfileGamesView(
                gamesList,
                tabRoot,
                scrollView,
                emptyState,
                game => GameViewUI.Obj?.OpenForSharedGame(game),
                cardTemplate,
                creatorId);

            // Tied to the list's detach so cards are removed whenever the tab's UI is torn down.
            gamesList?.RegisterCallback<DetachFromPanelEvent>(_ => gallery.Clear());
        }

        public void Refresh() => gallery.Refresh();
    }
}
