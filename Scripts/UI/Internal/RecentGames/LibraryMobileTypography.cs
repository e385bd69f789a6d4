/*
 * Pins fixed pixel font sizes, and some padding, on library screen elements only when ShouldApply
 * is true, and leaves them untouched otherwise. ApplyLibrary covers the tabs, the search field,
 * one label and each card already in the grid through ApplyGameCard. ApplyGameDetail covers a game
 * popup. A lookup that finds nothing is skipped, so absent elements cause no error. Both pin
 * helpers clear userData before they set an inline font size.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Larger fonts for Game Library when running on device or iPhone/Android editor simulator.
    /// </summary>
    public static class LibraryMobileTypography
    {
        /// <summary>
        /// Each public entry point returns early when this is false.
        /// </summary>
        public static bool ShouldApply => InputUtils.IsMobileOrSimulator;

        /// <summary>
        /// Tab sizes are read from tab-button--active when this runs, so a later tab switch leaves
        /// them unchanged until this runs again.
        /// </summary>
        public static void ApplyLibrary( VisualElement root, VisualElement gridContainer )
        {
            if ( !ShouldApply || root == null )
                return;

            /* TAB inactive 24px / active 26px */
            foreach ( var tab in root.Query<Button>( className: "tab-button" ).ToList() )
                PinFont( tab, tab.ClassListContains( "tab-button--active" ) ? 26f : 24f );

            // A text field also needs its inner input element sized, which PinTextField handles.
            PinTextField( root.Q<TextField>( "search-input" ), 22f );
            PinFont( root.Q<Label>( "play-shared-label" ), 20f );

            if ( gridContainer != null )
                foreach ( var card in gridContainer.Children() )
                    ApplyGameCard( card );
        }

        /// <summary>
        /// Only cards present when ApplyLibrary runs get sized there, so a card built later needs
        /// this call on its own.
        /// </summary>
        public static void ApplyGameCard( VisualElement card )
        {
            if ( !ShouldApply || card == null )
                return;

            PinFont( card.Q<Label>( "Title" ), 28f );
            PinFont( card.Q<Label>( "Username" ), 22f );
            PinFont( card.Q<Label>( "like-count" ), 22f );
            PinFont( card.Q<Label>( "comments-count" ), 22f );
            PinFont( card.Q<Label>( "plays-count" ), 22f );
            PinFont( card.Q<Label>( "publishing-text" ), 16f );

            // Class queries are used here because a card may hold several labels of this kind.
            foreach ( var byline in card.Query<Label>( className: "card-byline-heading" ).ToList() )
                PinFont( byline, 22f );

            foreach ( var author in card.Query<Label>( className: "card-author" ).ToList() )
                PinFont( author, 22f );
        }

        /// <summary>
        /// Game popup at mobile scale:
        ///   title=38, creator byline/name=22, visibility=16,
        ///   subtitle=16, description=20, delete tag=15,
        ///   comments heading=22, comments count=14, comments input=17,
        ///   comment author/body=17, comment date=14, play=40, share/publish=30.
        /// </summary>
        public static void ApplyGameDetail( VisualElement popup )
        {
            if ( !ShouldApply || popup == null )
                return;

            // Spacing changes are applied only when the named container exists.
            var coverRow = popup.Q<VisualElement>( "cover-image-row" );
            if ( coverRow != null )
                coverRow.style.paddingBottom = 4f;

            var info = popup.Q<VisualElement>( "Info" );
            if ( info != null )
            {
                info.style.marginTop    = 10f;
                info.style.paddingTop   = 18f;
                info.style.paddingRight = 28f;
                info.style.paddingBottom = 22f;
                info.style.paddingLeft  = 28f;
            }

            PinFont( popup.Q<Label>( "title-text" ), 38f );

            PinFont( popup.Q<Label>( "creator-byline" ), 22f );
            PinFont( popup.Q<Label>( "creator-name" ), 22f );

            // Visibility (Public / Private) next to publish button
            PinFont( popup.Q<Label>( "visibility-text" ), 16f );

            PinFont( popup.Q<Label>( "subtitle-text" ), 16f );
            PinFont( popup.Q<Label>( "description-text" ), 20f );

            foreach ( var tag in popup.Query<Label>( className: "game-detail-delete-label" ).ToList() )
                PinFont( tag, 15f );

            // Comments heading larger than comment body so the header reads first
            foreach ( var heading in popup.Query<Label>( className: "game-detail-comments-heading" ).ToList() )
                PinFont( heading, 22f );

            foreach ( var cnt in popup.Query<Label>( className: "game-detail-comments-count" ).ToList() )
                PinFont( cnt, 14f );

            PinTextField( popup.Q<TextField>( "comment-input" ), 17f );

            // Only comment cards present when this runs are sized, and in each one only the first
            // label of each class.
            foreach ( var card in popup.Query<VisualElement>( className: "library-comment-card" ).ToList() )
            {
                PinFont( card.Q<Label>( className: "comment-card__author" ), 17f );
                PinFont( card.Q<Label>( className: "comment-card__body" ), 17f );
                PinFont( card.Q<Label>( className: "comment-card__date" ), 14f );
            }

            // Buttons are looked up as VisualElement and their first descendant Label is sized; a
            // missing button leaves the chain null, which PinFont ignores.
            PinFont( popup.Q<VisualElement>( "play-btn" )?.Q<Label>(), 40f );

            PinFont( popup.Q<VisualElement>( "share-btn" )?.Q<Label>(), 30f );
            PinFont( popup.Q<VisualElement>( "publish-btn" )?.Q<Label>(), 30f );

            var commentsList = popup.Q<VisualElement>( "Comments" );
            if ( commentsList != null )
            {
                commentsList.style.paddingLeft = 28f;
                commentsList.style.paddingRight = 28f;
            }
        }

        // PinFont accepts TextElement (covers Button/Label)
        static void PinFont( TextElement te, float px )
        {
            if ( te == null )
                return;
            // Clearing userData drops whatever value was attached to this element before the
            // inline size is set.
            te.userData = null;
            te.style.fontSize = px;
        }

        static void PinTextField( TextField field, float px )
        {
            if ( field == null )
                return;
            field.userData = null;
            field.style.fontSize = px;
            // The inner element carrying Unity's text-field input class holds the typed text, so
            // it gets the same size as the field itself.
            var input = field.Q<VisualElement>( className: "unity-text-field__input" );
            if ( input != null )
            {
                input.userData = null;
                input.style.fontSize = px;
            }
        }
    }
}
