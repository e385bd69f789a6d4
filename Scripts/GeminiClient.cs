/*
 * Adds image generation to the Gemini language-model client. A prompt and its reference images go
 * out as one generateContent request through the backend, and the first inline image in the reply
 * is decoded, cached locally and returned with any text the model wrote. Each call clears
 * LastPermanentError first and sets it only for a permanent HTTP error or a blocked prompt, so it
 * always describes the latest call. Debug copies of the inputs and the output are saved along the
 * way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using AILib.Internal;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using Utils;
using AILib;

/// <summary>
/// Gemini through the backend's Gemini proxy: a language model (/api/gemini/responses) and, with
/// ImageModel set, an image generator (/api/gemini/models/{ImageModel}:generateContent, answered
/// with inline image data).
/// </summary>
public class GeminiClient : LLMRestClient, IImageGenerator, IPermanentErrorReporter
{
    private const int MaxReferenceImages = 14;

    /// <summary>Image model name, e.g. "gemini-2.5-flash-image"; null uses the default image model.</summary>
    public string ImageModel;

    public GeminiClient(string Model) : base(Model, "gemini") { }

    public int MaxInputImages => MaxReferenceImages;
    public string LastPermanentError { get; private set; }

    /// <summary>
    /// Plain images become entries with no caption, with nulls removed, so both overloads share one
    /// path.
    /// </summary>
    public Task<List<GeneratedImage>> GenerateImages(
        List<ImageData> inputImages, string rootFolder, string foldername,
        int maxInputResolution = 512, bool forceGenerate = false,
        OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null,
        string assetName = null, string assetPath = null, string mediaType = null,
        AILogType logType = AILogType.General)
        => GenerateImagesWithPrompts(inputImages?.Where(i => i != null).Select(i => new ImageWithPrompt { Image = i }).ToList(),
            rootFolder, foldername, maxInputResolution, forceGenerate, outputData, ignoreSimilarCache, prompt, assetName, assetPath, mediaType, logType);

    public async Task<List<GeneratedImage>> GenerateImagesWithPrompts(
        List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
        int maxInputResolution = 512, bool forceGenerate = false,
        OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null,
        string assetName = null, string assetPath = null, string mediaType = null,
        AILogType logType = AILogType.General)
    {
        LastPermanentError = null;
        if (string.IsNullOrWhiteSpace(prompt)) return null;

        // A cached result for the asset path returns before any request is made, with the
        // permanent error left cleared.
        var cached = await GeneratedImageCache.TryLoad(assetPath, forceGenerate);
        if (cached != null) return cached;

        var output = outputData ?? OutputData.Default;
        // References beyond MaxReferenceImages are dropped, and entries without an image are
        // skipped.
        var inputs = (imagesWithPrompts ?? new List<ImageWithPrompt>()).Where(i => i.Image != null).Take(MaxInputImages).ToList();
        // The debug copies use the output's JPEG quality, or 90 when that is zero or negative.
        GeminiClientDebug.SaveInputImagesToDebug(prompt, inputs, assetName ?? "image", maxInputResolution, output.JpegQuality > 0 ? output.JpegQuality : 90, foldername);

        // The main prompt is the first part, and each reference then adds its caption, if any,
        // directly before its image, so every caption sits next to the image it describes.
        var parts = new JArray { new JObject { ["text"] = prompt } };
        foreach (var input in inputs)
        {
            if (!string.IsNullOrWhiteSpace(input.Prompt)) parts.Add(new JObject { ["text"] = input.Prompt });
            // Images are scaled to maxInputResolution when an image processor exists, and are
            // always sent base64-encoded as JPEG at quality 90.
            var image = CoreServices.ImageProcessor != null ? CoreServices.ImageProcessor.ScaleToMaxDim(input.Image, maxInputResolution) : input.Image;
            parts.Add(new JObject { ["inlineData"] = new JObject { ["mimeType"] = "image/jpeg", ["data"] = Convert.ToBase64String(image.EncodeToJPG(90)) } });
        }
        var (w, h) = output.ToPixelDimensions();
        // Only image output is requested; the aspect ratio defaults to 1:1 and the pixel size
        // comes from the output settings.
        var request = new JObject
        {
            ["contents"] = new JArray { new JObject { ["role"] = "user", ["parts"] = parts } },
            ["generationConfig"] = new JObject
            {
                ["responseModalities"] = new JArray { "IMAGE" },
                ["imageConfig"] = new JObject { ["aspectRatio"] = output.AspectRatio ?? "1:1", ["width"] = w, ["height"] = h },
            },
        };
        // Provider settings go into generationConfig and overwrite keys of the same name there,
        // including imageConfig.
        if (output.ProviderSettings is { Count: > 0 })
            foreach (var kvp in output.ProviderSettings) request["generationConfig"][kvp.Key] = kvp.Value;

        string model = ImageModel ?? "gemini-2.5-flash-image";
        string body = AiPayloadBuilder.WithContext(request, FeatureIds.Design, TaskType.Image, assetName ?? model,
            AIGameDefinition.CurrentGameId, assetPath, ProviderName).ToAiJson();
        AIDebugLogger.LogRequest($"{Label} Image", prompt, logType, model);
        var sw = Stopwatch.StartNew();
        HttpResult result = await BackendNetworkUtils.HttpPostJsonWithBearer(
            $"{CoreServices.Auth.ApiBaseUrl}/api/gemini/models/{Uri.EscapeDataString(model)}:generateContent", body, 120);
        if (!result.Success)
        {
            // Only errors that LLMException classes as permanent are kept; other failures return
            // null and leave the error cleared.
            if (LLMException.IsPermanentHttpError(result.ResponseCode)) LastPermanentError = result.ErrorMessage;
            AIDebugLogger.Log($"[Gemini] Image generation failed: {result.ErrorMessage}", logType);
            return null;
        }

        JObject response = JObject.Parse(result.Response);
        var partsOut = response.SelectTokens("candidates[*].content.parts[*]").OfType<JObject>().ToList();
        // Parts from all candidates are scanned, and both the inlineData and inline_data spellings
        // are accepted; the first non-empty data is used.
        string data = partsOut.Select(p => (string)(p["inlineData"]?["data"] ?? p["inline_data"]?["data"])).FirstOrDefault(d => !string.IsNullOrEmpty(d));
        if (data == null)
        {
            // When there is no image, a promptFeedback block reason counts as a permanent error,
            // and the log shows whatever text the model returned instead.
            string blockReason = (string)response.SelectToken("promptFeedback.blockReason");
            if (blockReason != null) LastPermanentError = $"blocked: {blockReason}";
            string text = string.Concat(partsOut.Select(p => (string)p["text"]));
            AIDebugLogger.Log($"[Gemini] Image: no image in response. {blockReason} {TextUtils.Truncate(text ?? "", 300)}", logType);
            return null;
        }

        byte[] bytes = Convert.FromBase64String(data);
        var texture = new ImageData(2, 2);
        // Bytes that can't be decoded return null before anything is cached or logged as a
        // response.
        if (!texture.LoadImage(bytes)) return null;
        GeminiClientDebug.SaveOutputImageToDebug(texture, rootFolder, foldername, assetName ?? "image");
        string path = GeneratedImage.SaveToLocalCache(bytes, assetPath, rootFolder, foldername, assetName);
        // The cost is read from the response headers and may be null.
        float? cost = BackendNetworkUtils.CostFromHeaders(result.ResponseHeaders);
        AIDebugLogger.LogResponse($"{Label} Image", $"Generated in {sw.Elapsed.TotalSeconds:F2}s",
            new JObject { ["bytes"] = bytes.Length, ["resolution"] = $"{texture.width}x{texture.height}", ["cost"] = cost }, logType, (float)sw.Elapsed.TotalSeconds);
        // Text parts are joined and attached trimmed, or null when there are none.
        string textPart = string.Concat(partsOut.Select(p => (string)p["text"] ?? ""));
        return new List<GeneratedImage> { new GeneratedImage { Texture = texture, ImageBytes = bytes, Path = path, CostUsd = cost, Text = textPart.IsSet() ? textPart.Trim() : null } };
    }
}
