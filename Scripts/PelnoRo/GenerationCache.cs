/*
 * Writes objects as JSON files under a cache root and removes the files stored for an asset by
 * name. The root is read from a DualLocal holder and falls back to
 * PathLocations.GenerationCacheRoot while that holder has no value; deletion also looks under
 * PathLocations.MeshCacheRoot, which that holder does not affect.
 */
using PelnoRo;
using Newtonsoft.Json;
using System.IO;

namespace PelnoRo
{
    /// <summary>
    /// Disk cache for generated assets: saves JSON under a per-context cache root and
    /// deletes the image, mesh, JSON and composite files associated with an asset.
    /// </summary>
    public static class GenerationCache
    {
        static readonly DualLocal<string> _root = new();
        static string Root
        {
            get => _root.Value ?? PathLocations.GenerationCacheRoot;
            set => _root.Value = value;
        }

        #region Saving

        /// <summary>
        /// The folder is created before writing, and filename gets a .json extension but is not
        /// passed through FileFriendlyName the way DeleteAssociatedFiles does.
        /// </summary>
        public static void SaveJson(object obj, string folder, string filename)
        {
            string json = JsonConvert.SerializeObject(obj);
            json = TextUtils.FixEndlines(json);// Ensure consistent line endings
            string path = Path.Combine(Root, folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, filename + ".json"), json);
        }

        public static void DeleteAssociatedFiles(string rootFolder, string foldername, string filename)
        {
            // Files are looked up by the normalized name, e.g. "My Chair!" becomes "My_Chair".
            filename = FileUtils.FileFriendlyName(filename);
            // Delete image(s)
            var imagePath = Path.Combine(Root, rootFolder, foldername);
            if (Directory.Exists(imagePath))
            {
                var extensions = new[] { ".jpg", ".png", ".jpeg" };
                foreach (var ext in extensions)
                {
                    var fullPath = Path.Combine(imagePath, filename + ext);
                    if (File.Exists(fullPath))
                        File.Delete(fullPath);
                }
            }

            // Delete associated model/json files
            var longPath = Path.Combine(PathLocations.MeshCacheRoot, foldername);
            // Model, JSON and composite deletions all depend on this folder existing; each
            // candidate file that is absent is skipped rather than treated as an error.
            if (Directory.Exists(longPath))
            {
                // Suffixes are appended to the normalized name, so "My_Chair" matches My_Chair.glb
                // and My_Chair_baseMesh.glb.
                var extensions = new[] { ".glb", "_baseMesh.glb" };
                foreach (var ext in extensions)
                {
                    var fullPath = Path.Combine(longPath, filename + ext);
                    if (File.Exists(fullPath))
                        File.Delete(fullPath);
                }

                // Delete JSON
                var jsonPath = Path.Combine(longPath, filename + ".json");
                if (File.Exists(jsonPath))
                    File.Delete(jsonPath);
                //Delete Composites
                var compositePath = new[] { "_composite.jpg", "_perspective_composite.jpg" };
                foreach (var ext in compositePath)
                {
                    var fullPath = Path.Combine(longPath, filename + ext);
                    if (File.Exists(fullPath))
                        File.Delete(fullPath);
                }

            }
        }
        #endregion
    }
}
