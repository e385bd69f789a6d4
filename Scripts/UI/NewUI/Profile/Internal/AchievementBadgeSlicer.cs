using UnityEngine;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Maps an AchievementType ordinal to its sprite in
    /// Resources/Sprites/Achievements/achievement_badges.png, which is a 6-col x 5-row
    /// (180x150 each, 1080x750 total) grid in the same order as the AchievementType enum.
    /// A UI Toolkit USS background-image can't select a Unity sub-sprite the way an Image
    /// component's Sprite reference can, so the 30 badges are sliced here at 100
    /// pixels-per-unit and handed back as Sprites usable as a VisualElement's
    /// background image (StyleBackground). Slicing is cached for the current
    /// sheet — built on the first call, re-sliced only if a different Texture2D is ever
    /// passed.
    /// </summary>
    public static class AchievementBadgeSlicer
    {
        private const int GridCols = 6;
        private const int GridRows = 5;

        private static Texture2D cachedSheet;
        private static Sprite[] cachedSprites;

        /// <summary>Returns the badge sprite for AchievementType ordinal index (0-29), or
        /// null if the sheet is null or the index lies outside the grid.</summary>
        public static Sprite GetBadge(Texture2D sheet, int iconIndex)
        {
            if (sheet == null)
            {
                return null;
            }

            // The cache is compared by reference, so passing a different Texture2D replaces the
            // previous sprites.
            if (sheet != cachedSheet)
            {
                RebuildCache(sheet);
            }

            // The range is 0 to 29, from the 6x5 grid. A negative or too-large index returns null.
            if (iconIndex < 0 || iconIndex >= cachedSprites.Length)
            {
                return null;
            }

            return cachedSprites[iconIndex];
        }

        private static void RebuildCache(Texture2D sheet)
        {
            cachedSheet = sheet;
            int count = GridCols * GridRows;
            cachedSprites = new Sprite[count];

            // Integer division fixes the cell size from the sheet itself. A 1080x750 sheet gives
            // 180x150 cells, and any remainder pixels at the right or top are never used.
            int cellWidth = sheet.width / GridCols;
            int cellHeight = sheet.height / GridRows;
            Vector2 pivot = new Vector2(0.5f, 0.5f);

            for (int i = 0; i < count; i++)
            {
                int col = i % GridCols;
                int row = i / GridCols;

                // Texture coords are bottom-left origin; sheet index reads top-left to
                // bottom-right, so y runs downward from the top row.
                Rect rect = new Rect(col * cellWidth, sheet.height - (row + 1) * cellHeight, cellWidth, cellHeight);
                // FullRect keeps each sprite a plain quad matching the cell, with no tight mesh
                // trimmed to alpha.
                cachedSprites[i] = Sprite.Create(sheet, rect, pivot, 100f, 0u, SpriteMeshType.FullRect);
            }
        }
    }
}
