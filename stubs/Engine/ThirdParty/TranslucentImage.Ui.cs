// Stand-in for LeTai TranslucentImage (members the UI calls): the blur configuration base and the image's foreground opacity.
using UnityEngine;

namespace LeTai.Asset.TranslucentImage
{
    /// <summary>Base of the blur configurations a source uses.</summary>
    public class BlurConfig : ScriptableObject
    {
    }

    public partial class TranslucentImage
    {
        /// <summary>How much of the image's own colour shows over the blurred background (0..1).</summary>
        public float foregroundOpacity { get; set; } = 1f;
    }
}
