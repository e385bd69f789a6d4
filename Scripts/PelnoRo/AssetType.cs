namespace PelnoRo
{
    /// <summary>
    /// Top-level folder kind of a game's generated assets (the first segment of an asset path).
    /// </summary>
    public enum AssetType
    {
        Objects
    }
}
