/*
 * Cuts a level-badge atlas into a 10×10 grid of sprites, one per level, and keeps them for the
 * last sheet passed; passing another sheet rebuilds the cache. Levels are clamped to 1–100.
 */
using UnityEngine;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Slices the 10×10 dream-level badge atlas (100 levels, index = level − 1) into Sprites.
    /// </summary>
    public static class DreamLevelBadgeSlicer
    {
        private const int GridSize = 10;

        private static Texture2D cachedSheet;
        private static Sprite[] cachedSprites;

        public static Sprite GetBadge(Texture2D sheet, int level)
        {
            if (sheet == null) return null;

            if (sheet != cachedSheet)
                RebuildCache(sheet);

            int clamped = Mathf.Clamp(level, 1, 100);
            return cachedSprites[clamped - 1];
        }

        private static void RebuildCache(Texture2D sheet)
        {
            cachedSheet = sheet;
            cachedSprites = new Sprite[GridSize * GridSize];

            int cellW = sheet.width / GridSize;
            int cellH = sheet.height / GridSize;
            var pivot = new Vector2(0.5f, 0.5f);

            for (int index = 0; index < GridSize * GridSize; index++)
            {
                int col = index % GridSize;
                int row = index / GridSize;
                // Rows run from the top of the image, while texture y starts at the bottom. On a
                // 1000px sheet, level 12 is index 11, column 1 and row 1, giving the rect (100,
                // 800, 100, 100).
                var rect = new Rect(col * cellW, sheet.height - (row + 1) * cellH, cellW, cellH);
                cachedSprites[index] = Sprite.Create(sheet, rect, pivot, 100f);
            }
        }
    }
}
