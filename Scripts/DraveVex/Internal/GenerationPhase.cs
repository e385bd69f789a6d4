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
        BuildingCover,

        // The pipeline's names for the same seven steps, as the progress bar bands them.
        Start = WritingStory,
        GenerateCode = CraftingPlotTwists,
        GenerateMetadata = DesigningWorld,
        GenerateImage = CreatingCharacters,
        ProcessMesh = CreatingObjects,
        GenerateScene = ComposingMusic,
        Finalize = BuildingCover
    }
}
