/*
 * Plain settings object with defaults of 4 angles, a 512 by 512 size and 45 degrees elevation.
 */
namespace PelnoRo
{
    public class MeshRenderSettings
    {
        public int AngleCount { get; set; } = 4;
        public int Width { get; set; } = 512;
        public int Height { get; set; } = 512;
        public float ElevationAngle { get; set; } = 45.0f;
    }
}
