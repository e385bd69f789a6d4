namespace Splats.Internal
{
    /// <summary>
    /// Where published splats live: one backend game holds the whole shared library, and each
    /// world's files sit in a folder named after its id under that game.
    /// </summary>
    internal static class SplatLibraryConfig
    {
        public const string GameId = "splat-asset-library";

        /// <summary>Blob folder for one world, e.g. <c>splat-asset-library/Sunlit Ballroom</c>.</summary>
        public static string BlobPrefix(string id) => GameId + "/" + id;
    }
}
