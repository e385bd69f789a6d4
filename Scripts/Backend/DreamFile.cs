/*
 * Manages game assets kept under the local generation cache root, with a cloud file service as
 * fallback and upload target. Load reads a cached file and its sidecar metadata JSON when present,
 * otherwise downloads both and writes them into the cache so later loads stay local. Save and
 * SaveAsync write data and metadata locally first, then upload only when the current game has an
 * id; Save does not wait for the upload while SaveAsync does. MetadataPath names the sidecar for
 * every local read and write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Newtonsoft.Json;

namespace Backend
{
    public static class DreamFile
    {
        /// <summary>
        /// Gates most informational logs; the failed-search warning and upload errors are logged
        /// regardless.
        /// </summary>
        private static bool _showLogs = false;

        /// <summary>
        /// Gets the local filesystem path for an asset if it exists in cache.
        /// </summary>
        /// <param name="assetPath">Asset relative path or absolute path</param>
        /// <returns>Local path if the asset is cached locally, otherwise null</returns>
        public static string GetLocalPath(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
                return null;

            // Example: "g1/Music/a.mp3" is looked up as GenerationCacheRoot/g1/Music/a.mp3, while
            // a rooted path is checked exactly as given.
            var localPath = System.IO.Path.IsPathRooted(assetPath)
                ? assetPath
                : System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);

            return System.IO.File.Exists(localPath) ? localPath : null;
        }

        public static string MetadataPath(string assetLocalPath)
        {
            // The sidecar sits beside the asset with ".json" added to the full name, so
            // "g1/Music/a.mp3" pairs with "g1/Music/a.mp3.json".
            return assetLocalPath + ".json";
        }

        public static async Task<bool> EnsureCached(string path)
        {
            // A local hit returns without touching the cloud; otherwise Load downloads and caches
            // the file, and success means non-empty bytes came back.
            if (GetLocalPath(path) != null)
                return true;

            var (bytes, _) = await Load(path);
            return bytes != null && bytes.Length > 0;
        }

        public static async Task<(byte[] Data, AssetMetadata Metadata)> Load(string path)
        {
            // Paths failing validation yield (null, null) without reading disk or calling the
            // cloud, the same result as a missing asset.
            if (!FileUtils.ValidateRelativePath(path))
                return (null, null);

            var localPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, path);

            // 1. Try to load from local cache first
            if (System.IO.File.Exists(localPath))
            {
                if (_showLogs) Logger.Log($"[DreamFile] Found locally: {localPath}");

                var localData = FileUtils.ReadAllBytesRetry(localPath);

                // Try to load metadata from local file
                var metaPath = MetadataPath(localPath);
                AssetMetadata metadata = null;
                if (!string.Equals(metaPath, localPath, StringComparison.OrdinalIgnoreCase) &&
                    System.IO.File.Exists(metaPath))
                {
                    var metaJsonBytes = System.IO.File.ReadAllBytes(metaPath);
                    var metaJson = Encoding.UTF8.GetString(metaJsonBytes);
                    metadata = JsonConvert.DeserializeObject<AssetMetadata>(metaJson);
                    if (_showLogs) Logger.Log($"[DreamFile] Loaded metadata locally: {metaPath}");
                }

                return (localData, metadata);
            }

            // 2. Cache miss — fetch from cloud and save locally for next time
            if (_showLogs) Logger.Log($"[DreamFile] Not found locally, loading from cloud: {path}");
            var (bytes, metaJson2) = await CoreServices.File.DownloadAssetAsync(path);

            if (bytes != null && bytes.Length > 0)
            {
                // Only a non-empty download is cached; the sidecar is written from the exact JSON
                // text received rather than re-serialized, and is skipped when that text is empty.
                FileUtils.WriteAllBytesWithDirectory(localPath, bytes);
                if (_showLogs) Logger.Log($"[DreamFile] Saved locally after cloud load: {localPath}");

                AssetMetadata metadata = null;
                if (!string.IsNullOrEmpty(metaJson2))
                {
                    metadata = JsonConvert.DeserializeObject<AssetMetadata>(metaJson2);

                    var metaPath = MetadataPath(localPath);
                    FileUtils.WriteAllBytesWithDirectory(metaPath, Encoding.UTF8.GetBytes(metaJson2));
                    if (_showLogs) Logger.Log($"[DreamFile] Saved metadata locally after cloud load: {metaPath}");
                }

                return (bytes, metadata);
            }
            
            if (_showLogs) Logger.LogWarning($"[DreamFile] Failed to load from cloud: {path}");

            // A null or empty download leaves the cache untouched.
            return (null, null);
        }

        public static void Save(byte[] data, AssetMetadata metadata, bool localOnly = false)
        {
            // metadata must be non-null because its assetPath is read first; an invalid path skips
            // both the local write and the upload.
            if (!FileUtils.ValidateRelativePath(metadata.assetPath))
                return;
            
            // Save locally
            var localPath = Path.Combine(PathLocations.GenerationCacheRoot, metadata.assetPath);
            FileUtils.WriteAllBytesWithDirectory(localPath, data);
            if (_showLogs) Logger.Log($"[DreamFile] Saved locally: {localPath}");

            // Save metadata locally
            var metaPath = MetadataPath(localPath);
            // The sidecar is written here, before mimeType is assigned below, so the local file
            // keeps whatever mimeType the caller set while the uploaded copy carries the guessed
            // one.
            var normalizedMetadata = JsonConvert.SerializeObject(metadata);
            FileUtils.WriteAllBytesWithDirectory(metaPath, Encoding.UTF8.GetBytes(normalizedMetadata));
            if (_showLogs) Logger.Log($"[DreamFile] Saved metadata locally: {metaPath}");

            if (localOnly)
                return;

            // Upload to cloud in background (fire-and-forget) only when there is an active persistence game ID.
            var persistenceParams = GamePersistenceUtils.GetCurrentGamePersistenceParams();
            // Without a current game id nothing is uploaded, but the local copies written above
            // remain.
            if (string.IsNullOrEmpty(persistenceParams.gameId))
                return;

            metadata.mimeType = FileUtils.GuessMediaType(metadata.assetPath);

            // The returned task is not awaited, so Save returns before the upload finishes;
            // failures show up only as errors logged by UploadToCloudAsync.
            UploadToCloudAsync(data, metadata);
        }

        // Saves asset locally AND uploads to cloud. Use for assets that must be shared.
        public static async Task SaveAsync(byte[] data, AssetMetadata metadata)
        {
            // localOnly keeps Save from starting its own background upload, so the single upload
            // is the awaited one below.
            Save(data, metadata, localOnly: true);

            var persistenceParams = GamePersistenceUtils.GetCurrentGamePersistenceParams();
            if (string.IsNullOrEmpty(persistenceParams.gameId))
                return;

            metadata.mimeType = FileUtils.GuessMediaType(metadata.assetPath);
            // Upload exceptions are caught and logged inside UploadToCloudAsync, so this task
            // completes normally even when the upload fails.
            await UploadToCloudAsync(data, metadata);
        }

        // Upload bytes directly to blob storage without creating a backend game/asset record.
        public static async Task SaveDirectlyToBlob(byte[] bytes, string blobPath)
        {
            await CoreServices.File.UploadBlobOnlyAsync(bytes, blobPath);
        }

        // Search for existing assets in the cloud by keyword matching, up to limit.
        public static async Task<List<AssetSearchResult>> LoadAssetByKeywords(List<string> keywords, string assetType, int limit = 1, List<string> excludePaths = null, Dictionary<string, float> genreWeights = null, string name = null, Dictionary<string, float> keywordWeights = null, bool requireGenerationValidated = false, string gender = null)
        {
            // Empty weight maps, empty exclude lists and an unset gender are sent as null rather
            // than as empty values.
            var request = new AssetKeywordSearchRequest
            {
                Keywords = keywords,
                KeywordWeights = (keywordWeights?.Count > 0) ? keywordWeights : null,
                AssetType = assetType,
                GenreWeights = (genreWeights?.Count > 0) ? genreWeights : null,
                Name = name,
                Limit = limit,
                ExcludePaths = (excludePaths?.Count > 0) ? excludePaths : null,
                RequireGenerationValidated = requireGenerationValidated,
                Gender = TextUtils.IsSet(gender) ? gender : null
            };

            var response = await CoreServices.File.SearchAssetsByKeywordsAsync(request);
            // A null response counts as a failed request and is logged as a warning; an empty list
            // is an ordinary no-match.
            if (response == null || response.Count == 0)
            {
                if (response == null)
                    Logger.LogWarning($"[DreamFile] searchByKeywords request failed for {assetType} with {keywords.Count} keywords");
                else if (_showLogs)
                    Logger.Log($"[DreamFile] searchByKeywords returned 0 results for {assetType}");
                return new List<AssetSearchResult>();
            }

            // Entries without an AssetPath are dropped; if every entry lacks one, the unfiltered
            // response is returned instead of an empty list, e.g. a single entry with an empty
            // path and TotalCandidates 40 comes back as is.
            var validResults = response.Where(r => !string.IsNullOrEmpty(r.AssetPath)).ToList();
            if (validResults.Count == 0)
            {
                int totalCandidates = response[0].TotalCandidates;
                if (_showLogs)
                    Logger.Log($"[DreamFile] searchByKeywords: no matches from {totalCandidates} {assetType} candidates");
                return response;
            }

            return validResults;
        }

        private static async Task UploadToCloudAsync(byte[] data, AssetMetadata metadata)
        {
            try
            {
                var metadataJson = JsonConvert.SerializeObject(metadata);
                await CoreServices.File.UploadAssetAsync(data, metadata.assetPath, metadataJson);
                if (_showLogs) Logger.Log($"[DreamFile] Uploaded to cloud: {metadata.assetPath}");
            }
            catch (Exception ex)
            {
                Logger?.LogError($"[DreamFile] Cloud upload failed for {metadata.assetPath}: {ex.Message}");
            }
        }
    }
}
