/*
 * Serializes switchboard configurations with one fixed set of Newtonsoft settings, clones them by
 * round-tripping through that JSON, and renders a text table of providers per task and quality
 * tier. The table reads ActiveQualityLevel to mark the current column, can compare against an
 * earlier config to highlight changed cells, and ends with a credit row drawn from
 * GenerationTierConfig. Provider keys are shortened through a fixed lookup before display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PelnoRo.Models;
using Newtonsoft.Json;

namespace PelnoRo
{
    /// <summary>
    /// Helpers for switchboard JSON: the selected quality level,
    /// serialize/deserialize round-trips with server-safe JSON settings,
    /// and abbreviated table rendering for admin chat.
    /// </summary>
    public static class SwitchboardConfigExtensions
    {
        /// <summary>The currently-selected quality level.</summary>
        static readonly DualLocalValue<GenerationQuality> _activeQualityLevel = new();
        /// <summary>
        /// Reads as GenerationQuality.Normal whenever the underlying holder has no value.
        /// </summary>
        public static GenerationQuality ActiveQualityLevel
        {
            get => _activeQualityLevel.Value ?? GenerationQuality.Normal;
            set => _activeQualityLevel.Value = value;
        }

        /// <summary>Server-safe Newtonsoft settings that disable TypeNameHandling and ISerializable.</summary>
        static readonly JsonSerializerSettings ServerJsonSettings = new()
        {
            TypeNameHandling = TypeNameHandling.None,
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                IgnoreSerializableAttribute = true,
            },
        };

        #region JSON

        public static string ToJson(this SwitchboardConfig config)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(config, ServerJsonSettings);
        }

        public static SwitchboardConfig FromJson(string json)
        {
            // Uses the same settings as ToJson so the two stay symmetric; the JSON text null
            // deserializes to a null config.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<SwitchboardConfig>(json, ServerJsonSettings);
        }

        /// <summary>Deep-clone via JSON round-trip (for before/after comparisons).</summary>
        public static SwitchboardConfig Clone(this SwitchboardConfig config)
        {
            // Only what the serializer writes survives the copy, so members it skips come back at
            // their defaults.
            return FromJson(config.ToJson());
        }

        #endregion

        #region Chat Table Renderer

        /// <summary>
        /// Per-provider abbreviation map — same key as in the switchboard, unique for every provider/model.
        /// </summary>
        static readonly Dictionary<string, string> Abbreviations = new()
        {
            // Gemini
            ["Gemini:Pro"] = "Gm:P", ["Gemini:Flash"] = "Gm:F", ["Gemini:NanoBanana"] = "Gm:NB",
            ["Gemini:NanoBananaPro"] = "Gm:NP", ["Gemini:NanoBanana2"] = "Gm:N2",
            ["Gemini:2.5Pro"] = "Gm:2P", ["Gemini:2.5Flash"] = "Gm:2F", ["Gemini:2.5FlashLite"] = "Gm:2L",
            ["Gemini:3.1FlashLite"] = "Gm:3L",
            // Fal
            ["Fal:FluxSchnell"] = "Fa:FS", ["Fal:FluxDev"] = "Fa:FD", ["Fal:Sana"] = "Fa:Sa",
            ["Fal:Veo"] = "Fa:Ve", ["Fal:Kling3"] = "Fa:K3", ["Fal:Wan"] = "Fa:Wn",
            ["Fal:MiniMaxStandard"] = "Fa:MX", ["Fal:MinMaxMusic"] = "Fa:MM",
            ["Fal:AceStep"] = "Fa:AS", ["Fal:StableAudio"] = "Fa:SA", ["Fal:Beatoven"] = "Fa:Bt",
            ["Fal:CassetteAI"] = "Fa:Ca", ["Fal:F5TTS"] = "Fa:F5", ["Fal:IndexTTS"] = "Fa:Ix",
            // Replicate
            ["Replicate:FluxSchnell"] = "Rp:FS", ["Replicate:FluxDev"] = "Rp:FD", ["Replicate:Sana"] = "Rp:Sa",
            ["Replicate:MiniMax"] = "Rp:MX", ["Replicate:MusicGen"] = "Rp:MG",
            ["Replicate:AudioGen"] = "Rp:AG", ["Replicate:QwenTTS"] = "Rp:QT",
            ["Replicate:Trellis"] = "Replicate:Trellis",
            // PiAPI
            ["PiAPI:FluxSchnell"] = "Pi:FS", ["PiAPI:Kling"] = "Pi:Kl", ["PiAPI:Suno"] = "Pi:Su",
            ["PiAPI:ElevenLabs"] = "Pi:EL", ["PiAPI:F5TTS"] = "Pi:F5",
            ["PiAPI:Trellis"] = "PiAPI:Trellis", ["PiAPI:Trellis2"] = "PiAPI:Trellis2",
            // LlmTask
            ["Claude:Haiku35"] = "Cl:H3", ["Claude:Sonnet35"] = "Cl:S3", ["Claude:Sonnet4"] = "Cl:S4",
            ["OpenAI:GPT4oMini"] = "OA:4m", ["OpenAI:GPT4o"] = "OA:4o",
            ["OpenAI:GPT54Nano"] = "OA:5n", ["OpenAI:GPT54Mini"] = "OA:5m", ["OpenAI:GPT55"] = "OA:55",
            // Direct (no sub-key)
            ["DiffRhythm"] = "DfRh", ["Trellis"] = "Trel", ["Tripo"] = "Trip",
            ["Rodin"] = "Rodn", ["Meshy"] = "Mshy", ["Hume"] = "Hume",
            ["TrellisUthana"] = "Trel+U", ["TrellisMeshy"] = "Trel+M",
            ["RodinUthana"] = "Rodn+U", ["RodinMeshy"] = "Rodn+M",
            ["ElevenLabs"] = "11L",
            ["AssetLibrary"] = "ALib",
        };

        /// <summary>Abbreviate a provider name using the comprehensive map.</summary>
        static string Abbrev(string provider)
        {
            // Exact, case-sensitive match first; keys absent from the map fall through to the
            // prefix check below.
            if (Abbreviations.TryGetValue(provider, out var abbrev))
                return abbrev;
            // Unknown provider — AssetLibrary variants map to ALib, anything else is returned as-is
            if (provider.StartsWith("AssetLibrary"))
                return "ALib";
            // Unknown names, including the dash placeholder used for empty cells, are shown
            // unchanged.
            return provider;
        }

        /// <summary>
        /// Build a quality×task table, highlighting cells that differ from <paramref name="previous"/>,
        /// followed by a credit total row.
        /// </summary>
        public static string ToTableString(this SwitchboardConfig config, SwitchboardConfig previous = null)
        {
            var sb = new StringBuilder();

            // Draft is always the first column, ahead of the tiers from
            // SwitchboardConfig.QualityTiers; this one array drives the header, every row and the
            // credit row, so the columns stay aligned.
            var qualities = new[] { GenerationQuality.Draft }.Concat(SwitchboardConfig.QualityTiers).ToArray();

            // Column headers: qualities (one per column)
            var headers = qualities.Select(t => t == ActiveQualityLevel ? $"<b>[{t}]</b>" : t.ToString());
            sb.AppendLine("  " + string.Join(" │ ", headers));

            // Rows: one per task — abbreviated provider per quality column
            foreach (var (cat, label, _, _) in SwitchboardConfig.CategoryDefs)
            {
                var cells = new List<string>();
                foreach (var quality in qualities)
                {
                    // providers is used below without a null check, so GetProviders must return a
                    // list for every task and quality pair.
                    var providers = config.GetProviders(cat, quality);
                    var prevProviders = previous?.GetProviders(cat, quality);
                    // A cell is marked only when a previous config was given; the comparison is
                    // order-sensitive, so changing ["A","B"] to ["B","A"] counts as a change.
                    bool diverged = prevProviders != null && !providers.SequenceEqual(prevProviders);

                    var primary = providers.FirstOrDefault() ?? "—";
                    // Shows the first provider plus a count of the rest, e.g. ["Fal:FluxDev",
                    // "Gemini:Flash", "Hume"] becomes Fa:FD(+2); an empty list shows —.
                    string cell = providers.Count > 1
                        ? $"{Abbrev(primary)}(+{providers.Count - 1})"
                        : Abbrev(primary);

                    if (diverged) cell = $"<color=#FFC107>{cell}◄</color>";
                    cells.Add(cell);
                }
                // Each row ends with the category label in grey, since the cells carry no task
                // name.
                sb.AppendLine("  " + string.Join(" │ ", cells) + $"  <color=#888888>({label})</color>");
            }

            // Credit total row (excluded from divergence highlighting)
            var pricing = GenerationTierConfig.ActivePricing;
            // The lifted comparison is false when pricing or its Cells is null, so those cases
            // print — without calling ComputeTotalCredits.
            bool hasPricing = pricing?.Cells?.Count > 0;
            // Draft never shows a credit total.
            var creditCells = qualities.Select(t =>
                t == GenerationQuality.Draft ? "—" : (hasPricing ? $"<b>{GenerationTierConfig.ComputeTotalCredits(t)}cr</b>" : "—"));
            sb.AppendLine("  " + string.Join(" │ ", creditCells) + "  <color=#888888>(Credits)</color>");

            // TrimEnd drops the newline left by the final AppendLine.
            return sb.ToString().TrimEnd();
        }

        #endregion
    }
}
