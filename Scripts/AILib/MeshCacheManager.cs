/*
 * Resolves where generated meshes live in the local cache, loads cached meshes, and records
 * generated assets. The path builders all join the mesh cache root, a file-friendly category
 * folder and a file-friendly name, then normalize the result to an absolute path. AlreadyExists
 * and TryGetCache use a different layout: the asset path built by GamePersistenceUtils under the
 * generation cache root. TryGetCache checks that exact asset first and then the similar-name cache
 * shared across sessions. SaveAssetMetadata appends one line per asset to the assets CSV.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Backend;

namespace AILib
{
    /// <summary>
    /// Static utilities and persistence helpers for the 3D model generation pipeline.
    /// Mesh path construction, cache lookup, asset metadata recording, cross-session
    /// similar-name cache coordination.
    /// </summary>
    public static class MeshCacheManager
    {
        /// <summary>
        /// Both roots are read once, when the class is first used, so changes to PathLocations
        /// after that point are not seen here.
        /// </summary>
        private static readonly string CACHE_ROOT = PathLocations.MeshCacheRoot;
        private static readonly string ASSETS_CSV = PathLocations.AssetsCsvPath;

        public static string MakeBaseMeshPath(string category, string name)
        {
            // Path.GetFullPath resolves a relative root against the current directory and
            // normalizes the "/" separators for the platform.
            return Path.GetFullPath(CACHE_ROOT + "/" + FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + "_baseMesh.glb");
        }

        public static string MakeBaseMeshPath(string category, string name, string extension)
        {
            // The extension is passed without a leading dot; "fbx" gives a file ending in
            // "_baseMesh.fbx".
            return Path.GetFullPath(CACHE_ROOT + "/" + FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + "_baseMesh." + extension);
        }

        public static string MakeObjectPath(string category, string name)
        {
            return Path.GetFullPath(CACHE_ROOT + "/" + FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + ".glb");
        }

        public static string MakeObjectPath(string category, string name, string extension)
        {
            return Path.GetFullPath(CACHE_ROOT + "/" + FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + "." + extension);
        }

        public static string MakeRiggedCharacterPath(string category, string name)
        {
            // Builds the same string as the two-argument MakeObjectPath, so a rigged character and
            // an object with the same category and name share one file.
            return Path.GetFullPath(CACHE_ROOT + "/" + FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + ".glb");
        }

        public static bool AlreadyExists(string category, string name)
        {
            // Only the exact string "Character" selects the character layout, which drops the
            // category folder; any other category goes under Objects/category/name.glb.
            string backendRelativePath = category == "Character"
                ? GamePersistenceUtils.BuildAssetPath("Character", FileUtils.FileFriendlyName(name) + ".glb")
                : GamePersistenceUtils.BuildAssetPath("Objects", FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + ".glb");

            // Checks only for the file on local disk under the generation cache root and does not
            // call DreamFile.
            return File.Exists(Path.Combine(PathLocations.GenerationCacheRoot, backendRelativePath));
        }

        /// <summary>
        /// Attempts to load a mesh from the game file system cache.
        /// Returns a failed result on cache miss.
        /// Characters use the Character asset folder, other assets use Objects/[category]/[name].glb.
        /// </summary>
        public static async Task<ModelGenerationResult> TryGetCache(string category, string name, GenerationFlags flags, bool isCharacter)
        {
            // Try exact match cache first
            if (flags.HasFlag(GenerationFlags.AllowCache))
            {
                // The folder is chosen by the category string, while isCharacter separately
                // controls the loader and the AlreadyRigged flag, so the two can disagree.
                string meshPath = category == "Character"
                    ? GamePersistenceUtils.BuildAssetPath("Character", FileUtils.FileFriendlyName(name) + ".glb")
                    : GamePersistenceUtils.BuildAssetPath("Objects", FileUtils.FileFriendlyName(category) + "/" + FileUtils.FileFriendlyName(name) + ".glb");
                var (data, metadata) = await DreamFile.Load(meshPath);
                // Null or zero-length data counts as a miss. The loaded bytes only gate the
                // lookup, because the mesh is then read from the local file path.
                if (data != null && data.Length > 0)
                {
                    string localPath = Path.Combine(PathLocations.GenerationCacheRoot, meshPath);
                    var mesh = await CoreServices.MeshLoader.LoadAsync(category, name, null, localPath, isCharacter);
                    if (mesh != null)
                    {
                        return new ModelGenerationResult(mesh, localPath)
                        {
                            SourceMetadata = metadata,
                            AlreadyRigged = isCharacter,
                            FromAssetLibrary = true
                        };
                    }
                }
            }

            // Try similar asset cache (per-process cross-AI game sharing)
            var pendingResult = await SimilarCacheLoader.TryGetPendingCachedMesh(category, name, isCharacter);
            // The similar-name cache is consulted even when AllowCache is not set.
            if (pendingResult.HasValue)
            {
                return new ModelGenerationResult(pendingResult.Value.mesh, pendingResult.Value.sourcePath)
                {
                    FromAssetLibrary = true
                };
            }
            return ModelGenerationResult.Failed();
        }

        public static void SaveAssetMetadata(string name, string category, string prompt, string path)
        {
            try // In case file is locked
            {
                string dir = Path.GetDirectoryName(ASSETS_CSV);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Writes one row per call in the order name, category, prompt, path, with no
                // header and no quoting of the fields.
                File.AppendAllText(ASSETS_CSV, name + "," + category + "," + prompt + "," + path + System.Environment.NewLine);
            }
            catch (Exception e)
            {
                // Any write failure is logged and swallowed, so callers never learn that the row
                // was lost.
                CoreServices.Logger?.LogWarning("SaveAssetMetadata failed: " + e.Message);
            }
        }

        public static void EnsureDirectoryExists(string path)
        {
            // The argument is a file path, and only its parent directory is created, including any
            // missing intermediate folders.
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}
