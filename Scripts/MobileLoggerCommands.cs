/*
 * Exposes MobileLogger's log paths, counts and in-memory buffer as debug console commands, some
 * also listed as DevCommands under Debug/Logs. Each method is static and stateless, calls
 * MobileLogger directly and reports through Debug.Log. The test commands emit an error, a warning
 * or an exception so the logger's capture can be checked from the console.
 */
using UnityEngine;
using IngameDebugConsole;

/// <summary>
/// DevCommands for inspecting mobile log files from the debug console.
/// Use 'sharelog' or 'shareprevlog' from the console to show the log file paths.
/// </summary>
[DevCommands]
public static class MobileLoggerCommands
{
    [DevCommand("Share Log", "Debug/Logs")]
    [ConsoleMethod("sharelog", "Share the current session's debug log file")]
    public static void ShareLog()
    {
        // Nothing is sent anywhere here; the path is only written to the log, where the console
        // shows it.
        Debug.Log($"[MobileLogger] Log file: {MobileLogger.GetCurrentLogPath()}");
    }

    [DevCommand("Share Crash Log", "Debug/Logs")]
    [ConsoleMethod("shareprevlog", "Share the previous session's log (use after a crash to get crash logs)")]
    public static void SharePreviousLog()
    {
        Debug.Log($"[MobileLogger] Previous log: {MobileLogger.GetPreviousLogPath()}");
    }

    [ConsoleMethod("logstats", "Show log statistics (error and warning counts)")]
    public static void LogStats()
    {
        // Total comes from a separate call, so it is not derived from errors plus warnings; for
        // example 2 errors and 5 warnings may show beside a total of 40.
        var (errors, warnings) = MobileLogger.GetErrorCounts();
        int total = MobileLogger.GetLogCount();

        Debug.Log($"<color=#FF4444>Errors: {errors}</color>  <color=#FFAA00>Warnings: {warnings}</color>  Total: {total}");

        // The hint is printed only when a previous session's log exists.
        if (MobileLogger.HasPreviousLog())
        {
            Debug.Log("<color=#00FF00>Previous session log available - use 'Share Crash Log' to share</color>");
        }
    }

    [ConsoleMethod("logpath", "Show paths to log files")]
    public static void LogPath()
    {
        Debug.Log($"Current log: {MobileLogger.GetCurrentLogPath()}");
        // A null previous path is shown as "(none)" instead of an empty value.
        Debug.Log($"Previous log: {MobileLogger.GetPreviousLogPath() ?? "(none)"}");
        Debug.Log($"Logs folder: {MobileLogger.GetLogsFolder()}");
    }

    [ConsoleMethod("clearlogs", "Clear in-memory logs (files are not deleted)")]
    public static void ClearLogs()
    {
        MobileLogger.ClearMemoryLogs();
        Debug.Log("[MobileLogger] In-memory logs cleared");
    }

    [ConsoleMethod("testerror", "Generate a test error for debugging")]
    public static void TestError()
    {
        Debug.LogError("[TEST] This is a test error message");
    }

    [ConsoleMethod("testwarning", "Generate a test warning for debugging")]
    public static void TestWarning()
    {
        Debug.LogWarning("[TEST] This is a test warning message");
    }

    [ConsoleMethod("testcrash", "Simulate a crash by throwing an unhandled exception")]
    public static void TestCrash()
    {
        Debug.LogWarning("[TEST] About to throw test exception...");
        // The warning is logged before the throw so it sits ahead of the exception in the log;
        // after a restart that log is reached through shareprevlog.
        throw new System.Exception("[TEST] Simulated crash exception - check logs after restart");
    }
}
