/*
 * Collects context around performance problems and passes it to PerformanceMonitor's event log
 * through the static Log method. It listens for scene loads and unloads, Unity's low-memory
 * callback and two game events, and every few seconds checks the generation-0 GC count to report
 * bursts. Other code calls the static Track methods to record the latest UI action, AI request or
 * asset, which the low-memory report and GetCrashContext print. On low memory it logs a detailed
 * error, writes it to the trace log, starts an upload and then asks Unity to free memory. As with
 * the monitor, one instance survives scene loads and a duplicate destroys its GameObject.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;

/// <summary>
/// Automatically tracks game state changes and logs them for performance correlation.
/// Helps identify what game events happen right before a crash or slowdown.
/// </summary>
public class PerformanceStateTracker : MonoBehaviour, ISubscriber
{
    #region Singleton
    /// <summary>
    /// Set in Awake and cleared in OnDestroy while it still points here; the Track methods that
    /// store state return early while it is null, and the rest only forward to
    /// PerformanceMonitor.Log.
    /// </summary>
    public static PerformanceStateTracker Instance { get; private set; }
    #endregion

    #region Inspector Settings
    /// <summary>
    /// The scene, low-memory and game-event flags are read once in Awake, so changing them later
    /// adds or removes no subscription; only trackGC is checked every frame.
    /// </summary>
    [Header("Auto-Tracking Settings")]
    [SerializeField] private bool trackSceneLoads = true;
    [SerializeField] private bool trackGC = true;
    [SerializeField] private bool trackLowMemory = true;
    [SerializeField] private bool trackGameEvents = true;

    /// <summary>
    /// Seconds of unscaled time between GC count checks.
    /// </summary>
    [Header("GC Tracking")]
    [SerializeField] private float gcCheckInterval = 5f;
    #endregion

    #region Public State
    /// <summary>
    /// Implements ISubscriber; this object is passed to SubscriptionTracker both when subscribing
    /// and when clearing all of its subscriptions.
    /// </summary>
    List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    /// <summary>
    /// Null until first set; GetCrashContext prints a default for null, while the low-memory report
    /// prints an empty value.
    /// </summary>
    public string LastSceneLoaded { get; private set; }
    public string LastUIAction { get; private set; }
    public string LastAIRequest { get; private set; }
    public string LastAssetLoaded { get; private set; }
    /// <summary>
    /// Because lastGCCount starts at 0, the first check adds every generation-0 collection since
    /// the process started.
    /// </summary>
    public int GCCollectionCount { get; private set; }
    #endregion

    #region Private Fields
    int lastGCCount;
    float lastGCCheckTime;
    long lastMemoryCheck;
    int memoryWarningCount;
    #endregion

    #region Unity Lifecycle
    /// <summary>
    /// Keeps the first instance; a duplicate destroys its GameObject before it subscribes to
    /// anything.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Subscribe to Unity events
        if (trackSceneLoads)
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        if (trackLowMemory)
        {
            Application.lowMemory += OnLowMemory;
        }

        // Subscribe to game events
        if (trackGameEvents)
        {
            SubscribeToGameEvents();
        }
    }

    void OnDestroy()
    {
        // Clears game-event subscriptions and removes the Unity handlers in every case; removing a
        // handler that was never added leaves the event unchanged.
        SubscriptionTracker.UnsubscribeAll(this);

        if (Instance == this) Instance = null;

        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.sceneUnloaded -= OnSceneUnloaded;

        Application.lowMemory -= OnLowMemory;
        UnsubscribeFromGameEvents();
    }

    void Update()
    {
        // Runs CheckGC at most once per interval; the timer starts at 0, so the first check comes
        // once unscaled time reaches the interval.
        if (trackGC && Time.unscaledTime - lastGCCheckTime >= gcCheckInterval)
        {
            CheckGC();
            lastGCCheckTime = Time.unscaledTime;
        }
    }
    #endregion

    #region Auto-Tracking

    /// <summary>
    /// Reads only generation-0 counts: a count rising from 12 to 15 adds 3 to the total and logs an
    /// event, while a rise of 1 is added without logging.
    /// </summary>
    void CheckGC()
    {
        int currentGC = System.GC.CollectionCount(0);
        if (currentGC > lastGCCount)
        {
            int newCollections = currentGC - lastGCCount;
            GCCollectionCount += newCollections;

            // Log significant GC events (multiple collections at once)
            if (newCollections >= 2)
            {
                PerformanceMonitor.Log($"GC: {newCollections} collections (total: {GCCollectionCount})");
            }
            lastGCCount = currentGC;
        }
    }

    /// <summary>
    /// Records the scene and logs it, then forces a snapshot, which also writes a full snapshot
    /// report to the log on each load, or only a warning when the monitor is missing.
    /// </summary>
    void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        LastSceneLoaded = scene.name;
        PerformanceMonitor.Log($"Scene Loaded: {scene.name} (mode: {mode})");

        // Force a snapshot after scene load to capture memory state
        PerformanceMonitor.ForceSnapshot();
    }

    void OnSceneUnloaded(Scene scene)
    {
        PerformanceMonitor.Log($"Scene Unloaded: {scene.name}");
    }

    /// <summary>
    /// Builds the report before freeing anything, so the logged figures show memory as it was at
    /// the warning; 1048576 is 1024 × 1024, so memMB is whole megabytes.
    /// </summary>
    void OnLowMemory()
    {
        memoryWarningCount++;
        long memMB = Profiler.GetTotalAllocatedMemoryLong() / 1048576;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("!!! LOW MEMORY WARNING !!!");
        sb.AppendLine($"Warning Count: {memoryWarningCount}");
        sb.AppendLine($"Current Memory: {memMB}MB");
        sb.AppendLine($"Last Scene: {LastSceneLoaded}");
        sb.AppendLine($"Last UI Action: {LastUIAction}");
        sb.AppendLine($"Last AI Request: {LastAIRequest}");
        sb.AppendLine($"Last Asset: {LastAssetLoaded}");
        sb.AppendLine($"GC Collections: {GCCollectionCount}");
        sb.AppendLine();

        // Add full breakdown
        PerformanceMetricsUI.AppendBreakdownTo(sb);

        string log = sb.ToString();
        Debug.LogError(log);
        GameTraceLog.Write(log);

        PerformanceMonitor.Log($"LOW MEMORY WARNING #{memoryWarningCount}");
        // Forget starts the upload without awaiting it, so the handler returns at once; upload
        // failures are handled inside AutoUploadTraceLog.
        AutoUploadTraceLog($"Low memory warning #{memoryWarningCount} — {memMB}MB allocated").Forget();

        // Try to free memory
        Resources.UnloadUnusedAssets();
        // Resources.UnloadUnusedAssets returns an AsyncOperation, so this collection may run
        // before the unload has finished.
        System.GC.Collect();
    }

    /// <summary>
    /// Static and touches no instance state; any exception from the upload is caught and only its
    /// message is logged as a warning.
    /// </summary>
    async static UniTaskVoid AutoUploadTraceLog(string description)
    {
        // Fire-and-forget auto-upload of trace log on low memory.
        try
        {
            await GameTraceLog.UploadAsync("low_memory", description);
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[PerformanceStateTracker] Auto-upload failed: {ex.Message}");
        }
    }

    #endregion

    #region Game Event Subscription

    /// <summary>
    /// Both subscriptions share one try block, so if the first throws, the second is skipped; the
    /// exception is logged as a warning, not rethrown.
    /// </summary>
    void SubscribeToGameEvents()
    {
        try
        {
            // Subscribe to key game events
            SubscriptionTracker.Subscribe(this, GameManager.GameExitEvent, () =>
            {
                PerformanceMonitor.Log($"Game Exit");
            });

            SubscriptionTracker.Subscribe(this, GameFlow.GameCompletionEvent, () =>
            {
                PerformanceMonitor.Log($"Game Completed");
            });
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"Could not subscribe to GameFlow events: {ex.Message}");
        }
    }

    void UnsubscribeFromGameEvents()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    #endregion

    #region Manual Tracking Methods (For Other Scripts)

    /// <summary>Call this from UI buttons or input handlers to track UI actions</summary>
    public static void TrackUIAction(string action)
    {
        // Without a tracker instance the action is neither stored nor logged.
        if (Instance == null) return;
        Instance.LastUIAction = action;
        PerformanceMonitor.Log($"UI: {action}");
    }

    /// <summary>Call this when starting an AI request</summary>
    public static void TrackAIRequest(string request)
    {
        if (Instance == null) return;
        Instance.LastAIRequest = request;
        PerformanceMonitor.Log($"AI: {request}");
    }

    /// <summary>Call this when loading an asset</summary>
    public static void TrackAssetLoad(string assetName)
    {
        if (Instance == null) return;
        Instance.LastAssetLoaded = assetName;
        PerformanceMonitor.Log($"Asset: {assetName}");
    }

    /// <summary>Call this explicitly for game state transitions</summary>
    public static void TrackGameState(string state)
    {
        // Needs no tracker instance; if no monitor exists, the message is dropped.
        PerformanceMonitor.Log($"State: {state}");
    }

    /// <summary>Track step progression.</summary>
    public static void TrackStep(string stepName, string action)
    {
        PerformanceMonitor.Log($"Step [{stepName}]: {action}");
    }

    /// <summary>Track world generation progress with detail.</summary>
    public static void TrackGeneration(string phase, string detail = null)
    {
        // A null detail selects the short form: ("Terrain", null) gives "Gen: Terrain" and
        // ("Terrain", "3/10") gives "Gen [Terrain]: 3/10".
        PerformanceMonitor.Log(detail != null ? $"Gen [{phase}]: {detail}" : $"Gen: {phase}");
    }

    /// <summary>Track character interaction events.</summary>
    public static void TrackCharacter(string characterName, string action)
    {
        PerformanceMonitor.Log($"Char [{characterName}]: {action}");
    }

    /// <summary>Track audio playback events.</summary>
    public static void TrackAudio(string audioType, string action)
    {
        PerformanceMonitor.Log($"Audio [{audioType}]: {action}");
    }

    #endregion

    #region Crash Context

    /// <summary>
    /// Get a complete context snapshot for crash reports.
    /// Can be saved to a file or logged before crashing.
    /// </summary>
    public static string GetCrashContext()
    {
        // Memory is read live from the Profiler, not from a monitor snapshot, so it works without
        // the monitor; the last-known-state section appears only when a tracker exists.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("========== CRASH CONTEXT ==========");
        sb.AppendLine($"Time: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        sb.AppendLine($"Uptime: {Time.unscaledTime:F1}s");
        sb.AppendLine();

        if (Instance != null)
        {
            sb.AppendLine("--- Last Known State ---");
            sb.AppendLine($"Scene: {Instance.LastSceneLoaded ?? "Unknown"}");
            sb.AppendLine($"UI Action: {Instance.LastUIAction ?? "None"}");
            sb.AppendLine($"AI Request: {Instance.LastAIRequest ?? "None"}");
            sb.AppendLine($"Asset Load: {Instance.LastAssetLoaded ?? "None"}");
            sb.AppendLine($"GC Collections: {Instance.GCCollectionCount}");
            sb.AppendLine($"Memory Warnings: {Instance.memoryWarningCount}");
            sb.AppendLine();
        }

        sb.AppendLine("--- Memory ---");
        sb.AppendLine($"Allocated: {Profiler.GetTotalAllocatedMemoryLong() / 1048576}MB");
        sb.AppendLine($"Reserved: {Profiler.GetTotalReservedMemoryLong() / 1048576}MB");
        sb.AppendLine($"Mono Used: {Profiler.GetMonoUsedSizeLong() / 1048576}MB");
        sb.AppendLine($"Graphics: {Profiler.GetAllocatedMemoryForGraphicsDriver() / 1048576}MB");
        sb.AppendLine();

        // Add memory breakdown
        PerformanceMetricsUI.AppendBreakdownTo(sb);

        sb.AppendLine("--- Device ---");
        sb.AppendLine($"Model: {SystemInfo.deviceModel}");
        sb.AppendLine($"OS: {SystemInfo.operatingSystem}");
        sb.AppendLine($"Memory: {SystemInfo.systemMemorySize}MB");
        sb.AppendLine($"GPU: {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsMemorySize}MB)");
        sb.AppendLine("====================================");

        return sb.ToString();
    }

    /// <summary>
    /// Force log crash context (call before potential crash sections).
    /// </summary>
    public static void LogCrashContext(string reason = null)
    {
        string context = GetCrashContext();
        if (reason != null)
        {
            // The reason is placed in front of the context, separated by a blank line; with a null
            // reason the context is used unchanged.
            context = $"Reason: {reason}\n\n" + context;
        }
        // Written to the Unity log only; unlike OnLowMemory, it is neither written to the trace
        // log nor uploaded.
        Debug.LogError(context);
    }
    #endregion


}
