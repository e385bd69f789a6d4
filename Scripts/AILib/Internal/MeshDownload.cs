/*
 * Three progress steps run in order: 0.88 before the download, 0.97 before the import and 1 when
 * done. Each stage can return early through ModelGenerationUtils.Fail, which also receives the
 * progress callback. The file is written and its metadata recorded before the loader runs, so a
 * failed import still leaves the GLB in the cache.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using PelnoRo;

namespace AILib.Internal
{
    /// <summary>
    /// Last step of a mesh job shared by the generic clients: download the GLB, store it in the
    /// generation cache and load it into the host.
    /// </summary>
    internal static class MeshDownload
    {
        public static async Task<ModelGenerationResult> Finish(string modelUrl, string category, string assetName,
            string assetPath, string providerTag, bool isCharacter, Action<float, string> progress,
            string taskId, string providerName, float? costUsd)
        {
            progress?.Invoke(0.88f, $"Downloading model ({assetName})");
            // An empty byte array counts as a failed download, the same as null.
            byte[] meshBytes = await CoreServices.Http.GetBytesAsync(modelUrl);
            if (meshBytes == null || meshBytes.Length == 0)
                return ModelGenerationUtils.Fail($"Model download failed from {modelUrl}", progress);

            // A caller-supplied assetPath is used verbatim. Otherwise the path is "Character" or
            // "Objects", then the category (default "misc"), then the name (default "mesh") plus
            // ".glb", with both names passed through FileFriendlyName; e.g. a non-character "Oak"
            // in "Trees" gives Objects/Trees/<friendly Oak>.glb.
            string relative = !string.IsNullOrEmpty(assetPath)
                ? assetPath
                : Path.Combine(isCharacter ? "Character" : "Objects", FileUtils.FileFriendlyName(category ?? "misc"), FileUtils.FileFriendlyName(assetName ?? "mesh") + ".glb");
            string savedPath = Path.Combine(PathLocations.GenerationCacheRoot, relative);
            FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
            // The metadata records the path relative to GenerationCacheRoot, not the absolute
            // savedPath.
            MeshCacheManager.SaveAssetMetadata(assetName, category, providerTag, relative);

            progress?.Invoke(0.97f, $"Importing mesh ({assetName})");
            var loaded = CoreServices.MeshLoader != null
                ? await CoreServices.MeshLoader.LoadAsync(category, assetName, providerTag, savedPath, isCharacter)
                : null;
            // A null result fails the job only when a loader exists and reports SupportsLoading;
            // without a loader the job succeeds with a null object and only the saved path.
            if (loaded == null && CoreServices.MeshLoader?.SupportsLoading == true)
                return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {CoreServices.MeshLoader.LastError ?? "unknown"}", progress);

            progress?.Invoke(1f, $"Done ({assetName})");
            return new ModelGenerationResult(loaded, savedPath)
            {
                MeshBytes = meshBytes,
                GenerationTaskId = taskId,
                SourceProvider = providerName,
                CostUsd = costUsd,
            };
        }
    }
}
