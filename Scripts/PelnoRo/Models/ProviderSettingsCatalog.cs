/*
 * Static lookup from provider keys to the tunable settings each provider exposes. Each key joins a
 * vendor and a model with a colon and maps to an array of ProviderSettingDef entries. Each entry
 * carries a key, a label and a string default, and takes one of three forms: a list of string
 * options, a numeric Min/Max/Step range, or free text. Field initializers build the arrays, the
 * static constructor registers them under their keys, and For returns the array for a key, or an
 * empty array when the key is not registered.
 */
using System;
using System.Collections.Generic;

namespace PelnoRo.Models
{
    public static class ProviderSettingsCatalog
    {
        /// <summary>
        /// Filled only by the static constructor. readonly stops the field itself from being
        /// replaced, but any caller can still change the dictionary and the arrays inside it.
        /// </summary>
        public static readonly Dictionary<string, ProviderSettingDef[]> Settings;

        /// <summary>
        /// Registered under two provider keys, so a change here applies to both. Every default is
        /// "auto", which appears in each option list.
        /// </summary>
        private static readonly ProviderSettingDef[] GptImageSettings = new ProviderSettingDef[]
        {
            new ProviderSettingDef { Key = "quality", Label = "Quality", Options = new string[] { "auto", "low", "medium", "high" }, Default = "auto" },
            new ProviderSettingDef { Key = "background", Label = "Background", Options = new string[] { "auto", "opaque", "transparent" }, Default = "auto" },
            new ProviderSettingDef { Key = "moderation", Label = "Moderation", Options = new string[] { "auto", "low" }, Default = "auto" }
        };

        /// <summary>
        /// Every option-list default is one of its options. Every numeric default lies within
        /// Min..Max except decimationTarget: its Default 25000 divided by Scale 1000 gives 25,
        /// inside 5..1000, so that Default is written in a different unit from its range. Option
        /// values are strings even for booleans and numbers. The sparseStructure, shapeSlat and
        /// texSlat groups repeat the same option lists with their own defaults, and each default
        /// interval start (0.6) lies below its end (1 or 0.9). The cone options are radians close
        /// to π/4, π/3, π/2, 2π/3 and π.
        /// </summary>
        private static readonly ProviderSettingDef[] Trellis2Settings = new ProviderSettingDef[]
        {
            new ProviderSettingDef { Key = "decimationTarget", Label = "Decimation", Type = "number", Min = 5, Max = 1000, Step = 1, Scale = 1000, Unit = "k tris", Default = "25000" },
            new ProviderSettingDef { Key = "textureSize", Label = "Texture", Options = new string[] { "1024", "2048", "4096" }, Default = "1024" },
            new ProviderSettingDef { Key = "resolution", Label = "Voxel Res", Options = new string[] { "512", "1024", "1536" }, Default = "1024" },
            new ProviderSettingDef { Key = "metallic", Label = "Metallic", Options = new string[] { "false", "true" }, Default = "false" },
            new ProviderSettingDef { Key = "remesh", Label = "Remesh", Options = new string[] { "true", "false" }, Default = "true" },
            new ProviderSettingDef { Key = "remeshBand", Label = "Remesh Band", Options = new string[] { "0", "1", "2", "4", "8", "16" }, Default = "1" },
            new ProviderSettingDef { Key = "remeshProject", Label = "Remesh Snap", Options = new string[] { "0.25", "0.5", "0.75", "0.9", "1" }, Default = "0.25" },

            new ProviderSettingDef { Key = "dracoCompression.enabled", Label = "Draco", Options = new string[] { "true", "false" }, Default = "true" },
            new ProviderSettingDef { Key = "dracoCompression.level", Label = "Draco Level", Type = "number", Min = 0, Max = 10, Step = 1, Default = "6" },
            new ProviderSettingDef { Key = "dracoCompression.quantizationPosition", Label = "Draco Pos Bits", Type = "number", Min = 8, Max = 30, Step = 1, Default = "16" },
            new ProviderSettingDef { Key = "dracoCompression.quantizationNormal", Label = "Draco Nrm Bits", Type = "number", Min = 8, Max = 30, Step = 1, Default = "14" },
            new ProviderSettingDef { Key = "dracoCompression.quantizationTexCoord", Label = "Draco UV Bits", Type = "number", Min = 8, Max = 30, Step = 1, Default = "14" },

            new ProviderSettingDef { Key = "meshCluster.globalIterations", Label = "UV Iters", Type = "number", Min = 0, Max = 64, Step = 1, Default = "1" },
            new ProviderSettingDef { Key = "meshCluster.refineIterations", Label = "UV Refine", Type = "number", Min = 0, Max = 64, Step = 1, Default = "0" },
            new ProviderSettingDef { Key = "meshCluster.smoothStrength", Label = "UV Smooth", Type = "number", Min = 0, Max = 10, Step = 1, Default = "1" },
            new ProviderSettingDef { Key = "meshCluster.thresholdConeHalfAngleRad", Label = "UV Cone (rad)", Options = new string[] { "0.785", "1.047", "1.571", "2.094", "3.142" }, Default = "1.571" },

            new ProviderSettingDef { Key = "sparseStructure.steps", Label = "Struct Steps", Type = "number", Min = 1, Max = 50, Step = 1, Default = "12" },
            new ProviderSettingDef { Key = "sparseStructure.guidanceStrength", Label = "Struct Guidance", Options = new string[] { "1", "2", "3", "5", "7.5", "10" }, Default = "7.5" },
            new ProviderSettingDef { Key = "sparseStructure.guidanceRescale", Label = "Struct Rescale", Options = new string[] { "0", "0.25", "0.5", "0.7", "1" }, Default = "0.7" },
            new ProviderSettingDef { Key = "sparseStructure.guidanceIntervalStart", Label = "Struct Int Start", Options = new string[] { "0", "0.2", "0.4", "0.6", "0.8" }, Default = "0.6" },
            new ProviderSettingDef { Key = "sparseStructure.guidanceIntervalEnd", Label = "Struct Int End", Options = new string[] { "0.6", "0.7", "0.8", "0.9", "1" }, Default = "1" },
            new ProviderSettingDef { Key = "sparseStructure.rescaleT", Label = "Struct rescaleT", Options = new string[] { "1", "2", "3", "4", "5", "6" }, Default = "5" },

            new ProviderSettingDef { Key = "shapeSlat.steps", Label = "Shape Steps", Type = "number", Min = 1, Max = 50, Step = 1, Default = "12" },
            new ProviderSettingDef { Key = "shapeSlat.guidanceStrength", Label = "Shape Guidance", Options = new string[] { "1", "2", "3", "5", "7.5", "10" }, Default = "7.5" },
            new ProviderSettingDef { Key = "shapeSlat.guidanceRescale", Label = "Shape Rescale", Options = new string[] { "0", "0.25", "0.5", "0.7", "1" }, Default = "0.5" },
            new ProviderSettingDef { Key = "shapeSlat.guidanceIntervalStart", Label = "Shape Int Start", Options = new string[] { "0", "0.2", "0.4", "0.6", "0.8" }, Default = "0.6" },
            new ProviderSettingDef { Key = "shapeSlat.guidanceIntervalEnd", Label = "Shape Int End", Options = new string[] { "0.6", "0.7", "0.8", "0.9", "1" }, Default = "1" },
            new ProviderSettingDef { Key = "shapeSlat.rescaleT", Label = "Shape rescaleT", Options = new string[] { "1", "2", "3", "4", "5", "6" }, Default = "3" },

            new ProviderSettingDef { Key = "texSlat.steps", Label = "Tex Steps", Type = "number", Min = 1, Max = 50, Step = 1, Default = "12" },
            new ProviderSettingDef { Key = "texSlat.guidanceStrength", Label = "Tex Guidance", Options = new string[] { "1", "2", "3", "5", "7.5", "10" }, Default = "1" },
            new ProviderSettingDef { Key = "texSlat.guidanceRescale", Label = "Tex Rescale", Options = new string[] { "0", "0.25", "0.5", "0.7", "1" }, Default = "0" },
            new ProviderSettingDef { Key = "texSlat.guidanceIntervalStart", Label = "Tex Int Start", Options = new string[] { "0", "0.2", "0.4", "0.6", "0.8" }, Default = "0.6" },
            new ProviderSettingDef { Key = "texSlat.guidanceIntervalEnd", Label = "Tex Int End", Options = new string[] { "0.6", "0.7", "0.8", "0.9", "1" }, Default = "0.9" },
            new ProviderSettingDef { Key = "texSlat.rescaleT", Label = "Tex rescaleT", Options = new string[] { "1", "2", "3", "4", "5", "6" }, Default = "3" }
        };

        /// <summary>
        /// Public constant that is also the default voicePrompt of the voice-design settings. As a
        /// const, it needs no static initialization, so its position among the arrays does not
        /// matter.
        /// </summary>
        public const string ForgeVoicePromptDefault = "gender: Male. age: Teenager (13-15 years old). pitch: Bright, medium-high, and youthful. style: natural-sounding, quirky, enthusiastic cartoon character voice, slightly nerdy, playful and highly expressive. avoid: Deep adult tones, generic announcer, radio DJ, nasally, or formal narrator. speed: Lively, crisp, and articulate. accent: American.";

        /// <summary>
        /// A free-text prompt entry plus a speed choice. Speed options run from 0.8 to 1.25, with a
        /// default of 1.
        /// </summary>
        private static readonly ProviderSettingDef[] QwenVoiceDesignSettings = new ProviderSettingDef[]
        {
            new ProviderSettingDef { Key = "voicePrompt", Label = "Voice Prompt", Type = "text", Default = ForgeVoicePromptDefault },
            new ProviderSettingDef { Key = "speed", Label = "Speed", Options = new string[] { "0.8", "0.9", "1", "1.1", "1.25" }, Default = "1" }
        };

        /// <summary>
        /// Puts a named voice choice before a style prompt and the same speed list. The default
        /// voice is one of the nine listed names.
        /// </summary>
        private static readonly ProviderSettingDef[] QwenCustomVoiceSettings = new ProviderSettingDef[]
        {
            new ProviderSettingDef { Key = "voice", Label = "Voice", Options = new string[] { "aiden", "dylan", "eric", "ono_anna", "ryan", "serena", "sohee", "uncle_fu", "vivian" }, Default = "ryan" },
            new ProviderSettingDef { Key = "voicePrompt", Label = "Style Prompt", Type = "text", Default = "" },
            new ProviderSettingDef { Key = "speed", Label = "Speed", Options = new string[] { "0.8", "0.9", "1", "1.1", "1.25" }, Default = "1" }
        };

        /// <summary>
        /// Runs after every static field initializer above, so all arrays are already built when
        /// they are registered. Initializing Settings inline at its declaration would run before
        /// the arrays exist and would store nulls.
        /// </summary>
        static ProviderSettingsCatalog()
        {
            // The collection initializer calls Add, so a duplicate key throws when the type is
            // first used. Keys use the default string comparer, so a key that differs only in
            // letter case is not found.
            Settings = new Dictionary<string, ProviderSettingDef[]>
            {
                { "Runware:GPTImage2", GptImageSettings },
                { "OpenAI:GPTImage2", GptImageSettings },
                { "Runware:Trellis2", Trellis2Settings },
                { "Runware:QwenVoiceDesign", QwenVoiceDesignSettings },
                { "Runware:QwenCustomVoice", QwenCustomVoiceSettings }
            };
        }

        /// <summary>
        /// Looks the key up in Settings. A registered key returns the catalog's own array, not a
        /// copy, so writing into that array changes later results. Any other key returns an empty
        /// array, and a null provider makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public static ProviderSettingDef[] For(string provider)
        {
            if (!Settings.TryGetValue(provider, out var settings))
            {
                return Array.Empty<ProviderSettingDef>();
            }
            return settings;
        }
    }
}
