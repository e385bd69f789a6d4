using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models
{
    /// <summary>
    /// The server's switchboard: for each media category and quality tier, the ordered list of
    /// providers ("Provider:Model") to try, with per-provider settings, concurrency caps, timeouts and
    /// the credit pricing bundle.
    /// </summary>
    [Serializable]
    public class SwitchboardConfig
    {
        /// <summary>The tiers the server configures, lowest first (Draft is shown separately).</summary>
        public static readonly GenerationQuality[] QualityTiers =
        {
            GenerationQuality.Lite, GenerationQuality.Standard, GenerationQuality.Medium,
            GenerationQuality.High, GenerationQuality.Ultra,
        };

        /// <summary>The categories shown in switchboard tables: category, label, default media type, kind.</summary>
        public static readonly (MediaCategory Category, string Label, string MediaType, string Kind)[] CategoryDefs =
        {
            (MediaCategory.StoryLLM, "Story LLM", "text", "llm"),
            (MediaCategory.CompanionLLM, "Companion LLM", "text", "llm"),
            (MediaCategory.GameplayLLM, "Gameplay LLM", "text", "llm"),
            (MediaCategory.CoverImage, "Cover image", "image", "image"),
            (MediaCategory.CutsceneImage, "Cutscene image", "image", "image"),
            (MediaCategory.MeshInputImage, "Mesh input image", "image", "image"),
            (MediaCategory.CharacterRefImage, "Character image", "image", "image"),
            (MediaCategory.RoomTexture, "Room texture", "image", "image"),
            (MediaCategory.UIRestyler, "UI restyler", "image", "image"),
            (MediaCategory.UIStyle, "UI style", "image", "image"),
            (MediaCategory.ObjectMesh, "Object mesh", "mesh", "mesh"),
            (MediaCategory.CharacterMesh, "Character mesh", "mesh", "mesh"),
            (MediaCategory.CharacterRig, "Character rig", "rig", "rig"),
            (MediaCategory.Video, "Video", "video", "video"),
            (MediaCategory.CoverVideo, "Cover video", "video", "video"),
            (MediaCategory.TTS, "Voices", "audio", "tts"),
            (MediaCategory.ThemeMusic, "Theme music", "audio", "music"),
            (MediaCategory.BackgroundMusic, "Background music", "audio", "music"),
            (MediaCategory.SoundEffects, "Sound effects", "audio", "sfx"),
            (MediaCategory.Splats, "Splats", "splat", "splat"),
        };

        [Serializable]
        public class ProviderTimeout
        {
            public string Provider { get; set; }
            /// <summary>Category name the timeout applies to; empty for every category.</summary>
            public string Category { get; set; }
            public float TimeoutMinutes { get; set; }
        }

        /// <summary>Category name → tier name → ordered provider names.</summary>
        public Dictionary<string, Dictionary<string, List<string>>> Routes { get; set; } = new Dictionary<string, Dictionary<string, List<string>>>();

        /// <summary>Category name → provider name → setting name → value.</summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> ProviderSettings { get; set; } = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>Provider name → most queries it may run at once (0 or absent: no cap).</summary>
        public Dictionary<string, int> MaxConcurrent { get; set; } = new Dictionary<string, int>();

        public List<ProviderTimeout> Timeouts { get; set; } = new List<ProviderTimeout>();

        public PricingOverrides Pricing { get; set; }

        /// <summary>Distinct players whose timeout reports within the vote window demote a provider.</summary>
        public int DemotionQuorum { get; set; } = 3;

        /// <summary>How long a demotion vote counts, in minutes.</summary>
        public double DemotionVoteWindowMinutes { get; set; } = 30;

        public static bool TryParseCategory(string label, out MediaCategory category)
            => Enum.TryParse(label, out category);

        public static string DefaultMediaType(MediaCategory category)
        {
            foreach (var def in CategoryDefs)
                if (def.Category == category) return def.MediaType;
            return null;
        }

        /// <summary>
        /// Providers for a category at a tier. A tier with no route of its own takes the route of the
        /// nearest configured tier below it, else the lowest configured one; an unconfigured category gives an empty list.
        /// </summary>
        public List<string> GetProviders(MediaCategory category, GenerationQuality quality)
        {
            if (Routes == null || !Routes.TryGetValue(category.ToString(), out var byTier) || byTier == null || byTier.Count == 0)
                return new List<string>();
            if (byTier.TryGetValue(quality.ToString(), out var exact) && exact != null)
                return new List<string>(exact);
            var configured = byTier
                .Select(kvp => (ok: Enum.TryParse(kvp.Key, out GenerationQuality q), q, list: kvp.Value))
                .Where(t => t.ok && t.list != null)
                .OrderBy(t => t.q)
                .ToList();
            if (configured.Count == 0) return new List<string>();
            var below = configured.LastOrDefault(t => t.q <= quality);
            return new List<string>(below.list ?? configured[0].list);
        }

        public Dictionary<string, string> GetProviderSettings(MediaCategory category, string provider)
        {
            if (ProviderSettings != null && ProviderSettings.TryGetValue(category.ToString(), out var byProvider)
                && byProvider != null && provider != null && byProvider.TryGetValue(provider, out var settings) && settings != null)
                return new Dictionary<string, string>(settings);
            return new Dictionary<string, string>();
        }

        public int GetMaxConcurrent(string provider)
            => provider != null && MaxConcurrent != null && MaxConcurrent.TryGetValue(provider, out var cap) ? cap : 0;

        /// <summary>The timeout for a provider in a category; a category-specific entry wins over a general one.</summary>
        public ProviderTimeout GetTimeout(string provider, string category)
            => Timeouts?.FirstOrDefault(t => t.Provider == provider && t.Category == category)
               ?? Timeouts?.FirstOrDefault(t => t.Provider == provider && string.IsNullOrEmpty(t.Category));
    }
}
