namespace PelnoRo.Models
{
    /// <summary>Generation quality tiers, lowest first: a higher value asks more of the providers and costs more credits.</summary>
    public enum GenerationQuality
    {
        Draft,
        Local,
        Lite,
        Standard,
        Normal,
        Medium,
        High,
        Excellent,
        Ultra,
        MaxQualityVideo,
        Unlimited,
    }
}
