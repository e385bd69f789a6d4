/*
 * Routes every kind of generated media and every LLM role through a priority chain of providers,
 * resolved by name from a config and quality level and wrapped in objects that implement the same
 * interfaces as a single provider. Each wrapper call builds one attempt lambda per provider and
 * hands the list to RunWithFallbackLock. That method orders the providers by health and
 * concurrency cap, gives each up to two attempts under one timeout, and returns the first result
 * that passes the wrapper's validity check, or default if none does. One ProviderHealth instance
 * is shared by every wrapper a switchboard builds, so repeated failures in one category cool that
 * provider down for all categories. Fallback wins and timeouts are appended to static logs guarded
 * by locks, and each timeout also sends a demotion report. Initialize must run before the live
 * properties, GetCharacterGenerators, CanCategoryGenerateText or SimulateSelection are used,
 * because they read Config and the stored resolvers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using PelnoRo;
using PelnoRo.Models;
using Newtonsoft.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

using static PelnoRo.CoreServices;

/// <summary>
/// Central routing and fallback layer for all AI generation providers.
///
/// The Switchboard sits between game code and the actual provider implementations
/// (Gemini, Kling 3, Google Cloud TTS, Hunyuan, OpenAI, etc.).  It handles:
///
///   • Provider selection per media category, driven by the quality level
///     chosen in the Generation Settings panel (Low / Med / High).
///   • Automatic fallback when a provider fails or is unavailable.  Each
///     category has a priority-ordered fallback chain; if the primary fails
///     the next provider in line is tried before returning an error.
///   • Health tracking — a provider that errors repeatedly is temporarily
///     skipped (cooling-down) before being retried automatically.
///   • Demotion reporting — a provider that times out is reported to the
///     server so it can be moved down the order.
/// </summary>
public class AISwitchboard
{
    /// <summary>
    /// Evaluated on every access, so toggling the debug option changes logging at once without
    /// rebuilding any chains; a null config or null debug options yields false.
    /// </summary>
    static bool SwitchboardVerboseLogs => GameConfig.Obj?.DebugOpts?.Switchboard == true;
    /// <summary>
    /// The attempt loop runs from 0 to RetriesPerProvider inclusive, so the value 1 gives two
    /// attempts. A timeout or a permanent error reported by the provider ends the loop after the
    /// current attempt.
    /// </summary>
    const int RetriesPerProvider = 1;   // try each provider twice before moving to the next
    /// <summary>
    /// When set, ReportDemotionAsync awaits this hook with (category, provider) and skips the
    /// backend post entirely.
    /// </summary>
    public static Func<string, string, Task> OnDemotionReported;
    /// <summary>
    /// Backing store for Obj. Both the constructor and Initialize assign it, so the instance that
    /// ran last wins. The static fallback engine reads timeouts and concurrency caps through Obj's
    /// Config.
    /// </summary>
    private static readonly DualLocal<AISwitchboard> _obj = new DualLocal<AISwitchboard>();
    public static AISwitchboard Obj
    {
        get => _obj.Value;
        set => _obj.Value = value;
    }

    /// <summary>
    /// Created once per switchboard and never replaced, even by Reconfigure. Cooldowns and failure
    /// counts therefore survive a quality change and are shared with the cached per-tier character
    /// sets.
    /// </summary>
    readonly ProviderHealth health = new();
    /// <summary>
    /// Holds character sets for tiers other than activeLevel. Initialize clears it because those
    /// sets were built from the previous config and resolvers. Every access locks the dictionary
    /// itself.
    /// </summary>
    readonly Dictionary<GenerationQuality, CharacterGeneratorSet> characterGeneratorCache = new();
    /// <summary>
    /// The tier the live properties were built for. GetCharacterGenerators returns the live
    /// properties for this tier instead of building a new set.
    /// </summary>
    GenerationQuality activeLevel;
    /// <summary>
    /// Kept after Initialize returns so GetCharacterGenerators can build chains for other tiers
    /// later. Only the three resolvers that a character set needs are stored.
    /// </summary>
    Func<string, IImageGenerator> imageResolverFunc;
    Func<string, IMeshGenerator> characterMeshResolverFunc;
    Func<string, ICharacterRigger> rigResolverFunc;

    /// <summary>Construct the singleton. Client entry points call this once early in startup.</summary>
    public AISwitchboard()
    {
        // Publishes the instance for static code before Initialize has run. Config stays null
        // until then, so the fallback engine falls back to its default timeout and applies no cap.
        Obj = this;
    }

    private static readonly DualLocal<List<ProviderUsageRecord>> _usageLog = new();
    /// <summary>
    /// Created lazily on first access. The list instance itself is the lock object for every reader
    /// and writer, so it must never be replaced while calls are in flight.
    /// </summary>
    private static List<ProviderUsageRecord> usageLog => _usageLog.Value ??= new();

    /// <summary>Clear all logged provider usage. Call at the start of a generation session.</summary>
    public static void ResetUsageLog()
    {
        // Each list is cleared under its own lock. A fallback run finishing in between can leave a
        // record in one log but not in the other.
        lock (usageLog) usageLog.Clear();
        lock (demotionLog) demotionLog.Clear();
    }

    /// <summary>Get the provider usage log for the current session.</summary>
    public static List<ProviderUsageRecord> GetUsageLog()
    {
        // Returns a copy made under the lock, so the caller can enumerate it while running chains
        // keep appending.
        lock (usageLog) return new List<ProviderUsageRecord>(usageLog);
    }

    private static readonly DualLocal<List<DemotionEvent>> _demotionLog = new();
    /// <summary>
    /// Lazily created like the usage log, and locked on itself by ResetUsageLog, GetDemotionLog and
    /// the timeout branch of the fallback engine.
    /// </summary>
    private static List<DemotionEvent> demotionLog => _demotionLog.Value ??= new();

    /// <summary>Get demotion events from this session.</summary>
    public static List<DemotionEvent> GetDemotionLog()
    {
        lock (demotionLog) return new List<DemotionEvent>(demotionLog);
    }

    /// <summary>A single provider usage event, tracked for post-task comparison.</summary>
    public class ProviderUsageRecord
    {
        public string Category;
        public string Provider;
        /// <summary>
        /// True when the winner is not the first entry of the run order for that call. The run
        /// order can start later than the configured primary when earlier providers were cooling
        /// down or at capacity.
        /// </summary>
        public bool WasFallback;
        /// <summary>
        /// Name of the first provider in the run order that was actually used, not necessarily the
        /// first configured one.
        /// </summary>
        public string PrimaryProvider;
        public List<string> FailedProviders; // only set when WasFallback is true
        /// <summary>
        /// A copy of that call's attempt list, one entry per failed provider rather than per
        /// attempt. Force-failed entries carry 0 ms, and timeout entries carry the time across all
        /// attempts on that provider.
        /// </summary>
        public List<(string Provider, float ElapsedMs, bool WasTimeout, string Reason)> FailedAttempts; // per-attempt timing
        /// <summary>
        /// Read from the per-provider overall stopwatch, so it includes a failed first attempt on
        /// the winning provider. Example: a first attempt fails after 3 s and the retry succeeds
        /// after 2 s, giving about 5000 ms.
        /// </summary>
        public float WinningElapsedMs;
    }

    /// <summary>A provider timeout that may have been caused by a screen focus change (app-switch).
    /// Reviewed against app-focus logs to determine if the demotion was justified.</summary>
    public class DemotionEvent
    {
        /// <summary>
        /// Local time from DateTime.Now, whereas the cooldown bookkeeping in ProviderHealth uses
        /// UtcNow.
        /// </summary>
        public DateTime Timestamp;
        public string Category;
        public string Provider;
        /// <summary>
        /// Set to 5 when no timeout is configured, which matches the 300 000 ms default used to
        /// build the timeout token.
        /// </summary>
        public float TimeoutMinutes;        // how long the timeout was set to
        /// <summary>
        /// Measured on the overall stopwatch, so it covers every attempt made on that provider
        /// before the timeout fired.
        /// </summary>
        public float ActualElapsedSeconds;  // how long it actually ran before being killed
        /// <summary>
        /// The next provider in the run order, or null when the timed-out provider was last. It is
        /// recorded before that provider runs, so it may fail as well.
        /// </summary>
        public string ReplacedBy;           // which provider was used instead
        /// <summary>
        /// Copied from the local flag in the timeout branch. When it is true, no demotion report is
        /// sent.
        /// </summary>
        public bool WasAppSwitch;           // true if timeout coincided with screen focus change
    }

    /// <summary>The configuration currently driving routing. Null until Initialize is called.</summary>
    public SwitchboardConfig Config { get; private set; }

    // ── Live routing properties ───────────────────────────────────────────────
    // Each property is a fallback wrapper built from the current
    // SwitchboardConfig; Reconfigure rebuilds them when settings change.

    public IImageGenerator MeshInputImageGenerator       { get; private set; }
    public IImageGenerator CharacterRefImageGenerator    { get; private set; }
    public IImageGenerator CoverImageGenerator           { get; private set; }
    public IImageGenerator CutsceneImageGenerator        { get; private set; }

    /// <summary>
    /// Bundles the four generators of one character pipeline at a single tier, so a caller never
    /// mixes tiers between steps. Its fields are readonly references to fallback wrappers.
    /// </summary>
    public readonly struct CharacterGeneratorSet
    {
        public readonly IImageGenerator RefImage;
        public readonly IImageGenerator MeshInput;
        public readonly IMeshGenerator Mesh;
        public readonly ICharacterRigger Rig;
        public CharacterGeneratorSet(IImageGenerator refImage, IImageGenerator meshInput,
                                     IMeshGenerator mesh, ICharacterRigger rig)
        { RefImage = refImage; MeshInput = meshInput; Mesh = mesh; Rig = rig; }
    }
    public IImageGenerator RoomTextureGenerator          { get; private set; }
    public IImageGenerator UIRestylerGenerator           { get; private set; }
    public IMeshGenerator  ObjectMeshGenerator           { get; private set; }
    public IMeshGenerator  CharacterMeshGenerator        { get; private set; }
    public ICharacterRigger CharacterRigGenerator        { get; private set; }
    public IVideoGenerator VideoGenerator                { get; private set; }
    public IMusicGenerator ThemeMusicGenerator           { get; private set; }
    public IMusicGenerator BackgroundMusicGenerator      { get; private set; }
    public ISfxGenerator   SfxGenerator                  { get; private set; }
    /// <summary>
    /// Unlike the other generators, both TTS properties have public setters and Initialize never
    /// assigns them. They keep whatever outside code stores until it replaces them.
    /// </summary>
    public ITtsGenerator   TtsGenerator                  { get; set; }
    public ITtsGenerator   ForgeTtsGenerator             { get; set; }
    public ISplatGenerator SplatsGenerator               { get; private set; }
    /// <summary>
    /// Each LLM wrapper keeps its own provider lock. ResetLLMLocks clears all three, and Initialize
    /// drops them by building new wrappers.
    /// </summary>
    public ILLM            StoryLLM                      { get; private set; }
    public ILLM            CompanionLLM                  { get; private set; }
    public ILLM            GameplayLLM                   { get; private set; }

    /// <summary>
    /// Builds the fallback chains and assigns the live properties.
    ///
    /// Each resolver is a Func&lt;string, TProvider&gt; that maps a provider name
    /// (e.g. "Gemini", "Imagen") to the actual provider instance.
    /// </summary>
    public void Initialize(
        SwitchboardConfig config,
        GenerationQuality level,
        Func<string, IImageGenerator>  imageResolver,
        Func<string, IVideoGenerator>  videoResolver,
        Func<string, IMusicGenerator>  musicResolver,
        Func<string, ISfxGenerator>    sfxResolver,
        Func<string, IMeshGenerator>   meshResolver,
        Func<string, IMeshGenerator>   characterMeshResolver,
        Func<string, ICharacterRigger> rigResolver,
        Func<string, ILLM>             llmResolver,
        Func<string, ISplatGenerator>  splatResolver)
    {
        // Reassigning Obj here makes the initialized switchboard the one that static code reads,
        // even if another instance was constructed after it.
        Config = config; Obj = this;
        activeLevel = level;
        imageResolverFunc = imageResolver;
        characterMeshResolverFunc = characterMeshResolver;
        rigResolverFunc = rigResolver;

        // Cached tier sets hold chains from the old config and resolvers, so they must go. Taking
        // the same lock as GetCharacterGenerators stops a concurrent build from seeing a
        // half-cleared dictionary.
        lock (characterGeneratorCache)
            characterGeneratorCache.Clear();

        // Each category follows the same recipe: names for (category, level), resolved to
        // instances with unknown names dropped, then wrapped with the shared health tracker. The
        // label string must match a MediaCategory name exactly so that ResolveMediaType and the
        // log scope can parse it. Only image and mesh wrappers receive a per-provider settings
        // map.
        MeshInputImageGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.MeshInputImage, level), imageResolver, "MeshInputImage"), health, "MeshInputImage", ProviderSettingsFor(config, MediaCategory.MeshInputImage, level));

        CharacterRefImageGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.CharacterRefImage, level), imageResolver, "CharacterRefImage"), health, "CharacterRefImage", ProviderSettingsFor(config, MediaCategory.CharacterRefImage, level));

        CoverImageGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.CoverImage, level), imageResolver, "CoverImage"), health, "CoverImage", ProviderSettingsFor(config, MediaCategory.CoverImage, level));

        CutsceneImageGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.CutsceneImage, level), imageResolver, "CutsceneImage"), health, "CutsceneImage", ProviderSettingsFor(config, MediaCategory.CutsceneImage, level));

        RoomTextureGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.RoomTexture, level), imageResolver, "RoomTexture"), health, "RoomTexture", ProviderSettingsFor(config, MediaCategory.RoomTexture, level));

        UIRestylerGenerator = new FallbackImageGenerator(
            Resolve(config.GetProviders(MediaCategory.UIRestyler, level), imageResolver, "UIRestyler"), health, "UIRestyler", ProviderSettingsFor(config, MediaCategory.UIRestyler, level));

        ObjectMeshGenerator = new FallbackMeshGenerator(
            Resolve(config.GetProviders(MediaCategory.ObjectMesh, level), meshResolver, "ObjectMesh"), health, "ObjectMesh", ProviderSettingsFor(config, MediaCategory.ObjectMesh, level));

        CharacterMeshGenerator = new FallbackMeshGenerator(
            Resolve(config.GetProviders(MediaCategory.CharacterMesh, level), characterMeshResolver, "CharacterMesh"), health, "CharacterMesh", ProviderSettingsFor(config, MediaCategory.CharacterMesh, level));

        // Rig, video, music, sound-effect, splat and LLM wrappers take no per-provider settings
        // map, so configured provider settings do not reach those providers through the
        // switchboard.
        CharacterRigGenerator = new FallbackCharacterRigger(
            Resolve(config.GetProviders(MediaCategory.CharacterRig, level), rigResolver, "CharacterRig"), health, "CharacterRig");

        VideoGenerator = new FallbackVideoGenerator(
            Resolve(config.GetProviders(MediaCategory.Video, level), videoResolver, "Video"), health, "Video");

        ThemeMusicGenerator = new FallbackMusicGenerator(
            Resolve(config.GetProviders(MediaCategory.ThemeMusic, level), musicResolver, "ThemeMusic"), health, "ThemeMusic");

        BackgroundMusicGenerator = new FallbackMusicGenerator(
            Resolve(config.GetProviders(MediaCategory.BackgroundMusic, level), musicResolver, "BackgroundMusic"), health, "BackgroundMusic");

        SfxGenerator = new FallbackSfxGenerator(
            Resolve(config.GetProviders(MediaCategory.SoundEffects, level), sfxResolver, "SoundEffects"), health, "SoundEffects");

        SplatsGenerator = new FallbackSplatGenerator(
            Resolve(config.GetProviders(MediaCategory.Splats, level), splatResolver, "Splats"), health, "Splats");

        // The three LLM wrappers are new objects on each Initialize. Any provider lock from a
        // previous configuration is discarded with the old wrapper.
        StoryLLM = new FallbackLLM(
            Resolve(config.GetProviders(MediaCategory.StoryLLM, level), llmResolver, "StoryLLM"), health, "StoryLLM");

        CompanionLLM = new FallbackLLM(
            Resolve(config.GetProviders(MediaCategory.CompanionLLM, level), llmResolver, "CompanionLLM"), health, "CompanionLLM");

        GameplayLLM = new FallbackLLM(
            Resolve(config.GetProviders(MediaCategory.GameplayLLM, level), llmResolver, "GameplayLLM"), health, "GameplayLLM");
    }

    /// <summary>Re-apply a new quality level after the player changes a setting.</summary>
    public void Reconfigure(
        SwitchboardConfig config, GenerationQuality level,
        Func<string, IImageGenerator>  imageResolver,
        Func<string, IVideoGenerator>  videoResolver,
        Func<string, IMusicGenerator>  musicResolver,
        Func<string, ISfxGenerator>    sfxResolver,
        Func<string, IMeshGenerator>   meshResolver,
        Func<string, IMeshGenerator>   characterMeshResolver,
        Func<string, ICharacterRigger> rigResolver,
        Func<string, ILLM>             llmResolver,
        Func<string, ISplatGenerator>  splatResolver)
    {
        // Rebuilds everything through Initialize. Health state is kept, the character cache is
        // cleared and LLM locks are dropped. Callers still holding the old wrapper objects keep
        // using the old chains.
        Initialize(config, level, imageResolver, videoResolver, musicResolver,
                   sfxResolver, meshResolver, characterMeshResolver, rigResolver, llmResolver, splatResolver);
    }

    /// <summary>
    /// Example: if the active level is Med, asking for High builds four wrappers from Config at
    /// High and caches them. A second High request returns the same set, and a Med request returns
    /// the live properties. Initialize must have run first, because Config and the resolver fields
    /// are read.
    /// </summary>
    public CharacterGeneratorSet GetCharacterGenerators(GenerationQuality tier)
    {
        // Fast path with no lock. The live properties change only in Initialize, and activeLevel
        // is assigned before they are rebuilt.
        if (tier == activeLevel)
            return new CharacterGeneratorSet(
                CharacterRefImageGenerator, MeshInputImageGenerator,
                CharacterMeshGenerator, CharacterRigGenerator);

        // Holding the lock across both the check and the build means two concurrent callers for
        // the same tier receive one shared set instead of two.
        lock (characterGeneratorCache)
        {
            if (characterGeneratorCache.TryGetValue(tier, out var cached))
                return cached;

            // Uses the config and resolvers stored by the most recent Initialize, with the same
            // shared health tracker as the live properties.
            var refGen = new FallbackImageGenerator(
                Resolve(Config.GetProviders(MediaCategory.CharacterRefImage, tier), imageResolverFunc, "CharacterRefImage"), health, "CharacterRefImage", ProviderSettingsFor(Config, MediaCategory.CharacterRefImage, tier));
            var meshInputGen = new FallbackImageGenerator(
                Resolve(Config.GetProviders(MediaCategory.MeshInputImage, tier), imageResolverFunc, "MeshInputImage"), health, "MeshInputImage", ProviderSettingsFor(Config, MediaCategory.MeshInputImage, tier));
            var meshGen = new FallbackMeshGenerator(
                Resolve(Config.GetProviders(MediaCategory.CharacterMesh, tier), characterMeshResolverFunc, "CharacterMesh"), health, "CharacterMesh", ProviderSettingsFor(Config, MediaCategory.CharacterMesh, tier));
            var rigGen = new FallbackCharacterRigger(
                Resolve(Config.GetProviders(MediaCategory.CharacterRig, tier), rigResolverFunc, "CharacterRig"), health, "CharacterRig");

            var set = new CharacterGeneratorSet(refGen, meshInputGen, meshGen, rigGen);
            characterGeneratorCache[tier] = set;
            return set;
        }
    }

    /// <summary>Clear the provider lock on every LLM category.</summary>
    public void ResetLLMLocks()
    {
        (StoryLLM as FallbackLLM)?.ResetLock();
        (CompanionLLM as FallbackLLM)?.ResetLock();
        (GameplayLLM as FallbackLLM)?.ResetLock();
    }

    /// <summary>
    /// True if the first usable provider for the category (not force-failed,
    /// not cooling down) can generate text.
    /// </summary>
    public bool CanCategoryGenerateText(MediaCategory category)
    {
        // Uses the global active quality level from SwitchboardConfigExtensions, not activeLevel,
        // and the two can differ. Only the first usable provider decides the answer. Example: with
        // [A cooling down, B usable, C], the result is B's text capability and C is never
        // consulted.
        foreach (var p in Config.GetProviders(category, SwitchboardConfigExtensions.ActiveQualityLevel))
        {
            if (!SwitchboardQueryTracker.ShouldForceFail(p) && health.IsAvailable(p))
                return ImageProviderCapabilities.CanGenerateText(p);
        }
        // Also returned for an empty chain or when every provider is force-failed or cooling down.
        // Unlike the fallback engine, no least-recently-failed provider is picked here.
        return false;
    }

    // ─── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Resolve a list of provider names to actual instances using the supplied
    /// resolver function.  Logs a warning for any name that can't be resolved.
    /// </summary>
    static List<(string Name, T Instance)> Resolve<T>(
        IReadOnlyList<string> names, Func<string, T> resolver, string category)
        where T : class
    {
        // Preserves configured order and drops any name the resolver maps to null. The list can
        // therefore be shorter than the names, or empty, in which case every call on the wrapper
        // returns default without trying anything.
        var result = new List<(string, T)>();
        foreach (var name in names)
        {
            var instance = resolver(name);
            // Duplicate names are not merged; a name listed twice is attempted twice in the chain.
            if (instance != null) result.Add((name, instance));
            else Logger.LogWarning($"[Switchboard] {category}: Unknown provider '{name}', skipping");
        }
        // A count mismatch only happens when at least one name was dropped, so this summary is
        // logged only when resolution lost providers.
        if (result.Count != names.Count && SwitchboardVerboseLogs)
            Logger.Log($"<color=#ADD8E6>[Switchboard]</color> Resolve {category}: input=[{string.Join(", ", names)}] → resolved=[{string.Join(", ", result.Select(r => r.Item1))}]");
        return result;
    }

    /// <summary>
    /// Extracts IPermanentErrorReporter references aligned to the provider list index.
    /// </summary>
    static IReadOnlyList<IPermanentErrorReporter> Reporters<TInstance>(IReadOnlyList<(string Name, TInstance Instance)> providers)
        => providers.Select(p => p.Instance as IPermanentErrorReporter).ToList();

    /// <summary>
    /// Core fallback engine.  Iterates through the provider list in order,
    /// tracking health and timing each attempt.  If all providers are
    /// cooling down, tries the least-recently-failed one.
    ///
    /// <paramref name="providers"/> is a list of (name, attempt-factory) pairs.
    /// This lets the same engine drive image, video, and music fallback.
    /// </summary>
    static async Task<T> RunWithFallback<T>(
        IReadOnlyList<(string Name, Func<CancellationToken, Task<T>> TryAsync)> providers,
        Func<T, bool> isValid,
        string category,
        ProviderHealth health,
        IReadOnlyList<IPermanentErrorReporter> reporters = null)
    {
        // Drops the winner name. Only FallbackLLM needs it, to lock onto the provider that
        // answered.
        var (result, _) = await RunWithFallbackLock(providers, isValid, category, health, reporters);
        return result;
    }

    /// <summary>
    /// Returns (result, winner) for the first provider whose result passes isValid, or (default,
    /// null) when all fail. Provider exceptions and timeouts are absorbed into health and the logs.
    /// Only app-lifetime cancellation escapes as an exception.
    /// </summary>
    static async Task<(T Result, string Winner)> RunWithFallbackLock<T>(
        IReadOnlyList<(string Name, Func<CancellationToken, Task<T>> TryAsync)> providers,
        Func<T, bool> isValid,
        string category,
        ProviderHealth health,
        IReadOnlyList<IPermanentErrorReporter> reporters = null)
    {
        // An empty chain returns at once and touches neither health, the query tracker nor any
        // log.
        if (providers.Count == 0) return (default, null);

        // Set per-query log scope: all logs on this thread carry this category
        if (PelnoRo.Models.SwitchboardConfig.TryParseCategory(category, out var cat))
            AIDebugLogger.CategoryScope(cat);

        // Providers are sorted into three buckets: available and under cap go into order, cooling
        // down into cooled, and available but at max concurrency into overCap. Configured order is
        // kept within each bucket.
        var order = new List<int>();
        var cooled = new List<int>();
        var overCap = new List<int>();
        for (int i = 0; i < providers.Count; i++)
        {
            var name = providers[i].Name;
            if (!health.IsAvailable(name))
                cooled.Add(i);
            else
            {
                // The cap is consulted only when a global active-count resolver is installed. A
                // missing config, a missing switchboard or a cap of 0 means the provider is
                // unlimited.
                var cap = SwitchboardQueryTracker.GlobalActiveCountResolver != null
                    ? (Obj?.Config?.GetMaxConcurrent(name) ?? 0) : 0;
                // Example: with a cap of 2, a resolver reporting 2 active queries moves the
                // provider to overCap; a count of 1 keeps it in order.
                if (cap > 0 && SwitchboardQueryTracker.GlobalActiveCountResolver(name) >= cap)
                {
                    AIDebugLogger.Log($"[Switchboard] {category}: '{name}' at capacity ({SwitchboardQueryTracker.GlobalActiveCountResolver(name)}/{cap}) — skipping to next model", AILogType.General);
                    overCap.Add(i);
                }
                else order.Add(i);
            }
        }

        // No under-cap provider available — run the chain over the over-cap
        // providers rather than falling through to the least-recently-failed below.
        if (order.Count == 0 && overCap.Count > 0)
        {
            // Busy providers are preferred over cooling-down ones; cooled providers never join
            // order here. Example: with [A cooling down, B at cap], order becomes [B].
            order.AddRange(overCap);
            overCap.Clear();
            AIDebugLogger.Log($"[Switchboard] {category}: all under-cap providers busy → proceeding over cap on '{providers[order[0]].Name}'", AILogType.General);
        }

        if (order.Count == 0)
        {
            // Reached only when every provider is cooling down. It picks the first provider that
            // never failed, otherwise the one with the oldest LastFailure, and only that single
            // provider is tried.
            var emergency = health.GetLeastRecentlyFailed(providers.Select(p => p.Name));
            // Maps the chosen name back to its index. With duplicate names the first matching
            // index is used.
            var emergencyIdx = providers.Select((p, i) => (p.Name, i)).First(x => x.Name == emergency).i;
            order.Add(emergencyIdx);
            AIDebugLogger.Log($"[Switchboard] {category}: All providers in cooldown, trying least-recently-failed '{emergency}'", AILogType.General);
        }

        if (cooled.Count > 0 && SwitchboardVerboseLogs)
            Logger.Log($"<color=#ADD8E6>[Switchboard]</color> {category}: <color=#e96>Skipping cooled-down providers: {string.Join(", ", cooled.Select(i => providers[i].Name))}</color>");

        // These two lists reach the usage record and the error-log recovery marks only when a
        // later provider wins.
        var failedProviderNames = new List<string>();
        var attempts = new List<(string Name, float ElapsedMs, bool TimedOut, string Error)>();
        // Shared across both attempts, so the reason stored for a failed provider is the one from
        // its last attempt.
        string lastAttemptError = null;

        if (SwitchboardVerboseLogs)
            Logger.Log($"<color=#ADD8E6>[Switchboard]</color> {category}: <b>Starting fallback chain</b> [{string.Join(" → ", order.Select(i => providers[i].Name))}]");

        foreach (var idx in order)
        {
            // Checked before each provider. App shutdown throws out of the whole chain instead of
            // returning default.
            AppLifetimeToken.ThrowIfCancellationRequested();
            var (name, tryAsync) = providers[idx];
            Stopwatch sw = default;

            // Test force-fail: inject fake failure for testing fallback chains
            if (SwitchboardQueryTracker.ShouldForceFail(name))
            {
                AIDebugLogger.Log($"[Switchboard] {category}/{name}: force-failed (test mode)", AILogType.General);
                // A forced failure counts as a hard failure in health, so three forced calls put
                // the provider into cooldown. No query is begun, so the finally block below does
                // not run for it.
                health.RecordFailure(name);
                failedProviderNames.Add(name);
                attempts.Add((name, 0, false, "force-failed (test mode)"));
                continue;
            }

            // The overall stopwatch spans every attempt on this provider, while sw restarts for
            // each attempt.
            var overallSw = Stopwatch.StartNew();
            // Paired with EndQuery in the finally block, so the tracker's active count, which
            // feeds the cap check, drops on every exit: success, exhaustion, timeout or rethrown
            // cancellation.
            var queryId = SwitchboardQueryTracker.BeginQuery(category, name);
            try
            {
                var timeout = Obj?.Config?.GetTimeout(name, category);
                // Example: TimeoutMinutes 2.5 gives 150 000 ms, and no configured timeout gives
                // 300 000 ms (5 minutes). The int cast discards any fractional millisecond.
                int timeoutMs = timeout != null ? (int)(timeout.TimeoutMinutes * 60_000) : 300_000;

                bool timedOut = false;
                // One token source per provider, not per attempt. Its timer starts before the
                // first attempt, so a retry only gets what is left. Example: with a 5-minute
                // budget and a first attempt that fails after 4 minutes, the retry has about 1
                // minute.
                using var timeoutCts = new CancellationTokenSource(timeoutMs);

                try
                {
                    for (int attempt = 0; attempt <= RetriesPerProvider; attempt++)
                    {
                        sw = Stopwatch.StartNew();
                        try
                        {
                            T result;
                            var ct = timeoutCts?.Token ?? CancellationToken.None;
                            // The provider receives the timeout token, and the await is also tied
                            // to that token. A timeout then surfaces as a cancellation caught by
                            // the timeout filter below.
                            var task = tryAsync(ct);
                            if (timeoutCts != null)
                            {
                                result = await task.AttachExternalCancellation(timeoutCts.Token);
                            }
                            else 
                            {
                                result = await task;
                            }

                            sw.Stop();
                            overallSw.Stop();
                            // The wrapper supplies the validity rule: a non-empty list for images,
                            // a non-empty byte array for video, non-null audio for music and sound
                            // effects, a Success flag for meshes, rigs and splats, and a non-null
                            // result for LLMs.
                            if (isValid(result))
                            {
                                SwitchboardQueryTracker.RecordResult(category, name, true, (float)sw.Elapsed.TotalMilliseconds);
                                // Success clears consecutive failures but only decrements the
                                // timeout count by one.
                                health.RecordSuccess(name);

                                // Compared with the first entry of the run order, so winning after
                                // skipped cooled providers still counts as primary.
                                var wasFallback = idx != order[0];
                                if (wasFallback)
                                {
                                    AIDebugLogger.Log($"[Switchboard] {category}/{name}: OK (fallback, {sw.Elapsed.TotalSeconds:F1}s)", AILogType.General);
                                    // Marks each earlier failure as recovered, using the same
                                    // "category: name" key under which it was logged.
                                    foreach (var failedName in failedProviderNames)
                                        GenerationErrorLog.MarkRecovered($"{category}: {failedName}");
                                }

                                lock (usageLog)
                                {
                                    usageLog.Add(new ProviderUsageRecord
                                    {
                                        Category = category,
                                        Provider = name,
                                        WasFallback = wasFallback,
                                        PrimaryProvider = providers[order[0]].Name,
                                        FailedProviders = wasFallback ? new(failedProviderNames) : null,
                                        FailedAttempts = wasFallback ? new(attempts) : null,
                                        WinningElapsedMs = (float)overallSw.Elapsed.TotalMilliseconds,
                                    });
                                }
                                SwitchboardQueryTracker.TryFlushToBackend();
                                return (result, name);
                            }
                            else
                            {
                                SwitchboardQueryTracker.RecordResult(category, name, false, (float)sw.Elapsed.TotalMilliseconds);
                                // A ModelGenerationResult carrying an error message supplies its
                                // own reason. Any other invalid result, such as an empty list, is
                                // logged generically.
                                var reason = result is AILib.ModelGenerationResult mgr && !string.IsNullOrEmpty(mgr.ErrorMessage)
                                    ? mgr.ErrorMessage
                                    : "returned invalid result";
                                lastAttemptError = reason;
                                AIDebugLogger.Log($"[Switchboard] {category}/{name}: FAILED attempt {attempt + 1}/{RetriesPerProvider + 1} ({sw.Elapsed.TotalSeconds:F1}s) — {reason}", AILogType.General);
                                GenerationErrorLog.Log("Assets", $"{category}: {name}", "InvalidResult", $"{category}/{name} attempt {attempt + 1}/{RetriesPerProvider + 1} ({sw.Elapsed.TotalSeconds:F1}s): {reason}", attempt + 1, recovered: false);

                                // The reporter list is index-aligned with providers, so idx picks
                                // this provider's reporter. A permanent rejection skips the second
                                // attempt. When no reporter list is passed, invalid results are
                                // always retried.
                                var permError = reporters?[idx]?.LastPermanentError;
                                if (permError != null)
                                {
                                    AIDebugLogger.Log($"[Switchboard] {category}/{name}: permanent rejection — not retrying, failing over ({TextUtils.Truncate(permError, 160)})", AILogType.General);
                                    break;
                                }
                            }
                        }
                        catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested)
                        {
                            // App-wide cancellation is rethrown first, so shutdown is never
                            // counted as a provider timeout or failure.
                            throw;
                        }
                        catch (OperationCanceledException) when (timeoutCts != null && timeoutCts.IsCancellationRequested)
                        {
                            // Handles cancellation once the per-provider token has fired. The
                            // break skips the retry, and timedOut sends the provider through
                            // timeout bookkeeping rather than the failure path.
                            sw.Stop();
                            overallSw.Stop();
                            timedOut = true;
                            // Example: a configured 2.5-minute timeout gives "timed out after
                            // 2.5min". With no configuration the minutes print empty even though 5
                            // minutes applied.
                            lastAttemptError = $"timed out after {timeout?.TimeoutMinutes}min";
                            SwitchboardQueryTracker.RecordResult(category, name, false, (float)sw.Elapsed.TotalMilliseconds);
                            AIDebugLogger.Log($"[Switchboard] {category}/{name}: TIMED OUT after {timeout?.TimeoutMinutes}min ({overallSw.Elapsed.TotalSeconds:F1}s)", AILogType.General);
                            GenerationErrorLog.Log("Assets", $"{category}: {name}", "Timeout", $"{category}/{name} timed out after {timeout?.TimeoutMinutes}min ({overallSw.Elapsed.TotalSeconds:F1}s)", 1, recovered: false);
                            break; // No retry on timeout — treat as full provider failure
                        }
                        catch (Exception ex)
                        {
                            // Any other exception falls through to the next loop iteration, so it
                            // is retried once. The overall stopwatch keeps running until the
                            // failure bookkeeping below.
                            sw.Stop();
                            lastAttemptError = $"{ex.GetType().Name}: {ex.Message}";
                            SwitchboardQueryTracker.RecordResult(category, name, false, (float)sw.Elapsed.TotalMilliseconds);
                            AIDebugLogger.Log($"[Switchboard] {category}/{name}: FAILED attempt {attempt + 1}/{RetriesPerProvider + 1} ({sw.Elapsed.TotalSeconds:F1}s) — {ex.GetType().Name}: {ex.Message}", AILogType.General);
                            GenerationErrorLog.Log("Assets", $"{category}: {name}", ex.GetType().Name, $"{category}/{name} attempt {attempt + 1}/{RetriesPerProvider + 1} ({sw.Elapsed.TotalSeconds:F1}s): {ex.GetType().Name}: {ex.Message}", attempt + 1, recovered: false);
                        }
                    }
                }
                catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (OperationCanceledException) when (timeoutCts != null && timeoutCts.IsCancellationRequested)
                {
                    // Same timeout handling for a cancellation that escapes the inner try, except
                    // that no tracker result is recorded for it.
                    overallSw.Stop();
                    timedOut = true;
                    lastAttemptError = $"timed out after {timeout?.TimeoutMinutes}min";
                    AIDebugLogger.Log($"[Switchboard] {category}/{name}: TIMED OUT after {timeout?.TimeoutMinutes}min ({overallSw.Elapsed.TotalSeconds:F1}s)", AILogType.General);
                    GenerationErrorLog.Log("Assets", $"{category}: {name}", "Timeout", $"{category}/{name} timed out after {timeout?.TimeoutMinutes}min ({overallSw.Elapsed.TotalSeconds:F1}s)", 1, recovered: false);
                }

                // Timeouts go through RecordTimeout instead of RecordFailure, so two of them trip
                // cooldown. The continue skips the generic failure bookkeeping and the exhausted
                // log below; the finally block still ends the query.
                if (timedOut)
                {
                    overallSw.Stop();
                    await TaskExtensions.SwitchToMainThread();

                    bool wasAppSwitch = false;

                    // Shares LastFailure with hard failures, so a timeout also moves this
                    // provider's place in any least-recently-failed choice.
                    health.RecordTimeout(name);
                    failedProviderNames.Add(name);
                    attempts.Add((name, (float)overallSw.Elapsed.TotalMilliseconds, true, wasAppSwitch ? "timed out during app-switch" : lastAttemptError));

                    // Only permanent-demote for genuine silence. If the timeout may have
                    // fired while the user was on another screen, the provider never got
                    // the Hz it was promised — it shouldn't lose its place in the order.
                    if (!wasAppSwitch) ReportDemotionAsync(category, name).Forget();

                    // Track demotion for post-task review
                    var myIdx = order.IndexOf(idx);
                    // Example: with order [0, 2, 3] and provider 2 timing out, myIdx is 1, so
                    // replacedBy is the name of provider 3.
                    var replacedBy = myIdx + 1 < order.Count ? providers[order[myIdx + 1]].Name : null;
                    lock (demotionLog)
                    {
                        demotionLog.Add(new DemotionEvent
                        {
                            Timestamp = DateTime.Now,
                            Category = category,
                            Provider = name,
                            TimeoutMinutes = timeout?.TimeoutMinutes ?? 5f,
                            ActualElapsedSeconds = (float)overallSw.Elapsed.TotalSeconds,
                            ReplacedBy = replacedBy,
                            WasAppSwitch = wasAppSwitch,
                        });
                    }

                    if (wasAppSwitch)
                        AIDebugLogger.Log($"[Switchboard] {category}: '{name}' timed out during APP-SWITCH → {(replacedBy != null ? $"falling back to '{replacedBy}'" : "no fallback")} (not demoting)", AILogType.General);
                    else if(replacedBy != null) AIDebugLogger.Log($"[Switchboard] {category}: '{name}' timed out → falling back to '{replacedBy}'", AILogType.General);

                    // Moves on to the next provider without counting the timeout as a hard failure
                    // as well.
                    continue;
                }

                // Exception path: stop the stopwatch before recording the failure
                // and the fallback log below, which reads overallSw.Elapsed.
                overallSw.Stop();
                // Reached after both attempts were invalid or threw, or after a permanent-error
                // break. Each exhausted provider adds one failure, not one per attempt. Example:
                // three calls in which provider A exhausts both attempts put A into cooldown on
                // the third.
                health.RecordFailure(name);
                failedProviderNames.Add(name);
                attempts.Add((name, (float)overallSw.Elapsed.TotalMilliseconds, false, lastAttemptError));
            }
            finally
            {
                // Runs on the success return and on rethrown cancellation as well, keeping the
                // tracker's active counts accurate.
                SwitchboardQueryTracker.EndQuery(category, name, queryId);
            }

            // Reached only after the failure path above, never after a timeout's continue. The log
            // names the next provider only when one remains.
            var myIndex = order.IndexOf(idx);
            if (myIndex + 1 < order.Count)
                AIDebugLogger.Log($"[Switchboard] {category}: '{name}' exhausted after {RetriesPerProvider + 1} attempts ({overallSw.Elapsed.TotalSeconds:F1}s) → falling back to '{providers[order[myIndex + 1]].Name}'", AILogType.General);
        }

        // Every provider in the run order failed. The default value is null for reference results,
        // a tuple with null audio for music and sound effects, and false for the LLM bool chains.
        SwitchboardQueryTracker.TryFlushToBackend();
        AIDebugLogger.Log($"[Switchboard] {category}: all {order.Count} provider(s) failed — returning empty", AILogType.General);
        return (default, null);
    }

    /// <summary>
    /// Started without awaiting from the timeout branch. Exceptions from the hook propagate out of
    /// this task, while backend errors are caught and logged.
    /// </summary>
    static async Task ReportDemotionAsync(string category, string provider)
    {
        // A set hook replaces the backend post entirely, so nothing reaches the server unless the
        // hook sends it.
        if (OnDemotionReported != null)
        {
            await OnDemotionReported(category, provider);
            return;
        }

        try
        {
            // Sends the category and provider names as the request body. A null result is logged
            // as rejected or failed, with no further action.
            var result = await BackendUtils.PostAsync<object>("switchboard/demote",
                new { category, provider });
            if (SwitchboardVerboseLogs)
                Logger.Log($"<color=#ADD8E6>[Switchboard]</color> Demotion reported: {category}/{provider} → {(result != null ? "accepted" : "rejected/failed")}");
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"[Switchboard] Failed to report demotion: {ex.Message}");
        }
    }

    static string ResolveMediaType(string label)
    {
        // The label must match a MediaCategory name exactly. Otherwise the wrapper's media type is
        // null and providers receive only what the caller passes.
        if (!Enum.TryParse<MediaCategory>(label, out var cat)) return null;
        return SwitchboardConfig.DefaultMediaType(cat);
    }

    /// <summary>
    /// Simulates fallback for a category without generating real content.
    /// Returns the name of first available provider (simulated success)
    /// or skips cooling down providers.
    /// </summary>
    public (string WinningProvider, string SimulationLog) SimulateSelection(MediaCategory category)
    {
        // Mirrors the engine's choice without calling any provider, but ignores concurrency caps
        // and unresolved names. Example: with [A force-failed, B cooling down, C, D], the winner
        // is C and D is listed as a fallback.
        var providers = Config.GetProviders(category, SwitchboardConfigExtensions.ActiveQualityLevel);
        var log = new List<string>();
        string winner = null;

        foreach (var p in providers)
        {
            if (SwitchboardQueryTracker.ShouldForceFail(p))
            {
                log.Add($"  <color=#e66>✗ {p} (force-failed)</color>");
                continue;
            }

            if (!health.IsAvailable(p))
            {
                log.Add($"  <color=#e96>✗ {p} (cooldown)</color>");
                continue;
            }

            if (winner == null)
            {
                winner = p;
                log.Add($"  <color=#6e6>→ {p} ✓</color>");
            }
            else
            {
                log.Add($"  <color=#888>  {p} (fallback)</color>");
            }
        }

        // When every provider was skipped, the emergency pick may be a force-failed provider that
        // the engine would then force-fail again.
        if (winner == null && providers.Count > 0)
        {
            winner = health.GetLeastRecentlyFailed(providers);
            log.Add($"  <color=#e96>→ {winner} (emergency)</color>");
        }

        // An empty list leaves the winner null; the log states that no providers are configured.
        if (providers.Count == 0)
        {
            log.Add("  <color=#e66>No providers configured!</color>");
        }

        return (winner, string.Join("\n", log));
    }

    /// <summary>
    /// Maps only providers whose settings are non-empty. An absent name makes the wrappers pass the
    /// caller's outputData unchanged or pass null settings.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> ProviderSettingsFor(
        SwitchboardConfig config, MediaCategory cat, GenerationQuality level)
    {
        var map = new Dictionary<string, Dictionary<string, string>>();
        foreach (var name in config.GetProviders(cat, level))
        {
            var s = config.GetProviderSettings(cat, name);
            // A non-empty settings dictionary is stored as returned and handed to the providers as
            // is.
            if (s.Count > 0) map[name] = s;
        }
        return map;
    }

    // ─── Provider Health / Circuit Breaker ─────────────────────────────────────────

    /// <summary>
    /// Tracks consecutive failures per provider and puts repeat offenders into a
    /// 5-minute cooldown.  The failure count resets if the provider succeeds.
    /// Providers with no recorded failures are always available.
    /// </summary>
    class ProviderHealth
    {
        // ── Cooldown tuning ───────────────────────────────────────────────────
        const int FailuresBeforeCooldown = 3;    // consecutive hard failures before cooldown
        const int TimeoutsBeforeCooldown = 2;   // timeouts accumulate faster to catch dead providers
        static readonly TimeSpan CooldownDuration = TimeSpan.FromMinutes(5);
        // ─────────────────────────────────────────────────────────────────────

        // Providers that must never be excluded from the fallback chain, regardless
        // of failure count. AssetLibrary is a local-disk search service, not an AI
        // generator — tripping its cooldown would leave a category's chain empty
        // and silent even though the provider never had a chance to serve anything.
        static bool IsExemptFromCooldown(string name) => name.StartsWith("AssetLibrary", StringComparison.Ordinal);

        /// <summary>
        /// Per-provider counters, created on the first failure or timeout and never removed.
        /// </summary>
        class ProviderState
        {
            /// <summary>
            /// Cleared to zero by any success, so failures must be consecutive to trip cooldown.
            /// </summary>
            public int ConsecutiveFailures;
            /// <summary>
            /// A success only lowers this by one. Example: three timeouts followed by one success
            /// leave 2, which still trips cooldown.
            /// </summary>
            public int RecentTimeouts;
            /// <summary>
            /// Shared by failures and timeouts, so cooldown runs from whichever happened last.
            /// </summary>
            public DateTime LastFailure;
        }

        /// <summary>
        /// The dictionary is guarded by locking on itself. One instance is shared by every wrapper
        /// built from this switchboard, across all categories and tiers.
        /// </summary>
        readonly Dictionary<string, ProviderState> states = new();

        // Trips on either 3 hard failures OR 2 timeouts — timeouts count double
        // severity since a dead/overloaded API burns minutes not milliseconds.
        static bool IsTripped(ProviderState state) =>
            state.ConsecutiveFailures >= FailuresBeforeCooldown ||
            state.RecentTimeouts >= TimeoutsBeforeCooldown;

        /// <summary>
        /// Example: a third failure at 10:00 UTC blocks the provider until 10:05. After that it is
        /// available again but still tripped, so the next failure refreshes LastFailure and blocks
        /// it for another 5 minutes. The counts only fall on success.
        /// </summary>
        public bool IsAvailable(string name)
        {
            if (IsExemptFromCooldown(name)) return true;
            lock (states)
            {
            if (!states.TryGetValue(name, out var state)) return true;
            // Below both thresholds a provider stays available even right after a failure.
            if (!IsTripped(state)) return true;
            // Cooldown has passed — give the provider another chance
            return (DateTime.UtcNow - state.LastFailure) > CooldownDuration;
            }
        }

        public void RecordFailure(string name)
        {
            if (IsExemptFromCooldown(name)) return;
            lock (states)
            {
            var state = GetOrCreate(name);
            // Counted once per exhausted provider or forced failure, not once per attempt.
            state.ConsecutiveFailures++;
            state.LastFailure = DateTime.UtcNow;
            // Logs only when the count reaches the threshold exactly, so further failures during
            // cooldown do not repeat the warning.
            if (state.ConsecutiveFailures == FailuresBeforeCooldown)
                Logger.LogWarning($"[Switchboard] <b><color=#e96>'{name}' entering {CooldownDuration.TotalMinutes}min cooldown</color></b> after {FailuresBeforeCooldown} consecutive failures — will be skipped until {DateTime.UtcNow.Add(CooldownDuration):HH:mm:ss} UTC");
            }
        }

        public void RecordTimeout(string name)
        {
            if (IsExemptFromCooldown(name)) return;
            lock (states)
            {
            var state = GetOrCreate(name);
            // Incremented once per timed-out provider call, since the attempt loop breaks on the
            // first timeout.
            state.RecentTimeouts++;
            state.LastFailure = DateTime.UtcNow;
            if (state.RecentTimeouts == TimeoutsBeforeCooldown)
                Logger.LogWarning($"[Switchboard] <b><color=#e96>'{name}' entering {CooldownDuration.TotalMinutes}min cooldown</color></b> after {TimeoutsBeforeCooldown} timeouts — will be skipped until {DateTime.UtcNow.Add(CooldownDuration):HH:mm:ss} UTC");
            }
        }

        /// <summary>
        /// A provider with no stored state, including every exempt name, records nothing on
        /// success.
        /// </summary>
        public void RecordSuccess(string name)
        {
            lock (states)
            {
            if (!states.TryGetValue(name, out var state)) return;
            if (IsTripped(state) && SwitchboardVerboseLogs)
                Logger.Log($"<color=#ADD8E6>[Switchboard]</color> <b><color=#6e6>'{name}' recovered</color></b> — failure count cleared after successful call");
            state.ConsecutiveFailures = 0;
            // Example: RecentTimeouts 2 becomes 1 and ConsecutiveFailures 0, which clears the
            // trip.
            state.RecentTimeouts = Math.Max(0, state.RecentTimeouts - 1);
            }
        }

        /// <summary>
        /// Callers must already hold the lock on states, since this reads and writes the
        /// dictionary.
        /// </summary>
        ProviderState GetOrCreate(string name)
        {
            if (!states.TryGetValue(name, out var s)) { s = new ProviderState(); states[name] = s; }
            return s;
        }

        /// <summary>Return the provider name that failed least recently (used in emergency fallback).</summary>
        public string GetLeastRecentlyFailed(IEnumerable<string> names)
        {
            // The first name in input order with no stored state wins immediately, and exempt
            // names never get state. Otherwise the earliest LastFailure wins. An empty sequence
            // reaches First, which throws.
            string best = null;
            DateTime bestTime = DateTime.MaxValue;
            lock (states)
            {
            foreach (var n in names)
            {
                // Returns from inside the lock, so with names that never failed the result depends
                // on input order, not time.
                if (!states.TryGetValue(n, out var s)) return n; // never failed
                if (s.LastFailure < bestTime) { bestTime = s.LastFailure; best = n; }
            }
            // Reached with best still null only when names is empty, since every stored
            // LastFailure is earlier than DateTime.MaxValue.
            return best ?? names.First();
            }
        }
    }

    // ─── Fallback wrappers ────────────────────────────────────────────────────

    sealed class MultiDisposable : IDisposable
    {
        private readonly List<IDisposable> items;
        public MultiDisposable(List<IDisposable> items) => this.items = items;
        /// <summary>
        /// Disposes each registration in list order and skips null entries.
        /// </summary>
        public void Dispose() { foreach (var d in items) d?.Dispose(); }
    }

    // Each wrapper implements the same interface as the providers it wraps so it
    // can be dropped into any spot that previously held a single provider instance.
    // The interface methods delegate to RunWithFallback, passing a lambda for
    // each provider in the chain.

    class FallbackImageGenerator : IImageGenerator
    {
        readonly IReadOnlyList<(string N, IImageGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;
        readonly IReadOnlyDictionary<string, Dictionary<string, string>> settingsByProvider;

        /// <summary>
        /// Reports only the first configured provider's limit, even when a fallback provider ends
        /// up serving the call; 0 with no providers.
        /// </summary>
        public int MaxInputImages => providers.Count > 0 ? providers[0].P.MaxInputImages : 0;

        public FallbackImageGenerator(
            IReadOnlyList<(string, IImageGenerator)> providers,
            ProviderHealth health, string label,
            IReadOnlyDictionary<string, Dictionary<string, string>> settingsByProvider = null)
        {
            this.providers = providers; this.health = health; this.label = label;
            this.settingsByProvider = settingsByProvider;
            mediaType = ResolveMediaType(label);
        }

        /// <summary>
        /// Example: if provider A has settings and B has none, A receives outputData, or
        /// OutputData.Default when outputData is null, carrying A's settings. B receives the
        /// caller's outputData unchanged, possibly null.
        /// </summary>
        OutputData? WithSettings(OutputData? outputData, string providerName)
        {
            if (settingsByProvider == null ||
                !settingsByProvider.TryGetValue(providerName, out var s) || s.Count == 0)
                return outputData;
            var d = outputData ?? OutputData.Default;
            d.ProviderSettings = s;
            return d;
        }

        public Task<List<GeneratedImage>> GenerateImages(
            List<ImageData> inputImages, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false,
            OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            // The chain is rebuilt on every call, with lambdas that capture the call's arguments.
            // A caller-supplied mediaType overrides the one resolved from the label.
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<List<GeneratedImage>>>)(ct =>
                    p.P.GenerateImages(inputImages, rootFolder, foldername,
                        maxInputResolution, forceGenerate, WithSettings(outputData, p.N), ignoreSimilarCache, prompt, assetName, assetPath, mediaType ?? this.mediaType, logType))))
                .ToList();
            // A null or empty list counts as a failure, which triggers the retry and then
            // fallback.
            return RunWithFallback(chain,
                r => r != null && r.Count > 0, label, health, Reporters(providers));
        }

        public Task<List<GeneratedImage>> GenerateImagesWithPrompts(
            List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
            int maxInputResolution = 512, bool forceGenerate = false,
            OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null, string assetName = null, string assetPath = null, string mediaType = null, AILogType logType = AILogType.General)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<List<GeneratedImage>>>)(ct =>
                    p.P.GenerateImagesWithPrompts(imagesWithPrompts, rootFolder, foldername,
                        maxInputResolution, forceGenerate, WithSettings(outputData, p.N), ignoreSimilarCache, prompt, assetName, assetPath, mediaType ?? this.mediaType, logType))))
                .ToList();
            return RunWithFallback(chain,
                r => r != null && r.Count > 0, label, health, Reporters(providers));
        }
    }

    class FallbackVideoGenerator : IVideoGenerator
    {
        readonly IReadOnlyList<(string N, IVideoGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;

        public FallbackVideoGenerator(IReadOnlyList<(string, IVideoGenerator)> providers,
            ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; mediaType = ResolveMediaType(label); }

        public Task<byte[]> GenerateVideo(ImageData image,
            string prompt = null, string assetPath = null, string mediaType = null)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<byte[]>>)(ct =>
                    p.P.GenerateVideo(image, prompt, assetPath, mediaType ?? this.mediaType))))
                .ToList();
            // An empty byte array counts as a failure, as does null.
            return RunWithFallback(chain, r => r != null && r.Length > 0, label, health, Reporters(providers));
        }

        public Task<byte[]> GenerateVideoAdvanced(ImageData firstFrame, ImageData lastFrame, VideoGenerationOptions options, string mediaType = null)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<byte[]>>)(ct =>
                    p.P.GenerateVideoAdvanced(firstFrame, lastFrame, options, mediaType ?? this.mediaType))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Length > 0, label, health, Reporters(providers));
        }
    }

    class FallbackMusicGenerator : IMusicGenerator
    {
        readonly IReadOnlyList<(string N, IMusicGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;

        public FallbackMusicGenerator(IReadOnlyList<(string, IMusicGenerator)> providers,
            ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; mediaType = ResolveMediaType(label); }

        public Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(
            bool forceInstrumental = true, string lyrics = null,
            string prompt = null, string assetPath = null, double? duration = null, string mediaType = null)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<(AudioData, byte[])>>)(ct =>
                    p.P.SynthesizeMusic(forceInstrumental, lyrics, prompt, assetPath, duration, mediaType ?? this.mediaType))))
                .ToList();
            // Only the AudioData part is checked; raw bytes may be null on a valid result.
            return RunWithFallback(chain, r => r.Item1 != null, label, health, Reporters(providers));
        }
    }

    class FallbackSfxGenerator : ISfxGenerator
    {
        readonly IReadOnlyList<(string N, ISfxGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;

        public FallbackSfxGenerator(IReadOnlyList<(string, ISfxGenerator)> providers,
            ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; mediaType = ResolveMediaType(label); }

        public Task<(AudioData audioData, byte[] rawData)> GenerateSoundEffect(
            string prompt = null, double? duration = null, string assetPath = null, string mediaType = null)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<(AudioData, byte[])>>)(ct =>
                    p.P.GenerateSoundEffect(prompt, duration, assetPath, mediaType ?? this.mediaType))))
                .ToList();
            return RunWithFallback(chain, r => r.Item1 != null, label, health, Reporters(providers));
        }
    }

    class FallbackSplatGenerator : ISplatGenerator
    {
        readonly IReadOnlyList<(string N, ISplatGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;

        public FallbackSplatGenerator(IReadOnlyList<(string, ISplatGenerator)> providers,
            ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; mediaType = ResolveMediaType(label); }

        public Task<SplatResult> GenerateSplat(string description, IReadOnlyList<string> keywords = null, string mediaType = null)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<SplatResult>>)(ct =>
                    p.P.GenerateSplat(description, keywords, mediaType ?? this.mediaType))))
                .ToList();
            return RunWithFallback(chain, r => r.Success, label, health, Reporters(providers));
        }
    }

    class FallbackMeshGenerator : IMeshGenerator
    {
        readonly IReadOnlyList<(string N, IMeshGenerator P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;
        readonly IReadOnlyDictionary<string, Dictionary<string, string>> settingsByProvider;

        /// <summary>
        /// Both flags reflect only the first configured provider. With no providers,
        /// RequiresInputImage is false and RequiresCleaning is true.
        /// </summary>
        public bool RequiresInputImage => providers.Count > 0 && providers[0].P.RequiresInputImage;
        /// <summary>
        /// A fallback provider with different cleaning needs is not reflected here.
        /// </summary>
        public bool RequiresCleaning => providers.Count == 0 || providers[0].P.RequiresCleaning;

        public FallbackMeshGenerator(IReadOnlyList<(string, IMeshGenerator)> providers,
            ProviderHealth health, string label,
            IReadOnlyDictionary<string, Dictionary<string, string>> settingsByProvider = null)
        { this.providers = providers; this.health = health; this.label = label;
          this.settingsByProvider = settingsByProvider; mediaType = ResolveMediaType(label); }

        IReadOnlyDictionary<string, string> SettingsFor(string providerName) =>
            settingsByProvider != null && settingsByProvider.TryGetValue(providerName, out var s) && s.Count > 0 ? s : null;

        public Task<ModelGenerationResult> ImagesToGameObject(
            IReadOnlyList<ImageData> images,
            Action<float, string> progressCallback,
            GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default)
        {
            // Each provider receives its configured settings instead of the caller's
            // providerSettings argument. The token each provider sees is the per-provider timeout
            // token from the chain, not the caller's ct.
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.ImagesToGameObject(images, progressCallback, flags, category, assetName,
                        assetPath, description, assetType, keywords, mediaType ?? this.mediaType, keywordWeights, identityKeywords, SettingsFor(p.N), ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health, Reporters(providers));
        }

        public Task<ModelGenerationResult> TextToGameObject(
            string prompt, string category, string name,
            Action<float, string> progressCallback, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.TextToGameObject(prompt, category, name, progressCallback, flags, mediaType ?? this.mediaType, ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health, Reporters(providers));
        }

        public Task<ModelGenerationResult> ImageToGameObject(
            ImageData image, Action<float, string> progressCallback, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.ImageToGameObject(image, progressCallback, flags, category, assetName,
                        assetPath, description, assetType, keywords, mediaType ?? this.mediaType, keywordWeights, identityKeywords, SettingsFor(p.N), ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health, Reporters(providers));
        }

        public Task<ModelGenerationResult> TextToCharacter(
            string prompt, string category, string name,
            Action<float, string> progressCallback, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.TextToCharacter(prompt, category, name, progressCallback, flags, mediaType ?? this.mediaType, ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health, Reporters(providers));
        }

        public Task<ModelGenerationResult> ImageToCharacter(
            ImageData image, Action<float, string> progressCallback, GenerationFlags flags,
            string category = null, string assetName = null, string assetPath = null,
            string description = null, string assetType = null,
            IEnumerable<string> keywords = null, string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.ImageToCharacter(image, progressCallback, flags, category, assetName,
                        assetPath, description, assetType, keywords, mediaType ?? this.mediaType, keywordWeights, identityKeywords, SettingsFor(p.N), ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health, Reporters(providers));
        }

        /// <summary>
        /// True if any provider reports the asset, whatever that provider's health or place in the
        /// chain.
        /// </summary>
        public bool AlreadyExists(string category, string name)
            => providers.Any(p => p.P.AlreadyExists(category, name));
    }

    class FallbackCharacterRigger : ICharacterRigger
    {
        readonly IReadOnlyList<(string N, ICharacterRigger P)> providers;
        readonly ProviderHealth health;
        readonly string label;
        readonly string mediaType;

        public FallbackCharacterRigger(IReadOnlyList<(string, ICharacterRigger)> providers,
            ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; mediaType = ResolveMediaType(label); }

        public Task<ModelGenerationResult> RigAndAnimate(
            string meshFilePath, Action<float, string> progress,
            string category = null, string assetName = null, string assetPath = null,
            string mediaType = null, string meshGenerationTaskId = null, string meshProviderName = null,
            CancellationToken ct = default)
        {
            var chain = providers
                .Select(p => (p.N, (Func<CancellationToken, Task<ModelGenerationResult>>)(ct =>
                    p.P.RigAndAnimate(meshFilePath, progress, category, assetName,
                        assetPath, mediaType ?? this.mediaType, meshGenerationTaskId, meshProviderName, ct))))
                .ToList();
            return RunWithFallback(chain, r => r != null && r.Success, label, health);
        }
    }

    // ─── FallbackLLM ──────────────────────────────────────────────────────────
    //
    // Falls back through providers if the primary fails.
    //
    // Once a provider succeeds the wrapper locks to it and talks only to that
    // provider. If the locked provider fails, the lock is released and the
    // fallback chain runs again. ResetLLMLocks() clears the locks.

    class FallbackLLM : ILLM
    {
        readonly IReadOnlyList<(string N, ILLM P)> providers;
        readonly ProviderHealth health;
        readonly string label;

        /// <summary>
        /// An index into providers. Only LockToWinner sets it; ResetLock and UnlockAfterFailure
        /// clear it.
        /// </summary>
        int  lockedIndex = -1;   // -1 = not yet locked to any provider

        ILLM Primary => LockedOrFirst;
        /// <summary>
        /// Health is ignored here: the locked provider, else the first configured one, else null.
        /// Model, IsConnected, IsDoingStuff, AICallMadeEvent and UpdateSession all read from it.
        /// </summary>
        ILLM LockedOrFirst => lockedIndex >= 0 ? providers[lockedIndex].P
                            : providers.Count > 0 ? providers[0].P : null;

        public FallbackLLM(IReadOnlyList<(string, ILLM)> providers, ProviderHealth health, string label)
        { this.providers = providers; this.health = health; this.label = label; }

        /// <summary>Clears the provider lock.</summary>
        public void ResetLock()
        {
            if (lockedIndex >= 0 && SwitchboardVerboseLogs)
                Logger.Log($"<color=#ADD8E6>[Switchboard]</color> {label}: Provider lock cleared (was '{providers[lockedIndex].N}')");
            lockedIndex = -1;
        }

        public string Model       => Primary?.Model        ?? "none";
        public bool IsConnected   => Primary?.IsConnected  ?? false;
        public bool IsDoingStuff  => Primary?.IsDoingStuff ?? false;
        public DreamEvent AICallMadeEvent => Primary?.AICallMadeEvent;

        public event Action<string, string, object[]> OnFunctionCalled
        {
            // The handler is attached to every provider, so it fires whichever provider ends up
            // answering.
            add    { foreach (var (_, p) in providers) p.OnFunctionCalled += value; }
            remove { foreach (var (_, p) in providers) p.OnFunctionCalled -= value; }
        }

        public IDisposable RegisterTool(Delegate function)
        {
            var members = new List<IDisposable>();
            foreach (var (_, p) in providers)
            {
                // Each provider registers the tool. Disposing the returned object disposes every
                // non-null registration together.
                var result = p.RegisterTool(function);
                if (result != null) members.Add(result);
            }
            return new MultiDisposable(members);
        }

        public void UnregisterTool(Delegate function)
        { foreach (var (_, p) in providers) p.UnregisterTool(function); }

        /// <summary>
        /// Example: with [A, B] and no lock, A fails twice and B succeeds, so the wrapper locks to
        /// B. Later calls go straight to B with no retry, no timeout and no health update. If B
        /// throws, it is marked failed, unlocked, every conversation is reset, and the full chain
        /// runs again from A.
        /// </summary>
        public async Task<T> Get<T>(string query, string logTitle, AILogType logType,
            ImageData[] images = null, int maxImageDimension = 1024, string instructions = null,
            string threadId = "Default", Func<T, Task<string>> validate = null, CancellationToken ct = default)
        {
            // Locked: talk to the locked provider; on failure unlock and fall back.
            if (lockedIndex >= 0)
            {
                try
                {
                    // The locked path passes the caller's ct, whereas the chain below gives each
                    // provider its timeout token instead.
                    return await providers[lockedIndex].P.Get<T>(query, logTitle, logType, images, maxImageDimension, instructions, threadId, validate, ct);
                }
                catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested) { throw; }
                catch (Exception ex) { UnlockAfterFailure(ex); }
            }

            // Fallback chain (ordering + cooldown + health tracking handled by RunWithFallbackLock).
            var (result, winner) = await RunWithFallbackLock(
                providers.Select(p => (p.N, (Func<CancellationToken, Task<T>>)(attemptCt =>
                    p.P.Get<T>(query, logTitle, logType, images, maxImageDimension, instructions, threadId, validate, attemptCt)))).ToList(),
                r => r != null, label, health);
            // A null winner (all providers failed) leaves the wrapper unlocked, so the next call
            // runs the whole chain again.
            LockToWinner(winner);
            return result;
        }

        public async Task<T> Get<T>(string query, string logTitle, AILogType logType,
            ImageWithPrompt[] imagesWithPrompts, int maxImageDimension = 1024, string instructions = null,
            string threadId = "Default", Func<T, Task<string>> validate = null, CancellationToken ct = default)
        {
            // Locked: talk to the locked provider; on failure unlock and fall back.
            if (lockedIndex >= 0)
            {
                try
                {
                    return await providers[lockedIndex].P.Get<T>(query, logTitle, logType, imagesWithPrompts, maxImageDimension, instructions, threadId, validate, ct);
                }
                catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested) { throw; }
                catch (Exception ex) { UnlockAfterFailure(ex); }
            }

            var (result, winner) = await RunWithFallbackLock(
                providers.Select(p => (p.N, (Func<CancellationToken, Task<T>>)(attemptCt =>
                    p.P.Get<T>(query, logTitle, logType, imagesWithPrompts, maxImageDimension, instructions, threadId, validate, attemptCt)))).ToList(),
                r => r != null, label, health);
            LockToWinner(winner);
            return result;
        }

        void UnlockAfterFailure(Exception ex)
        {
            // Only exceptions reach here. A null result from the locked provider is returned to
            // the caller and keeps the lock.
            if (lockedIndex < 0) return;
            var name = providers[lockedIndex].N;
            health.RecordFailure(name);
            Logger.LogWarning($"[Switchboard] {label}: Locked provider '{name}' failed ({ex.GetType().Name}: {ex.Message}) — unlocking for fallback");
            lockedIndex = -1;
            // Reset conversation threads on all providers — the locked provider now holds
            // the full prior conversation history and any fallback would inherit it.
            foreach (var (_, p) in providers) p.ResetConversation();
        }

        /// <summary>
        /// Matches the first provider with that name, so with duplicate names the earliest index is
        /// locked.
        /// </summary>
        void LockToWinner(string winnerName)
        {
            if (winnerName == null) return;
            for (int i = 0; i < providers.Count; i++)
            {
                // Names come from the same list the chain was built from, so a non-null winner
                // always finds its index.
                if (providers[i].N == winnerName)
                {
                    lockedIndex = i;
                    if (SwitchboardVerboseLogs)
                        Logger.Log($"<color=#ADD8E6>[Switchboard]</color> {label}: <b>Locked to '{winnerName}'</b> — will not fall back for the rest of this session");
                    return;
                }
            }
        }

        /// <summary>
        /// Wrapped as a Task&lt;bool&gt; that yields true once the call completes, so only
        /// exceptions and timeouts drive fallback. The winner then becomes the locked provider for
        /// later Get calls too.
        /// </summary>
        public async Task StoreContextOnly(string query, AILogType logType, ImageData[] images = null,
            int maxImageDimension = 1024, string logTitle = null, string threadId = "Default")
        {
            // Locked: talk to the locked provider; on failure unlock and fall back.
            if (lockedIndex >= 0)
            {
                try
                {
                    await providers[lockedIndex].P.StoreContextOnly(query, logType, images, maxImageDimension, logTitle, threadId);
                    return;
                }
                catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested) { throw; }
                catch (Exception ex) { UnlockAfterFailure(ex); }
            }

            var (_, winner) = await RunWithFallbackLock(
                providers.Select(p => (p.N, (Func<CancellationToken, Task<bool>>)(async attemptCt =>
                {
                    await p.P.StoreContextOnly(query, logType, images, maxImageDimension, logTitle, threadId);
                    // Returning true makes every completed call pass the validity rule; an empty
                    // chain yields default false and no lock.
                    return true;
                }))).ToList(),
                r => r, label, health);
            LockToWinner(winner);
        }

        /// <summary>
        /// Broadcast to every provider so that a later fallback or lock switch starts from the same
        /// thread state.
        /// </summary>
        public void ResetConversation(string threadId = null)
        { foreach (var (_, p) in providers) p.ResetConversation(threadId); }

        /// <summary>
        /// Forked on every provider, so a fallback provider has the new thread id available as
        /// well.
        /// </summary>
        public void ForkThread(string parentThreadId, string newThreadId)
        { foreach (var (_, p) in providers) p.ForkThread(parentThreadId, newThreadId); }

        /// <summary>
        /// Only the primary provider is updated; with no providers, a completed task is returned.
        /// </summary>
        public Task UpdateSession(string instructions = null, string[] modalities = null,
            string voice = null)
            => Primary?.UpdateSession(instructions, modalities, voice) ?? Task.CompletedTask;

        public async Task GetToolCallsOnly(ContextMode contextMode, string query,
            string logTitle, AILogType logType, ImageData[] images = null,
            int maxImageDimension = 1024, string instructions = null)
        {
            // Locked: talk to the locked provider; on failure unlock and fall back.
            if (lockedIndex >= 0)
            {
                try
                {
                    await providers[lockedIndex].P.GetToolCallsOnly(contextMode, query, logTitle, logType, images, maxImageDimension, instructions);
                    return;
                }
                catch (OperationCanceledException) when (AppLifetimeToken.IsCancellationRequested) { throw; }
                catch (Exception ex) { UnlockAfterFailure(ex); }
            }

            // Same pattern as StoreContextOnly: completion means success, and the provider that
            // finishes becomes the lock target.
            var (_, winner) = await RunWithFallbackLock(
                providers.Select(p => (p.N, (Func<CancellationToken, Task<bool>>)(async attemptCt =>
                {
                    await p.P.GetToolCallsOnly(contextMode, query, logTitle, logType, images, maxImageDimension, instructions);
                    return true;
                }))).ToList(),
                r => r, label, health);
            LockToWinner(winner);
        }
    }
}
