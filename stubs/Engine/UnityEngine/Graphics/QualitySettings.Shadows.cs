// Stand-in for QualitySettings' shadow and filtering settings (values held, nothing rendered).
namespace UnityEngine
{
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static partial class QualitySettings
    {
        /// <summary>
        /// These starting values are fixed here. In Unity they come from the active quality level.
        /// </summary>
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }
}
