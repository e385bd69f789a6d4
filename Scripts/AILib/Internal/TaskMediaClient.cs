/*
 * Each public generator method follows the same path: check Supports for its MediaKind, try a
 * cache where one exists, build a JObject input, call the subclass's RunForUrl and download what
 * the returned URL points to. A subclass supplies three things: Supports, RunForUrl and VideoSpec,
 * which chooses and maps the video fields. Mesh requests go through MeshFromImage and end in
 * MeshDownload.Finish. LastPermanentError is written by subclasses and read here only in the mesh
 * failure message. Text-to-3D is never attempted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;

namespace AILib.Internal
{
    /// <summary>
    /// Common part of providers that run every kind of media as a submitted task which ends with
    /// a result URL (Replicate predictions, PiAPI tasks). A subclass says how to run a task; this
    /// class builds the inputs for images, video, music, sound effects and meshes, downloads the
    /// result and wraps it.
    /// </summary>
    public abstract class TaskMediaClient : IImageGenerator, IVideoGenerator, IMusicGenerator, ISfxGenerator, IMeshGenerator, IPermanentErrorReporter
    {
        /// <summary>
        /// The kind is passed to both Supports and RunForUrl, so a subclass can choose a model per
        /// kind.
        /// </summary>
        public enum MediaKind { Image, Video, Music, Sfx, Mesh }

        /// <summary>
        /// Used in log lines and failure messages, and lower-cased as the provider tag stored with
        /// cached meshes.
        /// </summary>
        public string ProviderName;
        /// <summary>
        /// Only subclasses set this, and nothing in this class clears it, so a value can outlive
        /// the request that set it.
        /// </summary>
        public string LastPermanentError { get; protected set; }

        protected TaskMediaClient(string providerName)
        {
            ProviderName = providerName;
        }

        /// <summary>True when the client was configured with a model for this kind.</summary>
        protected abstract bool Supports(MediaKind kind);

        /// <summary>Runs one task for kind with the given input and returns its result URL (null on failure).</summary>
        protected abstract Task<string> RunForUrl(MediaKind kind, JObject input, string label, string assetPath, bool hasInputImage, CancellationToken ct);

        /// <summary>Request fields for the video options, per the model's parameter spec.</summary>
        protected abstract ModelRegistry.VideoParamSpec VideoSpec { get; }

        /// <summary>
        /// Is 1 when an image model is configured and 0 otherwise; GenerateImages attaches a
        /// reference image only when it is above 0.
        /// </summary>
        public virtual int MaxInputImages => Supports(MediaKind.Image) ? 1 : 0;
        public bool RequiresInputImage => true;
        public bool RequiresCleaning => true;

        /// <summary>
        /// An empty or missing download is logged and returns (null, null). assetPath is relative
        /// to GenerationCacheRoot; without it, nothing is written and the AudioData has a null
        /// path.
        /// </summary>
        public async Task<(AudioData clip, byte[] bytes)> DownloadAudio(string url, string audioType, string assetPath = null)
        {
            byte[] bytes = await CoreServices.Http.GetBytesAsync(url);
            if (bytes == null || bytes.Length == 0)
            {
                CoreServices.Logger?.LogWarning($"[{ProviderName}] audio download failed: {url}");
                return (null, null);
            }
            string path = !string.IsNullOrEmpty(assetPath) ? System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath) : null;
            if (path != null) FileUtils.WriteAllBytesWithDirectory(path, bytes);
            return (AudioData.FromBytes(bytes, audioType, path), bytes);
        }

        public Task<List<GeneratedImage>> GenerateImagesWithPrompts(List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // Only non-blank captions are kept and appended line by line after the prompt; e.g.
            // prompt "castle" with captions "red roof", "" and "moat" becomes "castle\nred
            // roof\nmoat".
            var captions = imagesWithPrompts?.Where(i => !string.IsNullOrWhiteSpace(i.Prompt)).Select(i => i.Prompt).ToList();
            string fullPrompt = captions is { Count: > 0 } ? prompt + "\n" + string.Join("\n", captions) : prompt;
            return GenerateImages(imagesWithPrompts?.Select(i => i.Image).ToList(), rootFolder, foldername, maxInputResolution,
                forceGenerate, outputData, ignoreSimilarCache, fullPrompt, assetName, assetPath, mediaType, logType);
        }

        public async Task<List<GeneratedImage>> GenerateImages(List<ImageData> inputImages, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // A missing image model or a blank prompt returns null rather than a failure, before
            // any cache lookup or request.
            if (!Supports(MediaKind.Image) || string.IsNullOrWhiteSpace(prompt)) return null;
            // The cache is consulted before anything is sent, and forceGenerate is passed through
            // to it.
            var cached = await GeneratedImageCache.TryLoad(assetPath, forceGenerate);
            if (cached != null) return cached;

            var output = outputData ?? OutputData.Default;
            // Size, aspect ratio (default "1:1") and format (jpg or png) all come from the same
            // OutputData, which falls back to OutputData.Default.
            var (width, height) = output.ToPixelDimensions();
            var input = new JObject
            {
                ["prompt"] = prompt,
                ["width"] = width,
                ["height"] = height,
                ["aspect_ratio"] = output.AspectRatio ?? "1:1",
                ["output_format"] = output.DownloadAsJpeg ? "jpg" : "png",
            };
            // Only the first non-null input image is sent. It is downscaled to maxInputResolution
            // when an ImageProcessor is available and sent at its own size otherwise.
            var reference = inputImages?.FirstOrDefault(i => i != null);
            if (reference != null && MaxInputImages > 0)
                input["image"] = (CoreServices.ImageProcessor?.ScaleToMaxDim(reference, maxInputResolution) ?? reference).ToDataUri();
            // Provider settings are copied last, so a key such as "width" overrides the value
            // built above.
            if (output.ProviderSettings is { Count: > 0 })
                foreach (var kvp in output.ProviderSettings) input[kvp.Key] = kvp.Value;

            // hasInputImage is read back from the input, so it is true only when a reference was
            // actually attached.
            string url = await RunForUrl(MediaKind.Image, input, assetName ?? "image", assetPath, input["image"] != null, CancellationToken.None);
            if (url == null) return null;
            byte[] bytes = await CoreServices.Http.GetBytesAsync(url);
            // The texture is created at 2×2 and then filled by LoadImage. A null download or a
            // failed decode returns null and nothing is saved.
            var texture = new ImageData(2, 2);
            if (bytes == null || !texture.LoadImage(bytes)) return null;
            // The image is saved to the local cache only after it decodes, and the method returns
            // a one-element list.
            string path = GeneratedImage.SaveToLocalCache(bytes, assetPath, rootFolder, foldername, assetName);
            return new List<GeneratedImage> { new GeneratedImage { Texture = texture, ImageBytes = bytes, Path = path } };
        }

        /// <summary>
        /// The plain overload has no last frame and carries only the prompt and asset path.
        /// </summary>
        public Task<byte[]> GenerateVideo(ImageData image, string prompt = null, string assetPath = null, string mediaType = null)
            => GenerateVideoAdvanced(image, null, new VideoGenerationOptions { Prompt = prompt, AssetPath = assetPath }, mediaType);

        public async Task<byte[]> GenerateVideoAdvanced(ImageData firstFrame, ImageData lastFrame, VideoGenerationOptions options, string mediaType = null)
        {
            if (!Supports(MediaKind.Video)) return null;
            options ??= new VideoGenerationOptions();
            // When the asset path is set, any non-empty bytes found for it are returned and no
            // task runs.
            if (!string.IsNullOrEmpty(options.AssetPath))
            {
                var (cached, _) = await Backend.DreamFile.Load(options.AssetPath);
                if (cached is { Length: > 0 }) return cached;
            }
            var input = new JObject { ["prompt"] = options.Prompt ?? "" };
            if (firstFrame != null) input["first_frame_image"] = firstFrame.ToDataUri();
            // With a null spec only the prompt and first frame are sent. Otherwise each option is
            // sent only when the spec names a field for it, and for duration, resolution and
            // aspect ratio also a mapping function.
            var spec = VideoSpec;
            if (spec != null)
            {
                if (spec.DurationField != null && spec.MapDuration != null) input[spec.DurationField] = spec.MapDuration(options.Duration);
                if (spec.AudioField != null) input[spec.AudioField] = options.GenerateAudio;
                if (spec.ResolutionField != null && spec.MapResolution != null) input[spec.ResolutionField] = spec.MapResolution(options.Resolution);
                if (spec.AspectRatioField != null && spec.MapAspectRatio != null) input[spec.AspectRatioField] = spec.MapAspectRatio(options.AspectRatio);
                // The last frame is used only when the spec names a field for it; otherwise it is
                // dropped.
                if (spec.LastFrameField != null && lastFrame != null) input[spec.LastFrameField] = lastFrame.ToDataUri();
                if (spec.NegativePromptField != null && !string.IsNullOrEmpty(options.NegativePrompt)) input[spec.NegativePromptField] = options.NegativePrompt;
                if (spec.SeedField != null && options.Seed.HasValue) input[spec.SeedField] = options.Seed.Value;
            }
            string url = await RunForUrl(MediaKind.Video, input, "video", options.AssetPath, firstFrame != null, CancellationToken.None);
            // Returns the raw bytes from the result URL, or null when the task produced no URL.
            return url == null ? null : await CoreServices.Http.GetBytesAsync(url);
        }

        public async Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(bool forceInstrumental = true, string lyrics = null,
            string prompt = null, string assetPath = null, double? duration = null, string mediaType = null)
        {
            if (!Supports(MediaKind.Music)) return (null, null);
            // make_instrumental is always sent. Lyrics are added only when instrumental is off and
            // the lyrics are non-blank.
            var input = new JObject { ["prompt"] = prompt ?? "", ["make_instrumental"] = forceInstrumental };
            if (duration.HasValue) input["duration"] = duration.Value;
            if (!forceInstrumental && !string.IsNullOrWhiteSpace(lyrics)) input["lyrics"] = lyrics;
            string url = await RunForUrl(MediaKind.Music, input, "music", assetPath, false, CancellationToken.None);
            if (url == null) return (null, null);
            // The audio type comes from the URL's ending, compared without case: "out.WAV" gives
            // "wav" and "out.mp3" gives "mpeg".
            var (clip, bytes) = await DownloadAudio(url, url.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "wav" : "mpeg", assetPath);
            return (clip, bytes);
        }

        public async Task<(AudioData audioData, byte[] rawData)> GenerateSoundEffect(string prompt = null, double? duration = null,
            string assetPath = null, string mediaType = null)
        {
            if (!Supports(MediaKind.Sfx)) return (null, null);
            var input = new JObject { ["prompt"] = prompt ?? "" };
            if (duration.HasValue) input["duration"] = duration.Value;
            // Sound effects take the same route as music, with only a prompt and an optional
            // duration.
            string url = await RunForUrl(MediaKind.Sfx, input, "sfx", assetPath, false, CancellationToken.None);
            if (url == null) return (null, null);
            var (clip, bytes) = await DownloadAudio(url, url.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ? "wav" : "mpeg", assetPath);
            return (clip, bytes);
        }

        /// <summary>
        /// Forwards to MeshFromImage as a non-character mesh.
        /// </summary>
        public Task<ModelGenerationResult> ImageToGameObject(ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => MeshFromImage(image, progress, flags, category, assetName, assetPath, false, providerSettings, ct);

        /// <summary>
        /// Only the first non-null image is used. A null or all-null list reaches MeshFromImage as
        /// null and fails there after the pre-generation checks.
        /// </summary>
        public Task<ModelGenerationResult> ImagesToGameObject(IReadOnlyList<ImageData> images, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => MeshFromImage(images?.FirstOrDefault(i => i != null), progress, flags, category, assetName, assetPath, false, providerSettings, ct);

        /// <summary>
        /// Marks the job as a character, which puts the file under "Character" when no asset path
        /// is given; the category defaults to "Character".
        /// </summary>
        public Task<ModelGenerationResult> ImageToCharacter(ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => MeshFromImage(image, progress, flags, category ?? "Character", assetName, assetPath, true, providerSettings, ct);

        /// <summary>
        /// Both text-to-3D methods return a completed failure at once without contacting the
        /// provider.
        /// </summary>
        public Task<ModelGenerationResult> TextToGameObject(string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
            => Task.FromResult(ModelGenerationUtils.Fail($"[{ProviderName}] text-to-3D is not offered; an input image is required", progress));

        public Task<ModelGenerationResult> TextToCharacter(string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
            => Task.FromResult(ModelGenerationUtils.Fail($"[{ProviderName}] text-to-3D is not offered; an input image is required", progress));

        public bool AlreadyExists(string category, string name) => MeshCacheManager.AlreadyExists(category, name);

        private async Task<ModelGenerationResult> MeshFromImage(ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category, string assetName, string assetPath, bool isCharacter, IReadOnlyDictionary<string, string> settings, CancellationToken ct)
        {
            // The order matters: the configuration check comes first, then
            // PerformPreGenerationChecks, which can return a cached or stopping result, and only
            // then the image check. So an existing mesh is returned even when no image is given.
            if (!Supports(MediaKind.Mesh)) return ModelGenerationUtils.Fail($"[{ProviderName}] no mesh model configured", progress);
            var (generate, cachedResult) = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags, ProviderName, null, progress);
            if (!generate) return cachedResult;
            if (image == null) return ModelGenerationUtils.Fail($"[{ProviderName}] needs an input image", progress);

            progress?.Invoke(0.05f, $"Submitting to {ProviderName} ({assetName})");
            // Settings are copied over the input, so a setting named "image" replaces the encoded
            // image.
            var input = new JObject { ["image"] = image.ToDataUri(90) };
            if (settings != null)
                foreach (var kvp in settings) input[kvp.Key] = kvp.Value;
            // Only mesh requests pass the caller's cancellation token; every other kind uses
            // CancellationToken.None.
            string url = await RunForUrl(MediaKind.Mesh, input, assetName ?? "mesh", assetPath, true, ct);
            if (url == null) return ModelGenerationUtils.Fail($"[{ProviderName}] mesh generation failed ({LastPermanentError ?? "no result"})", progress);
            // This path passes no task id and no cost to Finish.
            return await MeshDownload.Finish(url, category, assetName, assetPath, ProviderName?.ToLowerInvariant(), isCharacter, progress, null, ProviderName, null);
        }

        /// <summary>The first URL in a result value: a string, the first of an array, or the first URL-valued field of an object.</summary>
        protected static string FirstUrl(JToken token)
        {
            switch (token)
            {
                case JValue v when v.Type == JTokenType.String:
                    string s = (string)v;
                    return s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ? s : null;
                case JArray a:
                    return a.Select(FirstUrl).FirstOrDefault(u => u != null);
                case JObject o:
                    return o.Properties().Select(p => FirstUrl(p.Value)).FirstOrDefault(u => u != null);
                default:
                    return null;
            }
        }
    }
}
