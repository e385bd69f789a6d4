using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mobile-optimized logger that writes errors to a file for post-crash analysis.
/// Works without ADB or cable connection - all logs are saved on device.
/// Use the debug console command "shareprevlog" to share crash logs.
/// </summary>
public static class MobileLogger
{
    /// <summary>
    /// Oldest in-memory entries are dropped past this count; the file keeps everything.
    /// </summary>
    private const int MaxLogEntries = 2000; // In-memory buffer for console display
    /// <summary>
    /// Counted over all matching files in the folder, including the current one.
    /// </summary>
    private const int MaxKeepLogFiles = 5; // Keep last N log files
    
    private static string currentLogFilePath;
    private static string previousLogFilePath;
    private static string logsFolder;
    private static FileStream fileStream;
    private static StreamWriter logWriter;
    private static List<LogEntry> logEntries = new List<LogEntry>();
    private static readonly object writeLock = new object();
    private static bool isInitialized;
    private static int errorCount;
    private static int warningCount;
    private static int mainThreadId;
    
    private struct LogEntry
    {
        public DateTime Timestamp;
        public string Message;
        public LogType Type;
        public string StackTrace;
    }
    
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void AutoInitialize()
    {
    }
    
    /// <summary>
    /// Manual initialization - call this explicitly if needed
    /// </summary>
    public static void Initialize()
    {
        // Guards against subscribing the log callbacks twice.
        if (isInitialized) return;
        isInitialized = true;
        mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        
        InitializeLogFile();
        
        // Subscribe to Unity's log callback - singlethreaded version has better stack traces
        Application.logMessageReceived += OnLogMessageReceived;
        // The threaded callback also receives messages already handled by logMessageReceived, so
        // it skips those raised on the main thread.
        Application.logMessageReceivedThreaded += OnLogMessageReceivedThreaded;
        Application.quitting += OnQuitting;
        Application.focusChanged += OnFocusChanged;
        
        // Log startup info
        LogInternal("═══════════════════ SESSION START ═══════════════════", LogType.Log, null, true);
        LogInternal($"Device: {SystemInfo.deviceModel}", LogType.Log);
        LogInternal($"OS: {SystemInfo.operatingSystem}", LogType.Log);
        LogInternal($"Unity: {Application.unityVersion}", LogType.Log);
        LogInternal($"App: {Application.productName} v{AppVersion.Label} ({Application.identifier})", LogType.Log);
        LogInternal($"Memory: {SystemInfo.systemMemorySize}MB RAM, {SystemInfo.graphicsMemorySize}MB VRAM", LogType.Log);
        LogInternal($"GPU: {SystemInfo.graphicsDeviceName}", LogType.Log);
        LogInternal("═══════════════════════════════════════════════════════", LogType.Log, null, true);
    }
    
    private static void InitializeLogFile()
    {
        try
        {
            logsFolder = Path.Combine(Application.persistentDataPath, "MobileLogs");
            Directory.CreateDirectory(logsFolder);
            
            // Find previous log file before creating new one
            FindPreviousLogFile();
            
            // The sortable timestamp lets the previous-file and cleanup code find the newest and
            // oldest by plain name order. Two launches in the same second reuse the name, and
            // FileMode.Create then overwrites it.
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            currentLogFilePath = Path.Combine(logsFolder, $"PelnoRo_{timestamp}.log");
            
            // Use FileStream with explicit sharing and write-through for immediate writes
            fileStream = new FileStream(
                currentLogFilePath, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);
            
            // On failure logWriter stays null, and every log call then returns early; the logger
            // is inert but Initialize will not retry.
            logWriter = new StreamWriter(fileStream, Encoding.UTF8) { AutoFlush = true };
            
            WriteHeader();
            CleanupOldLogs();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[MobileLogger] Failed to initialize: {e.Message}");
        }
    }
    
    private static void FindPreviousLogFile()
    {
        try
        {
            var logFiles = Directory.GetFiles(logsFolder, "PelnoRo_*.log");
            if (logFiles.Length > 0)
            {
                // Sort by name (which includes timestamp) and get the most recent
                Array.Sort(logFiles);
                // Last in sorted order is the newest, since names differ only by timestamp.
                previousLogFilePath = logFiles[logFiles.Length - 1];
            }
        }
        catch { }
    }
    
    private static void WriteHeader()
    {
        var header = new StringBuilder();
        header.AppendLine("╔════════════════════════════════════════════════════════════════════════╗");
        header.AppendLine("║                      PELNORO MOBILE DEBUG LOG                       ║");
        header.AppendLine("╠════════════════════════════════════════════════════════════════════════╣");
        header.AppendLine($"║  Created: {DateTime.Now:yyyy-MM-dd HH:mm:ss}                                        ║");
        header.AppendLine($"║  Platform: {Application.platform,-60} ║");
        header.AppendLine("╠════════════════════════════════════════════════════════════════════════╣");
        header.AppendLine("║  [ERR] = Error (RED)    [EXC] = Exception    [WRN] = Warning           ║");
        header.AppendLine("║  [INF] = Info           [AST] = Assert                                 ║");
        header.AppendLine("║                                                                        ║");
        header.AppendLine("║  TIP: After a crash, relaunch the app and type 'shareprevlog' in the  ║");
        header.AppendLine("║       debug console to share the crash log.                           ║");
        header.AppendLine("╚════════════════════════════════════════════════════════════════════════╝");
        header.AppendLine();
        
        lock (writeLock)
        {
            logWriter?.WriteLine(header.ToString());
        }
    }
    
    private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
    {
        LogInternal(condition, type, stackTrace);
    }
    
    private static void OnLogMessageReceivedThreaded(string condition, string stackTrace, LogType type)
    {
        // Main-thread messages are already handled by OnLogMessageReceived
        if (System.Threading.Thread.CurrentThread.ManagedThreadId == mainThreadId) return;
        
        // Always log errors immediately to file in case of crash
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            LogInternal(condition, type, stackTrace, forceFlush: true);
        }
    }
    
    private static void LogInternal(string message, LogType type, string stackTrace = null, bool forceFlush = false)
    {
        // Entries before Initialize, after shutdown, or after a failed file open are neither
        // buffered nor written.
        if (!isInitialized || logWriter == null) return;
        
        var entry = new LogEntry
        {
            Timestamp = DateTime.Now,
            Message = message,
            Type = type,
            StackTrace = stackTrace
        };
        
        // Track error counts
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            // Interlocked because the threaded callback may run off the main thread.
            System.Threading.Interlocked.Increment(ref errorCount);
        }
        else if (type == LogType.Warning)
        {
            System.Threading.Interlocked.Increment(ref warningCount);
        }
        
        // Keep in memory buffer
        lock (logEntries)
        {
            // Locking the list itself keeps readers such as GetRecentLogsFormatted consistent with
            // writers.
            logEntries.Add(entry);
            if (logEntries.Count > MaxLogEntries)
            {
                // Removing index 0 is linear in the buffer size, but the list never exceeds 2001
                // entries.
                logEntries.RemoveAt(0);
            }
        }
        
        // Write to file (always flush on errors)
        WriteToFile(entry, forceFlush || type == LogType.Error || type == LogType.Exception);
    }
    
    private static void WriteToFile(LogEntry entry, bool forceFlush)
    {
        if (logWriter == null) return;
        
        try
        {
            lock (writeLock)
            {
                string prefix = GetLogPrefix(entry.Type);
                string time = entry.Timestamp.ToString("HH:mm:ss.fff");
                string line = $"[{time}] {prefix} {entry.Message}";
                
                logWriter.WriteLine(line);
                
                // Always include stack trace for errors/exceptions
                if ((entry.Type == LogType.Error || entry.Type == LogType.Exception || entry.Type == LogType.Assert) 
                    && !string.IsNullOrEmpty(entry.StackTrace))
                {
                    string formattedStack = FormatStackTrace(entry.StackTrace);
                    logWriter.WriteLine(formattedStack);
                }
                
                // Force flush for errors/exceptions to ensure data is written before potential crash
                if (forceFlush)
                {
                    logWriter.Flush();
                    // Flush(true) asks the OS to push the data to disk, not only into the OS
                    // cache.
                    fileStream?.Flush(true);
                }
            }
        }
        catch { }
    }
    
    private static string GetLogPrefix(LogType type)
    {
        switch (type)
        {
            case LogType.Error: return "[ERR]";
            case LogType.Exception: return "[EXC]";
            case LogType.Warning: return "[WRN]";
            case LogType.Assert: return "[AST]";
            default: return "[INF]";
        }
    }
    
    private static string FormatStackTrace(string stackTrace)
    {
        if (string.IsNullOrEmpty(stackTrace)) return "";
        
        var sb = new StringBuilder();
        var lines = stackTrace.Split('\n');
        
        // Include full stack trace but limit very long lines
        int maxLines = Math.Min(lines.Length, 15);
        for (int i = 0; i < maxLines; i++)
        {
            var line = lines[i].Trim();
            if (!string.IsNullOrEmpty(line))
            {
                sb.AppendLine($"       └─ {line}");
            }
        }
        
        if (lines.Length > 15)
        {
            // Example: a 20-line trace prints 15 lines and "+5 more frames".
            sb.AppendLine($"       └─ ... (+{lines.Length - 15} more frames)");
        }
        
        return sb.ToString().TrimEnd();
    }
    
    private static void CleanupOldLogs()
    {
        try
        {
            var logFiles = Directory.GetFiles(logsFolder, "PelnoRo_*.log");
            // Example: 7 files keep the 5 newest and delete the 2 oldest.
            if (logFiles.Length > MaxKeepLogFiles)
            {
                Array.Sort(logFiles);
                // Delete oldest files, keep current
                for (int i = 0; i < logFiles.Length - MaxKeepLogFiles; i++)
                {
                    // Skips the open file in case it sorts among the oldest.
                    if (logFiles[i] != currentLogFilePath)
                    {
                        File.Delete(logFiles[i]);
                    }
                }
            }
        }
        catch { }
    }
    
    private static void OnFocusChanged(bool hasFocus)
    {
        // Flush logs when app loses focus (user might be switching apps to investigate)
        if (!hasFocus)
        {
            FlushLog();
        }
    }
    
    private static void OnQuitting()
    {
        LogInternal("═══════════════════ SESSION END (Normal) ═══════════════════", LogType.Log, null, true);
        // Closing also detaches the log callbacks so nothing writes to a closed stream.
        CloseLog();
    }
    
    private static void FlushLog()
    {
        try
        {
            lock (writeLock)
            {
                logWriter?.Flush();
                fileStream?.Flush(true);
            }
        }
        catch { }
    }
    
    private static void CloseLog()
    {
        // Unsubscribe from events
        Application.logMessageReceived -= OnLogMessageReceived;
        Application.logMessageReceivedThreaded -= OnLogMessageReceivedThreaded;
        Application.focusChanged -= OnFocusChanged;
        
        try
        {
            lock (writeLock)
            {
                logWriter?.WriteLine();
                logWriter?.WriteLine($"═══════════════════ Log closed: {DateTime.Now:HH:mm:ss} ═══════════════════");
                logWriter?.Flush();
                logWriter?.Close();
                fileStream?.Close();
            }
        }
        catch { }
        finally
        {
            // Nulling the writer makes later LogInternal and WriteToFile calls return early.
            logWriter = null;
            fileStream = null;
        }
    }
    
    /// <summary>
    /// Share the current session log file (same as crash logs)
    /// </summary>
    public static void ShareLog()
    {
        ShareLogFile(currentLogFilePath, "Current Session Log");
    }
    
    /// <summary>
    /// Share the previous session log file (useful after a crash)
    /// </summary>
    public static void SharePreviousLog()
    {
        if (string.IsNullOrEmpty(previousLogFilePath) || !File.Exists(previousLogFilePath))
        {
            Debug.LogWarning("[MobileLogger] No previous log file found");
            return;
        }
        ShareLogFile(previousLogFilePath, "Previous Session Log (Crash Log)");
    }
    
    private static void ShareLogFile(string filePath, string description)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
        {
            Debug.LogWarning($"[MobileLogger] Log file not found: {filePath}");
            return;
        }
        
        try
        {
            // Flush current logs before sharing
            if (filePath == currentLogFilePath)
            {
                lock (writeLock)
                {
                    logWriter?.WriteLine();
                    logWriter?.WriteLine($"═══════════════════ LOG SHARED: {DateTime.Now:HH:mm:ss} ═══════════════════");
                    logWriter?.Flush();
                    fileStream?.Flush(true);
                }
            }
            
            Debug.Log($"[MobileLogger] Log file: {filePath}");
            
            // On mobile, the log file is saved to persistentDataPath
            // The file path is stored in MobileLogs folder within the app's persistent data
            
        }
        catch (Exception e)
        {
            Debug.LogError($"[MobileLogger] Failed to share log: {e.Message}");
        }
    }
    
    /// <summary>
    /// Get recent logs formatted for display
    /// </summary>
    public static string GetRecentLogsFormatted(int count = 100)
    {
        var sb = new StringBuilder();
        
        lock (logEntries)
        {
            // Example: 150 buffered entries and count 100 start at index 50; a count above the
            // total shows all.
            int start = Math.Max(0, logEntries.Count - count);
            for (int i = start; i < logEntries.Count; i++)
            {
                var entry = logEntries[i];
                string color = GetColorForLogType(entry.Type);
                string time = entry.Timestamp.ToString("HH:mm:ss");
                string prefix = GetLogPrefix(entry.Type);
                
                // Truncate long messages
                string message = TruncateMessage(entry.Message, 200);
                
                // Rich-text colour tags for Unity UI; a message containing tags of its own can
                // upset the markup.
                sb.AppendLine($"<color={color}>[{time}] {prefix} {message}</color>");
            }
        }
        
        return sb.ToString();
    }
    
    private static string GetColorForLogType(LogType type)
    {
        switch (type)
        {
            case LogType.Error: return "#FF4444";
            case LogType.Exception: return "#FF6B6B";
            case LogType.Warning: return "#FFAA00";
            case LogType.Assert: return "#FF00FF";
            default: return "#CCCCCC";
        }
    }
    
    private static string TruncateMessage(string message, int maxLength)
    {
        if (string.IsNullOrEmpty(message)) return "";
        
        // Remove newlines for display
        message = message.Replace("\n", " ").Replace("\r", "");
        
        if (message.Length <= maxLength) return message;
        return message.Substring(0, maxLength) + "...";
    }
    
    /// <summary>
    /// Get the current log file path
    /// </summary>
    public static string GetCurrentLogPath() => currentLogFilePath;
    
    /// <summary>
    /// Get the previous log file path (from last session/crash)
    /// </summary>
    public static string GetPreviousLogPath() => previousLogFilePath;
    
    /// <summary>
    /// Get the logs folder path
    /// </summary>
    public static string GetLogsFolder() => logsFolder;
    
    /// <summary>
    /// Get total log count
    /// </summary>
    public static int GetLogCount()
    {
        lock (logEntries)
        {
            return logEntries.Count;
        }
    }
    
    /// <summary>
    /// Get error and warning counts
    /// </summary>
    public static (int errors, int warnings) GetErrorCounts()
    {
        // Reads are not synchronised with the Interlocked increments, so values may lag slightly.
        return (errorCount, warningCount);
    }
    
    /// <summary>
    /// Check if there's a previous log file available
    /// </summary>
    public static bool HasPreviousLog() => !string.IsNullOrEmpty(previousLogFilePath) && File.Exists(previousLogFilePath);
    
    /// <summary>
    /// Clear all in-memory logs (but not the files)
    /// </summary>
    public static void ClearMemoryLogs()
    {
        lock (logEntries)
        {
            logEntries.Clear();
        }
        // The counts reset with the buffer so they describe what is shown.
        errorCount = 0;
        warningCount = 0;
    }
}
