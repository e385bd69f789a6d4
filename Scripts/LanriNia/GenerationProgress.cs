/*
 * Reports the progress of one generation step, with an optional asset file path.
 */
namespace LanriNia
{
    public class GenerationProgress
    {
        public string Step { get; set; }
        public float Percent { get; set; }
        public string Message { get; set; }

        public string AssetPath { get; set; } // references an asset file
    }
}
