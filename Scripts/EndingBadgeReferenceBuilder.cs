using UnityEngine;

public static class EndingBadgeReferenceBuilder
{
    // Background color for cells (black = truly hidden)
    static readonly Color32 Background = new Color32(0, 0, 0, 255); // fully opaque black

    // Square fill color (non-black, so "visible" check passes)
    static readonly Color32 SquareFill = new Color32(80, 80, 80, 255);

    /// <summary>
    /// Fraction of each grid cell that the nested NxN square spans. 0.75 leaves a
    /// breathing strip of <see cref="Background"/> around each square — calibrate so
    /// the actual scatter pattern matches the outline.
    /// </summary>
    public const float SquareInsetFraction = 0.75f;

    /// <summary>
    /// Lays out n squares row by row, left to right from the top, on a cols×rows grid in a
    /// size×size texture.
    /// </summary>
    public static Texture2D Build(int n, int cols, int rows, int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        var pixels = new Color32[size * size];

        // --- Fill background (black = hidden areas) ---
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Background;

        // Integer division; any leftover pixels from size not dividing evenly stay background at
        // the right and bottom.
        int cellWidth = size / cols;
        int cellHeight = size / rows;
        // With size 512 and 4×4 cells of 128, squares are 96 pixels with 16 pixels of border on
        // each side.
        int squareSize = Mathf.Max(1, Mathf.RoundToInt(Mathf.Min(cellWidth, cellHeight) * SquareInsetFraction));

        // --- Paint the nth square inside its grid cell ---
        for (int i = 0; i < n; i++)
        {
            // n must not exceed cols×rows, or row runs past the grid and y0 goes negative,
            // indexing outside pixels.
            int row = i / cols;
            int x0 = (i % cols) * cellWidth;
            // Texture rows start at the bottom, so row 0 is placed at the top of the image.
            int y0 = size - (row + 1) * cellHeight; // flip vertically for Unity UVs
            int xStart = x0 + (cellWidth - squareSize) / 2;
            int yStart = y0 + (cellHeight - squareSize) / 2;

            for (int y = yStart; y < yStart + squareSize; y++)
                for (int x = xStart; x < xStart + squareSize; x++)
                    pixels[y * size + x] = SquareFill;
        }

        tex.SetPixels32(pixels);
        tex.Apply();
        
        return tex;
    }
}
