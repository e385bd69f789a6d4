/*
 * Builds a fixed in-memory list of model pricing rows and answers price lookups against it. Every
 * row is produced by a small per-category helper that fills in the standard units and hosting and
 * passes everything to Mk. Token prices are given per million and divided down to per-token while
 * the row is built. Other prices are stored per output unit as written. After the list exists, two
 * indexes are built from it: a case-insensitive index over slots and aliases that Resolve uses,
 * and a case-sensitive slot index that DisplayCost and Label use. Those two methods hand the entry
 * to PricingFormat for formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models
{
    /// <summary>Curated static pricing catalog of provider/model offerings.</summary>
    public static class PricingCatalog
    {
        /// <summary>
        /// Central row builder that every helper calls, so each row gets the same shape. Slot and
        /// alias strings arrive comma-separated and are split here. A displayCost of -1
        /// (decimal.MinusOne) together with a null displayLabel tells PricingFormat to derive the
        /// display values from the units. For an LLM row such as Gemini-2.5-Pro, L passes 1.25 /
        /// 1,000,000 = 0.00000125 as the per-token input cost, and PricingFormat multiplies it back
        /// to 1.25 for display.
        /// </summary>
        private static PricingEntry Mk(string provider, string model, string type, string hosted, string inUnit,
            decimal inCost, string outUnit, decimal outCost, decimal cached, string fal, string slots,
            string aliases, decimal displayCost, string displayLabel)
        {
            // CachedUnit is filled only when the cached price is positive. Rows built with a
            // cached price of 0, such as the Claude rows, keep an empty CachedUnit and a
            // CachedCost of 0.
            return new PricingEntry
            {
                Provider = provider, Model = model, ModelType = type, Hosted = hosted,
                InputUnit = inUnit, InputCost = inCost,
                OutputUnit = outUnit, OutputCost = outCost,
                CachedUnit = cached > 0 ? "input_tokens_cached" : "", CachedCost = cached,
                FalEndpointId = fal, Slots = Split(slots), Aliases = Split(aliases),
                DisplayCostOverride = displayCost, DisplayLabelOverride = displayLabel
            };
        }

        /// <summary>
        /// Returns an empty array for null or empty input. Otherwise it trims each comma-separated
        /// piece and drops the blank ones, so "Gemini, ,Gemini:Flash" becomes
        /// ["Gemini","Gemini:Flash"]. Blank names therefore never reach either index.
        /// </summary>
        private static string[] Split(string s) => string.IsNullOrEmpty(s)
            ? Array.Empty<string>()
            : s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        // LLM: inPerM/outPerM in $ per 1M tokens, converted to per-token.
        private static PricingEntry L(string provider, string model, decimal inPerM, decimal outPerM,
            decimal cachedPerM, string type = "LLM", string slots = null, string aliases = null)
            => Mk(provider, model, type, "Provider", "input_tokens", inPerM / 1_000_000m, "output_tokens",
                outPerM / 1_000_000m, cachedPerM / 1_000_000m, null, slots, aliases, decimal.MinusOne, null);

        /// <summary>
        /// Per-image row: input cost is zero and the price sits in OutputCost under the img_jpeg
        /// unit. PricingFormat labels it per image, so Flux-Schnell at 0.003 shows "$0.003/img".
        /// The optional fal argument is stored as FalEndpointId.
        /// </summary>
        private static PricingEntry Img(string provider, string model, decimal cost, string fal = null,
            string slots = null, string aliases = null)
            => Mk(provider, model, "Image", "Provider", "prompt", 0m, "img_jpeg", cost, 0m, fal, slots, aliases, decimal.MinusOne, null);

        // Token-priced image model (gpt-image-2): $/1M in/out/cached.
        private static PricingEntry ImgTokens(string provider, string model, decimal inPerM, decimal outPerM,
            decimal cachedPerM, string slots = null, string aliases = null, decimal displayCost = -1m, string displayLabel = null)
            => Mk(provider, model, "Image", "Provider", "input_tokens", inPerM / 1_000_000m, "output_tokens",
                outPerM / 1_000_000m, cachedPerM / 1_000_000m, null, slots, aliases, displayCost, displayLabel);

        /// <summary>
        /// Per-second video row with OutputUnit "seconds", so Kling-Video-O1 at 0.056 shows
        /// "$0.056/s". The input unit defaults to img_jpeg, and Sana-Video overrides it with
        /// "prompt".
        /// </summary>
        private static PricingEntry Vid(string provider, string model, decimal perSec, string fal = null,
            string inUnit = "img_jpeg", string slots = null, string aliases = null)
            => Mk(provider, model, "Video", "Provider", inUnit, 0m, "seconds", perSec, 0m, fal, slots, aliases, decimal.MinusOne, null);

        /// <summary>
        /// Music row where the caller picks the output unit. "music" is labelled per clip and
        /// "seconds" per second. A cost of 0, as for StableAudio, is labelled "free".
        /// </summary>
        private static PricingEntry Mu(string provider, string model, string outUnit, decimal cost,
            string slots = null, string aliases = null)
            => Mk(provider, model, "Music", "Provider", "prompt", 0m, outUnit, cost, 0m, null, slots, aliases, decimal.MinusOne, null);

        /// <summary>
        /// SFX row. An "SFX" output unit is labelled per clip and "seconds" per second.
        /// </summary>
        private static PricingEntry Sx(string provider, string model, string outUnit, decimal cost,
            string slots = null, string aliases = null)
            => Mk(provider, model, "SFX", "Provider", "prompt", 0m, outUnit, cost, 0m, null, slots, aliases, decimal.MinusOne, null);

        /// <summary>
        /// TTS row. For the "characters" unit the price is per character and PricingFormat scales
        /// it by 1,000, so ElevenLabs at 0.00005 shows "$0.05/1k ch" with a display cost of 0.05.
        /// Rows with OutputCost 0 supply displayCost and displayLabel instead, which replace the
        /// derived values (Fal F5-TTS shows 0.02 and "~$0.02/run").
        /// </summary>
        private static PricingEntry T(string provider, string model, string outUnit, decimal cost,
            string slots = null, string aliases = null, decimal displayCost = -1m, string displayLabel = null)
            => Mk(provider, model, "TTS", "Provider", "prompt", 0m, outUnit, cost, 0m, null, slots, aliases, displayCost, displayLabel);

        /// <summary>
        /// Mesh row with image input. Most rows price per mesh_glb. The Replicate Trellis row
        /// prices per second and carries a 0.05 display override.
        /// </summary>
        private static PricingEntry Me(string provider, string model, string outUnit, decimal cost,
            string slots = null, string aliases = null, decimal displayCost = -1m, string displayLabel = null)
            => Mk(provider, model, "Mesh", "Provider", "img_jpeg", 0m, outUnit, cost, 0m, null, slots, aliases, displayCost, displayLabel);

        /// <summary>
        /// Rigging row: mesh_glb in, priced per "rig", labelled "/rig".
        /// </summary>
        private static PricingEntry Rig(string provider, string model, decimal cost, string slots = null, string aliases = null)
            => Mk(provider, model, "Rigging", "Provider", "mesh_glb", 0m, "rig", cost, 0m, null, slots, aliases, decimal.MinusOne, null);

        /// <summary>
        /// Animation row: mesh_glb in, priced per "animation", labelled "/anim".
        /// </summary>
        private static PricingEntry An(string provider, string model, decimal cost, string slots = null, string aliases = null)
            => Mk(provider, model, "Animation", "Provider", "mesh_glb", 0m, "animation", cost, 0m, null, slots, aliases, decimal.MinusOne, null);

        // PelnoRo Cloud: rows hosted as "Cloud", priced per output unit.
        private static PricingEntry Cloud(string provider, string model, string type, string inUnit, string outUnit,
            decimal perSec, string slots = null, string aliases = null,
            decimal displayCost = -1m, string displayLabel = null)
            => Mk(provider, model, type, "Cloud", inUnit, 0m, outUnit, perSec, 0m, null, slots, aliases, displayCost, displayLabel);

        /// <summary>Catalog rows. LLM per-M token prices; image per-image; video/tts/mesh/rig/anim per unit.</summary>
        public static readonly IReadOnlyList<PricingEntry> Entries = new List<PricingEntry>
        {
            L("Google Cloud","Gemini-2.5-Pro",1.25m,10.00m,0.125m,slots:"Gemini:2.5Pro"),
            L("Google Cloud","Gemini-2.5-Flash",0.30m,2.50m,0.03m,slots:"Gemini:2.5Flash"),
            L("Google Cloud","Gemini-2.5-Flash-Lite",0.10m,0.40m,0.01m,slots:"Gemini:2.5FlashLite"),
            L("Google Cloud","Gemini-3-Pro",2m,12m,0.20m,slots:"Gemini:3Pro"),
            L("Google Cloud","Gemini-3-Flash",0.50m,3.00m,0.05m,slots:"Gemini:3Flash"),
            L("Google Cloud","Gemini-3.1-Flash-Lite",0.25m,1.50m,0m,slots:"Gemini:3.1FlashLite"),
            L("OpenAI","GPT-4o",2.50m,10.00m,1.25m,slots:"OpenAI:GPT4o"),
            L("OpenAI","GPT-4o-Mini",0.15m,0.60m,0.075m,slots:"OpenAI:GPT4oMini"),
            L("OpenAI","GPT-5.4-Nano",0.20m,1.25m,0.02m,slots:"OpenAI:GPT54Nano"),
            L("OpenAI","GPT-5.4-Mini",0.75m,4.50m,0.075m,slots:"OpenAI:GPT54Mini"),
            L("OpenAI","GPT-5.5",5.00m,30.00m,0.50m,slots:"OpenAI:GPT55"),
            L("OpenAI","Gpt_Realtime_SignalR",4.00m,24.00m,0.40m,"Realtime LLM",aliases:"openai:realtime"),
            L("Claude","Claude-Opus-4",15.0m,75.0m,0m,slots:"Claude:Opus4"),
            L("Claude","Claude-Sonnet-4",3.00m,15.00m,0m,slots:"Claude:Sonnet4"),
            L("Claude","Claude-Sonnet-3.5",3.00m,15.00m,0m,slots:"Claude:Sonnet35"),
            L("Claude","Claude-Haiku-3.5",0.80m,4.00m,0m,slots:"Claude:Haiku35"),
            L("Grok","Grok-3",1.25m,2.50m,0.13m,slots:"Grok:3"),
            L("Grok","Grok-3-Fast",1.25m,2.50m,0.13m,slots:"Grok:3Fast"),
            L("Runware","Gemini-3.1-Flash-Lite",0.25m,1.50m,0m,slots:"Runware:GeminiFlashLite"),
            L("Runware","Gemini-3.5-Flash",1.50m,9.00m,0.15m,slots:"Runware:GeminiFlash35"),

            // Images ($/image).
            Img("Google Cloud","Gemini-3-Pro-Image-Preview",0.134m,slots:"Gemini:Pro,Gemini:NanoBananaPro"),
            Img("Google Cloud","Gemini-2.5-Flash-Image",0.039m,slots:"Gemini,Gemini:Flash,Gemini:NanoBanana"),
            Img("Google Cloud","Gemini-3.1-Flash-Image-Preview",0.045m,slots:"Gemini:NanoBanana2"),
            Img("Fal","Flux-Schnell",0.003m,"fal-ai/flux/schnell",slots:"Fal:FluxSchnell"),
            Img("Fal","Flux-Dev",0.025m,"fal-ai/flux/dev",slots:"Fal:FluxDev"),
            Img("Fal","Flux-2-Turbo-Edit",0.016m,"fal-ai/flux-2/turbo/edit",slots:"Fal:Flux2TurboEdit"),
            Img("Fal","Gemini-2.5-Flash-Image",0.01m,"fal-ai/nano-banana",slots:"Fal:NanoBanana",aliases:"falnanobanana"),
            Img("Fal","Kontext-Pro",0.04m,null,slots:"Fal:KontextPro"),
            Img("Fal","Sana-Sprint",0.0025m,null,slots:"Fal:SanaSprint"),
            Img("Fal","Sana-Image",0.01m,null,slots:"Fal:Sana"),
            Img("Replicate","Flux-Schnell",0.003m,null,slots:"Replicate:FluxSchnell"),
            Img("Replicate","Flux-Dev",0.025m,null,slots:"Replicate:FluxDev"),
            Img("Replicate","Sana-Sprint",0.002m,null,slots:"Replicate:SanaSprint"),
            Img("Replicate","Sana",0.01m,null,slots:"Replicate:Sana"),
            Img("Replicate","Style-Transfer",0.006m,null,slots:"Replicate:StyleTransfer"),
            Img("PiAPI","Flux-Schnell",0.003m,null,slots:"PiAPI:FluxSchnell"),
            Img("PiAPI","Flux-Dev",0.015m,null,slots:"PiAPI:FluxDev"),
            Img("Runware","Flux-Schnell",0.0013m,null,slots:"Runware:FluxSchnell"),
            Img("Runware","Flux-Dev",0.0038m,null,slots:"Runware:FluxDev"),
            Img("Runware","Flux-2-Klein-9B",0.00078m,null,slots:"Runware:Flux2Klein"),
            Img("Runware","Flux-2-Dev",0.0077m,null,slots:"Runware:Flux2Dev"),
            Img("Runware","Runway-Gen-4-Image",0.08m,null,slots:"Runware:RunwayImage"),
            Img("Runware","Nano-Banana",0.039m,null,slots:"Runware:NanoBanana"),
            Img("Runware","Nano-Banana-Pro",0.138m,null,slots:"Runware:NanoBananaPro"),
            Img("Runware","Nano-Banana-2",0.06895m,null,slots:"Runware:NanoBanana2"),
            Img("Runware","GPT-Image-2",0.04m,null,slots:"Runware:GPTImage2"),
            Img("PiAPI","Val",0m,null,aliases:"piapi:val"),
            Img("PiAPI","Sana",0m,null,aliases:"piapi:sana"),

            // gpt-image-2 (hosted at OpenAI): token-priced; PelnoRo shows the typical-generation estimate.
            ImgTokens("OpenAI","gpt-image-2",8,30,2,slots:"OpenAI:GPTImage2",displayCost:0.04m,displayLabel:"~$0.04/img"),

            // Video ($/s).
            Vid("Fal","Wan-2.5",0.10m,null,slots:"Fal:Wan"),
            Vid("Fal","Kling-Video-O1",0.056m,"fal-ai/kling-video/o1/image-to-video",slots:"Fal:Kling"),
            Vid("Fal","Kling-Video-O3",0.14m,"fal-ai/kling-video/o3/standard/image-to-video",slots:"Fal:Kling3"),
            Vid("Fal","Veo-3.1-Fast",0.25m,"fal-ai/veo3.1/fast/first-last-frame-to-video",slots:"Fal:Veo"),
            Vid("Fal","MiniMax-Hailuo-02-Fast",0.017m,null,slots:"Fal:MiniMaxFast"),
            Vid("Fal","MiniMax-Hailuo-02-Standard",0.045m,null,slots:"Fal:MiniMaxStandard"),
            Vid("Fal","MiniMax-Hailuo-02-Pro",0.08m,null,slots:"Fal:MiniMaxPro"),
            Vid("Fal","Sana-Video",0.03m,null,inUnit:"prompt",slots:"Fal:SanaVideo"),
            Vid("Replicate","MiniMax-Video-01",0.083m,null,slots:"Replicate:MiniMax"),
            Vid("PiAPI","Kling",0.052m,null,slots:"PiAPI:Kling"),
            Vid("Runware","Kling-Video-O3-4K",0.42m,null,slots:"Runware:Kling"),
            Vid("Runware","Veo-3.1-Fast",0.10m,null,slots:"Runware:Veo"),
            Vid("Runware","Veo-3.1",0.20m,null,slots:"Runware:VeoFull"),
            Vid("Runware","Veo-3.1-Lite",0.05m,null,slots:"Runware:VeoLite"),
            Vid("Runware","Seedance-2.0",0.16m,null,slots:"Runware:Seedance"),
            Vid("Runware","Runway-Gen-4.5",0.12m,null,slots:"Runware:Runway"),
            Vid("Runware","LTX-2",0.03m,null,slots:"Runware:LTX"),

            // Cloud music (PelnoRo Cloud rates).
            Cloud("RunPod","DiffRhythm","Music","prompt","seconds",0.0000944m,"DiffRhythm",null,0.005m,"~$0.005/clip"),

            // Music.
            Mu("Fal","MinMax-Music-v2","music",0.03m,"Fal:MinMaxMusic"),
            Mu("Fal","AceStep-Music","seconds",0.0002m,"Fal:AceStep"),
            Mu("Fal","StableAudio","seconds",0m,"Fal:StableAudio"),
            Mu("Replicate","MusicGen","seconds",0.0032m,"Replicate:MusicGen"),
            Mu("PiAPI","Suno","seconds",0.02m,"PiAPI:Suno"),
            Mu("Runware","MiniMax-Music-2.6","music",0.15m,"Runware:MiniMaxMusic"),
            Mu("Runware","Eleven-Music-v1","seconds",0.00667m,"Runware:ElevenMusic"),

            // SFX.
            Sx("Fal","Beatoven-SFX","SFX",0.01m,"Fal:Beatoven"),
            Sx("Fal","CassetteAI-SFX","SFX",0.01m,"Fal:CassetteAI"),
            Sx("Replicate","AudioGen","seconds",0.0032m,"Replicate:AudioGen"),
            Sx("PiAPI","ElevenLabs-SFX","SFX",0.03m,"PiAPI:ElevenLabs"),
            Sx("Runware","Mirelo-SFX-1.5","seconds",0.01m,"Runware:MireloSFX"),

            // TTS — cost refers to OutputCost unit; some rows carry a display estimate and label.
            T("ElevenLabs","Eleven_Turbo_v2_5","characters",0.00005m,"ElevenLabs:V3,ElevenLabs:TurboV2_5,ElevenLabs:MultilingualV2,ElevenLabs:FlashV2_5",aliases:"elevenlabs"),
            T("Hume","OCTAVE 2","characters",0.00015m,"Hume:V2,Hume:V1",aliases:"hume"),
            T("PiAPI","F5-TTS","characters",0.000025m,"PiAPI:F5TTS"),
            T("Runware","Qwen3-TTS-VoiceDesign","characters",0.000015m,"Runware:QwenVoiceDesign"),
            T("Runware","Qwen3-TTS-CustomVoice","characters",0.000015m,"Runware:QwenCustomVoice"),
            T("Fal","F5-TTS","seconds",0m,"Fal:F5TTS",null,0.02m,"~$0.02/run"),
            T("Fal","Index-TTS-2","seconds",0m,"Fal:IndexTTS",null,0.002m,"~$0.002/s"),
            T("Replicate","Qwen-TTS","characters",0m,"Replicate:QwenTTS",null,0.01m,"~$0.01/run"),
            T("Replicate","Minimax-Speech","characters",0m,"Replicate:MinimaxTTS",null,0.02m,"~$0.02/run"),
            T("Replicate","Kokoro-v1","characters",0m,"Replicate:KokoroTTS",null,0.002m,"~$0.002/run"),

            // Mesh.
            Me("Fal","Trellis","mesh_glb",0.02m,"Trellis"),
            Me("Replicate","Trellis","seconds",0.0014m,"Replicate:Trellis",null,0.05m,"~$0.05/mesh"),
            Me("PiAPI","Trellis","mesh_glb",0.04m,"PiAPI:Trellis"),
            Me("PiAPI","Trellis-2","mesh_glb",0.10m,"PiAPI:Trellis2"),
            Me("Tripo","Tripo","mesh_glb",0.20m,"Tripo"),
            Me("Meshy","Meshy","mesh_glb",0.30m,"Meshy"),
            Me("Rodin","Rodin","mesh_glb",0.10m,"Rodin"),
            Me("Runware","Trellis-2","mesh_glb",0.0256m,"Runware:Trellis2"),
            Me("Runware","Tripo-3D-v3.1","mesh_glb",0.40m,"Runware:Tripo3"),
            Me("Runware","Hunyuan-3D-3.1-Pro","mesh_glb",0.375m,"Runware:HunyuanPro"),
            Me("Runware","Hunyuan-3D-3.1-Rapid","mesh_glb",0.225m,"Runware:HunyuanRapid"),
            Me("Runware","Meshy-6","mesh_glb",0.80m,"Runware:Meshy6"),
            Me("Runware","Rodin-Gen-2","mesh_glb",0.40m,"Runware:RodinGen2"),
            Cloud("RunPod","Trellis","Mesh","img_jpeg","seconds",0.0000944m,null,"runpod:trellis"),

            // Rigging / Animation.
            Rig("Tripo","tripo-rigging",0.05m,null,"tripo:rigging"),
            Rig("Meshy","Meshy Rigging",0.10m,null,"meshy:rigging"),
            Rig("Uthana","Uthana Rigging",0.11m,"Uthana"),
            An("Meshy","Meshy Animation",0.06m,null,"meshy:animation"),
        };

        /// <summary>
        /// Both indexes are declared after Entries. Static field initializers run in text order, so
        /// moving them above Entries would build them from a null list. This index backs Resolve,
        /// which returns null for null or whitespace input and trims the name before the
        /// case-insensitive lookup.
        /// </summary>
        private static readonly Dictionary<string, PricingEntry> ByProviderName = BuildProviderNameIndex();
        /// <summary>
        /// Maps each slot key to its row using the default case-sensitive comparer, and ignores
        /// aliases. ToDictionary throws on a repeated key, so a slot listed on two rows would make
        /// the class fail to initialize. Slot keys must be unique across the whole catalog.
        /// </summary>
        private static readonly Dictionary<string, PricingEntry> BySlot = Entries
            .SelectMany(e => e.Slots.Select(s => (s, e))).ToDictionary(t => t.s, t => t.e);

        /// <summary>
        /// Unlike BySlot, this index also covers aliases, and repeated names do not throw.
        /// </summary>
        private static Dictionary<string, PricingEntry> BuildProviderNameIndex()
        {
            // Matches case-insensitively, so "OpenAI:Realtime" finds the row whose alias is
            // "openai:realtime".
            var dict = new Dictionary<string, PricingEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in Entries)
            {
                // The indexer assignment overwrites, so if a name appears on more than one row,
                // the row later in Entries wins.
                foreach (var n in e.Slots.Concat(e.Aliases))
                    dict[n] = e;
            }
            return dict;
        }

        /// <summary>Look up a catalog entry by provider name/alias (Cloud slots, endpoint ids, vendor aliases).</summary>
        public static PricingEntry Resolve(string providerName)
            => string.IsNullOrWhiteSpace(providerName) ? null : ByProviderName.GetValueOrDefault(providerName.Trim());

        /// <summary>
        /// Takes an exact, case-sensitive slot key and returns 0 when the slot is unknown. slotKey
        /// must not be null, because Dictionary.TryGetValue rejects a null key.
        /// </summary>
        public static float DisplayCost(string slotKey) => BySlot.TryGetValue(slotKey, out var e) ? PricingFormat.DisplayCost(e) : 0f;
        /// <summary>
        /// Returns an empty string for an unknown slot, otherwise the formatted label of the
        /// matching row.
        /// </summary>
        public static string Label(string slotKey) => BySlot.TryGetValue(slotKey, out var e) ? PricingFormat.Label(e) : "";
    }
}
