/*
 * Builds generic fal.ai clients from one catalog model definition, so a model is described by data
 * instead of by its own class: paths, field names, result path, audio format and video parameter
 * mappings. Each client holds one or two Queue instances, each bound to a single model path. A
 * request builds a JSON payload from the caller's options, picks a queue, then submits, polls and
 * fetches through the shared FalQueueClient pipeline. Image requests read the result JSON
 * themselves and download the image; video and audio requests give a result path to the pipeline,
 * which returns the bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;

/// <summary>
/// fal.ai clients built from a catalog model definition (ModelRegistry.Fal*Models): image,
/// video, music, sound effect and speech, all over FalQueueClient's submit, poll and fetch
/// through the backend proxy.
/// </summary>
public static class FalGenericClients
{
    /// <summary>
    /// Music and sound effects share one private AudioClient type, and callers see it only through
    /// these interfaces.
    /// </summary>
    public static IMusicGenerator CreateMusicClient(ModelRegistry.FalModelDef def, string providerName) => new AudioClient(def, providerName);
    public static ISfxGenerator CreateSfxClient(ModelRegistry.FalModelDef def, string providerName) => new AudioClient(def, providerName);

    /// <summary>One model path's queue; the clients below hold one per path they call.</summary>
    private sealed class Queue : FalQueueClient
    {
        /// <summary>
        /// Service, display name and poll interval come from the definition; queues of one client
        /// differ only in model path and task type.
        /// </summary>
        public Queue(ModelRegistry.FalModelDef def, string modelPath, TaskType taskType, string providerName)
            : base(def.ServiceName, modelPath, taskType, def.DisplayName, def.PollSeconds, providerName) { }

        /// <summary>
        /// These forward to the pipeline methods inherited from FalQueueClient.
        /// </summary>
        public Task<byte[]> Run(JObject payload, string resultPath, string assetPath) => RunPipeline(payload, resultPath, assetPath);

        public Task<(AudioData audioData, byte[] audioBytes)> RunAudio(JObject payload, string resultPath, string audioType, string assetPath)
            => RunAudioPipeline(payload, resultPath, audioType, assetPath);

        /// <summary>Submit, poll and read the result JSON (from the completed poll, else from the result URL).</summary>
        public async Task<JObject> RunRaw(JObject payload, string assetPath)
        {
            // The submit time is passed to both polling and the result fetch, so both measure from
            // the same start.
            var start = DateTime.UtcNow;
            var submit = await SubmitJobDynamic(payload, assetPath);
            if (!submit.Success) return null;
            var poll = await PollUntilComplete(submit.StatusUrl, start, assetPath);
            if (!poll.Success) return null;
            var (ok, body, _) = await GetResultRaw(submit.ResponseUrl, start, assetPath);
            // If the fetch from the result URL fails, the final poll's body is parsed instead;
            // JSON that can't be parsed gives null rather than an exception.
            string json = ok ? body : poll.ResponseBody;
            try { return JObject.Parse(json); } catch { return null; }
        }

        /// <summary>
        /// The new keyword hides the inherited DownloadBytes and forwards to it, so ImageClient can
        /// call it as Queue.DownloadBytes.
        /// </summary>
        public static new Task<byte[]> DownloadBytes(string url) => FalQueueClient.DownloadBytes(url);
    }

    public class ImageClient : IImageGenerator
    {
        private readonly ModelRegistry.FalModelDef def;
        private readonly Queue textToImage;
        private readonly Queue imageToImage;
        public string ProviderName;

        public ImageClient(ModelRegistry.FalModelDef def, string providerName)
        {
            this.def = def;
            ProviderName = providerName;
            textToImage = new Queue(def, def.ModelPath, TaskType.Image, providerName);
            // Without an image-to-image path on the definition this stays null, and every request
            // goes to text-to-image.
            imageToImage = def.Img2ImgModelPath != null ? new Queue(def, def.Img2ImgModelPath, TaskType.ImageEdit, providerName) : null;
        }

        public int MaxInputImages => def.MaxInputImages;

        public Task<List<GeneratedImage>> GenerateImagesWithPrompts(List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // Non-blank captions are added after the prompt, each on its own line: prompt "a cat"
            // with captions "red hat" and "blue" gives three lines. A null prompt counts as an
            // empty string in the concatenation, so captions alone still pass the blank check
            // below.
            var captions = imagesWithPrompts?.Where(i => !string.IsNullOrWhiteSpace(i.Prompt)).Select(i => i.Prompt).ToList();
            string fullPrompt = captions is { Count: > 0 } ? prompt + "\n" + string.Join("\n", captions) : prompt;
            return GenerateImages(imagesWithPrompts?.Select(i => i.Image).ToList(), rootFolder, foldername, maxInputResolution,
                forceGenerate, outputData, ignoreSimilarCache, fullPrompt, assetName, assetPath, mediaType, logType);
        }

        public async Task<List<GeneratedImage>> GenerateImages(List<ImageData> inputImages, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false, OutputData? outputData = null, bool ignoreSimilarCache = false,
            string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            if (string.IsNullOrWhiteSpace(prompt)) return null;
            // A cached result for the asset path is returned as is, with no request; forceGenerate
            // is passed on to that lookup.
            var cached = await GeneratedImageCache.TryLoad(assetPath, forceGenerate);
            if (cached != null) return cached;

            var output = outputData ?? OutputData.Default;
            var (width, height) = output.ToPixelDimensions();
            var payload = new JObject
            {
                ["prompt"] = prompt,
                ["image_size"] = new JObject { ["width"] = width, ["height"] = height },
                ["num_images"] = 1,
                ["output_format"] = output.DownloadAsJpeg ? "jpeg" : "png",
            };
            // Nulls are dropped, at most MaxInputImages are kept, and each is scaled to
            // maxInputResolution when an image processor exists, then encoded as a data URI.
            var refs = (inputImages ?? new List<ImageData>()).Where(i => i != null).Take(MaxInputImages)
                .Select(i => (CoreServices.ImageProcessor?.ScaleToMaxDim(i, maxInputResolution) ?? i).ToDataUri()).ToList();
            var queue = refs.Count > 0 && imageToImage != null ? imageToImage : textToImage;
            // A field whose name ends in s gets the whole list, and any other field gets the first
            // reference; for example image_urls receives the array and image_url the first data
            // URI.
            if (queue == imageToImage)
                foreach (var field in def.ImageFields)
                    payload[field] = field.EndsWith("s") ? new JArray(refs) : refs[0];
            // Provider settings are written last, so they overwrite any payload key set above.
            if (output.ProviderSettings is { Count: > 0 })
                foreach (var kvp in output.ProviderSettings) payload[kvp.Key] = kvp.Value;

            var result = await queue.RunRaw(payload, assetPath);
            // Three result shapes are accepted: top-level images, images nested under response, or
            // a single image object.
            string url = (string)(result?.SelectToken("images[0].url") ?? result?.SelectToken("response.images[0].url") ?? result?.SelectToken("image.url"));
            if (string.IsNullOrEmpty(url))
            {
                AIDebugLogger.Log($"[Fal] {ProviderName}: no image in result", logType);
                return null;
            }
            byte[] bytes = await Queue.DownloadBytes(url);
            if (bytes == null) return null;
            // LoadImage must succeed before anything is saved, so bytes that can't be decoded
            // leave the local cache untouched.
            var texture = new ImageData(2, 2);
            if (!texture.LoadImage(bytes)) return null;
            string path = GeneratedImage.SaveToLocalCache(bytes, assetPath, rootFolder, foldername, assetName);
            return new List<GeneratedImage> { new GeneratedImage { Texture = texture, ImageBytes = bytes, Path = path } };
        }
    }

    public class VideoClient : IVideoGenerator
    {
        private readonly ModelRegistry.FalModelDef def;
        private readonly Queue firstFrame;
        private readonly Queue firstLastFrame;
        public string ProviderName;

        public VideoClient(ModelRegistry.FalModelDef def, string providerName)
        {
            this.def = def;
            ProviderName = providerName;
            firstFrame = new Queue(def, def.ModelPath, TaskType.Generate, providerName);
            firstLastFrame = def.Img2ImgModelPath != null ? new Queue(def, def.Img2ImgModelPath, TaskType.Generate, providerName) : null;
        }

        public Task<byte[]> GenerateVideo(ImageData image, string prompt = null, string assetPath = null, string mediaType = null)
            => GenerateVideoAdvanced(image, null, new VideoGenerationOptions { Prompt = prompt, AssetPath = assetPath }, mediaType);

        public async Task<byte[]> GenerateVideoAdvanced(ImageData first, ImageData last, VideoGenerationOptions options, string mediaType = null)
        {
            options ??= new VideoGenerationOptions();
            if (!string.IsNullOrEmpty(options.AssetPath))
            {
                // A stored, non-empty file for the asset path skips generation.
                var (cached, _) = await Backend.DreamFile.Load(options.AssetPath);
                if (cached is { Length: > 0 }) return cached;
            }

            var payload = new JObject { ["prompt"] = options.Prompt ?? "" };
            if (first != null)
                foreach (var field in def.ImageFields) payload[field] = first.ToDataUri();
            var spec = def.VideoParams;
            // Each optional video parameter is sent only when the definition names its field, and
            // for mapped values also supplies a mapper. The mappers turn the generic option values
            // into the values that model expects.
            if (spec != null)
            {
                if (spec.DurationField != null && spec.MapDuration != null) payload[spec.DurationField] = spec.MapDuration(options.Duration);
                if (spec.AudioField != null) payload[spec.AudioField] = options.GenerateAudio;
                if (spec.ResolutionField != null && spec.MapResolution != null) payload[spec.ResolutionField] = spec.MapResolution(options.Resolution);
                if (spec.AspectRatioField != null && spec.MapAspectRatio != null) payload[spec.AspectRatioField] = spec.MapAspectRatio(options.AspectRatio);
                if (spec.NegativePromptField != null && !string.IsNullOrEmpty(options.NegativePrompt)) payload[spec.NegativePromptField] = options.NegativePrompt;
                if (spec.SeedField != null && options.Seed.HasValue) payload[spec.SeedField] = options.Seed.Value;
                if (spec.LastFrameField != null && last != null) payload[spec.LastFrameField] = last.ToDataUri();
            }

            // The first-and-last-frame path is used only when a last frame is given and the model
            // defines a second path.
            var queue = last != null && firstLastFrame != null ? firstLastFrame : firstFrame;
            return await queue.Run(payload, def.ResultPath, options.AssetPath);
        }
    }

    private class AudioClient : IMusicGenerator, ISfxGenerator
    {
        private readonly ModelRegistry.FalModelDef def;
        private readonly Queue queue;

        public AudioClient(ModelRegistry.FalModelDef def, string providerName)
        {
            this.def = def;
            queue = new Queue(def, def.ModelPath, TaskType.Generate, providerName);
        }

        public async Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(bool forceInstrumental = true, string lyrics = null,
            string prompt = null, string assetPath = null, double? duration = null, string mediaType = null)
        {
            var payload = new JObject { ["prompt"] = prompt ?? "" };
            // Duration is left out of the payload when not given.
            if (duration.HasValue) payload["duration"] = duration.Value;
            // Lyrics are sent only when instrumental is not forced, the model supports lyrics and
            // the lyrics are non-blank. In every other case a lyrics model gets instrumental true,
            // so forceInstrumental false with blank lyrics still asks for an instrumental. Models
            // without lyrics support get neither field.
            if (!forceInstrumental && def.SupportsLyrics && !string.IsNullOrWhiteSpace(lyrics)) payload["lyrics"] = lyrics;
            else if (def.SupportsLyrics) payload["instrumental"] = true;
            var (audio, bytes) = await queue.RunAudio(payload, def.ResultPath, def.AudioFormat, assetPath);
            return (audio, bytes);
        }

        public async Task<(AudioData audioData, byte[] rawData)> GenerateSoundEffect(string prompt = null, double? duration = null,
            string assetPath = null, string mediaType = null)
        {
            var payload = new JObject { ["prompt"] = prompt ?? "" };
            if (duration.HasValue) payload["duration"] = duration.Value;
            var (audio, bytes) = await queue.RunAudio(payload, def.ResultPath, def.AudioFormat, assetPath);
            return (audio, bytes);
        }
    }

    public class FalTtsClient : ITtsGenerator
    {
        private readonly ModelRegistry.FalModelDef def;
        private readonly Queue queue;
        public string ProviderName;

        public FalTtsClient(ModelRegistry.FalModelDef def, string providerName)
        {
            this.def = def;
            ProviderName = providerName;
            queue = new Queue(def, def.ModelPath, TaskType.Tts, providerName);
        }

        /// <summary>Voice cloning models take a reference clip; none is set by default.</summary>
        public string DefaultVoiceId => null;

        public async Task<AudioData> Synthesize(string text, string voiceId = null, string performance = null, string assetPath = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Expressive tags are always stripped here, whatever the model.
            var payload = new JObject { ["text"] = ExpressiveTextUtils.StripExpressiveTags(text) };
            // The voice id is sent unchanged as ref_audio_url; a blank id leaves the field out.
            if (!string.IsNullOrWhiteSpace(voiceId)) payload["ref_audio_url"] = voiceId;
            var (audio, _) = await queue.RunAudio(payload, def.ResultPath, def.AudioFormat, assetPath);
            return audio;
        }

        /// <summary>
        /// Timestamped synthesis always gives null and sound effects an empty pair.
        /// </summary>
        public Task<PelnoRo.SynthesisWithTimestampsResult> SynthesizeWithTimestamps(string text, string voiceId = null, string performance = null, CancellationToken cancellationToken = default)
            => Task.FromResult<PelnoRo.SynthesisWithTimestampsResult>(null);

        public Task<(AudioData Audio, byte[] Data)> SynthesizeSFX(string prompt = null, string assetPath = null)
            => Task.FromResult<(AudioData Audio, byte[] Data)>((null, null));

        /// <summary>
        /// Both voice-creation overloads only return DefaultVoiceId, which is null.
        /// </summary>
        public Task<string> GenerateVoiceID(string voiceDescription, string characterName) => Task.FromResult(DefaultVoiceId);

        public Task<string> GenerateVoiceID(string characterName, byte[] audioBytes, string fileName = "sample.mp3", string mimeType = "audio/mpeg")
            => Task.FromResult(DefaultVoiceId);
    }
}
