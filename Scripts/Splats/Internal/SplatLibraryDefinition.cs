namespace Splats.Internal
{
    /// <summary>
    /// The definition stored for the library game. The game only exists to own the published
    /// splat assets, so it carries nothing but its id and what it is.
    /// </summary>
    internal class SplatLibraryDefinition
    {
        public string GameId = SplatLibraryConfig.GameId;
        public string Description = "Shared library of published splat worlds.";
    }
}
