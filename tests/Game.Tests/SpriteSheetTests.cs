/*
 * Checks the ending-badge sheet for five endings. The sheet is laid out on a grid and a reference
 * is built from that grid; the validator accepts a sheet drawn like the reference and rejects one
 * filled flat with grey, and slicing yields one sprite per ending over a drawn square.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class SpriteSheetTests
    {
        [Fact]
        public void EmblemSheetIsAcceptedInsideTheReferenceSquaresAndSlicedOnePerEnding()
        {
            // Five endings give a 3 × 2 grid, as asserted below, which leaves one cell empty.
            var (cols, rows) = EndingBadgeSheetSlicer.ComputeGrid(5);
            var reference = EndingBadgeReferenceBuilder.Build(5, cols, rows, 96);

            var inside = EndingBadgeReferenceBuilder.Build(5, cols, rows, 96);
            // A null result means the validator has no complaint about the sheet.
            Assert.Null(UISpriteRestyler.ValidateRestyledAtlas(reference, inside));

            var spilling = new Texture2D(96, 96);
            // Every pixel is set to grey 200, so the drawing also covers everything outside the
            // reference squares.
            spilling.SetPixels32(Enumerable.Repeat(new Color32(200, 200, 200, 255), 96 * 96).ToArray());
            spilling.Apply();
            Assert.NotNull(UISpriteRestyler.ValidateRestyledAtlas(reference, spilling));

            var sprites = EndingBadgeSheetSlicer.Slice(inside, 5, cols, rows);
            Assert.Equal((3, 2), (cols, rows));
            Assert.Equal(5, sprites.Length);
            // Each emblem is cut exactly over its square: every pixel of the cut is drawn.
            foreach (var s in sprites)
                Assert.All(inside.GetPixels((int)s.rect.x, (int)s.rect.y, (int)s.rect.width, (int)s.rect.height), c => Assert.True(c.r > 0.2f));
        }
    }
}
