/*
 * Holds the sprites for one 4×4 sheet in static fields and returns the sprite for a PointCategory
 * by index. When a different sheet is passed, the cache is rebuilt by cutting 16 equal cells, with
 * index 0 at the top-left.
 */
using PelnoRo.Models;
using UnityEngine;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Cuts a 4×4 icon atlas into 16 sprites in
    /// <see cref="PointCategory"/> enum order. Cached per sheet so repeated
    /// lookups do not allocate a new slice each call.
    /// </summary>
    public static class PointCategoryIconSlicer
    {
        private const int GridSize = 4;
        private const int CellCount = GridSize * GridSize;
        private static Texture2D cachedSheet;
        private static Sprite[] cachedSprites;

        public static Sprite GetIcon(Texture2D sheet, PointCategory category)
        {
            if (sheet == null) return null;
            // Only one sheet is cached at a time, so alternating between two sheets rebuilds on
            // every call.
            if (sheet != cachedSheet) RebuildCache(sheet);

            // Values outside 0–15 are clamped, so any value above 15 returns the last cell and a
            // negative value returns the first.
            int index = Mathf.Clamp((int)category, 0, CellCount - 1);
            return cachedSprites[index];
        }

        private static void RebuildCache(Texture2D sheet)
        {
            cachedSheet = sheet;
            cachedSprites = new Sprite[CellCount];

            // Integer division, so for example a 510-pixel-wide sheet gives 127-pixel cells and
            // leaves the rightmost 2 pixels unused.
            int cellW = sheet.width / GridSize;
            int cellH = sheet.height / GridSize;
            var pivot = new Vector2(0.5f, 0.5f);

            for (int i = 0; i < CellCount; i++)
            {
                int col = i % GridSize;
                // Index 6 gives col 2 and row 1.
                int row = i / GridSize;

                var rect = new Rect(
                    col * cellW,
                    sheet.height - (row + 1) * cellH,
                    cellW,
                    cellH
                );

                cachedSprites[i] = Sprite.Create(sheet, rect, pivot, 100f, 0, SpriteMeshType.FullRect);
            }
        }
    }
}
