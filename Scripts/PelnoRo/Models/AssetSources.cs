namespace PelnoRo.Models
{
    /// <summary>Where a generated asset came from; the name is sent as the provider of the AI call.</summary>
    public enum AssetSources
    {
        Tripo,
    }
}
