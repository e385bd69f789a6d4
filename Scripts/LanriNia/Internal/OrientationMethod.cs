using System.ComponentModel;

namespace LanriNia.Internal
{
    /// <summary>Orientation review method enum.</summary>
    public enum OrientationMethod
    {
        /// <summary>Original 8-view composite (4 side + 4 isometric rows).</summary>
        [Description("Original 8-view composite (4 side + 4 isometric rows)")]
        Composite,
        /// <summary>Side-by-side reference + isometric mesh with colored directional markers.</summary>
        [Description("Side-by-side reference + isometric mesh with colored directional markers")]
        DirectionalMarkers,
        /// <summary>4 parallel binary comparisons: reference vs each side view.</summary>
        [Description("4 parallel binary comparisons: reference vs each side view")]
        PairwiseBinary,
        /// <summary>Two-step: describe front from reference, then match to side views.</summary>
        [Description("Two-step: describe front from reference, then match to side views")]
        DescribeThenMatch,
    }
}
