/*
 * Maps the library's file-service calls onto backend endpoints through BackendUtils, and keeps
 * local data under the engine's persistent data path. A download takes two steps: the backend
 * first returns a signed URL with metadata, then the bytes are fetched from that URL. Asset
 * uploads go multipart, with a metadata field and a MIME type taken from the extension. Blob-only
 * uploads send base64 inside JSON. Failed uploads throw, while failed searches and catalog reads
 * come back as empty lists; the genre summary is built from the full, unfiltered catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// Persistence for the library: the player's data folder on disk, and the backend's blob store and shared asset
/// library over <see cref="BackendUtils"/>.
/// </summary>
public class UnityFileService : IFileService
{
    public string GetBasePath() => Application.persistentDataPath;

    /// <summary>The asset's bytes and its metadata JSON; (null, null) when the backend has no such asset.</summary>
    public async Task<(byte[] bytes, string metadataJson)> DownloadAssetAsync(string assetPath)
    {
        // info may be null; the null-conditional reads below turn that into an empty URL, so the
        // method returns (null, null).
        var info = await BackendUtils.GetAsync<JObject>("games/asset?path=" + Uri.EscapeDataString(assetPath), silent404: true);
        var url = (string)info?["sasUrl"];
        if (string.IsNullOrEmpty(url)) return (null, null);
        // Whatever GetBytesAsync returns is passed through, so a failed fetch can still return
        // metadata alongside null bytes.
        var bytes = await CoreServices.Http.GetBytesAsync(url);
        var metadata = info["metadata"];
        // A missing or JSON-null metadata token gives null; anything else is re-serialised as
        // compact one-line JSON.
        return (bytes, metadata == null || metadata.Type == JTokenType.Null ? null : metadata.ToString(Formatting.None));
    }

    public async Task UploadAssetAsync(byte[] data, string assetPath, string metadataJson)
    {
        // metadataJson travels as a plain form field next to the file part.
        var fields = new Dictionary<string, string> { ["assetPath"] = assetPath, ["metadata"] = metadataJson };
        // The file part takes the last path segment as its name, so "a/b/hero.glb" uploads as
        // hero.glb with type model/gltf-binary.
        var file = new BackendUtils.FileUploadData
        {
            Data = data,
            FileName = System.IO.Path.GetFileName(assetPath),
            MimeType = MimeType(assetPath),
        };
        var result = await BackendUtils.PostMultipartAsync<JObject>("assets/upload", fields, file);
        // A null reply counts as failure and throws, unlike the search calls, which fall back to
        // empty lists.
        if (result == null) throw new InvalidOperationException("Asset upload failed: " + assetPath);
    }

    public async Task UploadBlobOnlyAsync(byte[] data, string blobPath)
    {
        // Null data uploads as zero bytes rather than failing.
        var (success, _) = await BackendUtils.PostWithResultAsync<JObject>("games/uploadToBlob",
            new { blobPath, data = Convert.ToBase64String(data ?? Array.Empty<byte>()) });
        if (!success) throw new InvalidOperationException("Blob upload failed: " + blobPath);
    }

    public async Task<List<AssetSearchResult>> SearchAssetsByKeywordsAsync(AssetKeywordSearchRequest request)
    {
        var (success, results) = await BackendUtils.PostWithResultAsync<List<AssetSearchResult>>("assets/searchByKeywords", request);
        // Any failure or null payload gives an empty list, so callers cannot tell "no matches"
        // apart from an error.
        return success && results != null ? results : new List<AssetSearchResult>();
    }

    public async Task<List<AssetCatalogEntry>> GetAssetCatalogAsync(string assetType)
    {
        // A null or empty type leaves out the filter; otherwise the type is escaped into the
        // category query.
        var endpoint = "assets/catalog" + (string.IsNullOrEmpty(assetType) ? "" : "?category=" + Uri.EscapeDataString(assetType));
        return await BackendUtils.GetAsync<List<AssetCatalogEntry>>(endpoint) ?? new List<AssetCatalogEntry>();
    }

    /// <summary>The library's genres with their asset counts, as "Genre: count, Genre: count" (most assets first).</summary>
    public async Task<string> GetGenreCatalogAsync()
    {
        var all = await GetAssetCatalogAsync(null);
        // Blank genres are skipped. Genres are trimmed and grouped case-insensitively, so "
        // Horror" and "horror" count together. Ties in count are ordered by name, so three Horror
        // entries and one Sci-Fi entry give "Horror: 3, Sci-Fi: 1".
        return string.Join(", ", all.Where(a => !string.IsNullOrWhiteSpace(a.Genre))
            .GroupBy(a => a.Genre.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select(g => $"{g.Key}: {g.Count()}"));
    }

    /// <summary>
    /// The extension is lower-cased first, so ".PNG" also maps to image/png. Unknown or missing
    /// extensions fall back to application/octet-stream.
    /// </summary>
    static string MimeType(string path) => System.IO.Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".glb" => "model/gltf-binary",
        ".wav" => "audio/wav",
        ".mp3" => "audio/mpeg",
        ".mp4" => "video/mp4",
        ".json" => "application/json",
        ".txt" => "text/plain",
        _ => "application/octet-stream",
    };
}
