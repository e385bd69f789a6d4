using UnityEngine;

/// <summary>
/// Cuts an ending-badge sprite sheet into one sprite per ending. The grid and the square inside each
/// cell follow <see cref="EndingBadgeReferenceBuilder"/>, so sprite i is the emblem drawn over the
/// reference's square i (row by row from the top, left to right).
/// </summary>
public static class EndingBadgeSheetSlicer
{
    /// <summary>The most square grid that holds <paramref name="count"/> cells, wider than tall when uneven.</summary>
    public static (int cols, int rows) ComputeGrid(int count)
    {
        if (count <= 0) return (1, 1);
        int cols = Mathf.CeilToInt(Mathf.Sqrt(count));
        int rows = (count + cols - 1) / cols;
        return (cols, rows);
    }

    public static Sprite[] Slice(Texture2D sheet, int count, int cols, int rows)
    {
        if (sheet == null || count <= 0) return new Sprite[0];
        count = Mathf.Min(count, cols * rows);
        int cellWidth = sheet.width / cols;
        int cellHeight = sheet.height / rows;
        int squareSize = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(cellWidth, cellHeight) * EndingBadgeReferenceBuilder.SquareInsetFraction));

        var sprites = new Sprite[count];
        for (int i = 0; i < count; i++)
        {
            int row = i / cols;
            int x0 = (i % cols) * cellWidth;
            int y0 = sheet.height - (row + 1) * cellHeight;
            var rect = new Rect(x0 + (cellWidth - squareSize) / 2, y0 + (cellHeight - squareSize) / 2, squareSize, squareSize);
            sprites[i] = Sprite.Create(sheet, rect, new Vector2(0.5f, 0.5f));
            sprites[i].name = $"EndingBadge_{i}";
        }
        return sprites;
    }
}
