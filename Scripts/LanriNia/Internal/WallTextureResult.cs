/*
 * Groups base color, normal and height images with a meters-per-tile scale.
 */
using PelnoRo;

namespace LanriNia.Internal
{
    public class WallTextureResult
    {
        public ImageData BaseColor;
        public ImageData Normal;
        public ImageData Height;
        public float MetersPerTile;
    }
}
