/*
 * Before the first scene loads, this creates one hidden object that survives scene changes, turns
 * vsync off, caps the frame rate at 60 and exposes an app-wide cancellation token. On quit it ends
 * any active analytics session and cancels that token. On pause and resume it records the pause
 * time and forwards session paused or resumed events to analytics.
 */
using System;
using System.Threading;

using UnityEngine;
using Analytics;

/// <summary>
/// Global entry point for Unity launch.
/// Works with the current scene.
/// No persistent managers required.
/// </summary>
public class AppLifecycle : MonoBehaviour
{
    private static AppLifecycle instance;
    /// <summary>
    /// After quit cancels this source it is replaced with a fresh one, so Token read afterwards is
    /// a new, uncancelled token, while holders of the old token see cancellation.
    /// </summary>
    private static CancellationTokenSource cts = new CancellationTokenSource();
    public static CancellationToken Token => cts.Token;

    public static DateTime LastPausedAtUtc { get; private set; }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 60;
        // This guard stops a repeat call from creating a duplicate object, yet the frame settings
        // above are still reapplied.
        if (instance != null) return;
        var go = new GameObject("[AppLifecycle]");
        instance = go.AddComponent<AppLifecycle>();
        DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideInHierarchy;
    }

    private void OnApplicationQuit()
    {
        // End session and flush queued events before shutdown
        if (AnalyticsService.IsSessionActive)
        {
            AnalyticsService.LogGameplaySessionEnd("app_quit");
        }

        cts.Cancel();
        cts.Dispose();
        cts = new CancellationTokenSource();
    }

    private void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            LastPausedAtUtc = DateTime.UtcNow;
            Debug.Log("[AppLifecycle] App paused (went to background)");
        }
        else
        {
            if (GameConfig.Obj.DebugOpts.Startup)
                Debug.Log("<color=#ADD8E6>[Startup]</color> [AppLifecycle] App resumed (returned to foreground)");
        }

        // Track session events for audience analytics
        if (!AnalyticsService.IsSessionActive) return;

        if (paused)
        {
            AnalyticsService.LogGameplaySessionPaused();
        }
        else
        {
            AnalyticsService.LogGameplaySessionResumed();
        }
    }
}
