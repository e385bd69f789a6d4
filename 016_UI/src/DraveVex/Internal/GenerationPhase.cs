namespace DraveVex.Internal
{
    /// <summary>
    /// Generation steps in the order they are declared.
    /// </summary>
    internal enum GenerationPhase
    {
        WritingStory,
        CraftingPlotTwists,
        DesigningWorld,
        CreatingCharacters,
        CreatingObjects,
        ComposingMusic,
        BuildingCover
    }
}
