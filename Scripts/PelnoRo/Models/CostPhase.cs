namespace PelnoRo.Models
{
    /// <summary>When in a game's life an AI call's cost was spent.</summary>
    public enum CostPhase
    {
        Generation,
        Runtime,
        PostGeneration,
        Cancelled,
    }
}
