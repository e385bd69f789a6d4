/*
 * Holds static lookup tables that turn a short provider key, as stored in settings, into a
 * per-service model definition for Fal, Replicate, PiAPI, Runware, ElevenLabs, Hume, OpenAI and
 * Gemini. It also has helpers that read ProviderCatalog for provider lists, cost estimates and TTS
 * capability badges. Tables are split by service and media kind, so one key such as FluxSchnell
 * can appear in several tables with different definitions. Video entries carry a VideoParamSpec
 * whose mappers turn the app's duration, resolution and aspect-ratio enums into per-model strings,
 * and GetVideoParamSpec finds that spec from a "Service:Key" name. All state is static and built
 * once during type initialization, in the order the fields are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;

/// <summary>
/// Maps API-provider keys (as stored in settings / UI) to actual service names and model paths.
/// Thin wrapper over ProviderCatalog which owns UI timings, costs, tooltips, and provider lists.
/// </summary>
public static class ModelRegistry
{
    // ------------------------------------------------------------------
    //  Fal.ai image models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, FalModelDef> FalImageModels = new Dictionary<string, FalModelDef>
    {
        { "FluxSchnell",   new FalModelDef("fluxschnell", "flux/schnell", "images", "Flux Schnell", 2f, "wav", "flux/schnell/redux") },
        { "FluxDev",       new FalModelDef("fluxdev", "flux/dev", "images", "Flux Dev", 3f, "wav", "flux/dev/image-to-image") },
        { "Flux2TurboEdit",new FalModelDef("fluxdev", "flux-2/turbo/edit", "images", "Flux 2 Turbo Edit", 3f, "wav", "flux-2/turbo/edit", new[]{"image_urls"}, null, false, null, 4) },
        { "KontextPro",    new FalModelDef("fluxdev", "flux-pro/kontext", "images", "Kontext Pro", 3f, "wav", "flux-pro/kontext", null, null, false, null, 4) },
        { "NanoBanana",    new FalModelDef("falnanobanana", "nano-banana", "images", "Nano Banana", 2f, "wav", "nano-banana/edit", new[]{"image_urls"}, null, false, null, 16) },
        { "SanaSprint",    new FalModelDef("fluxschnell", "sana/sprint", "images", "Sana Sprint", 2f, "wav", null, null, null, false, "negative_prompt") },
        { "Sana",          new FalModelDef("sanaimage", "sana", "images", "Sana", 2f, "wav", null, null, null, false, "negative_prompt") },
    };

    /// <summary>
    /// These specs are assigned before the video tables that use them because static field
    /// initializers run in textual order; a table moved above these lines would capture null specs.
    /// The O1 and O3 specs set the same four fields, and neither maps resolution or aspect ratio.
    /// </summary>
    private static readonly VideoParamSpec KlingO1Params = new VideoParamSpec(durationField: "duration", mapDuration: d => KlingDuration(d), audioField: "generate_audio", lastFrameField: "end_image_url");
    private static readonly VideoParamSpec KlingO3Params = new VideoParamSpec(durationField: "duration", mapDuration: d => KlingDuration(d), audioField: "generate_audio", lastFrameField: "end_image_url");
    /// <summary>
    /// The Veo spec is the only one that fills all ten constructor parameters: duration, resolution
    /// and aspect ratio each get a field name and a mapper, and audio, last frame, negative prompt
    /// and seed each get a field name.
    /// </summary>
    private static readonly VideoParamSpec VeoParams = new VideoParamSpec(durationField: "duration", mapDuration: d => VeoDuration(d), audioField: "generate_audio", resolutionField: "resolution", mapResolution: r => StandardResolution(r), aspectRatioField: "aspect_ratio", mapAspectRatio: a => StandardAspectRatio(a), lastFrameField: "last_frame_url", negativePromptField: "negative_prompt", seedField: "seed");
    /// <summary>
    /// Differs from the Fal Kling specs only in the audio field name, enable_audio instead of
    /// generate_audio.
    /// </summary>
    private static readonly VideoParamSpec PiAPIKlingParams = new VideoParamSpec(durationField: "duration", mapDuration: d => KlingDuration(d), audioField: "enable_audio", lastFrameField: "end_image_url");
    /// <summary>
    /// The Wan and MiniMax specs leave audio, aspect ratio, last frame, negative prompt and seed
    /// null; Wan adds a resolution field and mapper.
    /// </summary>
    private static readonly VideoParamSpec WanParams = new VideoParamSpec(durationField: "duration", mapDuration: d => WanDuration(d), resolutionField: "resolution", mapResolution: r => WanResolution(r));
    /// <summary>
    /// Shared by the three Fal MiniMax entries, Fal SanaVideo and the Replicate MiniMax entry, so
    /// changing its mapper changes the durations sent for all five.
    /// </summary>
    private static readonly VideoParamSpec MiniMaxParams = new VideoParamSpec(durationField: "duration", mapDuration: d => MiniMaxDuration(d));

    /// <summary>
    /// The duration helpers compare enum values by their underlying numbers and treat lower values
    /// as shorter. Here anything below Medium becomes "5" and Medium or above becomes "10"; for
    /// example VeryShort gives "5" and Long gives "10".
    /// </summary>
    private static string KlingDuration(VideoDuration d) => d < VideoDuration.Medium ? "5" : "10";
    /// <summary>
    /// Three outcomes, each with an "s" suffix. VeryShort or anything below it gives "4s", and
    /// exactly Medium or Long gives "8s". Every other value, such as one between VeryShort and
    /// Medium or one above Long, falls through to "6s".
    /// </summary>
    private static string VeoDuration(VideoDuration d) => d <= VideoDuration.VeryShort ? "4s" : d == VideoDuration.Medium || d == VideoDuration.Long ? "8s" : "6s";
    /// <summary>
    /// Same threshold and strings as KlingDuration; WanParams points here, so editing KlingDuration
    /// does not change Wan requests.
    /// </summary>
    private static string WanDuration(VideoDuration d) => d < VideoDuration.Medium ? "5" : "10";
    /// <summary>
    /// Same Medium threshold, but the shorter choice is "6" rather than "5"; only MiniMaxParams
    /// uses this mapper.
    /// </summary>
    private static string MiniMaxDuration(VideoDuration d) => d < VideoDuration.Medium ? "6" : "10";

    /// <summary>
    /// UHD4K maps to "4k" and HD1080p to "1080p", and any other resolution value falls back to
    /// "720p"; only VeoParams uses this.
    /// </summary>
    private static string StandardResolution(VideoResolution r) => r == VideoResolution.UHD4K ? "4k" : r == VideoResolution.HD1080p ? "1080p" : "720p";
    /// <summary>
    /// Caps output at 1080p: HD1080p and UHD4K both give "1080p", and anything else gives "720p".
    /// </summary>
    private static string WanResolution(VideoResolution r) => r == VideoResolution.HD1080p ? "1080p" : r == VideoResolution.UHD4K ? "1080p" : "720p";
    /// <summary>
    /// Portrait9x16 gives "9:16" and Auto gives "auto"; every other aspect value defaults to
    /// landscape "16:9".
    /// </summary>
    private static string StandardAspectRatio(VideoAspectRatio a) => a == VideoAspectRatio.Portrait9x16 ? "9:16" : a == VideoAspectRatio.Auto ? "auto" : "16:9";

    /// <summary>
    /// Picks a ProviderCatalog name list by category and returns a newly built sorted array, so
    /// callers can change the result without touching the catalog list. Several categories share
    /// one list; for example all three LLM categories return LLMProviderNames.
    /// </summary>
    public static string[] GetAvailableProviders(MediaCategory category)
    {
        switch (category)
        {
            case MediaCategory.ImageText2Image:
            case MediaCategory.ImageText2Texture:
            case MediaCategory.ImageImage2Image:
            case MediaCategory.ImageWithNegative:
                // OrderBy with no comparer uses the default string comparer, which is
                // culture-sensitive, so the order can differ from a plain ordinal sort when names
                // mix case or punctuation.
                return ProviderCatalog.ImageProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.VideoText2Video:
                return ProviderCatalog.VideoProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.AudioText2Music:
            case MediaCategory.AudioText2MusicWithLyrics:
                return ProviderCatalog.MusicProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.AudioText2SFX:
                return ProviderCatalog.SfxProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.AudioText2Speech:
                return ProviderCatalog.TtsProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.AudioText2SpeechWithLyrics:
                return ProviderCatalog.TtsForgeProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.ObjectWithMeshImage2Mesh:
                return ProviderCatalog.ObjectMeshProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.ObjectWithMeshTextImage2Mesh:
                return ProviderCatalog.CharacterMeshProviderNames.OrderBy(x => x).ToArray();
            case MediaCategory.LLMPromptSystem2Text:
            case MediaCategory.LLMPromptSystemWithCode2Text:
            case MediaCategory.LLMPromptSystemWithJSON2Text:
                return ProviderCatalog.LLMProviderNames.OrderBy(x => x).ToArray();
            // A category without a case gets an empty array rather than null, so callers can loop
            // over the result without a null check.
            default:
                return Array.Empty<string>();
        }
    }
    /// <summary>
    /// Returns 0 for a provider with no CostPerUnit entry, so an unknown or misspelled name shows
    /// as free instead of failing. A provider in TtsFlatCostProviders returns its unit cost
    /// whatever the duration. Any other provider multiplies by durationSec when it is positive. For
    /// example, a unit cost of 0.05 with durationSec 12 gives 0.6, while the default duration of 0
    /// returns 0.05.
    /// </summary>
    public static float GetEstimatedCostUsd(string providerName, float durationSec = 0f)
    {
        if (!ProviderCatalog.CostPerUnit.TryGetValue(providerName, out float cost))
            return 0f;

        // TTS has flat cost; music/SFX have per-second cost.
        if (ProviderCatalog.TtsFlatCostProviders != null && ProviderCatalog.TtsFlatCostProviders.Contains(providerName))
            return cost;
        // A zero or negative duration skips scaling and falls through to the single unit cost.
        if (durationSec > 0f)
            return cost * durationSec;
        return cost;
    }

    /// <summary>
    /// A missing label gives an empty string, never null, so the result can be shown or
    /// concatenated directly.
    /// </summary>
    public static string GetCostLabel(string providerName)
    {
        return ProviderCatalog.CostLabels.TryGetValue(providerName, out string label) ? label : "";
    }

    /// <summary>
    /// Checks the set for null first, so an unset ProviderCatalog set reads as no support instead
    /// of throwing.
    /// </summary>
    public static bool SupportsTtsExpressiveText(string providerName)
    {
        return ProviderCatalog.TtsSupportsExpressiveText != null && ProviderCatalog.TtsSupportsExpressiveText.Contains(providerName);
    }

    /// <summary>
    /// Same null-guarded lookup as SupportsTtsExpressiveText, but against the voice-creation set.
    /// </summary>
    public static bool SupportsTtsVoiceCreation(string providerName)
    {
        return ProviderCatalog.TtsSupportsVoiceCreation != null && ProviderCatalog.TtsSupportsVoiceCreation.Contains(providerName);
    }

    /// <summary>
    /// Returns a single-character badge: "E" when expressive text is supported, otherwise an em
    /// dash placeholder.
    /// </summary>
    public static string GetTtsExpressiveBadge(string providerName)
    {
        return SupportsTtsExpressiveText(providerName) ? "E" : "—";
    }

    /// <summary>
    /// Always two characters with the expressive slot first. A provider with only voice creation
    /// gives "—V", and one with both gives "EV".
    /// </summary>
    public static string GetTtsCombinedBadge(string providerName)
    {
        string e = SupportsTtsExpressiveText(providerName) ? "E" : "—";
        string v = SupportsTtsVoiceCreation(providerName) ? "V" : "—";
        return e + v;
    }

    /// <summary>
    /// GetTtsCombinedTooltip builds its text from these two constants, so editing them changes the
    /// combined tooltip as well.
    /// </summary>
    public const string TtsExpressiveTooltip = "Supports emotional/expressive modifiers in text (e.g. [happy], [whispered], [excited]).";
    public const string TtsVoiceCreationTooltip = "Can create custom voices from a text description or audio sample.";

    /// <summary>
    /// With both flags set, joins the two constant tooltips with a newline. With one flag, returns
    /// that tooltip alone. With neither, returns a fixed plain-text message.
    /// </summary>
    public static string GetTtsCombinedTooltip(string providerName)
    {
        bool e = SupportsTtsExpressiveText(providerName);
        bool v = SupportsTtsVoiceCreation(providerName);
        if (e && v) return TtsExpressiveTooltip + "\n" + TtsVoiceCreationTooltip;
        if (e) return TtsExpressiveTooltip;
        if (v) return TtsVoiceCreationTooltip;
        return "Plain text only. No voice creation.";
    }


    /// <summary>
    /// Expects a name of the form Service:Key and splits it at the first colon, so "Fal:Veo" gives
    /// service "Fal" and key "Veo" and returns VeoParams. It returns null when the colon is missing
    /// or at index 0, when the service is unknown, when the key is absent from that service's video
    /// table, or when the entry was built without a spec. A null providerName throws, because
    /// IndexOf is called on it.
    /// </summary>
    public static VideoParamSpec GetVideoParamSpec(string providerName)
    {
        int colon = providerName.IndexOf(':');
        // colon <= 0 covers both IndexOf returning -1 and an empty service part such as ":Veo".
        if (colon <= 0) return null;
        string service = providerName.Substring(0, colon);
        // Everything after the first colon becomes the key, including any further colons.
        string key = providerName.Substring(colon + 1);
        // The service match is case-sensitive and covers only Fal, Replicate and PiAPI.
        // RunwareModelDef has no VideoParams field, so a Runware name falls to the default null.
        switch (service)
        {
            case "Fal": return FalVideoModels.TryGetValue(key, out var f) ? f.VideoParams : null;
            case "Replicate": return ReplicateVideoModels.TryGetValue(key, out var r) ? r.VideoParams : null;
            case "PiAPI": return PiAPIVideoModels.TryGetValue(key, out var p) ? p.VideoParams : null;
            default: return null;
        }
    }

    // ------------------------------------------------------------------
    //  Fal.ai video models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, FalModelDef> FalVideoModels = new Dictionary<string, FalModelDef>
    {
        { "Wan",            new FalModelDef("wanvideo", "wan-25-preview/image-to-video", "video.url", "Wan 2.5", 3f, "wav", videoParams: WanParams) },
        { "Kling",          new FalModelDef("klingvideo", "kling-video/o1/image-to-video", "video.url", "Kling", 3f, "wav", null, new[]{"start_image_url"}, KlingO1Params) },
        { "Kling3",         new FalModelDef("kling3video", "kling-video/o3/standard/image-to-video", "video.url", "Kling 3.0", 3f, "wav", imageFields: new[]{"image_url"}, videoParams: KlingO3Params) },
        { "Veo",            new FalModelDef("veovideo", "veo3.1/fast/image-to-video", "video.url", "Veo 3.1", 3f, "wav", img2ImgModelPath: "veo3.1/fast/first-last-frame-to-video", imageFields: new[]{"image_url"}, videoParams: VeoParams) },
        { "MiniMaxFast",    new FalModelDef("minimaxvideo", "minimax/hailuo-02-fast/image-to-video", "video.url", "MiniMax Fast", 3f, "wav", videoParams: MiniMaxParams) },
        { "MiniMaxStandard",new FalModelDef("minimaxvideo", "minimax/hailuo-02/standard/image-to-video", "video.url", "MiniMax Std", 3f, "wav", videoParams: MiniMaxParams) },
        { "MiniMaxPro",     new FalModelDef("minimaxvideo", "minimax/hailuo-02/pro/image-to-video", "video.url", "MiniMax Pro", 3f, "wav", videoParams: MiniMaxParams) },
        { "SanaVideo",      new FalModelDef("sanavideo", "sana-video", "video.url", "Sana Video", 3f, "wav", imageFields: new string[0], videoParams: MiniMaxParams) },
    };

    // ------------------------------------------------------------------
    //  Fal.ai music models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, FalModelDef> FalMusicModels = new Dictionary<string, FalModelDef>
    {
        { "MinMaxMusic", new FalModelDef("minimaxmusic", "minimax-music/v2", "audio.url", "MinMax Music", 3f, "mpeg", supportsLyrics: true) },
        { "AceStep",     new FalModelDef("acestepmusic", "ace-step/prompt-to-audio", "audio.url", "AceStep", 3f, "wav", supportsLyrics: true) },
        { "StableAudio", new FalModelDef("stableaudio", "stable-audio", "audio_file.url", "Stable Audio", 3f, "wav") },
    };

    // ------------------------------------------------------------------
    //  Fal.ai SFX models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, FalModelDef> FalSfxModels = new Dictionary<string, FalModelDef>
    {
        { "Beatoven",    new FalModelDef("beatoven", "beatoven/sound-effect-generation", "audio.url", "Beatoven", 3f, "wav") },
        { "CassetteAI",  new FalModelDef("cassetteai", "cassetteai/sound-effects-generator", "audio_file.url", "CassetteAI", 3f, "wav") },
        { "StableAudio", new FalModelDef("stableaudio", "stable-audio", "audio_file.url", "Stable Audio", 3f, "wav") },
    };

    // ------------------------------------------------------------------
    //  Fal.ai TTS models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, FalModelDef> FalTtsModels = new Dictionary<string, FalModelDef>
    {
        { "F5TTS",    new FalModelDef("fluxschnell", "f5-tts", "audio_url.url", "F5 TTS", 3f, "wav") },
        { "IndexTTS", new FalModelDef("fluxschnell", "index-tts-2/text-to-speech", "audio.url", "Index TTS 2", 3f, "wav") },
    };
    /// <summary>
    /// Maps the settings key for an ElevenLabs TTS model to the model id string sent to that
    /// service.
    /// </summary>
    public static readonly Dictionary<string, string> ElevenLabsTtsModels = new Dictionary<string, string>
    {
        { "V3", "eleven_v3" },
        { "TurboV2_5", "eleven_turbo_v2_5" },
        { "MultilingualV2", "eleven_multilingual_v2" },
        { "FlashV2_5", "eleven_flash_v2_5" },
    };

    /// <summary>
    /// Maps a Hume settings key to its version value, stored as a bare number string.
    /// </summary>
    public static readonly Dictionary<string, string> HumeTtsModels = new Dictionary<string, string>
    {
        { "V2", "2" },
        { "V1", "1" },
    };
    // ------------------------------------------------------------------
    //  Replicate image models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, ReplicateModelDef> ReplicateImageModels = new Dictionary<string, ReplicateModelDef>
    {
        { "FluxSchnell",  new ReplicateModelDef("black-forest-labs/flux-schnell", "Flux Schnell", null, null, false) },
        { "FluxDev",      new ReplicateModelDef("black-forest-labs/flux-dev", "Flux Dev", null, null, false) },
        { "StyleTransfer",new ReplicateModelDef("fofr/style-transfer", "Style Transfer", null, null, false) },
        { "SanaSprint",   new ReplicateModelDef("nvidia/sana-sprint-1.6b", "Sana Sprint", "038aee6907b53a5c148780983e39a50ce7cd0747b4e2642e78387f48cf36039a", null, false) },
        { "Sana",         new ReplicateModelDef("nvidia/sana", "Sana", "c6b5d2b7459910fec94432e9e1203c3cdce92d6db20f714f1355747990b52fa6", null, false) },
    };

    // ------------------------------------------------------------------
    //  Replicate video models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, ReplicateModelDef> ReplicateVideoModels = new Dictionary<string, ReplicateModelDef>
    {
        { "MiniMax", new ReplicateModelDef("minimax/video-01-live", "MiniMax", null, MiniMaxParams, false) },
    };

    // ------------------------------------------------------------------
    //  Replicate music models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, ReplicateModelDef> ReplicateMusicModels = new Dictionary<string, ReplicateModelDef>
    {
        { "MusicGen", new ReplicateModelDef("meta/musicgen", "MusicGen", null, null, false) },
    };

    // ------------------------------------------------------------------
    //  Replicate SFX models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, ReplicateModelDef> ReplicateSfxModels = new Dictionary<string, ReplicateModelDef>
    {
        { "AudioGen", new ReplicateModelDef("sepal/audiogen", "AudioGen", null, null, false) },
    };

    // ------------------------------------------------------------------
    //  Replicate Mesh models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, ReplicateModelDef> ReplicateMeshModels = new Dictionary<string, ReplicateModelDef>
    {
        { "Trellis", new ReplicateModelDef("firtoz/trellis", "Trellis", "e8f6c45206993f297372f5436b90350817bd9b4a0d52d2a76df50c1c8afa2b3c", null, false) },
    };
    /// <summary>
    /// Only KokoroTTS pins a VersionHash; the other two leave it null and are identified by ModelId
    /// alone.
    /// </summary>
    public static readonly Dictionary<string, ReplicateModelDef> ReplicateTtsModels = new Dictionary<string, ReplicateModelDef>
    {
        { "QwenTTS",      new ReplicateModelDef("qwen/qwen3-tts", "Qwen TTS", null, null, false) },
        { "MinimaxTTS",   new ReplicateModelDef("minimax/speech-02-turbo", "Minimax Speech", null, null, false) },
        { "KokoroTTS",    new ReplicateModelDef("jaaari/kokoro-82m", "Kokoro", "f559560eb822dc509045f3921a1921234918b91739db4bf3daab2169b71c7a13", null, false) }
    };

    // ------------------------------------------------------------------
    //  PiAPI image models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, PiAPIModelDef> PiAPIImageModels = new Dictionary<string, PiAPIModelDef>
    {
        { "FluxSchnell", new PiAPIModelDef("Qubico/flux1-schnell", "txt2img", "image_url", "Flux Schnell", "img2img") },
        { "FluxDev",     new PiAPIModelDef("Qubico/flux1-dev", "txt2img", "image_url", "Flux Dev", "img2img") },
    };

    // ------------------------------------------------------------------
    //  PiAPI video models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, PiAPIModelDef> PiAPIVideoModels = new Dictionary<string, PiAPIModelDef>
    {
        { "Kling", new PiAPIModelDef("kling", "video_generation", "video_url", "Kling", null, PiAPIKlingParams) },
    };

    // ------------------------------------------------------------------
    //  PiAPI music models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, PiAPIModelDef> PiAPIMusicModels = new Dictionary<string, PiAPIModelDef>
    {
        { "Suno", new PiAPIModelDef("suno", "music_generation", "audio_url", "Suno", null, null, true) },
    };

    // ------------------------------------------------------------------
    //  PiAPI SFX models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, PiAPIModelDef> PiAPISfxModels = new Dictionary<string, PiAPIModelDef>
    {
        { "ElevenLabs", new PiAPIModelDef("elevenlabs", "sound_generation", "audio_url", "ElevenLabs SFX", null, null, false) },
    };

    // ------------------------------------------------------------------
    //  PiAPI TTS models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, PiAPIModelDef> PiAPITtsModels = new Dictionary<string, PiAPIModelDef>
    {
        { "F5TTS", new PiAPIModelDef("Qubico/tts", "zero-shot", "audio_url", "F5 TTS", null, null, false) },
    };
    /// <summary>
    /// Both entries share the image-to-3d task type and the model_file output field, and differ
    /// only in ModelId and DisplayName.
    /// </summary>
    public static readonly Dictionary<string, PiAPIModelDef> PiAPIMeshModels = new Dictionary<string, PiAPIModelDef>
    {
        { "Trellis", new PiAPIModelDef("Qubico/trellis", "image-to-3d", "model_file", "Trellis", null, null, false) },
        { "Trellis2", new PiAPIModelDef("Qubico/trellis2", "image-to-3d", "model_file", "Trellis 2", null, null, false) },
    };
    // ------------------------------------------------------------------
    //  Runware models
    // ------------------------------------------------------------------
    //
    // Mirrors the model registries above (Fal / Replicate / PiAPI) — one
    // catalog entry per Runware model id.

    private static readonly (int w, int h)[] GptImage2Dims = new[]
    {
        (1024, 1024), (1536, 1024), (1024, 1536),
        (2560, 1440), (1440, 2560),
    };

    /// <summary>
    /// Every image entry passes 3f and "wav", because the constructor puts poll time and audio
    /// format before the named options. The four Flux entries and RunwayImage accept one input
    /// image, while the NanoBanana and GPTImage2 entries accept 16 and set UseReferenceImagesOnly.
    /// Only GPTImage2 sets ProviderSettingsKey and ImageDims, which points at the five fixed sizes
    /// in GptImage2Dims. GptImage2Dims is declared above, so it is already assigned when this
    /// initializer runs.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareImageModels = new Dictionary<string, RunwareModelDef>
    {
        { "FluxSchnell",    new RunwareModelDef("runware:100@1", "Flux Schnell", 3f, "wav", maxInputImages: 1) },
        { "FluxDev",        new RunwareModelDef("runware:5@1",   "Flux Dev",     3f, "wav", maxInputImages: 1) },
        { "Flux2Klein",     new RunwareModelDef("runware:400@2", "FLUX.2 klein 9B", 3f, "wav", maxInputImages: 1) },
        { "Flux2Dev",       new RunwareModelDef("runware:400@1", "FLUX.2 dev",      3f, "wav", maxInputImages: 1) },
        { "RunwayImage",    new RunwareModelDef("runway:4@1",    "Runway Gen-4 Img", 3f, "wav", maxInputImages: 1) },
        { "NanoBanana",     new RunwareModelDef("google:4@1",    "Nano Banana",      3f, "wav", supportsTextTo3D: false, supportsLyrics: false, maxInputImages: 16, useReferenceImagesOnly: true) },
        { "NanoBananaPro",  new RunwareModelDef("google:4@2",    "Nano Banana Pro",  3f, "wav", supportsTextTo3D: false, supportsLyrics: false, maxInputImages: 16, useReferenceImagesOnly: true) },
        { "NanoBanana2",    new RunwareModelDef("google:4@3",    "Nano Banana 2",    3f, "wav", supportsTextTo3D: false, supportsLyrics: false, maxInputImages: 16, useReferenceImagesOnly: true) },
        { "GPTImage2",      new RunwareModelDef("openai:gpt-image@2", "GPT Image 2", 3f, "wav", supportsTextTo3D: false, supportsLyrics: false, maxInputImages: 16, useReferenceImagesOnly: true, providerSettingsKey: "openai", imageDims: GptImage2Dims) },
    };

    /// <summary>
    /// Beyond the basics, video entries set only VideoBuilderKey, and MaxInputImages stays at the
    /// constructor default of 0. Veo and VeoFull share the "veo" key and differ only in ModelAir
    /// and DisplayName, while VeoLite has its own key.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareVideoModels = new Dictionary<string, RunwareModelDef>
    {
        { "Kling",     new RunwareModelDef("klingai:kling-video@o3-4k", "Kling VIDEO O3 4K", 3f, "wav", videoBuilderKey: "kling") },
        { "Veo",       new RunwareModelDef("google:3@3",                "Veo 3.1 Fast",     3f, "wav", videoBuilderKey: "veo") },
        { "VeoFull",   new RunwareModelDef("google:3@2",                "Veo 3.1",          3f, "wav", videoBuilderKey: "veo") },
        { "VeoLite",   new RunwareModelDef("google:veo@3.1-lite",       "Veo 3.1 Lite",     3f, "wav", videoBuilderKey: "veoLite") },
        { "Seedance",  new RunwareModelDef("bytedance:seedance@2.0",    "Seedance 2.0",     3f, "wav", videoBuilderKey: "seedance") },
        { "Runway",    new RunwareModelDef("runway:1@2",                "Runway Gen-4.5",   3f, "wav", videoBuilderKey: "runway") },
        { "LTX",       new RunwareModelDef("lightricks:ltx@2",          "LTX-2",            3f, "wav", videoBuilderKey: "ltx") },
    };

    /// <summary>
    /// The positional null, null, false fill videoBuilderKey, meshBuilderKey and supportsTextTo3D.
    /// Both music entries use "mpeg" audio and set SupportsLyrics.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareMusicModels = new Dictionary<string, RunwareModelDef>
    {
        { "MiniMaxMusic",    new RunwareModelDef("minimax:music@2.6",      "MiniMax Music 2.6", 3f, "mpeg", null, null, false, supportsLyrics: true) },
        { "ElevenMusic",     new RunwareModelDef("elevenlabs:1@1",         "Eleven Music v1",   3f, "mpeg", null, null, false, supportsLyrics: true) },
    };

    /// <summary>
    /// A single entry; every option after the audio format keeps its constructor default.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareSfxModels = new Dictionary<string, RunwareModelDef>
    {
        { "MireloSFX",    new RunwareModelDef("mirelo:1@1", "Mirelo SFX 1.5", 3f, "wav") },
    };

    /// <summary>
    /// Only QwenVoiceDesign sets TtsVoice, to "design"; QwenCustomVoice leaves it null.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareTtsModels = new Dictionary<string, RunwareModelDef>
    {
        { "QwenVoiceDesign",  new RunwareModelDef("alibaba:qwen@3-tts-1.7b-voicedesign", "Qwen3-TTS VoiceDesign", 3f, "wav", ttsVoice: "design") },
        { "QwenCustomVoice",  new RunwareModelDef("alibaba:qwen@3-tts-1.7b-customvoice", "Qwen3-TTS CustomVoice", 3f, "wav") },
    };

    /// <summary>
    /// Mesh entries poll every 5 seconds instead of 3. Trellis2 is the only one that does not pass
    /// supportsTextTo3D, so it stays false. Each entry has its own MeshBuilderKey.
    /// </summary>
    public static readonly Dictionary<string, RunwareModelDef> RunwareMeshModels = new Dictionary<string, RunwareModelDef>
    {
        { "Trellis2",     new RunwareModelDef("microsoft:trellis-2@4b", "TRELLIS.2",       5f, "wav", meshBuilderKey: "trellis") },
        { "Tripo3",       new RunwareModelDef("tripo:v3.1@0",           "Tripo 3D v3.1",   5f, "wav", meshBuilderKey: "tripo",         supportsTextTo3D: true) },
        { "HunyuanPro",   new RunwareModelDef("tencent:hunyuan-3d@3.1-pro",   "Hunyuan 3D 3.1 Pro",   5f, "wav", meshBuilderKey: "hunyuanPro",    supportsTextTo3D: true) },
        { "HunyuanRapid", new RunwareModelDef("tencent:hunyuan-3d@3.1-rapid", "Hunyuan 3D 3.1 Rapid", 5f, "wav", meshBuilderKey: "hunyuanRapid",  supportsTextTo3D: true) },
        { "Meshy6",       new RunwareModelDef("meshy:meshy@6",          "Meshy-6",         5f, "wav", meshBuilderKey: "meshy6",          supportsTextTo3D: true) },
        { "RodinGen2",    new RunwareModelDef("hyper3d:rodin@gen-2",    "Rodin Gen-2",     5f, "wav", meshBuilderKey: "rodinGen2",       supportsTextTo3D: true) },
    };

    /// <summary>
    /// Maps LLM settings keys to Runware AIR strings. Unlike the other Runware tables, its values
    /// are plain strings, not RunwareModelDef.
    /// </summary>
    public static readonly Dictionary<string, string> RunwareLLMModels = new Dictionary<string, string>
    {
        { "GeminiFlashLite", "google:gemini@3.1-flash-lite" },
        { "GeminiFlash35",   "google:gemini@3.5-flash" },
    };
    /// <summary>
    /// Maps the GPTImage2 key to the model name for the OpenAI service itself, separate from the
    /// GPTImage2 entry in RunwareImageModels.
    /// </summary>
    public static readonly Dictionary<string, string> OpenAIImageModels = new Dictionary<string, string>
    {
        { "GPTImage2", "gpt-image-2" },
    };

    // ------------------------------------------------------------------
    //  Gemini image models
    // ------------------------------------------------------------------

    public static readonly Dictionary<string, string> GeminiImageModels = new Dictionary<string, string>
    {
        { "Pro",          "gemini-3-pro-image-preview" },
        { "Flash",        "gemini-2.5-flash-image" },
        { "NanoBanana",   "gemini-2.5-flash-image" },
        { "NanoBananaPro","gemini-3-pro-image-preview" },
        { "NanoBanana2",  "gemini-3.1-flash-image-preview" },
    };
	// ------------------------------------------------------------------
	//  LLM models
	// ------------------------------------------------------------------

	public static readonly Dictionary<string, LLMModel> LLMModels = new Dictionary<string, LLMModel>
	{
		{ "Gemini:2.5Pro",        LLMModel.Gemini_25Pro },
		{ "Gemini:2.5Flash",      LLMModel.Gemini_25Flash },
		{ "Gemini:2.5FlashLite",  LLMModel.Gemini_25FlashLite },
		{ "Gemini:3Pro",          LLMModel.Gemini_3Pro },
		{ "Gemini:3Flash",        LLMModel.Gemini_3Flash },
		{ "Gemini:3.1FlashLite",  LLMModel.Gemini_31FlashLite },
		{ "Gemini:BogusModel",    LLMModel.Gemini_BogusModel },

		{ "OpenAI:GPT4o",        LLMModel.OpenAI_GPT4o },
		{ "OpenAI:GPT4oMini",    LLMModel.OpenAI_GPT4oMini },
		{ "OpenAI:GPT54Nano",    LLMModel.OpenAI_GPT54Nano },
		{ "OpenAI:GPT54Mini",    LLMModel.OpenAI_GPT54Mini },
		{ "OpenAI:GPT55",        LLMModel.OpenAI_GPT55 },

		{ "Claude:Opus4",        LLMModel.Claude_Opus4 },
		{ "Claude:Sonnet4",      LLMModel.Claude_Sonnet4 },
		{ "Claude:Sonnet35",     LLMModel.Claude_Sonnet35 },
		{ "Claude:Haiku35",      LLMModel.Claude_Haiku35 },

		{ "Grok:3",              LLMModel.Grok_3 },
		{ "Grok:3Fast",          LLMModel.Grok_3Fast },
	};

	// ------------------------------------------------------------------
	//  Data classes
	// ------------------------------------------------------------------

	public class VideoParamSpec
	{
		/// <summary>
		/// Duration, resolution and aspect ratio each pair a field name with a mapper; the other
		/// four are field names alone. Any of the ten may be null, as in WanParams, which sets only
		/// duration and resolution.
		/// </summary>
		public readonly string DurationField;
		public readonly Func<VideoDuration, string> MapDuration;
		public readonly string AudioField;
		public readonly string ResolutionField;
		public readonly Func<VideoResolution, string> MapResolution;
		public readonly string AspectRatioField;
		public readonly Func<VideoAspectRatio, string> MapAspectRatio;
		public readonly string LastFrameField;
		public readonly string NegativePromptField;
		public readonly string SeedField;

		/// <summary>
		/// Every parameter is optional and defaults to null, so the specs above use named arguments
		/// and set only what a model has.
		/// </summary>
		public VideoParamSpec(string durationField = null, Func<VideoDuration, string> mapDuration = null,
			string audioField = null, string resolutionField = null, Func<VideoResolution, string> mapResolution = null,
			string aspectRatioField = null, Func<VideoAspectRatio, string> mapAspectRatio = null,
			string lastFrameField = null, string negativePromptField = null, string seedField = null)
		{
			DurationField = durationField;
			MapDuration = mapDuration;
			AudioField = audioField;
			ResolutionField = resolutionField;
			MapResolution = mapResolution;
			AspectRatioField = aspectRatioField;
			MapAspectRatio = mapAspectRatio;
			LastFrameField = lastFrameField;
			NegativePromptField = negativePromptField;
			SeedField = seedField;
		}
	}

	/// <summary>
	/// Describes one Fal model. ModelPath is the default request path, Img2ImgModelPath is the
	/// image-input variant when one exists, and ResultPath is a path string such as "images",
	/// "video.url" or "audio_file.url".
	/// </summary>
	public class FalModelDef
	{
		/// <summary>
		/// Not unique per entry: SanaSprint and both TTS entries use "fluxschnell", and
		/// Flux2TurboEdit and KontextPro use "fluxdev".
		/// </summary>
		public readonly string ServiceName;
		public readonly string ModelPath;
		public readonly string Img2ImgModelPath;
		public readonly string ResultPath;
		public readonly string DisplayName;
		public readonly string[] ImageFields;
		/// <summary>
		/// Image entries use 2 seconds, except FluxDev, Flux2TurboEdit and KontextPro, which use 3;
		/// every video, music, SFX and TTS entry uses 3.
		/// </summary>
		public readonly float PollSeconds;
		/// <summary>
		/// Non-audio entries still carry the default "wav"; MinMaxMusic is the only Fal entry with
		/// "mpeg".
		/// </summary>
		public readonly string AudioFormat;
		public readonly VideoParamSpec VideoParams;
		public readonly bool SupportsLyrics;
		public readonly string NegativePromptField; // e.g. "negative_prompt" (null = unsupported)
		public readonly int MaxInputImages;

		/// <summary>
		/// The constructor's positional order differs from the field order: img2ImgModelPath is the
		/// seventh argument, after pollSeconds and audioFormat. Entries that pass it positionally,
		/// such as the Fal image models, depend on that order.
		/// </summary>
		public FalModelDef(string serviceName, string modelPath, string resultPath, string displayName,
			float pollSeconds = 3f, string audioFormat = "wav", string img2ImgModelPath = null,
			string[] imageFields = null, VideoParamSpec videoParams = null, bool supportsLyrics = false, string negativePromptField = null, int maxInputImages = 1)
		{
			ServiceName = serviceName;
			ModelPath = modelPath;
			Img2ImgModelPath = img2ImgModelPath;
			ResultPath = resultPath;
			DisplayName = displayName;
			PollSeconds = pollSeconds;
			AudioFormat = audioFormat;
			// A null imageFields becomes a new one-element array holding "image_url". An explicit
			// empty array, as SanaVideo passes, stays empty.
			ImageFields = imageFields ?? new string[]{ "image_url" };
			VideoParams = videoParams;
			SupportsLyrics = supportsLyrics;
            NegativePromptField = negativePromptField;
            // MaxInputImages is forced to 0 whenever Img2ImgModelPath is null, whatever was
            // passed. For example, SanaSprint and the Fal Kling video entry end with 0.
            // FluxSchnell, with its redux path, keeps the default 1, and NanoBanana, with its edit
            // path, keeps 16.
            MaxInputImages = img2ImgModelPath != null ? maxInputImages : 0;
        }
	}

	/// <summary>
	/// Describes one Replicate model by a slash-separated ModelId. VersionHash is null except in
	/// entries that pin a specific version.
	/// </summary>
	public class ReplicateModelDef
	{
		public readonly string ModelId;
		public readonly string DisplayName;
		public readonly string VersionHash;
		public readonly VideoParamSpec VideoParams;
		public readonly bool SupportsLyrics;

		/// <summary>
		/// Only modelId and displayName are required; the tables still pass the three defaults
		/// positionally, as null, null, false.
		/// </summary>
		public ReplicateModelDef(string modelId, string displayName, string versionHash = null,
			VideoParamSpec videoParams = null, bool supportsLyrics = false)
		{
			ModelId = modelId;
			DisplayName = displayName;
			VersionHash = versionHash;
			VideoParams = videoParams;
			SupportsLyrics = supportsLyrics;
		}
	}

	/// <summary>
	/// Describes one Runware model by its AIR id. The video, mesh, TTS, reference-image and
	/// dimension options are optional, and entries that do not use them leave them null, false or
	/// 0.
	/// </summary>
	public class RunwareModelDef
	{
		public readonly string ModelAir;       // Runware model AIR ID (e.g. "runware:100@1")
		public readonly string DisplayName;
		public readonly float PollSeconds;
		public readonly string AudioFormat;    // "mpeg" / "wav"
		public readonly string VideoBuilderKey;  // "kling", "veo", "veoLite", "seedance", "runway", "ltx" -- null for non-video
		public readonly string MeshBuilderKey;   // "trellis", "tripo", "hunyuanPro", "hunyuanRapid", "meshy6", "rodinGen2" -- null for non-mesh
		public readonly bool SupportsTextTo3D;
		public readonly bool SupportsLyrics;
		/// <summary>
		/// Defaults to 0 here, unlike FalModelDef, where the default is 1, so every Runware image
		/// entry sets it explicitly.
		/// </summary>
		public readonly int MaxInputImages;
		public readonly bool UseReferenceImagesOnly;  // e.g. Nano Banana, GPT Image 2
		public readonly string ProviderSettingsKey;    // e.g. "openai" for GPT Image 2
		public readonly (int w, int h)[] ImageDims;     // constrained dimension list for GPT Image 2
		public readonly string TtsVoice;                  // Runware voice-design payload key (e.g. "design"); null for non-TTS

		/// <summary>
		/// Every parameter after displayName is optional, and each table entry names only the
		/// options it needs.
		/// </summary>
		public RunwareModelDef(string modelAir, string displayName, float pollSeconds = 3f, string audioFormat = "wav",
			string videoBuilderKey = null, string meshBuilderKey = null, bool supportsTextTo3D = false, bool supportsLyrics = false,
			int maxInputImages = 0, bool useReferenceImagesOnly = false, string providerSettingsKey = null,
			(int w, int h)[] imageDims = null, string ttsVoice = null)
		{
			ModelAir = modelAir;
			DisplayName = displayName;
			PollSeconds = pollSeconds;
			AudioFormat = audioFormat;
			VideoBuilderKey = videoBuilderKey;
			MeshBuilderKey = meshBuilderKey;
			SupportsTextTo3D = supportsTextTo3D;
			SupportsLyrics = supportsLyrics;
			MaxInputImages = maxInputImages;
			UseReferenceImagesOnly = useReferenceImagesOnly;
			ProviderSettingsKey = providerSettingsKey;
			ImageDims = imageDims;
			TtsVoice = ttsVoice;
		}
	}

	/// <summary>
	/// Img2ImgTaskType is non-null only in PiAPIImageModels, where both entries use "img2img". Only
	/// the Suno entry sets SupportsLyrics to true.
	/// </summary>
	public class PiAPIModelDef
	{
		public readonly string ModelId;
		public readonly string TaskType;
		public readonly string Img2ImgTaskType;
		public readonly string OutputField;
		public readonly string DisplayName;
		public readonly VideoParamSpec VideoParams;
		public readonly bool SupportsLyrics;

		/// <summary>
		/// outputField comes before displayName, and img2ImgTaskType after it. Positional calls
		/// such as the Suno entry's null, null, true therefore fill img2ImgTaskType, videoParams
		/// and supportsLyrics in that order.
		/// </summary>
		public PiAPIModelDef(string modelId, string taskType, string outputField, string displayName,
			string img2ImgTaskType = null, VideoParamSpec videoParams = null, bool supportsLyrics = false)
		{
			ModelId = modelId;
			TaskType = taskType;
			Img2ImgTaskType = img2ImgTaskType;
			OutputField = outputField;
			DisplayName = displayName;
			VideoParams = videoParams;
			SupportsLyrics = supportsLyrics;
		}
	}
}
