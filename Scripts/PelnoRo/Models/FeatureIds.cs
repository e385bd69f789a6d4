namespace PelnoRo.Models
{
    /// <summary>The game feature an AI call is billed to.</summary>
    public enum FeatureIds
    {
        Text,
        Interactive,
        Design,
        Generation,
        AssetGeneration,
        MeshGenAssets,
        Meshing,
        Image3D,
        ImageModeration,
        CharacterRigging,
        MusicGeneration,
        BackgroundMusic,
    }
}
