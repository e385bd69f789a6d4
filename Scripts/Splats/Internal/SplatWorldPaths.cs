using System.IO;

namespace Splats.Internal
{
    /// <summary>
    /// Where a world's files live inside its folder under
    /// <see cref="PathLocations.SplatCacheRoot"/> (e.g. <c>SplatCache/Sunlit Marble Ballroom</c>).
    /// The .spz file is named after the folder, e.g. <c>.../SplatCache/Ballroom/Ballroom.spz</c>.
    /// </summary>
    internal static class SplatWorldPaths
    {
        /// <param name="variantSuffix">Appended to the filename, e.g. <c>"_ballroom_Sat_01-01-01"</c>.</param>
        public static string Spz(string worldFolder, string variantSuffix = "")
            => Path.Combine(worldFolder, $"{Path.GetFileName(worldFolder)}{variantSuffix}.spz");
        public static string Collider(string worldFolder) => Path.Combine(worldFolder, "collider.glb");
        public static string Pano(string worldFolder) => Path.Combine(worldFolder, "pano.png");
        public static string Thumbnail(string worldFolder) => Path.Combine(worldFolder, "thumbnail.png");
        public static string Info(string worldFolder) => Path.Combine(worldFolder, "world.json");
        public static string Prompt(string worldFolder) => Path.Combine(worldFolder, "prompt.txt");
        public static string ReferencesFolder(string worldFolder) => Path.Combine(worldFolder, "references");
        /// <summary>
        /// The id marker is what FolderByWorldId and Finalize read to tie a folder to its world;
        /// other files here have fixed names regardless of world.
        /// </summary>
        public static string WorldIdMarker(string worldFolder) => Path.Combine(worldFolder, ".worldid");
        /// <summary>
        /// Its presence is the only state this class gives for an upload.
        /// </summary>
        public static string UploadedMarker(string worldFolder) => Path.Combine(worldFolder, ".uploaded");
    }
}
