using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo;

namespace AILib
{
    /// <summary>
    /// With GameConfig.UseSimilarCachedAssets on, meshes are not generated: a mesh already made for
    /// any game (in the generation cache) with the same category and the most similar name is
    /// reused instead.
    /// </summary>
    public static class SimilarCacheLoader
    {
        private const float MinSimilarity = 0.3f;

        public static bool IsEnabled => GameConfig.Obj?.UseSimilarCachedAssets == true;

        /// <summary>
        /// Loads the closest cached mesh for category/name. Null when disabled, when nothing in
        /// the cache fits, or when loading fails.
        /// </summary>
        public static async Task<(object mesh, string sourcePath)?> TryGetPendingCachedMesh(string category, string name, bool isCharacter)
        {
            if (!IsEnabled || CoreServices.MeshLoader == null) return null;

            string root = PathLocations.GenerationCacheRoot;
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return null;

            string wanted = FileUtils.FileFriendlyName(name ?? "");
            var candidates = Directory.EnumerateDirectories(root)
                .Select(gameDir => isCharacter || category == "Character"
                    ? Path.Combine(gameDir, "Character")
                    : Path.Combine(gameDir, "Objects", FileUtils.FileFriendlyName(category ?? "")))
                .Where(Directory.Exists)
                .SelectMany(dir => Directory.EnumerateFiles(dir, "*.glb"))
                .Select(path => (path, score: StringUtils.StringSimilarity(wanted, Path.GetFileNameWithoutExtension(path))))
                .Where(c => c.score >= MinSimilarity)
                .OrderByDescending(c => c.score)
                .ToList();

            foreach (var (path, _) in candidates)
            {
                var mesh = await CoreServices.MeshLoader.LoadAsync(category, name, null, path, isCharacter);
                if (mesh != null)
                {
                    CoreServices.Logger?.Log($"[SimilarCache] {category}/{name} -> {path}");
                    return (mesh, path);
                }
            }
            return null;
        }
    }
}
