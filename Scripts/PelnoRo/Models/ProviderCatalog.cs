/*
 * Holds the fixed catalog of generation provider names, grouped by media kind (image, mesh for
 * objects and characters, rigging, video, music, sound effects, speech, language models), along
 * with speech capability sets, a human-readable description per name, and cost labels and numeric
 * costs. The two cost dictionaries are not written out by hand. Both flatten every slot of every
 * PricingCatalog entry and ask PricingCatalog for that slot's label or display cost, so a pricing
 * change there shows up here without edits. Everything is built once during static type
 * initialization and exposed as public static readonly fields. Only the references are read-only,
 * so callers can still change the contents of the arrays, sets and dictionaries.
 */
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models;

/// <summary>
/// Every name in every provider list, including the two Runware names added for Forge, has an entry
/// in Descriptions, so a lookup by any listed name succeeds. The object and character mesh lists
/// hold the same fourteen names in a different order. Several names recur across lists and share
/// one description: Tripo and Meshy for mesh and rigging, Fal:StableAudio for music and sound
/// effects, and AssetLibrary in six of the lists.
/// </summary>
public static class ProviderCatalog
{
    // --- Construction-time derivation (single source of truth in PricingCatalog) ---

    static Dictionary<string, string> BuildCostLabels()
    {
        // Every slot from every entry becomes a key, with PricingCatalog.Label as its value.
        // ToDictionary throws ArgumentException on a repeated key, so a slot may belong to only
        // one entry. Because this runs from a static initializer, such a failure surfaces as a
        // TypeInitializationException the first time ProviderCatalog is touched.
        var d = PricingCatalog.Entries
            .SelectMany(e => e.Slots)
            .ToDictionary(slot => slot, slot => PricingCatalog.Label(slot));
        // The indexer either adds the key or replaces the label derived above, so AssetLibrary
        // reads "free" whether or not PricingCatalog lists it. Only the label is forced this way.
        // BuildCostPerUnit has no matching override, so AssetLibrary has a numeric cost only if
        // PricingCatalog supplies a slot for it.
        d["AssetLibrary"] = "free"; // special case: no generation cost
        return d;
    }

    /// <summary>
    /// Uses the same flattening as BuildCostLabels but with DisplayCost, so the same duplicate-slot
    /// rule applies. Both dictionaries share the PricingCatalog slot keys, apart from the
    /// AssetLibrary key that CostLabels may add on its own.
    /// </summary>
    static Dictionary<string, float> BuildCostPerUnit() =>
        PricingCatalog.Entries
            .SelectMany(e => e.Slots)
            .ToDictionary(slot => slot, slot => PricingCatalog.DisplayCost(slot));

    // === WORKER/PROVIDER TIERS — provider NAMES + cost/description metadata ===

    /// <summary>All image provider names.</summary>
    public static readonly string[] ImageProviderNames =
    {
        "Gemini", "Gemini:Pro", "Gemini:Flash", "Gemini:NanoBanana", "Gemini:NanoBananaPro", "Gemini:NanoBanana2",
        "Fal:FluxSchnell", "Fal:FluxDev", "Fal:Flux2TurboEdit", "Fal:KontextPro", "Fal:NanoBanana", "Fal:SanaSprint", "Fal:Sana",
        "Replicate:FluxSchnell", "Replicate:FluxDev", "Replicate:StyleTransfer", "Replicate:SanaSprint", "Replicate:Sana",
        "PiAPI:FluxSchnell", "PiAPI:FluxDev",
        "Runware:FluxSchnell", "Runware:FluxDev", "Runware:Flux2Klein", "Runware:Flux2Dev",
        "Runware:RunwayImage", "Runware:NanoBanana", "Runware:NanoBananaPro", "Runware:NanoBanana2", "Runware:GPTImage2",
        "OpenAI:GPTImage2",
        "AssetLibrary"
    };

    /// <summary>Mesh providers valid for object category generation.</summary>
    public static readonly string[] ObjectMeshProviderNames =
    {
        "Trellis", "Rodin", "Tripo", "Meshy",
        "Replicate:Trellis", "PiAPI:Trellis", "PiAPI:Trellis2",
        "Runware:Trellis2", "Runware:Tripo3", "Runware:HunyuanPro", "Runware:HunyuanRapid", "Runware:Meshy6", "Runware:RodinGen2",
        "AssetLibrary"
    };

    /// <summary>Mesh providers valid for character category generation.</summary>
    public static readonly string[] CharacterMeshProviderNames =
    {
        "Tripo", "Meshy", "Trellis", "Rodin",
        "Replicate:Trellis", "PiAPI:Trellis", "PiAPI:Trellis2",
        "Runware:Trellis2", "Runware:Tripo3", "Runware:HunyuanPro", "Runware:HunyuanRapid", "Runware:Meshy6", "Runware:RodinGen2",
        "AssetLibrary"
    };

    /// <summary>Rigging providers.</summary>
    public static readonly string[] CharacterRigProviderNames =
    {
        "Tripo", "Meshy", "Uthana"
    };

    /// <summary>All video platform names.</summary>
    public static readonly string[] VideoProviderNames =
    {
        "Fal:Wan", "Fal:Kling", "Fal:Kling3", "Fal:Veo", "Fal:SanaVideo", "Fal:MiniMaxFast", "Fal:MiniMaxStandard", "Fal:MiniMaxPro",
        "Replicate:MiniMax", "PiAPI:Kling",
        "Runware:Kling", "Runware:Veo", "Runware:VeoFull", "Runware:VeoLite", "Runware:Seedance", "Runware:Runway", "Runware:LTX",
        "AssetLibrary"
    };

    /// <summary>
    /// Fal:StableAudio appears here and in SfxProviderNames, so a provider name alone does not
    /// identify the media kind being generated. AssetLibrary closes this list, as it does the other
    /// generation lists that include it.
    /// </summary>
    public static readonly string[] MusicProviderNames =
    {
        "DiffRhythm", "Fal:MinMaxMusic", "Fal:AceStep", "Fal:StableAudio", "Replicate:MusicGen", "PiAPI:Suno",
        "Runware:MiniMaxMusic", "Runware:ElevenMusic",
        "AssetLibrary"
    };

    /// <summary>
    /// Shares Fal:StableAudio with the music list, and the single description for that name covers
    /// both uses. AssetLibrary is the last entry here too.
    /// </summary>
    public static readonly string[] SfxProviderNames =
    {
        "Fal:Beatoven", "Fal:CassetteAI", "Fal:StableAudio", "Replicate:AudioGen", "PiAPI:ElevenLabs",
        "Runware:MireloSFX",
        "AssetLibrary"
    };

    /// <summary>
    /// The speech list has no AssetLibrary entry. TtsForgeProviderNames is built by concatenating
    /// onto this array, and static field initializers run in textual order, so this declaration
    /// must stay above it. If it were moved below, Concat would receive null and type
    /// initialization would fail.
    /// </summary>
    public static readonly string[] TtsProviderNames =
    {
        "ElevenLabs:V3", "ElevenLabs:TurboV2_5", "ElevenLabs:MultilingualV2", "ElevenLabs:FlashV2_5",
        "Hume:V2", "Hume:V1",
        "Fal:F5TTS", "Fal:IndexTTS", "Replicate:QwenTTS", "Replicate:MinimaxTTS",
        "Replicate:KokoroTTS", "PiAPI:F5TTS"
    };

    // TTS providers plus the Forge-only Qwen3-TTS voice-design providers on Runware (not streamable).
    public static readonly string[] TtsForgeProviderNames =
        TtsProviderNames.Concat(new[] { "Runware:QwenVoiceDesign", "Runware:QwenCustomVoice" }).ToArray();

    // Providers that support inline expressive text (ElevenLabs V3 audio tags, Hume style tags)
    public static readonly HashSet<string> TtsSupportsExpressiveText = new HashSet<string>
    {
        "ElevenLabs:V3", "Hume:V2", "Hume:V1"
    };

    /// <summary>
    /// Holds five names, all taken from TtsProviderNames. PiAPI:F5TTS, the ElevenLabs and Hume
    /// names, and both Forge-only Runware names are not members. Lookups use the default string
    /// comparer, so they are case-sensitive and need an exact match; for example, "fal:f5tts" is
    /// not found.
    /// </summary>
    public static readonly HashSet<string> TtsFlatCostProviders = new HashSet<string>
    {
        "Fal:F5TTS", "Fal:IndexTTS", "Replicate:QwenTTS", "Replicate:MinimaxTTS", "Replicate:KokoroTTS"
    };

    // Voice creation support (returns VoiceId)
    public static readonly HashSet<string> TtsSupportsVoiceCreation = new HashSet<string>
    {
        "ElevenLabs:V3", "ElevenLabs:TurboV2_5", "ElevenLabs:MultilingualV2", "ElevenLabs:FlashV2_5", "Hume:V2", "Hume:V1"
    };

    /// <summary>
    /// Like the speech list, the language model list has no AssetLibrary entry, and none of its
    /// names overlap with the media lists. For example, Gemini:2.5Pro here is a different key from
    /// the image provider Gemini:Pro.
    /// </summary>
    public static readonly string[] LLMProviderNames =
    {
        "Gemini:2.5FlashLite", "Gemini:2.5Flash", "Gemini:2.5Pro", "Gemini:3Flash", "Gemini:3.1FlashLite", "Gemini:3Pro",
        "OpenAI:GPT4o", "OpenAI:GPT4oMini", "OpenAI:GPT54Nano", "OpenAI:GPT54Mini", "OpenAI:GPT55",
        "Claude:Opus4", "Claude:Sonnet4", "Claude:Sonnet35", "Claude:Haiku35",
        "Grok:3", "Grok:3Fast",
        "Runware:GeminiFlashLite", "Runware:GeminiFlash35"
    };

    /// <summary>
    /// Although declared after the name arrays, this does not depend on them. Its keys come only
    /// from PricingCatalog slots plus AssetLibrary, so a name in a provider list has a label only
    /// if PricingCatalog lists it as a slot. Lookups by provider name can therefore miss and should
    /// be guarded, for example with TryGetValue.
    /// </summary>
    public static readonly Dictionary<string, string> CostLabels = BuildCostLabels();

    /// <summary>
    /// Numeric per-unit cost (USD) per provider slot. Every label key that is a real
    /// provider slot has a matching numeric entry, taken from
    /// <see cref="PricingCatalog"/>'s <c>DisplayCost</c> for that slot.
    /// </summary>
    public static readonly Dictionary<string, float> CostPerUnit = BuildCostPerUnit();

    /// <summary>
    /// The collection initializer uses indexer assignments, so a repeated key would silently
    /// replace the earlier text rather than throw. Prices and figures inside these descriptions are
    /// plain text and are not read from PricingCatalog, so they can drift away from the values in
    /// CostLabels and CostPerUnit.
    /// </summary>
    public static readonly Dictionary<string, string> Descriptions = new()
    {
        ["Gemini"] = "Versatile Google model, good quality/price balance for most uses.",
        ["Gemini:Pro"] = "Highest quality Gemini with 4K support. Best for hero images and covers.",
        ["Gemini:Flash"] = "Fast Gemini, great for bulk generation and mesh input images.",
        ["Gemini:NanoBanana"] = "Original Nano Banana (= Gemini Flash). Fast, good for bulk generation.",
        ["Gemini:NanoBananaPro"] = "Nano Banana Pro (= Gemini Pro). Highest quality, 4K support.",
        ["Gemini:NanoBanana2"] = "Nano Banana 2 (Gemini 3.1 Flash Image). Pro quality at Flash speed, 50% cheaper than Pro.",
        ["Fal:FluxSchnell"] = "Ultra-fast FLUX Schnell (~1MP). Cheapest option for quick drafts.",
        ["Fal:FluxDev"] = "Higher quality FLUX Dev. Good detail for important images.",
        ["Fal:Flux2TurboEdit"] = "Newest FLUX 2 editing model. Prompt-guided img2img with great price/quality ratio. 8-step distilled, ~6s per image.",
        ["Fal:KontextPro"] = "Best prompt-controlled image editing. 12B param model with character consistency and typography support.",
        ["Fal:NanoBanana"] = "NanoBanana image-to-image model. Requires input image. Great for stylistic transforms.",
        ["Fal:SanaSprint"] = "NVIDIA ultra-cheap text-to-image (4K capable). No img2img support. Best as a text-only fallback.",
        ["Fal:Sana"] = "Full fal-ai/sana text-to-image. High quality, 4K capable, fast. Use when Sana Sprint is not enough.",
        ["Replicate:FluxSchnell"] = "FLUX Schnell on Replicate. Redundant fallback for Fal:FluxSchnell.",
        ["Replicate:FluxDev"] = "FLUX Dev on Replicate. Redundant fallback for Fal:FluxDev.",
        ["Replicate:StyleTransfer"] = "Dedicated style transfer model. Applies the style of the input image to a new generation. ~7s, 1.3M+ runs.",
        ["Replicate:SanaSprint"] = "NVIDIA Sana Sprint on Replicate. Cheapest text-to-image available at $0.002/img.",
        ["Replicate:Sana"] = "Full NVIDIA Sana on Replicate. Higher quality than Sana Sprint, 4K capable.",
        ["PiAPI:FluxSchnell"] = "FLUX Schnell on PiAPI. Cheapest Flux option at $0.002/img.",
        ["PiAPI:FluxDev"] = "FLUX Dev on PiAPI. Cheapest Dev-quality image generation at $0.015/img.",
        ["Runware:FluxSchnell"] = "FLUX.1 Schnell on Runware. Sync API, fast turnaround.",
        ["Runware:FluxDev"] = "FLUX.1 Dev on Runware. Sync API, similar quality to Fal/Replicate.",
        ["Runware:Flux2Klein"] = "FLUX.2 klein 9B (distilled). Sub-second inference on Runware.",
        ["Runware:Flux2Dev"] = "FLUX.2 Dev on Runware. Latest BFL flagship, full quality.",
        ["Runware:RunwayImage"] = "Runway Gen-4 Image on Runware. Cinematic style, premium pricing.",
        ["Runware:NanoBanana"] = "Nano Banana (Gemini 2.5 Flash Image) on Runware. Fast, good for bulk generation.",
        ["Runware:NanoBananaPro"] = "Nano Banana Pro (Gemini 3 Pro Image) on Runware. Highest quality, 4K support.",
        ["Runware:NanoBanana2"] = "Nano Banana 2 (Gemini 3.1 Flash Image) on Runware. Pro quality at Flash speed.",
        ["Runware:GPTImage2"] = "OpenAI GPT Image 2 on Runware. Excellent prompt adherence and in-image text; multi-image edits. Quality/background configurable per slot in the switchboard.",
        ["OpenAI:GPTImage2"] = "OpenAI GPT Image 2, called directly (not via Runware). Text-to-image with excellent prompt adherence and in-image text. Quality/background configurable per slot in the switchboard.",
        ["AssetLibrary"] = "Searches cached assets by keyword, contextually matching the media category being queried. Free, no generation cost.",
        ["Trellis"] = "Open-source 3D mesh from single image. Good for objects, fast generation.",
        ["Rodin"] = "Hyper-3D Rodin mesh generation. Higher quality, slower.",
        ["Tripo"] = "Tripo AI mesh + rig (Algorithm 2.5). Good for characters and objects.",
        ["Meshy"] = "Meshy AI mesh generation. Fast, good for both objects and characters.",
        ["Replicate:Trellis"] = "Trellis on Replicate.",
        ["PiAPI:Trellis"] = "Trellis 1 on PiAPI. ~$0.04/mesh, billed per task.",
        ["PiAPI:Trellis2"] = "Trellis 2 on PiAPI. Microsoft 4B-param model, PBR textures, higher fidelity. ~$0.10/mesh.",
        ["Runware:Trellis2"] = "TRELLIS.2 on Runware. Microsoft 4B-param image-to-3D, PBR textures. Async ~30-90s, $0.026/mesh.",
        ["Runware:Tripo3"] = "Tripo 3D v3.1 on Runware. Text-or-image to 3D, strong geometry + PBR textures. $0.40/mesh (image), $0.30/mesh (text).",
        ["Runware:HunyuanPro"] = "Tencent Hunyuan 3D 3.1 Pro on Runware. High-quality text-or-image to 3D with PBR. Supports multi-view input (8 angles). $0.375/mesh textured.",
        ["Runware:HunyuanRapid"] = "Tencent Hunyuan 3D 3.1 Rapid on Runware. Faster, cheaper sibling of Pro. Either prompt or image, not both. $0.225/mesh.",
        ["Runware:Meshy6"] = "Meshy-6 on Runware. Versatile text-or-image to 3D with low-poly mode and quad topology option. $0.80/mesh.",
        ["Runware:RodinGen2"] = "Hyper3D Rodin Gen-2 on Runware. Production-quality text-or-image to 3D, quad-dominant meshes, automated UVs. $0.40/mesh (base).",
        ["Uthana"] = "Uthana rigging service. Takes an unrigged GLB and returns rigged + animated character.",
        ["Fal:Wan"] = "Wan 2.5 video from image. Good quality/price balance.",
        ["Fal:Kling"] = "Kling video from image. Consistent motion, good for cutscenes.",
        ["Fal:Kling3"] = "Kling 3.0 with improved quality and motion coherence.",
        ["Fal:Veo"] = "Google Veo 3.1. Highest quality, first+last frame control.",
        ["Fal:MiniMaxFast"] = "MiniMax Hailuo fast video. Budget-friendly quick clips.",
        ["Fal:MiniMaxStandard"] = "MiniMax Hailuo standard quality. Good balance.",
        ["Fal:MiniMaxPro"] = "MiniMax Hailuo pro quality. Best MiniMax option.",
        ["Replicate:MiniMax"] = "MiniMax on Replicate. Fallback for Fal:MiniMax models.",
        ["Fal:SanaVideo"] = "Sana Video on Fal. Text-to-video only (prompt only, no first frame).",
        ["PiAPI:Kling"] = "Kling on PiAPI. Cheaper alternative to Fal:Kling.",
        ["Runware:Kling"] = "Kling 3 on Runware. Async polling, good quality/price for cutscenes.",
        ["Runware:Veo"] = "Veo 3.1 Fast on Runware. Mid-tier price, fast.",
        ["Runware:VeoFull"] = "Veo 3.1 (full) on Runware. Premium Google video, $0.20/s @ 720p, +$0.20/s with audio.",
        ["Runware:VeoLite"] = "Veo 3.1 Lite on Runware. Cheapest Veo, same speed as Fast at <50% the cost.",
        ["Runware:Seedance"] = "ByteDance Seedance 2 on Runware. Good motion quality, budget-friendly.",
        ["Runware:Runway"] = "Runway Gen 4.5 on Runware. Strong cinematic style.",
        ["Runware:LTX"] = "Lightricks LTX 2 Pro on Runware. Fast and cheap, good for drafts.",
        ["DiffRhythm"] = "Self-hosted DiffRhythm. Cheapest music option, good quality.",
        ["Fal:MinMaxMusic"] = "MiniMax Music v2. High quality compositions.",
        ["Fal:AceStep"] = "AceStep prompt-to-audio. Good for background music.",
        ["Fal:StableAudio"] = "Stable Audio. Versatile music and SFX generation.",
        ["Replicate:MusicGen"] = "Meta MusicGen on Replicate. Budget-friendly music.",
        ["PiAPI:Suno"] = "Suno on PiAPI. Full song generation with vocals.",
        ["Runware:MiniMaxMusic"] = "MiniMax Music on Runware. Fallback for Fal:MinMaxMusic with vocal support.",
        ["Runware:ElevenMusic"] = "ElevenLabs Music v1 on Runware. High quality instrumental + vocal.",
        ["Fal:Beatoven"] = "Beatoven sound effects. Purpose-built for SFX.",
        ["Fal:CassetteAI"] = "CassetteAI sound effects. Good variety.",
        ["Replicate:AudioGen"] = "Meta AudioGen on Replicate. General audio generation.",
        ["PiAPI:ElevenLabs"] = "ElevenLabs SFX on PiAPI. High quality effects.",
        ["Runware:MireloSFX"] = "Mirelo SFX 1.5 on Runware. Specialized SFX model.",
        ["ElevenLabs:V3"] = "ElevenLabs V3. Most expressive, 70+ languages, supports inline [emotion] audio tags.",
        ["ElevenLabs:TurboV2_5"] = "ElevenLabs Turbo v2.5. Ultra-fast, low latency. No expressive tag support.",
        ["ElevenLabs:MultilingualV2"] = "ElevenLabs Multilingual v2. High quality, 29 languages. No expressive tag support.",
        ["ElevenLabs:FlashV2_5"] = "ElevenLabs Flash v2.5. Real-time optimized (~75ms), 32 languages. No expressive tag support.",
        ["Hume:V2"] = "Hume Octave 2. Emotionally expressive via acting instructions. Tags auto-converted to descriptions.",
        ["Hume:V1"] = "Hume V1. Lower cost, acting instructions for expression. Tags auto-converted to descriptions.",
        ["Fal:F5TTS"] = "Fal F5-TTS. Voice cloning from reference audio. No expressive tag support.",
        ["Fal:IndexTTS"] = "Fal Index TTS 2.0. Emotion via reference audio, not inline tags. Tags are stripped.",
        ["Replicate:QwenTTS"] = "Replicate Qwen3-TTS. 10 languages, voice cloning. No expressive tag support.",
        ["Replicate:MinimaxTTS"] = "Replicate Minimax Speech. 40+ languages, emotion via separate param. Tags are stripped.",
        ["Replicate:KokoroTTS"] = "Replicate Kokoro v1. Lightweight TTS, very cheap per run. No expressive tag support.",
        ["PiAPI:F5TTS"] = "PiAPI F5-TTS. Zero-shot voice cloning. No expressive tag support.",
        ["Runware:QwenVoiceDesign"] = "Qwen3-TTS VoiceDesign on Runware. Forge-only: voice is built per request from the slot's voice prompt. No voice IDs or streaming.",
        ["Runware:QwenCustomVoice"] = "Qwen3-TTS CustomVoice on Runware. Forge-only: 9 preset voices plus an optional style prompt, fully deterministic voice identity. No streaming.",
        ["Gemini:2.5FlashLite"] = "Cheapest Gemini. Fast, good for simple structured tasks.",
        ["Gemini:2.5Flash"] = "Gemini 2.5 Flash. Great balance of cost, speed, and capability.",
        ["Gemini:2.5Pro"] = "Gemini 2.5 Pro. High capability for complex story generation.",
        ["Gemini:3Flash"] = "Gemini 3 Flash. Latest generation, improved reasoning.",
        ["Gemini:3.1FlashLite"] = "Gemini 3.1 Flash Lite. Fastest/cheapest Gemini 3 model, 2.5x faster TTFT than 2.5 Flash.",
        ["Gemini:3Pro"] = "Gemini 3 Pro. Latest generation, best quality.",
        ["OpenAI:GPT4o"] = "GPT-4o. Strong general capability, higher cost.",
        ["OpenAI:GPT4oMini"] = "GPT-4o Mini. Good capability at lower cost.",
        ["OpenAI:GPT54Nano"] = "GPT-5.4 Nano. Cheapest OpenAI model, great for high-volume structured output.",
        ["OpenAI:GPT54Mini"] = "GPT-5.4 Mini. Balanced cost/capability, ideal for story generation fallback.",
        ["OpenAI:GPT55"] = "GPT-5.5. Frontier OpenAI model, highest capability.",
        ["Claude:Opus4"] = "Claude Opus 4. Top-tier reasoning, highest cost.",
        ["Claude:Sonnet4"] = "Claude Sonnet 4. Great balance of quality and cost.",
        ["Claude:Sonnet35"] = "Claude Sonnet 3.5. Reliable, proven model.",
        ["Claude:Haiku35"] = "Claude Haiku 3.5. Fast and cheap, good for simple tasks.",
        ["Grok:3"] = "Grok 3. xAI model, strong reasoning.",
        ["Grok:3Fast"] = "Grok 3 Fast. Optimized for speed.",
        ["Runware:GeminiFlashLite"] = "Gemini 3.1 Flash Lite via Runware. Cheap, fast. Structured output only — no tool calling. $0.25/$1.50 per 1M in/out.",
        ["Runware:GeminiFlash35"] = "Gemini 3.5 Flash via Runware. Frontier Flash-tier reasoning. $1.50/$9.00 per 1M in/out.",
    };
}
