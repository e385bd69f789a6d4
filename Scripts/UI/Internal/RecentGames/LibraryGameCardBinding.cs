/*
 * Fills a library game card's labels from a shared-game record: the title with a fallback, the
 * creator, a publishing badge, and the comment, like and play counts, which ApplyStats can also
 * refresh on its own.
 */
using PelnoRo.Models;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public static class LibraryGameCardBinding
    {
        public static void Populate( VisualElement card, SharedGameDto game, bool publicLibraryTab )
        {
            card.Q<Label>( "Title" ).text    = game.title ?? "Untitled Game";
            card.Q<Label>( "Username" ).text = game.createdBy;

            card.Q<Label>( "publishing-text" ).text =
                publicLibraryTab ? "YOUR GAME" : "PUBLIC";

            // On the public tab the badge marks the viewer's own games by matching createdBy to
            // the current player's name; otherwise it marks games whose isPublic flag is set.
            var publishingLabel = card.Q<VisualElement>( "publishing-label" );
            publishingLabel.visible = publicLibraryTab
                ? game.createdBy == Singleton<PlayerManager>.Obj.CurrentPlayer.name
                : game.isPublic;

            ApplyStats( card, game );
        }

        public static void ApplyStats( VisualElement card, SharedGameDto game )
        {
            card.Q<Label>( "comments-count" ).text = game.commentCount.ToString();
            card.Q<Label>( "like-count" ).text     = game.likeCount.ToString();
            card.Q<Label>( "plays-count" ).text    = game.playCount.ToString();
        }
    }
}
