/*
 * Picks either a landscape three-column layout or a portrait full-width layout for the library
 * grid. It toggles a landscape class on both hosts and sizes each card with inline styles. Refresh
 * decides the orientation and returns it, and ApplyCardSizes can be rerun on its own with a known
 * orientation.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public static class LibraryGameGridLayout
    {
        const float ColumnGapPx = 14f;
        const float GapsTotalPx = 2f * ColumnGapPx;

        public static bool Refresh( VisualElement layoutRoot, VisualElement landscapeHost, VisualElement gridContainer )
        {
            if ( gridContainer == null || layoutRoot == null )
                return false;

            Rect wb = layoutRoot.worldBound;
            // Bounds of 2px or less mean layoutRoot has not been laid out yet, so the screen's
            // aspect ratio decides instead.
            bool landscape = wb.width > 2f && wb.height > 2f
                ? wb.width > wb.height
                : Screen.width > Screen.height;

            landscapeHost?.EnableInClassList( "recent-games--landscape", landscape );
            gridContainer.EnableInClassList( "games-grid--landscape", landscape );
            ApplyCardSizes( gridContainer, landscape );
            return landscape;
        }

        public static void ApplyCardSizes( VisualElement gridContainer, bool landscape )
        {
            foreach ( var child in gridContainer.Children() )
            {
                if ( landscape )
                {
                    // The width falls back from layout, to resolved style, to world bounds while
                    // each one reads under 2px, as it does before the first layout pass.
                    float cw = gridContainer.layout.width;
                    if ( cw < 2f )
                        cw = gridContainer.resolvedStyle.width;
                    if ( cw < 2f )
                        cw = gridContainer.worldBound.width;

                    // Two 14px gaps are taken off before the width is split, so a 600px container
                    // gives (600 − 28) / 3 ≈ 190.67px per card. At 58px or less a third is always
                    // under the floor, so each card gets 80px.
                    float third = cw > 58f
                        ? ( cw - GapsTotalPx ) / 3f
                        : Mathf.Max( 80f, cw / 3f );

                    child.style.flexGrow = 0;
                    child.style.width = third;
                    child.style.maxWidth = third;
                    child.style.alignSelf = Align.FlexStart;
                }
                else
                {
                    // Portrait resets every landscape override so that each card fills the row.
                    var full = new StyleLength( Length.Percent( 100 ) );
                    child.style.flexGrow = 1;
                    child.style.width = full;
                    child.style.maxWidth = full;
                    child.style.alignSelf = Align.Stretch;
                }
            }
        }
    }
}
