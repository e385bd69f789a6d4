/*
 * Turns model name strings into generator clients for images, video, music, sound effects, splats,
 * speech, meshes, rigging and language models, and wires those lookups into an AISwitchboard. Each
 * resolver first asks an optional override delegate. Most resolvers then split the name at its
 * first colon into provider and model, and look the model up in that provider's ModelRegistry
 * table. Clients are built through GetOrCreate, so a caller-owned cache, keyed by the name plus a
 * per-kind suffix, hands back the same instance on repeat calls. InitializeSwitchboard shares one
 * cache and one PlatformOverrides across every resolver it registers, then fills both speech slots
 * from the config, with a Hume fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelnoRo;
using PelnoRo.Core.AILib;

/// <summary>
/// Shared resolver that maps model name strings to generator instances.
///
/// Supports compound model names like "Fal:kling_v26", "Gemini:Imagen",
/// and "OpenAI:gpt-image-1" to select a specific provider.
/// </summary>
public static class ProviderResolver
{
    /// <summary>Parse "Provider:Model" or plain "Model" into (provider, model).</summary>
    public static (string? provider, string model) ParseCompound(string name)
    {
        // Splits only at the first colon, and only when the colon isn't the first character:
        // "Fal:kling_v26" gives ("Fal", "kling_v26"), "A:B:C" gives ("A", "B:C"), and ":x" or
        // "Gemini" give (null, the whole name).
        var idx = name.IndexOf(':');
        if (idx > 0)
            return (name.Substring(0, idx), name.Substring(idx + 1));
        return (null, name);
    }

    /// <summary>
    /// Returns the cached object when the key holds a T; otherwise it runs the factory and stores
    /// the result, overwriting what was there. If the factory yields null, null is stored, and null
    /// fails the `is T` test, so the next call with that key runs the factory again.
    /// </summary>
    private static T GetOrCreate<T>(Dictionary<string, object?> cache, string key, Func<T> factory) where T : class
    {
        if (cache.TryGetValue(key, out var existing) && existing is T cached) return cached;
        var instance = factory();
        cache[key] = instance;
        return instance;
    }

    // -- Image resolution -----------------------------------------------------
    public static IImageGenerator? ResolveImage(string name, Dictionary<string, object?> cache,
        Func<string, IImageGenerator?>? platformOverride = null)
    {
        // A non-null override result is returned directly and is never put in the cache; null
        // falls through to the registry lookup.
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        var (prov, model) = ParseCompound(name);

        // With a provider prefix, the result comes only from that provider's table, so
        // "Gemini:Unknown" yields null and never reaches the plain-name default below. Keys embed
        // the full name, so "Fal:a" and "Fal:b" get separate clients, and the ":img" suffix keeps
        // them apart from clients of other kinds built for the same name.
        if (prov != null)
        {
            return prov switch
            {
                "Gemini" when ModelRegistry.GeminiImageModels.TryGetValue(model, out var m) =>
                    GetOrCreate(cache, $"{name}:img", () => new GeminiClient("gemini-2.5-flash-lite") { ImageModel = m, ProviderName = name }),

                "Fal" when ModelRegistry.FalImageModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:img", () => new FalGenericClients.ImageClient(def, name)),

                "Replicate" when ModelRegistry.ReplicateImageModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:img", () => new ReplicateClient(ImageModel: def.ModelId, ImageVersion: def.VersionHash, Label: name)),

                "PiAPI" when ModelRegistry.PiAPIImageModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:img", () => new PiAPIClient(ImageDef: def, Label: name)),

                "Runware" when ModelRegistry.RunwareImageModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:img", () => new RunwareGenericClients.ImageClient(def, name)),

                "OpenAI" when ModelRegistry.OpenAIImageModels.TryGetValue(model, out var m) =>
                    GetOrCreate(cache, $"{name}:img", () => new OpenAIImageClient(model: m, providerName: name)),

                _ => null
            };
        }

        // Plain name without provider prefix - use best guesses
        return model switch
        {
            "Gemini" => GetOrCreate(cache, "gemini:img:default",
                () => new GeminiClient("gemini-2.5-flash-lite") { ProviderName = "Gemini:Flash" }),
            _ => null
        };
    }

    // -- Video resolution -----------------------------------------------------
    public static IVideoGenerator? ResolveVideo(string name, Dictionary<string, object?> cache,
        Func<string, IVideoGenerator?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        var (prov, model) = ParseCompound(name);

        if (prov != null)
        {
            return prov switch
            {
                "Fal" when ModelRegistry.FalVideoModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:vid", () => new FalGenericClients.VideoClient(def, name)),

                "Replicate" when ModelRegistry.ReplicateVideoModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:vid", () => new ReplicateClient(VideoModel: def.ModelId, VideoParams: def.VideoParams, Label: name)),

                "PiAPI" when ModelRegistry.PiAPIVideoModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:vid", () => new PiAPIClient(VideoDef: def, Label: name)),

                "Runware" when ModelRegistry.RunwareVideoModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:vid", () => new RunwareGenericClients.VideoClient(def, name)),

                _ => null
            };
        }

        // Video has no plain-name fallback, so an unprefixed name resolves to null unless the
        // override supplied a client.
        return null;
    }

    // -- Music resolution -----------------------------------------------------
    public static IMusicGenerator? ResolveMusic(string name, Dictionary<string, object?> cache,
        Func<string, IMusicGenerator?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        var (prov, model) = ParseCompound(name);

        if (prov != null)
        {
            return prov switch
            {
                "Fal" when ModelRegistry.FalMusicModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:mus", () => FalGenericClients.CreateMusicClient(def, name)),

                "Replicate" when ModelRegistry.ReplicateMusicModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:mus", () => new ReplicateClient(MusicModel: def.ModelId, Label: name)),

                "PiAPI" when ModelRegistry.PiAPIMusicModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:mus", () => new PiAPIClient(MusicDef: def, Label: name)),

                "Runware" when ModelRegistry.RunwareMusicModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:mus", () => RunwareGenericClients.CreateMusicClient(def, name)),

                _ => null
            };
        }

        // Reached only without a prefix, because every prefixed name has already returned from the
        // switch above; all callers share one DiffRhythm client under a fixed key.
        if (model == "DiffRhythm")
            return GetOrCreate(cache, "diffrhythm:mus",
                () => new DiffRhythmClient(5f) { ProviderName = "DiffRhythm" });

        return null;
    }

    // -- SFX resolution -------------------------------------------------------
    public static ISfxGenerator? ResolveSfx(string name, Dictionary<string, object?> cache,
        Func<string, ISfxGenerator?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        var (prov, model) = ParseCompound(name);

        if (prov != null)
        {
            return prov switch
            {
                "Fal" when ModelRegistry.FalSfxModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:sfx", () => FalGenericClients.CreateSfxClient(def, name)),

                "Replicate" when ModelRegistry.ReplicateSfxModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:sfx", () => new ReplicateClient(SfxModel: def.ModelId, Label: name)),

                "PiAPI" when ModelRegistry.PiAPISfxModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:sfx", () => new PiAPIClient(SfxDef: def, Label: name)),

                "Runware" when ModelRegistry.RunwareSfxModels.TryGetValue(model, out var def) =>
                    GetOrCreate(cache, $"{name}:sfx", () => RunwareGenericClients.CreateSfxClient(def, name)),

                _ => null
            };
        }

        // As with video, unprefixed sound-effect names resolve to null.
        return null;
    }

    // -- Splat resolution -----------------------------------------------------
    public static ISplatGenerator? ResolveSplat(string name, Dictionary<string, object?> cache, Func<string, ISplatGenerator?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        // Splat names are matched whole, with no provider split; only "Marble" resolves, and it is
        // cached under a fixed key.
        return name switch
        {
            "Marble" => GetOrCreate(cache, "marble:splat", () => new AILib.Splats.MarbleSplatGenerator { ProviderName = "Marble" }),
            _ => null
        };
    }

    // -- TTS resolution -------------------------------------------------------
    public static ITtsGenerator? ResolveTts(string name, Dictionary<string, object?> cache,
        string? defaultElevenLabsVoiceId = null,
        string? defaultHumeVoiceId = null,
        Func<string, ITtsGenerator?>? platformOverride = null,
        Dictionary<string, string>? slotSettings = null)
    {
        // A null or empty name returns null before the override runs, so blank provider entries in
        // a slot are skipped.
        if (string.IsNullOrEmpty(name)) return null;

        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        // The bare names "Hume" and "ElevenLabs" are checked before parsing. Their cache keys omit
        // the voice id, so the voice id passed on the first call stays with the cached client,
        // even when later calls pass a different one.
        if (name == "Hume")
            return GetOrCreate(cache, "hume:tts:default",
                () => new HumeClient(defaultHumeVoiceId ?? "d8ab67c6-953d-4bd8-9370-8fa53a0f1453", null) { ProviderName = "Hume" });

        if (name == "ElevenLabs")
            return GetOrCreate(cache, "elevenlabs:tts:default",
                () => new ElevenlabsClient(defaultElevenLabsVoiceId ?? "JBFqnCBsd6RMkjVDRZzb", null) { ProviderName = "ElevenLabs" });

        // Prefixed names are tried one provider at a time; an unknown provider or model passes
        // every check and ends as null.
        var (prov, model) = ParseCompound(name);

        // For prefixed ElevenLabs and Hume names, the registry maps the model part to the model id
        // or version given to the client, which is keyed by the full name.
        if (prov == "ElevenLabs" && ModelRegistry.ElevenLabsTtsModels.TryGetValue(model, out var elModelId))
            return GetOrCreate(cache, $"{name}:tts",
                () => new ElevenlabsClient(defaultElevenLabsVoiceId ?? "JBFqnCBsd6RMkjVDRZzb", elModelId) { ProviderName = name });

        if (prov == "Hume" && ModelRegistry.HumeTtsModels.TryGetValue(model, out var humeVersion))
            return GetOrCreate(cache, $"{name}:tts",
                () => new HumeClient(defaultHumeVoiceId ?? "d8ab67c6-953d-4bd8-9370-8fa53a0f1453", humeVersion) { ProviderName = name });

        if (prov == "Fal" && ModelRegistry.FalTtsModels.TryGetValue(model, out var falDef))
            return GetOrCreate(cache, $"{name}:tts", () => new FalGenericClients.FalTtsClient(falDef, name));

        // The Replicate and PiAPI speech clients each wrap a new base client built with the
        // wrapper; the registry entry supplies the model and version or task details.
        if (prov == "Replicate" && ModelRegistry.ReplicateTtsModels.TryGetValue(model, out var repDef))
            return GetOrCreate(cache, $"{name}:tts", () => new ReplicateTtsClient(new ReplicateClient(), repDef.ModelId, name, repDef.VersionHash));

        if (prov == "PiAPI" && ModelRegistry.PiAPITtsModels.TryGetValue(model, out var piDef))
            return GetOrCreate(cache, $"{name}:tts", () => new PiAPITtsClient(new PiAPIClient(), piDef.ModelId, piDef.TaskType, piDef.OutputField, name));

        // slotSettings reach the client only when it is first built; a cached Runware client keeps
        // the settings from that first call.
        if (prov == "Runware" && ModelRegistry.RunwareTtsModels.TryGetValue(model, out var rwDef))
            return GetOrCreate(cache, $"{name}:tts", () => new RunwareTtsClient(rwDef, name, slotSettings));

        return null;
    }

    // -- Object mesh resolution -----------------------------------------------
    public static AILib.IMeshGenerator? ResolveObjectMesh(string name, Dictionary<string, object?> cache,
        Func<string, AILib.IMeshGenerator?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        // Prefixed Replicate, PiAPI and Runware names are tried first. Any other name, including a
        // prefixed name with an unknown model, goes to the enum parse below, which rejects it
        // because of the colon.
        var (prov, model) = ParseCompound(name);

        // Specific endpoints by name or slot
        if (prov == "Replicate" && ModelRegistry.ReplicateMeshModels.TryGetValue(model, out var rDef))
            return GetOrCreate(cache, $"{name}:mesh", () => new ReplicateClient(MeshModel: rDef.ModelId, MeshVersion: rDef.VersionHash, Label: name));

        if (prov == "PiAPI" && ModelRegistry.PiAPIMeshModels.TryGetValue(model, out var pDef))
            return GetOrCreate(cache, $"{name}:mesh", () => new PiAPIClient(MeshDef: pDef, Label: name));

        if (prov == "Runware" && ModelRegistry.RunwareMeshModels.TryGetValue(model, out var rwDef))
            return GetOrCreate(cache, $"{name}:mesh", () => new RunwareGenericClients.MeshClient(rwDef, name));

        // Native Clients
        if (Enum.TryParse<MeshGeneratorOption>(name, true, out var option))
        {
            // The case-insensitive parse accepts "tripo" as well as "Tripo", but the key uses the
            // name as written, so each spelling builds its own client. A parsed option without its
            // own arm gets a Trellis client, and the cast on the first arm gives the switch the
            // IMeshGenerator type.
            return GetOrCreate(cache, $"{name}:mesh", () => option switch
            {
                MeshGeneratorOption.Tripo => (AILib.IMeshGenerator)new AILib.Internal.TripoClient(3f) { ProviderName = "Tripo" },
                MeshGeneratorOption.Rodin => new AILib.Internal.RodinClient() { ProviderName = "Rodin" },
                MeshGeneratorOption.Meshy => new AILib.Internal.MeshyClient(4, 0.7f, 0.25f) { ProviderName = "Meshy" },
                _ => new AILib.Internal.TrellisClient(2f, 4, 0.7f, 0.25f) { ProviderName = "Trellis" }
            });
        }

        return null;
    }

    // -- Character mesh resolution --------------------------------------------

    /// <summary>
    /// Resolves a character T-pose mesh generator.
    /// Delegates to object mesh resolution.
    /// </summary>
    public static AILib.IMeshGenerator? ResolveCharacterMesh(string name, Dictionary<string, object?> cache,
        Func<string, AILib.IMeshGenerator?>? platformOverride = null)
    {
        // Character mesh generation uses the same generators as object mesh.
        return ResolveObjectMesh(name, cache, platformOverride);
    }

    // -- Character rigging resolution -----------------------------------------
    public static AILib.ICharacterRigger? ResolveCharacterRig(string name, Dictionary<string, object?> cache,
        Func<string, AILib.ICharacterRigger?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        // Rig names are matched whole. Keys end in ":rig", so a Tripo or Meshy rigger is a
        // separate instance from the mesh client of the same name. For an unknown name the factory
        // returns null; GetOrCreate stores it and runs the factory again on the next call, so such
        // names keep resolving to null.
        return GetOrCreate<AILib.ICharacterRigger>(cache, $"{name}:rig", () => name switch
        {
            "Tripo" => (AILib.ICharacterRigger)new AILib.Internal.TripoClient(3f) { ProviderName = "Tripo" },
            "Meshy" => new AILib.Internal.MeshyClient(4, 0.7f, 0.25f) { ProviderName = "Meshy" },
            "Uthana" => new AILib.Internal.UthanaClient() { ProviderName = "Uthana" },
            _ => null
        });
    }

    // -- LLM resolution -------------------------------------------------------
    public static ILLM? ResolveLLM(string name, Dictionary<string, object?> cache, Func<string, ILLM?>? platformOverride = null)
    {
        if (platformOverride != null)
        {
            var plat = platformOverride(name);
            if (plat != null) return plat;
        }

        var (prov, model) = ParseCompound(name);

        // Runware names are checked against their own table first. Every other name is looked up
        // whole in LLMModels, so the key is the full string, not the part after the colon.
        if (prov == "Runware" && ModelRegistry.RunwareLLMModels.TryGetValue(model, out var rwAir))
            return GetOrCreate(cache, $"{name}:llm", () => new AILib.RunwareLLMClient(rwAir, name));

        if (!ModelRegistry.LLMModels.TryGetValue(name, out var llmModel)) return null;

        return GetOrCreate<ILLM>(cache, $"{name}:llm", () =>
        {
            string apiString = llmModel.ToApiString();

            // The OpenAI, Llama, DeepSeek and Qwen entries share the OpenAI-style REST client, and
            // any enum value not listed falls to a Gemini client. The cast on the first arm makes
            // ILLM the type of the switch.
            return llmModel switch
            {
                LLMModel.OpenAI_GPT4o or LLMModel.GPT52 or
                LLMModel.Llama3_3_70b or
                LLMModel.DeepSeek or
                LLMModel.QwenPlus =>
                    (ILLM)new OpenAIRestClient(Model: apiString) { ProviderName = name },

                LLMModel.Gemini_25Flash or LLMModel.Gemini_25Pro or
                LLMModel.Gemini_3Pro or LLMModel.Gemini_3Flash or
                LLMModel.Gemini3DeepThink or LLMModel.Gemini_Realtime =>
                    new GeminiClient(Model: apiString) { ProviderName = name },

                LLMModel.Claude45Opus or LLMModel.Claude45Sonnet or
                LLMModel.Claude45Haiku or LLMModel.Claude_Opus4 =>
                    new AILib.ClaudeClient(Model: apiString) { ProviderName = name },

                LLMModel.Grok4 or LLMModel.Grok4Fast =>
                    new AILib.GrokClient(Model: apiString) { ProviderName = name },

                _ => new GeminiClient(Model: apiString) { ProviderName = name }
            };
        });
    }

    // -- Factory: create a fully-initialized switchboard -----------------------
    public static AISwitchboard InitializeSwitchboard(PelnoRo.Models.SwitchboardConfig config, PelnoRo.Models.GenerationQuality level, Dictionary<string, object?>? cache = null, PlatformOverrides? overrides = null)
    {

        // When no cache is supplied, a new one is made here; the lambdas below capture it, so
        // every later lookup through the switchboard reuses the same clients.
        cache ??= new();
        overrides ??= new PlatformOverrides();

        var sb = new AISwitchboard();
        // The resolvers are passed as lambdas, not called now, so each one runs only when the
        // switchboard invokes it with a name.
        sb.Initialize(
            config, level,
            name => ResolveImage(name, cache, overrides.Image),
            name => ResolveVideo(name, cache, overrides.Video),
            name => ResolveMusic(name, cache, overrides.Music),
            name => ResolveSfx(name, cache, overrides.Sfx),
            name => ResolveObjectMesh(name, cache, overrides.ObjectMesh),
            name => ResolveCharacterMesh(name, cache, overrides.CharacterMesh),
            name => ResolveCharacterRig(name, cache, overrides.CharacterRig),
            name => ResolveLLM(name, cache, overrides.LLM),
            name => ResolveSplat(name, cache, overrides.Splat)
        );

        // TTS - resolved from switchboard config, fall back to Hume if none configured
        sb.TtsGenerator = ResolveSlot(PelnoRo.Models.MediaCategory.TTS)
                       ?? GetOrCreate(cache, "hume:tts:fallback", () => new HumeClient("d8ab67c6-953d-4bd8-9370-8fa53a0f1453", null) { ProviderName = "Hume" });
        // Both speech slots fall back under the same "hume:tts:fallback" key, so if neither
        // resolves they share one Hume client. That client is separate from the one cached under
        // "hume:tts:default" for the bare name.
        sb.ForgeTtsGenerator = ResolveSlot(PelnoRo.Models.MediaCategory.ForgeTTS)
                               ?? GetOrCreate(cache, "hume:tts:fallback", () => new HumeClient("d8ab67c6-953d-4bd8-9370-8fa53a0f1453", null) { ProviderName = "Hume" });
        // The local function below is declared after the return, which C# allows; it captures
        // config, level, cache and overrides.
        return sb;

        // Resolve TTS from config slot
        ITtsGenerator? ResolveSlot(PelnoRo.Models.MediaCategory cat)
        {
            // Providers come from the config by category and quality level; a null list yields
            // null, so the caller's Hume fallback applies.
            var providers = config.GetProviders(cat, level);
            if (providers == null) return null;
            // Select is lazy, so names are resolved in list order and enumeration stops at the
            // first non-null client; later entries are never built. For example, ["Fal:unknown",
            // "Hume"] resolves the first name to null, then returns the bare Hume client. Voice
            // ids go in as null, and each name's config settings are passed as slot settings.
            return providers.Select(n => ResolveTts(n, cache, null, null, overrides.Tts, config.GetProviderSettings(cat, n)))
                            .FirstOrDefault(c => c != null);
        }
    }

    /// <summary>
    /// Platform-specific overrides that are consulted before the ModelRegistry.
    /// </summary>
    public class PlatformOverrides
    {
        /// <summary>
        /// Each delegate receives the unparsed name and runs before the registry. A non-null result
        /// is returned as is and is not cached; null, or an unset delegate, lets normal resolution
        /// continue.
        /// </summary>
        public Func<string, IImageGenerator?>? Image;
        public Func<string, IVideoGenerator?>? Video;
        public Func<string, IMusicGenerator?>? Music;
        public Func<string, ISfxGenerator?>? Sfx;
        public Func<string, ITtsGenerator?>? Tts;
        public Func<string, AILib.IMeshGenerator?>? ObjectMesh;
        /// <summary>
        /// For character meshes, ResolveCharacterMesh passes this delegate to ResolveObjectMesh in
        /// place of the ObjectMesh one. Both paths use the same ":mesh" cache keys, so a name
        /// resolved for objects and for characters yields one shared client.
        /// </summary>
        public Func<string, AILib.IMeshGenerator?>? CharacterMesh;
        public Func<string, AILib.ICharacterRigger?>? CharacterRig;
        public Func<string, ILLM?>? LLM;
        public Func<string, ISplatGenerator?>? Splat;
    }
}
