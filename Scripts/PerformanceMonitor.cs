/*
 * Measures frame timing every frame and, at a fixed interval of unscaled time, samples Profiler
 * and SystemInfo memory figures into a PerformanceSnapshot. That snapshot is kept as
 * CurrentSnapshot and added to a history capped at 60 entries. Each snapshot is checked for
 * critical FPS, low remaining memory or a jump in allocated memory; when any of these holds and
 * the cooldown has passed, a report with several sections is written to the Unity log as a
 * warning. A capped list of timestamped event strings is fed by generation-progress callbacks,
 * frame spikes and the static Log entry point, and is shared by snapshots, alerts and the
 * dev-command reports. One instance survives scene loads, a duplicate destroys its own GameObject,
 * and AutoInitialize creates one after the first scene loads if none exists.
 */
using System.Collections.Generic;
using System.Text;
using LanriNia;
using UnityEngine;
using UnityEngine.Profiling;

/// <summary>
/// Performance monitoring system for Unity game development.
/// Tracks FPS, memory usage, rendering performance, and AI generation state.
/// Provides on-screen overlay and detailed logging for debugging performance bottlenecks.
/// </summary>
[DevCommands]
public class PerformanceMonitor : MonoBehaviour
{
    #region Singleton
    /// <summary>
    /// Set in Awake and cleared in OnDestroy only while it still points at this component; the
    /// static Log method and the dev commands go through it and do nothing or warn while it is
    /// null.
    /// </summary>
    public static PerformanceMonitor Instance { get; private set; }
    #endregion

    #region Inspector Settings

    [Header("Display Settings")]
    [SerializeField] private bool showOverlay = false;

    [Header("Monitoring Settings")]
    [SerializeField] private bool enableMonitoring = true;
    /// <summary>
    /// Seconds of unscaled time between the snapshots taken from Update, so changing Time.timeScale
    /// neither slows nor stops sampling.
    /// </summary>
    [SerializeField] private float snapshotInterval = 1f;
    /// <summary>
    /// Minimum seconds between two logged alerts; conditions found inside this window are dropped,
    /// not queued.
    /// </summary>
    [SerializeField] private float alertCooldown = 5f;
    /// <summary>
    /// Read only when OnGUI first builds its style, so changing it at runtime afterwards has no
    /// effect on the overlay.
    /// </summary>
    [SerializeField] private int fontSize = 24;
    [SerializeField] private Color normalColor = Color.green;
    [SerializeField] private Color warningColor = Color.yellow;
    [SerializeField] private Color criticalColor = Color.red;

    [Header("Alert Thresholds (Critical Only)")]
    [SerializeField] private int criticalFpsThreshold = 7;
    /// <summary>
    /// An alert fires when system memory minus Unity's reserved memory, in MB, falls below this.
    /// </summary>
    [SerializeField] private long criticalMemoryLeftMB = 300;
    /// <summary>
    /// An alert fires when allocated memory grows by more than this many MB between two consecutive
    /// snapshots.
    /// </summary>
    [SerializeField] private long memorySpikeMB = 200;
    /// <summary>
    /// A single frame longer than this, in unscaled milliseconds, is recorded as an event but does
    /// not raise an alert by itself.
    /// </summary>
    [SerializeField] private float frameTimeSpikeMsThreshold = 200f;

    #endregion

    #region Public State & Data

    /// <summary>
    /// One sampled record; memory fields are whole megabytes truncated by integer division, and Fps
    /// holds the smoothed value, not the one from a single frame.
    /// </summary>
    public struct PerformanceSnapshot
    {
        public float Timestamp;
        public float Fps;
        public float FrameTimeMs;
        public long TotalMemoryMB;
        public long MonoUsedMB;
        public long GraphicsMemoryMB;
        public long MemoryLeftMB;
        public long SystemMemoryMB;
        public string GameState;
        public string LastEvent;
    }
    /// <summary>
    /// Holds the default value (zeros, null strings) until the first snapshot, so before then the
    /// overlay shows 0MB left and uses the critical colour.
    /// </summary>
    public PerformanceSnapshot CurrentSnapshot { get; private set; }
    /// <summary>
    /// Null until the first alert; afterwards, the snapshot that triggered the latest alert, which
    /// the overlay uses to show how long ago it fired.
    /// </summary>
    public PerformanceSnapshot? LastAlertSnapshot { get; private set; } = null;

    /// <summary>
    /// Starts at float.MaxValue so that the first positive FPS reading replaces it.
    /// </summary>
    float minFps = float.MaxValue;
    /// <summary>
    /// Latest description from the generation progress event; GetGameState prefers it while
    /// generating and clears it in either of its other branches.
    /// </summary>
    string currentGenerationPhase = "";
    #endregion

    #region Private Fields

    // Snapshot history for trend analysis
    readonly Queue<PerformanceSnapshot> snapshotHistory = new();

    // Event log
    readonly List<string> recentEvents = new();

    // StringBuilder for efficient logging
    readonly StringBuilder logBuilder = new StringBuilder(2048);
    /// <summary>
    /// Reused on every OnGUI call, which can happen several times per frame, so the text is rebuilt
    /// without a new builder each time.
    /// </summary>
    readonly StringBuilder overlayBuilder = new StringBuilder(512);

    // Pre-allocated lists to avoid GC in hot paths
    readonly List<PerformanceSnapshot> tempSnapshotList = new(MaxHistorySize);

    /// <summary>
    /// Created on the first OnGUI call, since GUI.skin can only be read inside OnGUI.
    /// </summary>
    GUIStyle overlayStyle;
    Rect overlayRect;

    float deltaTime;
    float currentFps;
    /// <summary>
    /// Exponential moving average that moves 10% toward each frame's FPS, starting from 0; at a
    /// steady 60 FPS it reads 6 after one frame and about 54 after 22 frames.
    /// </summary>
    float smoothedFps;
    float maxFps;
    float frameTimeMs;
    float maxFrameTimeMs;

    /// <summary>
    /// Byte counts from the Profiler, refreshed only when a snapshot is taken.
    /// </summary>
    long totalAllocatedMemory;
    long totalReservedMemory;
    long monoHeapSize;
    long monoUsedSize;
    long graphicsMemory;
    /// <summary>
    /// Allocated bytes at the previous snapshot, used by the spike check; it is 0 before the first
    /// snapshot.
    /// </summary>
    long previousTotalMemory;
    long systemMemoryMB;
    /// <summary>
    /// System memory in MB minus reserved memory in MB, clamped at 0.
    /// </summary>
    long memoryLeftMB;

    /// <summary>
    /// Together with fpsAccumulator this gives the session's average FPS; both only grow until
    /// ResetStats clears them.
    /// </summary>
    int frameCount;
    float fpsAccumulator;
    /// <summary>
    /// Starts at 0, so the first snapshot comes once unscaled time reaches snapshotInterval.
    /// </summary>
    float lastSnapshotTime;
    /// <summary>
    /// Starts at 0; because alerts wait for five snapshots, with the defaults (1s interval, 5s
    /// cooldown) the first alert is not held back by the cooldown.
    /// </summary>
    float lastAlertTime;
    /// <summary>
    /// Counts every snapshot, including ones forced by dev commands and scene loads; alerts stay
    /// suppressed until it reaches 5.
    /// </summary>
    int snapshotCount;

    /// <summary>
    /// At the default one-second interval, the history covers about the last minute.
    /// </summary>
    const int MaxHistorySize = 60;
    const int MaxRecentEvents = 20;
    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Keeps the first instance; a duplicate destroys its whole GameObject, including any other
    /// components on it, and returns before subscribing, so only the kept instance hears generation
    /// progress.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Subscribe to generation progress automatically
        LanriNia.GameGenerator.OnGenerationProgressed += OnGenerationProgressed;
    }

    /// <summary>
    /// Unsubscribes in every case; a duplicate that returned early in Awake never subscribed, and
    /// removing a handler that is not attached leaves a C# event unchanged.
    /// </summary>
    void OnDestroy()
    {
        if (Instance == this) Instance = null;
        // Unsubscribe from events automatically
        LanriNia.GameGenerator.OnGenerationProgressed -= OnGenerationProgressed;
    }

    /// <summary>
    /// The two progress arguments are ignored; only the description is stored and logged.
    /// </summary>
    void OnGenerationProgressed(string description, float startProgress, float endProgress)
    {
        currentGenerationPhase = description;
        LogEvent($"Generation: {description}");
    }
    void OnGUI()
    {
        if (!showOverlay || !enableMonitoring)
            return;

        // Lazy init GUIStyle (cannot be static readonly in Unity)
        if (overlayStyle == null)
        {
            overlayStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = FontStyle.Bold
            };
            overlayRect = new Rect(10f, 10f, 400f, 300f);
        }

        Color color = normalColor;
        // Uses the same two thresholds as CheckForAlerts, but without the five-snapshot wait, the
        // cooldown or the positive-FPS check, so the colour reacts at once.
        if (smoothedFps < criticalFpsThreshold || CurrentSnapshot.MemoryLeftMB < criticalMemoryLeftMB)
            color = criticalColor;
        overlayStyle.normal.textColor = color;

        // Build overlay text using StringBuilder
        overlayBuilder.Clear();
        overlayBuilder.AppendLine($"FPS: {smoothedFps:F0} (Min:{minFps:F0} Max:{maxFps:F0})");
        overlayBuilder.AppendLine($"Frame: {frameTimeMs:F1}ms (Max:{maxFrameTimeMs:F1}ms)");
        // Allocated MB comes from the last snapshot and reserved MB from the field; both change
        // only when a snapshot is taken.
        overlayBuilder.AppendLine($"Mem: {CurrentSnapshot.TotalMemoryMB}MB / {totalReservedMemory / 1024 / 1024}MB");
        overlayBuilder.AppendLine($"Mem Left: {CurrentSnapshot.MemoryLeftMB}MB / {CurrentSnapshot.SystemMemoryMB}MB");
        overlayBuilder.AppendLine($"State: {CurrentSnapshot.GameState}");

        if (LastAlertSnapshot.HasValue)
        {
            // Elapsed seconds since the alert, rounded by F0: an alert at 30.0s read at 42.6s
            // shows 13s.
            overlayBuilder.AppendLine($"<color=red>Last Alert: {Time.unscaledTime - LastAlertSnapshot.Value.Timestamp:F0}s ago</color>");
        }

        GUI.Label(overlayRect, overlayBuilder.ToString(), overlayStyle);
    }

    /// <summary>
    /// Frame metrics update every frame. At most one snapshot is taken per frame, and because
    /// lastSnapshotTime is set to the current time, intervals missed during a long frame are not
    /// made up.
    /// </summary>
    void Update()
    {
        if (!enableMonitoring) return;
        UpdateFrameMetrics();

        if (Time.unscaledTime - lastSnapshotTime >= snapshotInterval)
        {
            TakeSnapshot();
            lastSnapshotTime = Time.unscaledTime;
        }
    }

    #endregion

    #region Data Update

    /// <summary>
    /// Derives the figures for one frame from unscaled delta time; a 0.025s frame gives 25ms and 40
    /// FPS.
    /// </summary>
    void UpdateFrameMetrics()
    {
        deltaTime = Time.unscaledDeltaTime;
        frameTimeMs = deltaTime * 1000;
        // A zero delta yields 0 FPS instead of a division by zero.
        currentFps = deltaTime > 0 ? 1f / deltaTime : 0;

        if (frameTimeMs > maxFrameTimeMs) maxFrameTimeMs = frameTimeMs;
        smoothedFps = Mathf.Lerp(smoothedFps, currentFps, 0.1f);

        // Zero readings are left out so that a zero-delta frame cannot set the minimum.
        if (currentFps < minFps && currentFps > 0) minFps = currentFps;
        if (currentFps > maxFps) maxFps = currentFps;

        fpsAccumulator += currentFps;
        frameCount++;

        // Log frame time spikes as events
        if (frameTimeMs > frameTimeSpikeMsThreshold)
        {
            // Every spike frame adds its own event, so a run of slow frames can push older events
            // out of the list of 20.
            LogEvent($"Frame spike: {frameTimeMs:F1}ms");
        }
    }

    /// <summary>
    /// Refreshes memory, builds the snapshot from the latest frame values, stores it, trims the
    /// history to 60 by dropping the oldest entries, then checks for alerts. The dev commands call
    /// it directly too, so a forced snapshot also counts toward snapshotCount and can raise an
    /// alert.
    /// </summary>
    void TakeSnapshot()
    {
        UpdateMemoryMetrics();

        var snapshot = new PerformanceSnapshot
        {
            Timestamp = Time.unscaledTime,
            Fps = smoothedFps,
            FrameTimeMs = frameTimeMs,
            TotalMemoryMB = totalAllocatedMemory / 1024 / 1024,
            MonoUsedMB = monoUsedSize / 1024 / 1024,
            GraphicsMemoryMB = graphicsMemory / 1024 / 1024,
            MemoryLeftMB = memoryLeftMB,
            SystemMemoryMB = systemMemoryMB,
            GameState = GetGameState(),
            LastEvent = recentEvents.Count > 0 ? recentEvents[recentEvents.Count - 1] : "None"
        };

        CurrentSnapshot = snapshot;
        snapshotCount++;

        // Add to history
        snapshotHistory.Enqueue(snapshot);
        while (snapshotHistory.Count > MaxHistorySize)
        {
            snapshotHistory.Dequeue();
        }

        // Must stay before previousTotalMemory is updated: the spike check compares against the
        // previous snapshot, and updating first would make the delta zero every time.
        CheckForAlerts(snapshot);
        previousTotalMemory = totalAllocatedMemory;
    }

    /// <summary>
    /// Memory left is SystemInfo's system memory in MB minus Unity's reserved bytes in MB; 4096MB
    /// of system memory with 3900MB reserved gives 196MB, below the default threshold of 300MB.
    /// </summary>
    void UpdateMemoryMetrics()
    {
        totalAllocatedMemory = Profiler.GetTotalAllocatedMemoryLong();
        totalReservedMemory = Profiler.GetTotalReservedMemoryLong();
        monoHeapSize = Profiler.GetMonoHeapSizeLong();
        monoUsedSize = Profiler.GetMonoUsedSizeLong();
        graphicsMemory = Profiler.GetAllocatedMemoryForGraphicsDriver();
        systemMemoryMB = SystemInfo.systemMemorySize;
        memoryLeftMB = systemMemoryMB - totalReservedMemory / 1024 / 1024;

        // If reserved memory exceeds the reported system memory, the value reads 0 instead of
        // going negative.
        if (memoryLeftMB < 0) memoryLeftMB = 0;
    }

    #endregion

    #region Alerts & History

    /// <summary>
    /// Joins up to three reasons with " | ", for example "CRITICAL FPS: 5.2 | LOW MEMORY: 180MB
    /// left", and logs at most one alert per cooldown window.
    /// </summary>
    void CheckForAlerts(PerformanceSnapshot snapshot)
    {
        if (snapshotCount < 5) return; // Too early for stable readings

        bool hasCritical = false;
        string primaryReason = "";

        // Only check CRITICAL conditions - performance degradation is handled by adaptive systems
        if (snapshot.Fps < criticalFpsThreshold && snapshot.Fps > 0)
        {
            hasCritical = true;
            primaryReason = $"CRITICAL FPS: {snapshot.Fps:F1}";
        }

        if (snapshot.MemoryLeftMB < criticalMemoryLeftMB && snapshot.MemoryLeftMB >= 0)
        {
            hasCritical = true;
            primaryReason += (primaryReason.Length > 0 ? " | " : "") + $"LOW MEMORY: {snapshot.MemoryLeftMB}MB left";
        }

        // Integer MB after truncation; a fall in memory gives a negative delta that never
        // triggers. 1500MB now against 1250MB before gives +250MB, which exceeds the default of
        // 200MB.
        long memoryDelta = (totalAllocatedMemory - previousTotalMemory) / 1024 / 1024;
        if (memoryDelta > memorySpikeMB)
        {
            hasCritical = true;
            primaryReason += (primaryReason.Length > 0 ? " | " : "") + $"Memory Spike: +{memoryDelta}MB";
        }

        // If the cooldown blocks the alert, lastAlertTime and LastAlertSnapshot stay as they were.
        if (hasCritical && Time.unscaledTime - lastAlertTime >= alertCooldown)
        {
            SendPerformanceAlert(snapshot, primaryReason);
            lastAlertTime = Time.unscaledTime;
            LastAlertSnapshot = snapshot; // Save for overlay
        }
    }

    /// <summary>
    /// Fills the shared logBuilder in a fixed order of sections and writes the whole report as a
    /// single warning.
    /// </summary>
    void SendPerformanceAlert(PerformanceSnapshot snapshot, string reason)
    {
        logBuilder.Clear();

        logBuilder.AppendLine("========== PERFORMANCE ALERT ==========");
        logBuilder.AppendLine($"Reason: {reason}");
        // Local wall-clock time; the event and trend timestamps are seconds of unscaled game time.
        logBuilder.AppendLine($"Time: {System.DateTime.Now:HH:mm:ss.fff}");
        logBuilder.AppendLine();

        AppendSnapshotDetails(logBuilder, snapshot);

        // Add memory breakdown
        PerformanceMetricsUI.AppendBreakdownTo(logBuilder);

        // Show recent events
        AppendRecentEvents(logBuilder);

        // Last N snapshots trend
        AppendTrendAnalysis(logBuilder);

        logBuilder.AppendLine("========================================");
        Debug.LogWarning(logBuilder.ToString());
    }

    /// <summary>
    /// Combines the snapshot's own fields with running totals held on the component: min and max
    /// FPS, max frame time and the session average.
    /// </summary>
    void AppendSnapshotDetails(StringBuilder sb, PerformanceSnapshot snapshot)
    {
        sb.AppendLine("--- Performance Metrics ---");
        sb.AppendLine($"FPS: {snapshot.Fps:F1} (Min: {minFps:F1}, Max: {maxFps:F1})");
        sb.AppendLine($"Frame Time: {snapshot.FrameTimeMs:F2}ms (Max: {maxFrameTimeMs:F2}ms)");
        // The mean of the FPS values of all frames: frames at 60, 60 and 30 give 50, and with no
        // frames counted it is 0.
        sb.AppendLine($"Avg FPS: {(frameCount > 0 ? fpsAccumulator / frameCount : 0):F1}");
        sb.AppendLine();

        sb.AppendLine("--- Memory ---");
        sb.AppendLine($"Total Allocated: {snapshot.TotalMemoryMB}MB");
        sb.AppendLine($"Total Reserved: {totalReservedMemory / 1024 / 1024}MB");
        sb.AppendLine($"Memory Left: {snapshot.MemoryLeftMB}MB / {snapshot.SystemMemoryMB}MB");
        sb.AppendLine($"Mono Heap: {monoHeapSize / 1024 / 1024}MB");
        sb.AppendLine($"Mono Used: {snapshot.MonoUsedMB}MB");
        sb.AppendLine($"Graphics: {snapshot.GraphicsMemoryMB}MB");
        sb.AppendLine();

        sb.AppendLine("--- Game State ---");
        sb.AppendLine($"State: {snapshot.GameState}");
        sb.AppendLine();
    }

    /// <summary>
    /// Prints the newest 10 events at most; with 14 stored it starts at index 4.
    /// </summary>
    void AppendRecentEvents(StringBuilder sb)
    {
        sb.AppendLine("--- Recent Events ---");
        if (recentEvents.Count == 0)
        {
            sb.AppendLine("(none)");
        }
        else
        {
            int startIdx = Mathf.Max(0, recentEvents.Count - 10); // Show last 10
            for (int i = startIdx; i < recentEvents.Count; i++)
            {
                sb.AppendLine($"  {recentEvents[i]}");
            }
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Writes nothing when fewer than five snapshots are stored; copies the queue into the reused
    /// list so it can be indexed, then prints the newest five.
    /// </summary>
    void AppendTrendAnalysis(StringBuilder sb)
    {
        if (snapshotHistory.Count < 5) return;

        sb.AppendLine("--- Trend (last 5 snapshots) ---");

        tempSnapshotList.Clear();
        tempSnapshotList.AddRange(snapshotHistory);

        // Show last 5
        for (int i = Mathf.Max(0, tempSnapshotList.Count - 5); i < tempSnapshotList.Count; i++)
        {
            var snap = tempSnapshotList[i];
            sb.AppendLine($"  [{snap.Timestamp:F1}s] FPS:{snap.Fps:F0} Mem:{snap.TotalMemoryMB}MB State:{snap.GameState}");
        }
    }
    #endregion

    #region State Detection

    /// <summary>
    /// Tests for generating first, then started, and otherwise returns a fixed label; the last two
    /// branches clear the stored phase so a later generation cannot show an old one. Any exception
    /// thrown while reading game state becomes "Error" and does not stop the snapshot.
    /// </summary>
    string GetGameState()
    {
        try
        {
            if (Singleton<GameManager>.Obj != null && Singleton<GameManager>.Obj.IsGenerating)
            {
                if (!string.IsNullOrEmpty(currentGenerationPhase))
                    return currentGenerationPhase;

                // With no phase received from the progress event, falls back to the current game's
                // own phase, or to "Generating" when there is no current game.
                var game = AIGameDefinition.CurrentGame;
                return game != null ? game.DetermineGenerationPhase() : "Generating";
            }
            else if (Singleton<GameManager>.Obj != null && Singleton<GameManager>.Obj.IsGameStarted)
            {
                currentGenerationPhase = "";
                return "Playing";
            }
            else
            {
                currentGenerationPhase = "";
                return "Talking to Forge";
            }
        }
        catch
        {
            return "Error";
        }
    }
    #endregion

    #region Event Logging

    /// <summary>Log a performance-relevant event (generation start, asset load, etc.)</summary>
    public void LogEvent(string eventDescription)
    {
        // Prefixed with unscaled seconds, e.g. "[12.3s] Generation: ...".
        string eventEntry = $"[{Time.unscaledTime:F1}s] {eventDescription}";
        recentEvents.Add(eventEntry);

        // Keep list bounded
        while (recentEvents.Count > MaxRecentEvents)
        {
            // Removing from the front drops the oldest entries first.
            recentEvents.RemoveAt(0);
        }
    }

    /// <summary>Public method for other systems to log events</summary>
    public static void Log(string eventDescription)
    {
        // The event is dropped while no instance exists, for example before AutoInitialize has
        // run.
        Instance?.LogEvent(eventDescription);
    }

    #endregion

    #region Debug Commands
    /// <summary>
    /// Takes a snapshot at once, outside the normal schedule; lastSnapshotTime is left alone, so
    /// Update's next snapshot still comes on time. The log gets the details and recent events, but
    /// not the trend.
    /// </summary>
    [DevCommand("Performance Snapshot", "Debug/Performance")]
    public static void ForceSnapshot()
    {
        if (Instance == null)
        {
            Debug.LogWarning("PerformanceMonitor not initialized");
            return;
        }

        Instance.TakeSnapshot();
        var snap = Instance.CurrentSnapshot;

        var sb = new StringBuilder();
        sb.AppendLine("========== MANUAL PERFORMANCE SNAPSHOT ==========");
        Instance.AppendSnapshotDetails(sb, snap);
        Instance.AppendRecentEvents(sb);
        sb.AppendLine("=================================================");

        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Takes a snapshot like ForceSnapshot, then adds session counters, the trend and device
    /// information.
    /// </summary>
    [DevCommand("Full Performance Report", "Debug/Performance")]
    public static void LogFullReport()
    {
        if (Instance == null)
        {
            Debug.LogWarning("PerformanceMonitor not initialized");
            return;
        }

        Instance.TakeSnapshot();
        var snap = Instance.CurrentSnapshot;

        var sb = new StringBuilder();
        sb.AppendLine("============ FULL PERFORMANCE REPORT ============");
        sb.AppendLine($"Session Duration: {Time.unscaledTime:F1}s");
        sb.AppendLine($"Total Snapshots: {Instance.snapshotCount}");
        sb.AppendLine($"Total Frames: {Instance.frameCount}");
        sb.AppendLine();

        // Performance summary
        Instance.AppendSnapshotDetails(sb, snap);

        // Event history
        Instance.AppendRecentEvents(sb);

        // Trend analysis
        Instance.AppendTrendAnalysis(sb);

        // Device info
        sb.AppendLine("--- System Info ---");
        sb.AppendLine($"Device: {SystemInfo.deviceModel}");
        sb.AppendLine($"OS: {SystemInfo.operatingSystem}");
        sb.AppendLine($"GPU: {SystemInfo.graphicsDeviceName}");
        sb.AppendLine($"GPU Memory: {SystemInfo.graphicsMemorySize}MB");
        sb.AppendLine($"System Memory: {SystemInfo.systemMemorySize}MB");
        sb.AppendLine($"CPU: {SystemInfo.processorType}");
        sb.AppendLine($"CPU Cores: {SystemInfo.processorCount}");
        sb.AppendLine($"Screen: {Screen.width}x{Screen.height} @{Screen.currentResolution.refreshRateRatio}Hz");
        // Indexes the quality names array with the active level to print its name.
        sb.AppendLine($"Quality Level: {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
        sb.AppendLine("=================================================");

        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Clears running totals, history and events; CurrentSnapshot, LastAlertSnapshot and the alert
    /// timer are kept. With snapshotCount back at 0, alerts stay suppressed for the next five
    /// snapshots.
    /// </summary>
    [DevCommand("Reset Performance Stats", "Debug/Performance")]
    public static void ResetStats()
    {
        if (Instance == null) return;

        Instance.minFps = float.MaxValue;
        Instance.maxFps = 0f;
        Instance.maxFrameTimeMs = 0f;
        Instance.frameCount = 0;
        Instance.fpsAccumulator = 0f;
        Instance.snapshotHistory.Clear();
        Instance.recentEvents.Clear();
        Instance.snapshotCount = 0;

        Debug.Log("Performance stats reset");
    }

    [DevCommand("Toggle Performance Overlay", "Debug/Performance")]
    public static void ToggleOverlay()
    {
        if (Instance == null)
        {
            Debug.LogWarning("PerformanceMonitor not initialized");
            return;
        }

        // Takes effect on the next OnGUI call.
        Instance.showOverlay = !Instance.showOverlay;
        Debug.Log($"Performance overlay: {(Instance.showOverlay ? "VISIBLE" : "HIDDEN")}");
    }
    #endregion

    #region Auto-Initialize
    /// <summary>
    /// Runs once, after the first scene has loaded. It creates the monitor and adds the state
    /// tracker to the same GameObject; AddComponent runs each Awake at once, so both persist across
    /// scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void AutoInitialize()
    {
        if (Instance != null) return;

        var monitor = new GameObject("PerformanceMonitor").AddComponent<PerformanceMonitor>();
        var tracker = monitor.gameObject.AddComponent<PerformanceStateTracker>();
    }

    #endregion

}
