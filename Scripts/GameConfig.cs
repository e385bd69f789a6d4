using Newtonsoft.Json;
using PelnoRo;
using System;
using System.IO;

/// <summary>
/// Global game configuration state.
/// Serializable for persistence in user data dir (game_config.json).
/// </summary>
[Serializable]
public class GameConfig
{
    private const string ConfigFileName = "game_config.json";

    /// <summary>
    /// Thread-local style cache; each thread sees its own value, so a setter on one thread does not
    /// publish to others.
    /// </summary>
    private static readonly DualLocal<GameConfig> _obj = new DualLocal<GameConfig>();
    public static GameConfig Obj
    {
        get
        {
            // A null cache means either never loaded or services not yet installed; both paths
            // re-run Load below.
            if (_obj.Value != null) return _obj.Value;
            GameConfig cfg = Load();
            // Only stick the loaded config in the thread cache once the
            // CoreServices services are installed (File service non-null).
            // Otherwise wasm worker threads that read GameConfig.Obj before
            // the main thread's services install would permanently cache
            // defaults and never see the persisted settings. Each read
            // re-Loads until services are ready, after which the cache
            // populates normally.
            if (CoreServices.File != null) _obj.Value = cfg;
            return cfg;
        }
        // Setting bypasses Load and the File-service check, so an explicitly assigned config is
        // cached even before services exist.
        set { _obj.Value = value; }
    }

    /// <summary>
    /// Get the path for the config file.
    /// </summary>
    private static string GetConfigPath()
    {
        // No File service → can't resolve a per-user data dir. Return null
        // so Load/Save fall through to defaults / no-op rather than NRE'ing.
        // The caching code in Obj only populates the thread-local dual cache
        // when this is non-null, so a null-return means a future call on a
        // different thread (or after PlatformServices install) will re-Load.
        if (CoreServices.File == null) return null;
        // An empty base path is treated the same as no File service: null path, defaults on load,
        // no write on save.
        string basePath = CoreServices.File.GetBasePath();
        return !string.IsNullOrEmpty(basePath)
            ? Path.Combine(basePath, ConfigFileName)
            : null;
    }

    // Startup settings
    public bool AutoApprove = true;

    // Skip the title screen entirely - go straight to intro/menu
    public bool SkipTitle = false;

    // Skip the game intro cutscene
    public bool SkipIntro = false;

    // Control panel load mode
    public StartupMode Mode;

    // Load-mode game ID selection
    public string LoadGameId = null;

    public string LastGameId;

    // Start fresh - delete existing save and start new game
    // DEPRECATED: Use Mode = StartupMode.Create instead
    public bool StartFresh = false;

    // Generate voice TTS for dialogue (on by default)
    public bool GenerateVoices = true;

    // Enable AI-powered Text-to-Speech (on by default)
    public bool EnableTTS = true;

    // Use bleedy streaming TTS (lower latency sentence-by-sentence audio) (on by default)
    public bool UseStreamingTTS = true;

    // Generate background music (on by default)
    public bool GenerateMusic = true;

    // Save raw + cleaned image pairs to DebugImages folder
    public bool SaveCleanerDebugImages = true;

    /// <summary>
    /// Defaults true, so a fresh config or a saved file without this key runs in dev mode.
    /// </summary>
    public bool DevMode = true;

    // Simulate AI failures for testing retry/failure UI
    public bool SimulateAIFailures = false;

    // Probability of AI failure (0.0 - 1.0) when SimulateAIFailures is enabled
    public float AIFailureRate;
    public HintDeliveryMode HintMode = HintDeliveryMode.Both;

    // Skip cutscenes and use fallback scene assets for instant game load
    public bool SkipRoomIntro = false;
    // Force regeneration of Background/Flippable room textures BEFORE ProceduralScene
    // runs (so material `_MainTex` wiring picks up fresh textures in forge and in-game).
    // Targets only the textures — does NOT regen GeometryBounds/ColliderBounds (those
    // are owned by RegenerateMeshMetaData, mesh-only). Persisted to
    // game_config.json.
    public bool ForceGenerateRoomTextures = false;

    public bool RegenerateMeshMetaData;

    // Title screen animation mode
    public TitleMediaMode TitleMode = TitleMediaMode.Video;

    // Orientation skip: bypass animation and show controls immediately.
    // Useful for testing scenes repeatedly from the editor.
    public bool SkipOrientation = false;

    // Cover image regeneration options (editor only)
    public bool RegenerateCoverImage = false;
    public bool RegenerateCoverVideo = false;

    // When regenerating a game, match similar visual and art style cached assets
    // (simple furniture, generic objects) instead of generating new ones.
    // Loads _RegenConfig.json from the target game folder and uses matchIfSimilar rules.
    public bool UseSimilarCachedAssets = false;

    // Registered UI element to open on startup (for UI experiences in forge)
    public RegisteredUIType UITestTarget = RegisteredUIType.None;

    // Enable backend generation mode for testing
    // When true, authenticated users with sufficient credits use the new backend API
    // When false, always uses local generation regardless of login status
    public bool UseBackendGeneration = true;

    // Which cutscene flow to use after generation completes
    public CutsceneMode CutsceneMode;

    // Switch to old proposal-request UI instead of the new button layout
    public bool UseOldProposalUI = false;

    public MeshGeneratorOption ObjectGenerator;

    // When true, object/character mesh + init/parts/mindmap textures are loaded
    // from disk cache (Assets/Resources/Meshes/...) instead of regenerated
    // from huggingface. Disabled in default runs to protect current-quality
    // mesh cache from being silently replaced by cached lower-resolution art.
    [Newtonsoft.Json.JsonIgnore]
    public bool IsLoadingCachedGame;

    /// <summary>
    /// Initialized so a default config never has null DebugOpts; a saved file with "DebugOpts":
    /// null would still set it to null.
    /// </summary>
    public DebugOptions DebugOpts = new DebugOptions();

    public GameConfig()
    {
    }

    /// <summary>
    /// Save the configuration to disk.
    /// </summary>
    public void Save()
    {
        // Standalone (non-editor) runs must not clobber the persistent
        // game_config.json - in particular the hunyuan cache/skip toggles that the
        // previous editor session wrote to Assets/UserData.
        if (!CoreServices.IsEditor)
        {
            // Outside the editor Save is a silent no-op, so in-memory changes are lost on restart.
            return;
        }
        // Cleared before serializing so the UI test target never persists into the next session;
        // this also mutates the live object.
        UITestTarget = RegisteredUIType.None;

        string json = JsonConvert.SerializeObject(this, Formatting.Indented);
        string path = GetConfigPath();

        if (path != null)
        {
            // Write failures are not caught here and propagate to the caller, unlike Load which
            // swallows read errors.
            File.WriteAllText(path, json);
        }
    }

    /// <summary>
    /// Load the configuration from disk, or create defaults if not found.
    /// </summary>
    public static GameConfig Load()
    {
        string path = GetConfigPath();
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // Missing or unresolved file yields a fresh default object; no file is created.
            return new GameConfig();
        }

        try
        {
            string json = File.ReadAllText(path);
            // A file containing just "null" deserializes to null, which this returns unchanged.
            return JsonConvert.DeserializeObject<GameConfig>(json);
        }
        catch (Exception ex)
        {
            // Corrupt JSON logs a warning and falls back to defaults; the bad file is left on disk
            // and will be overwritten by the next editor Save.
            CoreServices.Logger.LogWarning($"Failed to load GameConfig from {path}: {ex.Message}. Using defaults.");
            return new GameConfig();
        }
    }

    /// <summary>
    /// Reload the configuration from disk (useful after scene restart).
    /// </summary>
    public static void Reload()
    {
        // Assigning through Obj caches on the current thread only, even if services are not
        // installed.
        Obj = Load();
    }

    /// <summary>
    /// Reset to default values and save.
    /// </summary>
    public static void ResetToDefaults()
    {
        Obj = new GameConfig();
        // Outside the editor the reset stays in memory only, because Save returns early.
        Obj.Save();
    }
}
