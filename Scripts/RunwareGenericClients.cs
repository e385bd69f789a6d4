/*
 * Builds Runware clients for images, video, music, sound effects and meshes from a catalog model
 * definition, each one a RunwareClient subclass. Every client turns its inputs into a single
 * Runware task object that names the definition's model, sends it through RunTask, and reads the
 * result URL from the returned entry. It then downloads and converts the result: an image saved to
 * a local cache, raw video bytes, decoded audio, or a finished mesh. Caches are checked before any
 * task is sent. Caller or provider settings are copied onto the task last, so they can replace any
 * field set before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;

/// <summary>
/// Runware clients built from a catalog model definition (ModelRegistry.Runware*Models): image,
/// video, music, sound effect and mesh, all over RunwareClient's submit and poll.
/// </summary>
public static class RunwareGenericClients
{
    /// <summary>
    /// Music and sound effects share one client type; isMusic only changes the display label passed
    /// to the base.
    /// </summary>
    public static IMusicGenerator CreateMusicClient(ModelRegistry.RunwareModelDef def, string providerName) => new AudioClient(def, providerName, isMusic: true);
    public static ISfxGenerator CreateSfxClient(ModelRegistry.RunwareModelDef def, string providerName) => new AudioClient(def, providerName, isMusic: false);

    public class ImageClient : AILib.Internal.RunwareClient, IImageGenerator
    {
        private readonly ModelRegistry.RunwareModelDef def;

        public ImageClient(ModelRegistry.RunwareModelDef def, string providerName)
            : base(TaskType.Image, "Runware " + def.DisplayName, def.PollSeconds, providerName)
        {
            this.def = def;
        }

        public int MaxInputImages => def.MaxInputImages;

        public Task<List<GeneratedImage>> GenerateImagesWithPrompts(List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // Gathers the non-blank captions, in order, to be appended to the main prompt.
            var captions = imagesWithPrompts?.Where(i => !string.IsNullOrWhiteSpace(i.Prompt)).Select(i => i.Prompt).ToList();
            // For example, prompt castle with captions red roof and night becomes castle, red roof
            // and night on three lines; with no captions the prompt passes through unchanged.
            string fullPrompt = captions is { Count: > 0 } ? prompt + "\n" + string.Join("\n", captions) : prompt;
            return GenerateImages(imagesWithPrompts?.Select(i => i.Image).ToList(), rootFolder, foldername, maxInputResolution,
                forceGenerate, outputData, ignoreSimilarCache, fullPrompt, assetName, assetPath, mediaType, logType);
        }

        public async Task<List<GeneratedImage>> GenerateImages(List<ImageData> inputImages, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // A blank prompt ends the call with null before the cache or the network is touched.
            if (string.IsNullOrWhiteSpace(prompt)) return null;
            // Cached images that TryLoad finds for this asset path are returned without sending a
            // new task.
            var cached = await GeneratedImageCache.TryLoad(assetPath, forceGenerate);
            if (cached != null) return cached;

            var output = outputData ?? OutputData.Default;
            // The requested pixel size is snapped by FitDims before it goes into the task.
            var (width, height) = FitDims(output.ToPixelDimensions());
            var task = new JObject
            {
                ["taskType"] = "imageInference",
                ["model"] = def.ModelAir,
                ["positivePrompt"] = prompt,
                ["width"] = width,
                ["height"] = height,
                ["numberResults"] = 1,
                ["outputType"] = "URL",
                ["outputFormat"] = output.DownloadAsJpeg ? "JPG" : "PNG",
            };
            // Keeps at most MaxInputImages non-null images, in order. Each one is scaled to
            // maxInputResolution when an image processor is available, then encoded as a data URI.
            var refs = (inputImages ?? new List<ImageData>()).Where(i => i != null).Take(def.MaxInputImages)
                .Select(i => (CoreServices.ImageProcessor?.ScaleToMaxDim(i, maxInputResolution) ?? i).ToDataUri()).ToList();
            if (refs.Count > 0)
            {
                // Reference-only models receive every image as a reference; other models receive
                // only the first image, as the seed image, and the rest are dropped.
                if (def.UseReferenceImagesOnly) task["referenceImages"] = new JArray(refs);
                else task["seedImage"] = refs[0];
            }
            if (output.ProviderSettings is { Count: > 0 })
                foreach (var kvp in output.ProviderSettings) task[kvp.Key] = kvp.Value;

            var (entry, cost) = await RunTask(task, false, assetPath);
            string url = entry?["imageURL"]?.ToString();
            if (string.IsNullOrEmpty(url))
            {
                AIDebugLogger.Log($"[Runware] {ProviderName}: no image ({LastError})", logType);
                return null;
            }
            byte[] bytes = await DownloadBytes(url);
            if (bytes == null) return null;
            // Bytes that fail to decode end the call with null before anything is saved to the
            // local cache.
            var texture = new ImageData(2, 2);
            if (!texture.LoadImage(bytes)) return null;
            string path = GeneratedImage.SaveToLocalCache(bytes, assetPath, rootFolder, foldername, assetName);
            // The cost reported by RunTask is carried on the single result.
            return new List<GeneratedImage> { new GeneratedImage { Texture = texture, ImageBytes = bytes, Path = path, CostUsd = cost } };
        }

        /// <summary>Snaps to the model's allowed sizes when it has a list, else to multiples of 64.</summary>
        private (int, int) FitDims((int w, int h) want)
        {
            if (def.ImageDims is { Length: > 0 })
            {
                // Aspect ratio of the request; e.g. 1024x576 gives about 1.78.
                float ratio = (float)want.w / want.h;
                // Picks the allowed size whose ratio is closest. OrderBy is stable, so on a tie
                // the size listed earlier wins.
                return def.ImageDims.OrderBy(d => Math.Abs((float)d.w / d.h - ratio)).First();
            }
            // Integer division floors each side to a multiple of 64, with 64 as the minimum:
            // 1000x600 becomes 960x576 and 50x50 becomes 64x64.
            return (Math.Max(64, want.w / 64 * 64), Math.Max(64, want.h / 64 * 64));
        }
    }

    public class VideoClient : AILib.Internal.RunwareClient, IVideoGenerator
    {
        private readonly ModelRegistry.RunwareModelDef def;

        public VideoClient(ModelRegistry.RunwareModelDef def, string providerName)
            : base(TaskType.Generate, "Runware " + def.DisplayName, def.PollSeconds, providerName)
        {
            this.def = def;
        }

        public Task<byte[]> GenerateVideo(ImageData image, string prompt = null, string assetPath = null, string mediaType = null)
            => GenerateVideoAdvanced(image, null, new VideoGenerationOptions { Prompt = prompt, AssetPath = assetPath }, mediaType);

        public async Task<byte[]> GenerateVideoAdvanced(ImageData firstFrame, ImageData lastFrame, VideoGenerationOptions options, string mediaType = null)
        {
            options ??= new VideoGenerationOptions();
            if (!string.IsNullOrEmpty(options.AssetPath))
            {
                // A non-empty stored file at the asset path is returned as the video, and nothing
                // is generated.
                var (cached, _) = await Backend.DreamFile.Load(options.AssetPath);
                if (cached is { Length: > 0 }) return cached;
            }

            var frames = new JArray();
            if (firstFrame != null) frames.Add(new JObject { ["inputImage"] = firstFrame.ToDataUri(), ["frame"] = "first" });
            if (lastFrame != null) frames.Add(new JObject { ["inputImage"] = lastFrame.ToDataUri(), ["frame"] = "last" });
            var task = new JObject
            {
                ["taskType"] = "videoInference",
                ["model"] = def.ModelAir,
                ["positivePrompt"] = options.Prompt ?? "",
                ["duration"] = options.Duration <= VideoDuration.Seconds5 ? 5 : 10,
                ["outputType"] = "URL",
                ["outputFormat"] = "MP4",
            };
            // Frame images are sent only when at least one frame is given, so a prompt-only
            // request goes without them.
            if (frames.Count > 0) task["frameImages"] = frames;
            if (!string.IsNullOrEmpty(options.NegativePrompt)) task["negativePrompt"] = options.NegativePrompt;
            if (options.Seed.HasValue) task["seed"] = options.Seed.Value;

            var (entry, _) = await RunTask(task, true, options.AssetPath);
            string url = entry?["videoURL"]?.ToString();
            // Returns the raw downloaded bytes, or null when the entry has no video URL.
            return string.IsNullOrEmpty(url) ? null : await DownloadBytes(url);
        }
    }

    private class AudioClient : AILib.Internal.RunwareClient, IMusicGenerator, ISfxGenerator
    {
        private readonly ModelRegistry.RunwareModelDef def;

        public AudioClient(ModelRegistry.RunwareModelDef def, string providerName, bool isMusic)
            : base(TaskType.Generate, "Runware " + def.DisplayName + (isMusic ? " music" : " sfx"), def.PollSeconds, providerName)
        {
            this.def = def;
        }

        public Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(bool forceInstrumental = true, string lyrics = null,
            string prompt = null, string assetPath = null, double? duration = null, string mediaType = null)
        {
            // Instrumental requests add a no-vocals hint to the prompt, and the default length is
            // 60 seconds. A null prompt concatenates as empty, leaving only the hint.
            var task = BuildTask("audioInference", prompt + (forceInstrumental ? " (instrumental, no vocals)" : ""), duration ?? 60);
            // Lyrics are sent only for vocal requests, only on models that support them, and only
            // when they are non-blank.
            if (!forceInstrumental && def.SupportsLyrics && !string.IsNullOrWhiteSpace(lyrics)) task["lyrics"] = lyrics;
            return Run(task, assetPath);
        }

        public Task<(AudioData audioData, byte[] rawData)> GenerateSoundEffect(string prompt = null, double? duration = null,
            string assetPath = null, string mediaType = null)
            => Run(BuildTask("audioInference", prompt, duration ?? 5), assetPath);

        private JObject BuildTask(string taskType, string prompt, double seconds) => new JObject
        {
            ["taskType"] = taskType,
            ["model"] = def.ModelAir,
            ["positivePrompt"] = prompt ?? "",
            ["duration"] = seconds,
            ["outputType"] = "URL",
            ["outputFormat"] = def.AudioFormat.ToUpperInvariant(),
        };

        private async Task<(AudioData audioData, byte[] rawData)> Run(JObject task, string assetPath)
        {
            var (entry, _) = await RunTask(task, true, assetPath);
            string url = entry?["audioURL"]?.ToString();
            if (string.IsNullOrEmpty(url)) return (null, null);
            var (data, bytes) = await DownloadAudioData(url, def.AudioFormat, assetPath);
            return (data, bytes);
        }
    }

    public class MeshClient : AILib.Internal.RunwareClient, AILib.IMeshGenerator
    {
        private readonly ModelRegistry.RunwareModelDef def;

        public MeshClient(ModelRegistry.RunwareModelDef def, string providerName)
            : base(TaskType.ImageTo3D, "Runware " + def.DisplayName, def.PollSeconds, providerName)
        {
            this.def = def;
        }

        /// <summary>
        /// An input image can be omitted only when the model supports text to 3D.
        /// </summary>
        public bool RequiresInputImage => !def.SupportsTextTo3D;
        public bool RequiresCleaning => true;

        public Task<AILib.ModelGenerationResult> ImageToGameObject(ImageData image, Action<float, string> progress, AILib.GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => Generate(new[] { image }, null, category, assetName, assetPath, false, flags, progress, providerSettings, ct);

        public Task<AILib.ModelGenerationResult> ImagesToGameObject(IReadOnlyList<ImageData> images, Action<float, string> progress, AILib.GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => Generate(images, null, category, assetName, assetPath, false, flags, progress, providerSettings, ct);

        public Task<AILib.ModelGenerationResult> TextToGameObject(string prompt, string category, string name,
            Action<float, string> progress, AILib.GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
            => Generate(null, prompt, category, name, null, false, flags, progress, null, ct);

        public Task<AILib.ModelGenerationResult> ImageToCharacter(ImageData image, Action<float, string> progress, AILib.GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
            => Generate(new[] { image }, null, category ?? "Character", assetName, assetPath, true, flags, progress, providerSettings, ct);

        public Task<AILib.ModelGenerationResult> TextToCharacter(string prompt, string category, string name,
            Action<float, string> progress, AILib.GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
            => Generate(null, prompt, category ?? "Character", name, null, true, flags, progress, null, ct);

        public bool AlreadyExists(string category, string name) => AILib.MeshCacheManager.AlreadyExists(category, name);

        private async Task<AILib.ModelGenerationResult> Generate(IReadOnlyList<ImageData> images, string prompt, string category,
            string assetName, string assetPath, bool isCharacter, AILib.GenerationFlags flags, Action<float, string> progress,
            IReadOnlyDictionary<string, string> settings, CancellationToken ct)
        {
            // The pre-generation checks may hand back an existing result, and in that case no task
            // is sent.
            var (generate, cachedResult) = await AILib.GenerationHelper.PerformPreGenerationChecks(category, assetName, flags, ProviderName, null, progress);
            if (!generate) return cachedResult;

            var inputs = images?.Where(i => i != null).ToList() ?? new List<ImageData>();
            // Fails early when there is no usable image, unless the model accepts text and a
            // non-blank prompt is given.
            if (inputs.Count == 0 && (!def.SupportsTextTo3D || string.IsNullOrWhiteSpace(prompt)))
                return AILib.ModelGenerationUtils.Fail($"[Runware] {ProviderName}: needs an input image", progress);

            progress?.Invoke(0.05f, $"Submitting to {ProviderName} ({assetName})");
            var task = new JObject
            {
                ["taskType"] = "3dInference",
                ["model"] = def.ModelAir,
                ["outputType"] = "URL",
                ["outputFormat"] = "GLB",
            };
            // Images and prompt are exclusive: when any image is present, the prompt is not sent
            // at all.
            if (inputs.Count > 0) task["inputImages"] = new JArray(inputs.Select(i => i.ToDataUri(90)));
            else task["positivePrompt"] = prompt;
            if (settings != null)
                foreach (var kvp in settings) task[kvp.Key] = kvp.Value;

            var (entry, cost) = await RunTask(task, true, assetPath, ct, progress);
            // Accepts the model URL either at the top of the entry or nested under outputs.
            string url = entry?["modelURL"]?.ToString() ?? entry?["outputs"]?["modelURL"]?.ToString();
            if (string.IsNullOrEmpty(url))
                return AILib.ModelGenerationUtils.Fail($"[Runware] {ProviderName}: mesh generation failed ({LastError})", progress);

            // Hands the URL to MeshDownload.Finish together with the character flag, the task UUID
            // and the cost reported by RunTask.
            return await AILib.Internal.MeshDownload.Finish(url, category, assetName, assetPath, "runware", isCharacter, progress,
                entry?["taskUUID"]?.ToString(), ProviderName, cost);
        }
    }
}
