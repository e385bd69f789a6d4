/*
 * Produces one image through the backend's /api/openai/images routes, either from text alone or by
 * editing up to sixteen readable reference images. GenerateImages returns a stored asset when
 * assetPath is set and forceGenerate is false; otherwise it calls PostEdit or PostGenerate, pulls
 * the picture out of the reply with ExtractImageBytes, downloads it if only a URL came back,
 * caches it and logs time and cost. GenerateImagesWithPrompts only merges per-image prompts into
 * one prompt and delegates to GenerateImages. Both request builders take their size string from
 * SizeFor and let ProviderSettings override their fields.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Newtonsoft.Json.Linq;
using AILib.Internal;
using Utils;

namespace PelnoRo
{
    /// <summary>
    /// Image generation via OpenAI Images API.
    /// Supports text-only generation (/images/generations) and reference-image editing (/images/edits).
    /// </summary>
    public class OpenAIImageClient : IImageGenerator
    {
        private readonly string model;
        /// <summary>
        /// 16 is both the pixel grid every requested side is snapped to and, through
        /// MaxInputImages, the cap on reference images; changing it changes both.
        /// </summary>
        private const int SizeGrid = 16;
        /// <summary>
        /// MaxLongSide and MaxShortSide bound the size at 3840x2160 in either orientation, and
        /// MaxAspect limits the side ratio to 3:1.
        /// </summary>
        private const int MaxLongSide = 3840;
        private const int MaxShortSide = 2160;
        private const float MaxAspect = 3f;
        public string ProviderName { get; }
        public int MaxInputImages => SizeGrid;

        public OpenAIImageClient(string model, string providerName)
        {
            this.model = model;
            ProviderName = providerName;
        }

        public async Task<List<GeneratedImage>?> GenerateImages(
            List<ImageData?>? inputImages,
            string rootFolder,
            string foldername,
            int maxInputResolution = 512,
            bool forceGenerate = false,
            OutputData? outputData = null,
            bool ignoreSimilarCache = false,
            string? prompt = null,
            string? assetName = null,
            string? assetPath = null,
            string? mediaType = null,
            AILogType logType = AILogType.General)
        {
            // A missing or blank prompt returns null before any cache lookup or request.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return null;
            }

            // Cache path: non-empty stored bytes are returned without a network call; that result
            // carries no ImageBytes and no cost, and its Path is the asset path under the
            // generation cache root.
            if (!forceGenerate && !string.IsNullOrEmpty(assetPath))
            {
                var cached = (await Backend.DreamFile.Load(assetPath)).Item1;
                if (cached != null && cached.Length > 0)
                {
                    var img = new ImageData(2, 2);
                    img.LoadImage(cached, false);
                    var filePath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
                    return new List<GeneratedImage> { new GeneratedImage { Texture = img, ImageBytes = null, Path = filePath } };
                }
            }

            var sw = Stopwatch.StartNew();
            var output = outputData ?? OutputData.Default;
            // Only non-null, readable images count, at most 16; if every supplied image is null or
            // unreadable, isEdit is false and a text-only generation is sent instead of an edit.
            var referenceImages = inputImages?.Where(i => i != null && i.isReadable).Take(MaxInputImages).ToList() ?? new List<ImageData?>();

            bool isEdit = referenceImages.Count > 0;
            // The debug copy receives the original list, including entries filtered out above.
            ImageModelDebug.SaveInputs(ProviderName ?? "OpenAI", prompt!, inputImages, assetName ?? "image", maxInputResolution, output.JpegQuality, foldername);

            HttpResult result = isEdit
                ? await PostEdit(referenceImages!, prompt!, output, assetName, assetPath)
                : await PostGenerate(prompt!, output, assetName, assetPath);

            if (!result.Success)
            {
                AIDebugLogger.Log($"[OpenAI] Image {(isEdit ? "edit" : "generation")} failed: {result.ErrorMessage}", logType);
                return null;
            }

            // The reply may carry the image inline as base64 or only as a URL; the URL is fetched
            // only when no inline bytes were found.
            byte[]? bytes = ExtractImageBytes(result.Response, out var sourceUrl);
            if (bytes == null && !string.IsNullOrEmpty(sourceUrl))
            {
                bytes = await Http.GetBytesAsync(sourceUrl!);
            }
            if (bytes == null)
            {
                AIDebugLogger.Log($"[OpenAI] Image: no b64_json or url in response. Body: {(result.Response != null ? TextUtils.Truncate(result.Response, 400) : null)}", logType);
                return null;
            }

            var texture = new ImageData(2, 2);
            texture.LoadImage(bytes, false);
            ImageModelDebug.SaveOutput(texture);
            sw.Stop();

            // Bytes are written to the local cache before cost and timing are logged; the returned
            // entry keeps both the decoded texture and the raw bytes.
            var cachedPath = GeneratedImage.SaveToLocalCache(bytes, assetPath, rootFolder, foldername, assetName);
            // The cost is nullable and goes unchanged into both the log entry and the returned
            // image.
            float? costUsd = BackendNetworkUtils.CostFromHeaders(result.ResponseHeaders);
            var logContent = new JObject { ["bytes"] = bytes.Length, ["resolution"] = $"{texture.width}x{texture.height}", ["cost"] = costUsd };
            AIDebugLogger.LogResponse($"{ProviderName ?? "OpenAI"} Image {(isEdit ? "Edit" : "Generation")}", $"Generated in {sw.Elapsed.TotalSeconds:F2}s", logContent, logType, (float)sw.Elapsed.TotalSeconds);

            return new List<GeneratedImage> { new GeneratedImage { Texture = texture, ImageBytes = bytes, Path = cachedPath, CostUsd = costUsd } };
        }

        public Task<List<GeneratedImage>?> GenerateImagesWithPrompts(
            List<ImageWithPrompt> imagesWithPrompts,
            string rootFolder,
            string foldername,
            int maxInputResolution = 512,
            bool forceGenerate = false,
            OutputData? outputData = null,
            bool ignoreSimilarCache = false,
            string? prompt = null,
            string? assetName = null,
            string? assetPath = null,
            string? mediaType = null,
            AILogType logType = AILogType.General)
        {
            // Per-image prompts are appended on separate lines after the main prompt: prompt "A"
            // with image prompts "x" and "y" becomes "A\nx\ny". Null concatenates as empty, so a
            // null prompt with image prompts yields "\nx\ny", while a null prompt with none stays
            // null and GenerateImages returns null.
            string finalPrompt = prompt!;
            if (imagesWithPrompts != null)
            {
                var perImagePrompts = imagesWithPrompts.Where(p => !string.IsNullOrWhiteSpace(p.Prompt)).ToList();
                if (perImagePrompts.Any())
                {
                    finalPrompt = prompt + "\n" + string.Join("\n", perImagePrompts.Select(p => p.Prompt));
                }
            }

            // Images keep their list order and null ones are dropped; mediaType is not forwarded
            // and is passed as null.
            List<ImageData?>? images = imagesWithPrompts != null
                ? imagesWithPrompts.Select(iwp => iwp.Image).Where(i => i != null).ToList()
                : null;

            return GenerateImages(images!, rootFolder, foldername, maxInputResolution,
                forceGenerate, outputData, ignoreSimilarCache,
                finalPrompt!, assetName, assetPath, null, logType);
        }

        // ───────────────────────────────────────────────
        // Requests
        // ───────────────────────────────────────────────

        private async Task<HttpResult> PostGenerate(string prompt, OutputData output, string? assetName, string? assetPath)
        {
            // JSON body for a text-only request, always asking for a single image (n = 1) at the
            // size chosen by SizeFor.
            var core = new JObject
            {
                ["model"] = model,
                ["prompt"] = prompt,
                ["n"] = 1,
                ["size"] = SizeFor(output),
            };
            // Provider settings are copied after the core fields, so a key such as size or model
            // in ProviderSettings replaces the computed value.
            if (output.ProviderSettings is { Count: > 0 } imageParams)
            {
                foreach (var kvp in output.ProviderSettings) core[kvp.Key] = kvp.Value;
            }

            // Wraps the request with feature, task type, asset name (falling back to the model
            // name), game id and provider before posting to the backend route.
            var body = AiPayloadBuilder
                .WithContext(core, FeatureIds.Design, TaskType.Image, assetName ?? model, AIGameDefinition.CurrentGameId, assetPath, ProviderName)
                .ToAiJson();
            return await BackendNetworkUtils.HttpPostJsonWithBearer($"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/openai/images/generations", body!);
        }

        /// <summary>
        /// Each image is scaled by ScaleToMaxDim with a limit of 1536 and PNG-encoded; empty
        /// encodings are dropped, and each remaining one becomes a (bytes, file name, content type)
        /// part listed under the image[] key.
        /// </summary>
        private async Task<HttpResult> PostEdit(List<ImageData?> images, string prompt, OutputData output, string? assetName, string? assetPath)
        {
            // OpenAI image /edits endpoint accepts up to 16 PNG input images.
            var imageParts = images.Select(img => ImageProcessor.ScaleToMaxDim(img!, 1536).EncodeToPNG())
                .Where(b => b != null && b.Length > 0)
                .Select(b => (object)(b!, "image.png", "image/png"))
                .ToList();
            // When nothing encodes, a failed HttpResult is returned without any request, and
            // GenerateImages logs its message.
            if (imageParts.Count == 0)
            {
                return new HttpResult { Success = false, ErrorMessage = "[OpenAI] Edit: failed to encode input images" };
            }

            // Multipart fields: n is sent as the string "1" here, unlike the numeric n in the JSON
            // request.
            var parts = new Dictionary<string, object>
            {
                ["image[]"] = imageParts,
                ["model"] = model!,
                ["prompt"] = prompt,
                ["n"] = "1",
                ["size"] = SizeFor(output),
            };
            if (output.ProviderSettings is { Count: > 0 } editParams)
            {
                foreach (var kvp in output.ProviderSettings) parts[kvp.Key] = kvp.Value;
            }
            // context is set after the provider settings, so it replaces any ProviderSettings
            // entry named context; its payload is an empty object wrapped with the same metadata
            // as in PostGenerate.
            parts["context"] = AiPayloadBuilder
                .WithContext(new { }, FeatureIds.Design, TaskType.Image, assetName ?? model, AIGameDefinition.CurrentGameId, assetPath, ProviderName)
                .ToAiJson()!;
            return await BackendNetworkUtils.HttpPostMultipartWithBearer($"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/openai/images/edits", parts);
        }

        // ───────────────────────────────────────────────
        // Helper
        // ───────────────────────────────────────────────

        /// <summary>
        /// Maps the desired output aspect ratio to an OpenAI-supported size string.
        /// OpenAI accepts arbitrary WxH image sizes that satisfy model-dependent constraints
        /// (GPT image models: each side divisible by 16, longest side <= 3840px, aspect <= 3:1,
        /// total pixels within model limits). The resulting image is cropped to match. Wider
        /// than 3:1 / 1:3 sizes are unsupported and are clamped to the nearest legal ratio.
        /// </summary>
        private static string SizeFor(OutputData output)
        {
            // Example: 1000x100 has aspect 10, so height becomes 333.33; scale stays 1 because
            // both sides are under the caps; snapping gives 992x336, since Math.Round rounds 62.5
            // to the even 62. For 8000x4000 the aspect is within range, scale is min(3840/8000,
            // 2160/4000) = 0.48, giving 3840x1920.
            var (pixelWidth, pixelHeight) = output.ToPixelDimensions();

            // Each side is raised to at least 16 before the ratio test, so a zero dimension cannot
            // cause a division by zero.
            float width = Math.Max(pixelWidth, SizeGrid);
            float height = Math.Max(pixelHeight, SizeGrid);

            // Clamp to the nearest legal extreme aspect ratio (OpenAI's supported range).
            if (width / height > MaxAspect) height = width / MaxAspect;
            else if (height / width > MaxAspect) width = height / MaxAspect;

            // Scale DOWN (never up) to fit the maximum legal surface: long side <= 3840px,
            // short side <= 2160px, total pixels <= 8,294,400.
            float scale = Math.Min(1f, Math.Min(MaxLongSide / Math.Max(width, height), MaxShortSide / Math.Min(width, height)));
            width *= scale;
            height *= scale;

            return $"{SnapToGrid(width)}x{SnapToGrid(height)}";
        }

        /// <summary>Rounds a pixel-space dimension to OpenAI's required multiple-of-16 grid.</summary>
        private static int SnapToGrid(float v)
        {
            // Rounds to the nearest multiple of 16, with midpoints going to the even multiple
            // under Math.Round's default, then clamps the result to the range 16–3840.
            return Math.Clamp((int)Math.Round(v / SizeGrid) * SizeGrid, SizeGrid, MaxLongSide);
        }

        private static byte[]? ExtractImageBytes(string? responseBody, out string? sourceUrl)
        {
            sourceUrl = null;
            if (string.IsNullOrEmpty(responseBody)) return null;
            var json = JObject.Parse(responseBody);
            // Some replies wrap the API JSON as a string in rawJson; that inner text is parsed and
            // used instead.
            if (json["rawJson"]?.Type == JTokenType.String)
            {
                json = JObject.Parse((string)json["rawJson"]!);
            }
            // Only the first entry of data is read. b64_json wins when present; otherwise url is
            // returned through sourceUrl and the method returns null, leaving the download to the
            // caller.
            var data = json["data"] as JArray;
            var first = data?.FirstOrDefault() as JObject;
            if (first == null) return null;
            var b64 = first["b64_json"]?.ToString();
            if (!string.IsNullOrEmpty(b64)) return Convert.FromBase64String(b64!);
            sourceUrl = first["url"]?.ToString();
            return null;
        }
    }
}
