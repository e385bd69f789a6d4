using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Newtonsoft.Json;

namespace Splats.Internal
{
    // Publishes one converted splat world folder into the shared asset
    // library game: every published splat becomes an asset record carrying
    // its source image, name and description. Uploads the generated .spz,
    // the original source image, the collider mesh and world.json into an
    // <id>/ folder under the library game.
    internal static class SplatLibraryUploader
    {
        /// <summary>
        /// Static, so it holds for the whole editor session. Once it is set, later calls skip the
        /// game upload even for a different libraryGameId.
        /// </summary>
        private static bool libraryGameEnsured;

        // Creates the library game on first use, then uploads the .spz +
        // source image + sibling files under an <id>/ folder and stores the
        // description/keywords on the asset record. Returns the blob folder
        // prefix.
        public static async UniTask<string> UploadAsync(string worldFolder, string description,
                                                        IReadOnlyList<string> keywords, string sourceImagePath,
                                                        string libraryGameId)
        {
            await EnsureLibraryGameAsync(libraryGameId);

            // Trimming first keeps a trailing separator from producing an empty id, e.g.
            // "Worlds/abc/" gives "abc".
            var id = Path.GetFileName(worldFolder.TrimEnd('/', '\\'));
            var prefix = SplatLibraryConfig.BlobPrefix(id);
            var assetPath = prefix + "/" + id + ".spz";

            // Throws after the library game is ensured but before any blob is written, so a
            // missing .spz leaves no partial folder.
            var spzPath = FindSpz(worldFolder)
                          ?? throw new InvalidOperationException("No .spz found in " + worldFolder + " to upload.");
            var spzBytes = File.ReadAllBytes(spzPath);

            var metadata = AssetMetadataBuilder.BuildBase(
                assetPath, id, "Splats", MediaCategory.Splats, null, description, description, keywords?.ToList());
            metadata.generationIsValidated = true;

            // Source image first, so the .spz's catalog entry can reference it.
            if (!string.IsNullOrEmpty(sourceImagePath) && File.Exists(sourceImagePath))
            {
                // The image keeps its own file name inside the id folder, e.g.
                // "<prefix>/photo.png".
                var imagePath = prefix + "/" + Path.GetFileName(sourceImagePath);
                metadata.imagePath = imagePath;
                await UploadBlobAsync(File.ReadAllBytes(sourceImagePath), imagePath);
            }

            await UploadCatalogAssetAsync(spzBytes, assetPath, metadata, libraryGameId);

            // Sibling files (collider mesh, world.json) go next to the .spz
            // in the id-keyed blob folder.
            await UploadSiblingIfPresent(SplatWorldPaths.Collider(worldFolder), prefix + "/collider.glb");
            await UploadSiblingIfPresent(SplatWorldPaths.Info(worldFolder), prefix + "/world.json");

            return prefix;
        }

        private static async UniTask EnsureLibraryGameAsync(string libraryGameId)
        {
            if (libraryGameEnsured) return;
            var request = new UploadGameDefinitionRequest
            {
                gameId = libraryGameId,
                name = "Splat Asset Library",
                description = "Auto-managed library of tool-generated splat backgrounds.",
                definition = new SplatLibraryDefinition()
            };
            await BackendUtils.PostAsync<object>("games/uploadGameDef", request);
            // Set only after the post returns, so a failed call is retried on the next upload.
            libraryGameEnsured = true;
        }

        // Uploads the .spz as a catalog asset of the library game, with its
        // metadata sent alongside as a multipart form field.
        private static async UniTask UploadCatalogAssetAsync(byte[] data, string assetPath, AssetMetadata metadata,
                                                             string libraryGameId)
        {
            var metadataJson = JsonConvert.SerializeObject(metadata);
            // Escaped so an id containing '/' or spaces stays a single path segment.
            var path = $"games/{Uri.EscapeDataString(libraryGameId)}/assetUpload";
            var form = new Dictionary<string, string> { { "metadata", metadataJson } };
            var upload = new BackendUtils.FileUploadData
            {
                Data = data,
                FileName = Path.GetFileName(assetPath),
                MimeType = FileUtils.GuessMediaType(assetPath)
            };
            await BackendUtils.PostMultipartAsync<object>(path, form, upload);
        }

        private static async UniTask UploadSiblingIfPresent(string localFile, string blobPath)
        {
            // Missing siblings are skipped silently. Only the .spz is required.
            if (!File.Exists(localFile)) return;
            await UploadBlobAsync(File.ReadAllBytes(localFile), blobPath);
        }

        // Stores the bytes, base64-encoded, under the given blob path.
        private static async UniTask UploadBlobAsync(byte[] bytes, string blobPath)
        {
            var request = new UploadBlobRequest
            {
                blobPath = blobPath,
                data = Convert.ToBase64String(bytes)
            };
            await BackendUtils.PostAsync<object>("games/uploadToBlob", request);
        }

        // Any .spz under the world folder that isn't inside a compat/ folder.
        // Prefers the one named after the id folder's leaf name, otherwise
        // the first one found.
        private static string FindSpz(string worldFolder)
        {
            var candidates = Directory
                .EnumerateFiles(worldFolder, "*.spz", SearchOption.AllDirectories)
                .Where(p => !p.Replace('\\', '/').Contains("/compat/", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var leaf = Path.GetFileName(worldFolder.TrimEnd('/', '\\'));
            // Ordinal, case-sensitive match against the folder name. If nothing matches, the
            // result depends on enumeration order.
            return candidates.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == leaf)
                   ?? candidates.FirstOrDefault();
        }
    }
}
