using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Core;
using PelnoRo.Core.AILib;
using PelnoRo.Models;
using PelnoRo.Shared;
using UnityEngine;
using Utils;
using Debug = UnityEngine.Debug;
using IMeshGenerator = AILib.IMeshGenerator;

/// <summary>
/// Central provider registry and lifecycle manager for all AI client instances.
/// </summary>
/// <remarks>
/// Singleton accessed via <c>AIManager.Obj</c>. Owns every concrete client instance (LLM, image,
/// video, mesh, rig, TTS, SFX, music, splat) initialized once per play session on successful authentication.
/// Responds to backend switchboard and pricing config pushes by hot-swapping client implementations.
/// </remarks>
/// <seealso cref="AILib.AISwitchboard" />
/// <seealso cref="AILib.ModelRegistry" />
public class AIManager : Singleton<AIManager>
{
    public static DreamEvent AiReady = new();
    public static DreamEvent OnGameReady = new();
    public static Initializer Init = new();

    // Client Instances
    private OpenAIRealTimeClient OAIRealTimeClient;
    private GeminiClient geminiClient;
    private TripoClient TripoClient;
    private TrellisClient TrellisClient;
    private MeshyClient MeshyClient;
    private UthanaClient UthanaClient;
    private RodinClient RodinClient;
    private StabilityClient StabilityClient;
    private ElevenlabsClient elevenlabsClient;
    private HumeClient HumeClient;
    private DiffRhythmClient diffRhythmClient;
    private ReplicateClient replicateClient;
    private PiAPIClient piApiClient;
    private AssetLibraryProvider assetLibraryProvider;
    public AzureSpeechClient AzureSpeechClient;

    private bool showMessages;

    // Resolved LLM clients from Switchboard
    public ILLM LLM { get; private set; }
    public ILLM GameplayLLM { get; private set; }
    private ILLM companionLLM;

    // Switchboard configuration and orchestration
    public AISwitchboard Switchboard { get; private set; }

    // LLM Client Cache
    private readonly Dictionary<LLMModel, ILLM> clientCache = new();

    // Compound client cache (clientName → platform-appropriate client).

    private readonly Dictionary<string, object> compoundClientCache = new();

    // Track previous config for diff logging
    private SwitchboardConfig previousSwitchboardConfig;

    // Raw server config kept so we can re-resolve after a quality tier change
    private SwitchboardConfig rawServerConfig;

    protected override void Awake()
    {
        base.Awake();

        JsonUtils
            .EnsureInitialized();
        BasicBackendAuthConnection.LoginSuccessful += OnLoginSuccessfulHandler;
        SwitchboardSync.ConfigReceived += ApplySwitchboardConfig;
        GenerationTierConfig.QualityTierChanged += ReapplySwitchboardConfig;
    }

    private void OnDestroy()
    {
        BasicBackendAuthConnection.LoginSuccessful -= OnLoginSuccessfulHandler;
        SwitchboardSync.ConfigReceived -= ApplySwitchboardConfig;
        GenerationTierConfig.QualityTierChanged -= ReapplySwitchboardConfig;
        // Disconnection and the stops of both sync tasks are fire-and-forget, so teardown does not
        // wait for them to finish.
        OAIRealTimeClient?.Disconnect().Forget();
        SwitchboardSync.StopAsync().Forget();
        NotificationSync.StopAsync().Forget();
    }

    /// <summary>
    /// An async void-style handler is avoided by forgetting the UniTask, so exceptions inside
    /// OnLoginSuccessful do not reach the event raiser.
    /// </summary>
    private void OnLoginSuccessfulHandler() => OnLoginSuccessful().Forget();

    /// <summary>Authenticated bootstrap: instantiate clients, connect real-time voice, start sync tasks, wait for server connection, invoke <see cref="AiReady" />.</summary>
    private async UniTask OnLoginSuccessful()
    {
        OAIRealTimeClient = new OpenAIRealTimeClient();
        OAIRealTimeClient.Connect("gpt-realtime").Forget();
        geminiClient = new GeminiClient("gemini-2.5-flash-lite") { ProviderName = "Gemini:Flash" };
        MeshyClient = new MeshyClient(4, 0.7f, 0.25f) { ProviderName = "Meshy" };
        UthanaClient = new UthanaClient() { ProviderName = "Uthana" };
        TripoClient = new TripoClient(3f) { ProviderName = "Tripo" };
        TrellisClient = new TrellisClient(2f, 4, 0.7f, 0.25f) { ProviderName = "Trellis" };
        RodinClient = new RodinClient() { ProviderName = "Rodin" };
        diffRhythmClient = new DiffRhythmClient(5f) { ProviderName = "DiffRhythm" };
        elevenlabsClient = new ElevenlabsClient("JBFqnCBsd6RMkjVDRZzb") { ProviderName = "ElevenLabs" };
        HumeClient = new HumeClient("d8ab67c6-953d-4bd8-9370-8fa53a0f1453") { ProviderName = "Hume" };
        replicateClient = new ReplicateClient();
        piApiClient = new PiAPIClient();
        assetLibraryProvider = new AssetLibraryProvider();
        Switchboard = new AISwitchboard();

        // Start sync WebSockets (config + notifications)
        await SwitchboardSync.StartAsync();
        NotificationSync.StartAsync().Forget();

        // AiReady is not raised until the realtime socket reports a connection. If the connection
        // never comes, this wait never ends.
        await UniTask.WaitUntil(() => OAIRealTimeClient.IsConnected);

        if (showMessages)
            Debug.Log("[AIManager] Clients initialized after successful login.");

        // RegisterDelegates runs after the switchboard sync, so it can pick up the LLM assigned by
        // ApplySwitchboardConfig.
        Init.Initialize();
        RegisterDelegates();
        AiReady.Invoke();
    }

    /// <summary>
    ///     Registers global AI client references in delegate holder classes.
    ///     This allows ability scripts to access AI clients without serialization issues.
    /// </summary>
    private void RegisterDelegates()
    {
        // This copies the current reference. A later ApplySwitchboardConfig updates LLM and
        // refreshes this value as well.
        LLMDefault.Instance = LLM;
    }


    /// <summary>
    /// Return a fresh, un-cached <see cref="ILLM"/> instance for the given client enum. Intended for debug tools and unit tests that need to invoke a specific provider without disturbing the global cache.
    /// </summary>
    public ILLM GetClientForTesting(LLMClient client)
    {
        return client switch
        {
            LLMClient.OpenAIRest => new OpenAIRestClient("gpt-4o") { ProviderName = "OpenAI:GPT4oMini" },
            LLMClient.OpenAIRealtime => OAIRealTimeClient,
            LLMClient.Gemini => new GeminiClient("gemini-2.5-flash-lite") { ProviderName = "Gemini:2.5Flash" },
            LLMClient.Grok => new GrokClient("grok-3-fast-latest") { ProviderName = "Grok:3Fast" },
            LLMClient.Claude => new ClaudeClient("claude-sonnet-4-20250514") { ProviderName = "Claude:Sonnet4" },
            _ => new GeminiClient("gemini-2.5-flash-lite") { ProviderName = "Gemini:2.5Flash" },
        };
    }

    /// <summary>Companion-dialogue LLM from the current Switchboard (null when none is available).</summary>
    public ILLM GetCompanionClient()
    {
        // The local copy set by ApplySwitchboardConfig takes priority. The Switchboard value is
        // used only when that copy is null.
        return companionLLM ?? Switchboard?.CompanionLLM;
    }

    private ILLM CreateLLMClient(LLMModel model, string providerName = null)
    {
        // The cache is keyed by model alone. The providerName passed on first creation sticks, and
        // later calls for the same model get the cached instance with that first name.
        if (clientCache.TryGetValue(model, out var cached))
            return cached;

        var modelString = model.ToApiString();
        var llm = model switch
        {
            LLMModel.OpenAI_Realtime => (ILLM)OAIRealTimeClient,
            LLMModel.OpenAI_GPT4o or LLMModel.OpenAI_GPT4oMini or LLMModel.OpenAI_GPT54Nano or LLMModel.OpenAI_GPT54Mini or LLMModel.OpenAI_GPT55 or LLMModel.GPT52 => new OpenAIRestClient(modelString) { ProviderName = providerName },
            LLMModel.Gemini_25Flash or LLMModel.Gemini_25Pro or LLMModel.Gemini_25FlashLite or LLMModel.Gemini_3Pro or LLMModel.Gemini_3Flash or LLMModel.Gemini_31FlashLite or LLMModel.Gemini_35Flash => new GeminiClient(modelString) { ProviderName = providerName },
            LLMModel.Claude_Haiku35 or LLMModel.Claude_Sonnet35 or LLMModel.Claude_Sonnet4 or LLMModel.Claude45Opus => new ClaudeClient(modelString) { ProviderName = providerName },
            LLMModel.Grok_3Fast or LLMModel.Grok4 => new GrokClient(modelString) { ProviderName = providerName },
            _ => new GeminiClient(modelString) { ProviderName = providerName }
        };

        // Realtime entries cache the current OAIRealTimeClient reference, so a later login that
        // makes a new client does not replace the cached one.
        clientCache[model] = llm;
        return llm;
    }

    // =========================================================================
    // CENTRALIZED RESOLVERS (Server Pricing Integration)
    // =========================================================================
    // These resolvers map backend provider name strings to client instances.
    // Used by AISwitchboard for operation-based provider resolution.

    /// <summary>
    /// Provider name string → client instance map for Unity-specific platform services (Asset Library, Tripo, Meshy, Uthana, Hume, ElevenLabs, DiffRhythm).
    /// </summary>
    private ProviderResolver.PlatformOverrides BuildUnityOverrides() => new()
    {
        Image = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        Video = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        Music = name => name switch
        {
            var n when n.StartsWith("AssetLibrary") => assetLibraryProvider,
            "DiffRhythm" => diffRhythmClient,
            _ => null,
        },
        Sfx = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        Tts = name => name switch
        {
            "Hume" => HumeClient,
            "ElevenLabs" => elevenlabsClient,
            _ => null,
        },
        ObjectMesh = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        CharacterMesh = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        CharacterRig = name => name switch
        {
            "Tripo" => TripoClient,
            "Meshy" => MeshyClient,
            "Uthana" => UthanaClient,
            _ => null,
        },
        Splat = name => name.StartsWith("AssetLibrary") ? assetLibraryProvider : null,
        LLM = name => ModelRegistry.LLMModels.TryGetValue(name, out var model)
            ? CreateLLMClient(model, providerName: name)
            : null,
    };

    public IImageGenerator ResolveImageByName(string name)
        => ProviderResolver.ResolveImage(name, compoundClientCache, BuildUnityOverrides().Image);

    public IVideoGenerator ResolveVideoByName(string name)
        => ProviderResolver.ResolveVideo(name, compoundClientCache, BuildUnityOverrides().Video);

    public IMusicGenerator ResolveMusicByName(string name)
        => ProviderResolver.ResolveMusic(name, compoundClientCache, BuildUnityOverrides().Music);

    public ISfxGenerator ResolveSfxByName(string name)
        => ProviderResolver.ResolveSfx(name, compoundClientCache, BuildUnityOverrides().Sfx);

    public ITtsGenerator ResolveTtsByName(string name)
        => ProviderResolver.ResolveTts(name, compoundClientCache,
            platformOverride: BuildUnityOverrides().Tts);

    public IMeshGenerator ResolveObjectMeshByName(string name)
        => ProviderResolver.ResolveObjectMesh(name, compoundClientCache, BuildUnityOverrides().ObjectMesh);

    public IMeshGenerator ResolveCharacterMeshByName(string name)
        => ProviderResolver.ResolveCharacterMesh(name, compoundClientCache, BuildUnityOverrides().CharacterMesh);

    public ICharacterRigger ResolveCharacterRigByName(string name)
        => ProviderResolver.ResolveCharacterRig(name, compoundClientCache, BuildUnityOverrides().CharacterRig);

    public ILLM ResolveLLMByName(string name)
        => ProviderResolver.ResolveLLM(name, compoundClientCache, BuildUnityOverrides().LLM);

    // =========================================================================
    // SWITCHBOARD CONFIGURATION (Server Pricing Integration)
    // =========================================================================

    /// <summary>
    ///     Apply a <see cref="SwitchboardConfig"/> from the backend: instantiates concrete client objects for each operation from the config and swaps them in.
    /// </summary>
    /// <param name="config">Server config describing story/gameplay/companion/agent LLM choices, image/video/music/SFX/TTS/mesh/rig providers, and pricing.</param>
    /// <remarks>
    ///     Called both on initial login (via <see cref="SwitchboardSync.ConfigReceived"/>) and from <see cref="ReapplySwitchboardConfig"/> after a local quality tier change. Falls back to Hume for unresolved TTS providers so voice never hard-fails on an unsupported pairing.
    /// </remarks>
    public void ApplySwitchboardConfig(SwitchboardConfig config)
    {
        // The unresolved config is stored so that a quality tier change can rerun this method with
        // the same server data.
        rawServerConfig = config;

        var quality = SwitchboardConfigExtensions.ActiveQualityLevel;
        // Resolution depends on the active quality level, so the same config can yield different
        // clients after a tier change. The shared compoundClientCache is passed along so that a
        // repeated apply can reuse client instances.
        ProviderResolver.InitializeSwitchboard(config, quality, compoundClientCache,
            BuildUnityOverrides());
        // Switchboard is read from the AISwitchboard singleton after initialization. Any earlier
        // reference held here is replaced.
        Switchboard = AISwitchboard.Obj;

        // Fallback: if ResolveOrFallback returned null (no clientObj for server-assigned provider),
        // ensure TTS has an operational implementation instead of failing hard at runtime.
        if (Switchboard.TtsGenerator == null) Switchboard.TtsGenerator = HumeClient;
        // Hume is always constructed at login, so this fallback is non-null only when the config
        // arrives after OnLoginSuccessful has assigned HumeClient.
        if (Switchboard.ForgeTtsGenerator == null) Switchboard.ForgeTtsGenerator = HumeClient;

        // Keep LLM accessor properties in sync for existing code
        LLM = Switchboard.StoryLLM;
        LLMDefault.Instance = LLM;
        GameplayLLM = Switchboard.GameplayLLM;
        companionLLM = Switchboard.CompanionLLM;

        // Update pricing config for credit cost display & confirmation
        GenerationTierConfig.ActivePricing = config.Pricing;
        var pricingTierCount = config.Pricing?.Cells?.Count ?? 0;
        // When the pricing is null or has no cells, the count is 0 and this path is taken.
        if (pricingTierCount == 0)
            Debug.LogWarning("[Switchboard] Pricing is null or has no cells — credit costs will show as 0.");

        if (GameConfig.Obj.DebugOpts.Switchboard)
        {
            Debug.Log(
                $"<color=#ADD8E6>[Switchboard]</color> Config applied (quality: {quality}, pricing tiers: {pricingTierCount}):\n{config.ToTableString(previousSwitchboardConfig)}");
        }

        // The previous config is updated only after the table log, so the diff always compares
        // against the config applied before this one.
        previousSwitchboardConfig = config;
    }

    /// <summary>
    /// Re-apply the cached server switchboard config. Triggered when the local quality tier changes so quality selectors that filter by resolved quality can recompute.
    /// </summary>
    public void ReapplySwitchboardConfig()
    {
        if (rawServerConfig != null) ApplySwitchboardConfig(rawServerConfig);
    }

    /// <summary>Return the config held by the current Switchboard.</summary>
    public SwitchboardConfig GetSwitchboardConfig()
    {
        // Throws NullReferenceException if this is called before login has created Switchboard.
        return Switchboard.Config;
    }

    public IMeshGenerator GetObjectMeshClient(MeshGeneratorOption opt)
    {
        return opt switch
        {
            MeshGeneratorOption.Tripo => TripoClient,
            MeshGeneratorOption.Rodin => RodinClient,
            MeshGeneratorOption.Meshy => MeshyClient,
            _ => TrellisClient
        };
    }

    public void SetGameplayLLM(LLMClient client)
    {
        // Creates a new uncached client on every call, except for OpenAIRealtime, which returns
        // the shared socket client.
        GameplayLLM = GetClientForTesting(client);
    }

    public void GameReady()
    {
        OnGameReady.Invoke();
    }

    /// <summary>
    /// Fan-out an LLM call to a fresh set of clients (OpenAI REST, Gemini, Grok, Claude)
    /// and return the resolved responses as a list for comparison.
    /// </summary>
    /// <remarks>
    /// Per-client durations are logged via
    /// <see cref="AIDebugLogger.LogLLMPanel{T}(string,System.Collections.Generic.List{T},string[],float[],float,string)"/>.
    /// </remarks>
    public async UniTask<List<T>> LLMPanel<T>(string query, string logTitle = null, ImageData[] images = null, int maxImageDimension = 1024, string instructions = null)
    {
        var llms = new ILLM[]
        {
            new OpenAIRestClient("gpt-4o") { ProviderName = "OpenAI:GPT4oMini" },
            new GeminiClient("gemini-2.5-flash-lite") { ProviderName = "Gemini:2.5Flash" },
            new GrokClient("grok-3-fast-latest") { ProviderName = "Grok:3Fast" },
            new ClaudeClient("claude-sonnet-4-20250514") { ProviderName = "Claude:Sonnet4" }
        };
        // These names are matched to the llms array by position, so both arrays must keep the same
        // order and length.
        string[] clientNames = { "OpenAI", "Gemini", "Grok", "Claude" };
        var originalSuppressState = AIDebugLogger.SuppressLogs;
        // Per-call logging is muted for the whole panel run, and the finally block puts back the
        // earlier value even when a provider throws. Saving the old value rather than writing
        // false keeps any suppression the caller had already turned on.
        AIDebugLogger.SuppressLogs = true;

        try
        {
            // Yielding once moves the rest of the method to a later player-loop tick, so the
            // wall-clock stopwatch below starts after the caller has regained control.
            await UniTask.Yield();

            var stopwatch = Stopwatch.StartNew();

            var startTimes = new Stopwatch[llms.Length];
            var endTimes = new long[llms.Length];

            // ToArray materializes the deferred LINQ chain so startTimes are recorded
            // synchronously at dispatch, not lazily when WhenAll iterates the enumerable.
            var results = await UniTask.WhenAll(llms
                .Select((llm, index) =>
                {
                    startTimes[index] = Stopwatch.StartNew();
                    return TrackLLMCall<T>(llm, index, query, logTitle, images, maxImageDimension, instructions, startTimes, endTimes);
                })
                .ToArray());

            stopwatch.Stop();

            var durations = new float[llms.Length];
            for (var i = 0; i < durations.Length; i++)
                durations[i] = endTimes[i] / 1000f;

            AIDebugLogger.LogLLMPanel(query, results.ToList(), clientNames, durations, stopwatch.ElapsedMilliseconds / 1000f, logTitle);

            return results.ToList();
        }
        finally
        {
            AIDebugLogger.SuppressLogs = originalSuppressState;
        }
    }

    /// <summary>
    /// Invoke <paramref name="llm"/> and stamp ms-elapsed into <paramref name="endTimes"/> at the matched index regardless of success or failure, so partial LLM panel logs distinguish a crashed provider from a still-running one.
    /// </summary>
    private async UniTask<T> TrackLLMCall<T>(
        ILLM llm, int index, string query, string logTitle,
        ImageData[] images, int maxImageDimension, string instructions,
        Stopwatch[] startTimes, long[] endTimes)
    {
        try
        {
            var result = await llm.Get<T>(query, logTitle,
                images: images, maxImageDimension: maxImageDimension, instructions: instructions);
            // Each call writes only its own index, so the concurrent calls never touch the same
            // slot. A slot stays 0 only if the call never finishes.
            endTimes[index] = startTimes[index].ElapsedMilliseconds;
            return result;
        }
        catch (System.Exception)
        {
            // The elapsed time is stamped before the rethrow so a failed provider still has its
            // duration recorded. The exception then propagates and faults the WhenAll, so LLMPanel
            // does not log the panel or return a list.
            endTimes[index] = startTimes[index].ElapsedMilliseconds;
            throw;
        }
    }
}
