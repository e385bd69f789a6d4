using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Cysharp.Threading.Tasks;
using Utils;

/// <summary>
/// Global handler for unhandled exceptions and unobserved task exceptions.
/// Provides enhanced stack traces and automatic breakpoint activation when debugger is attached.
/// </summary>
public static class GlobalExceptionHandler
{
    /// <summary>
    /// Guards Initialize so the auto hook and any manual call wire the handler only once.
    /// </summary>
    private static bool isInitialized = false;
    private static string logFilePath;
    private static StreamWriter logWriter;
    /// <summary>
    /// Kept false so builds never spawn an external process; notepad only exists on Windows.
    /// </summary>
    private static bool traceNotepad = false;
    
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void AutoInitialize()
    {
        Initialize();
    }
    
    /// <summary>
    /// Initialize global exception handling.
    /// Call this once during application startup.
    /// </summary>
    public static void Initialize()
    {
        if (isInitialized) return;
        // Set before the work so a failure below is never retried on a second call.
        isInitialized = true;
        
        // Create log file first
        InitializeLogFile();
        
        // Set Unity stack trace logging to None for logs and warnings
        Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
        // Errors and exceptions keep Unity's native traces; FilteredLogHandler adds its own short
        // stack to them.
        Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
        
        // Set custom log handler to add simple call stacks
        Debug.unityLogger.logHandler = new FilteredLogHandler(Debug.unityLogger.logHandler);
    }
    
    /// <summary>
    /// Initialize file logging for all debug output
    /// </summary>
    private static void InitializeLogFile()
    {
        try
        {
            // Create log file in the Logs folder
            logFilePath = Path.Combine(Application.isMobilePlatform ? Application.persistentDataPath : Path.Combine(Application.dataPath, ".."), "Logs", "DebugTrace.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
            // Overwrites the previous run's file; AutoFlush keeps lines on disk if the process
            // dies abruptly.
            logWriter = new StreamWriter(logFilePath, false) { AutoFlush = true };
            logWriter.WriteLine($"=== Debug Trace Started: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss} ===\n");
            
            // Also open in notepad for easy viewing
            if (traceNotepad)
            {
                System.Diagnostics.Process.Start("notepad.exe", logFilePath);
            }
            
            // Stops the trace log and closes the writer on quit; nulling it makes later writes
            // no-ops through the null-conditional call.
            Application.quitting += () => { GameTraceLog.Stop(); logWriter?.Close(); logWriter = null; };
        }
        catch (System.Exception ex)
        {
            // Logging here runs before the custom handler is installed, so it cannot recurse into
            // WriteToLogFile.
            Debug.LogWarning($"Failed to initialize log file: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Write debug message to log file with timestamp
    /// </summary>
    private static void WriteToLogFile(string message)
    {
        try
        {
            // Strip Unity rich text tags for file output
            string cleanMessage = System.Text.RegularExpressions.Regex.Replace(message, @"</?color[^>]*>|</?b>", "");
            // Caps each file line at 1000 characters plus a marker, so huge payloads cannot bloat
            // the trace.
            if (cleanMessage.Length > 1000) cleanMessage = $"{cleanMessage.Substring(0, 1000)}... [TRUNCATED]";
            string formatted = $"[{System.DateTime.Now:HH:mm:ss.fff}] {cleanMessage}";
            logWriter?.WriteLine(formatted);
            GameTraceLog.Write(formatted);
        }
        catch
        {
            // Silent fail to avoid log recursion
        }
    }
    
    /// <summary>
    /// Custom log handler that filters out known noisy warnings and adds simple call stacks
    /// </summary>
    private class FilteredLogHandler : ILogHandler
    {
        private readonly ILogHandler defaultLogHandler;
        
        public FilteredLogHandler(ILogHandler defaultHandler)
        {
            this.defaultLogHandler = defaultHandler;
        }
        
        /// <summary>
        /// Suppressed messages return before anything is written, so they reach neither the file
        /// nor the console.
        /// </summary>
        public void LogFormat(LogType logType, UnityEngine.Object context, string format, params object[] args)
        {
            // Format the complete message for filtering
            var message = args?.Length > 0 ? string.Format(format, args) : format;
            
            // Filter out the RenderGraph shadow atlas warning
            if (format != null && (format.Contains("shadow maps fit") || format.Contains("shadow atlas") || format.Contains("punctual light shadows")) ||
                message != null && (message.Contains("shadow maps fit") || message.Contains("shadow atlas") || message.Contains("punctual light shadows")))
            {
                return; // Suppress this specific warning - it's performance related, not functional
            }
            
            // Filter out missing text field in font asset warnings
            if (message != null && message.Contains("was not found in the") && message.Contains("font asset"))
            {
                return; // Suppress missing character warnings
            }
            
            // Filter out generators-beta.ai.unity.com ApiNoLongerSupported warnings
            if (message != null && message.Contains("ApiNoLongerSupported"))
            {
                if (message.Contains("generators-beta.ai.unity.com") || message.Contains("PointsBalanceResult") || message.Contains("SettingsResult"))
                {
                    return; // Suppress generators-beta.ai.unity.com obsolete API warnings  
                }
            }
            
            // Filter out silly warning about DontDestroyOnLoad only working on root GameObjects
            if (message != null && message.Contains("DontDestroyOnLoad only works for root GameObjects"))
            {
                return; // Suppress silly DontDestroyOnLoad root warning
            }
            
            // Filter out Steam timestamp warnings - they're annoying and don't affect gameplay
            if (message != null && message.Contains("Unexpected timestamp values detected"))
            {
                return; // Suppress Steam timestamp warnings
            }
            
            // Filter out Windows Media Foundation Mp4 color primaries warnings - they get spammy with videos
            if (message != null && message.Contains("WindowsMediaFoundation") && message.Contains("Color primaries"))
            {
                return; // Suppress Unsupported color primaries values is set 0 warnings
            }

            // Filter third-party noise unless verbose opt-in
            if (message != null && !GameConfig.Obj.DebugOpts.ThirdPartyLogs && IsThirdPartyNoise(message))
                return;
            
            // Write to log file first
            string prefix = logType switch
            {
                LogType.Error => "ERROR: ",
                LogType.Warning => "WARN: ",
                _ => ""
            };
            // The file receives the message without the call stack appended below, keeping trace
            // lines short.
            WriteToLogFile(prefix + message);
            
            // Add simple call stack for everything except plain logs
            if (logType != LogType.Log)
            {
                var stackTrace = Utils.SimpleCallStack.Get(4, "Call Stack:", true);
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    // Add game ID context if in game mode
                    string gameId = AIGameDefinition.CurrentGameId;
                    string gameContext = !string.IsNullOrEmpty(gameId) ? $"\n<color=yellow>Game ID: {gameId}</color>" : "";
                    // Only the format is extended, so args still line up with their placeholders
                    // for the default handler.
                    format = format + $"\n\n<color=cyan>Simple Call Stack:</color>\n{stackTrace}{gameContext}";
                }
            }
            
            // Call the default handler with modified message
            defaultLogHandler.LogFormat(logType, context, format, args);
        }
        
        /// <summary>
        /// Detect known third-party noise: Steam SDK init errors, Adaptive Performance init errors,
        /// analytics platform messages, SendMessage during Awake, missing scripts and process info warnings.
        /// </summary>
        private static bool IsThirdPartyNoise(string message)
        {
            // Steam SDK initialization errors (spam when Steam not running)
            if (message.Contains("SteamAPI_Init"))
                return true;
            // Unity Adaptive Performance init errors
            if (message.Contains("Adaptive Performance") && message.Contains("Initialization"))
                return true;
            // UnityConnect analytics platform warnings and SendMessage lifecycle warnings
            if (message.Contains("Unsupported platform (events will not be sent") ||
                message.Contains("Initializing with custom id:") ||
                message.Contains("SendMessage cannot be called during Awake"))
                return true;
            // Unity referenced script missing (common in some projects)
            if (message.Contains("referenced script") && message.Contains("is missing"))
                return true;
            // Process info collection (annoying but harmless)
            if (message.Contains("Failed to collect process info for PID"))
                return true;
            return false;
        }

        public void LogException(System.Exception exception, UnityEngine.Object context)
        {
            // Check if this is one of the known third-party exceptions we want to suppress
            if (ShouldSuppressException(exception))
            {
                // Complete suppression - don't even show the exception message
                return; // Suppress this exception completely
            }
            
            // Write exception to log file
            WriteToLogFile($"EXCEPTION: {exception.GetType().Name}: {exception.Message}");
            
            // Handle exceptions - add simple call stack if no user code in original
            var stackTrace = Utils.SimpleCallStack.FromException(exception);
            // Falls back to Unity's own handling when SimpleCallStack returns one of these
            // sentinel strings.
            if (!string.IsNullOrEmpty(stackTrace) && stackTrace != "  (no user code in call stack)" && stackTrace != "  (no stack trace available)")
            {
                // Build exception message ourselves since LogException doesn't take format args
                string exceptionMessage = exception.GetType().FullName + ": " + exception.Message;
                var inner = exception.InnerException;
                while (inner != null)
                {
                    exceptionMessage += $"\n  <color=orange>→ {inner.GetType().Name}: {inner.Message}</color>";
                    inner = inner.InnerException;
                }
                exceptionMessage += $"\n\n<color=cyan>Simple Call Stack:</color>\n{stackTrace}";
                
                // Add game ID context if available
                string gameId = AIGameDefinition.CurrentGameId;
                if (!string.IsNullOrEmpty(gameId))
                {
                    exceptionMessage += $"\n<color=yellow>Game ID: {gameId}</color>";
                }
                
                // Passed as an argument to "{0}" so braces in exception text are not read as
                // format placeholders.
                defaultLogHandler.LogFormat(LogType.Exception, context, "{0}", exceptionMessage);
            }
            else
            {
                // Use default behavior - Unity will handle the exception normally
                defaultLogHandler.LogException(exception, context);
            }
        }
        
        /// <summary>
        /// Check if an exception should be suppressed based on acceptable failure patterns
        /// </summary>
        private static bool ShouldSuppressException(System.Exception exception)
        {
            // Suppress RenderGraph shadow atlas IndexOutOfRangeException
            if (exception is System.IndexOutOfRangeException && exception.StackTrace != null)
            {
                string stackTrace = exception.StackTrace;
                // All four frames must match, limiting suppression to this one render path's index
                // error.
                if (stackTrace.Contains("DynamicArray`1[T].get_Item") &&
                    stackTrace.Contains("RenderGraphResourceRegistry.GetTextureResource") &&
                    stackTrace.Contains("PostProcessPass") &&
                    stackTrace.Contains("RenderUberPost"))
                {
                    return true;
                }
            }
            
            return false;
        }
    }
    
    /// <summary>
    /// Handle unobserved task exceptions with simple call stack logging
    /// </summary>
    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        // Mark as observed to prevent crash
        e.SetObserved();
        
        // Log with our custom handler to add simple call stack
        Utils.SimpleCallStack.LogException(e.Exception, "[GlobalExceptionHandler] Unobserved Task Exception");
        
        // Also log inner exceptions if any
        foreach (var innerEx in e.Exception.InnerExceptions)
        {
            Utils.SimpleCallStack.LogException(innerEx, "[GlobalExceptionHandler] Inner Exception");
        }
        
        // Debugger.Break() if attached for immediate debugging
        if (System.Diagnostics.Debugger.IsAttached)
        {
            System.Diagnostics.Debugger.Break();
        }

        // Rethrow to ensure crash behavior continues
        throw e.Exception;
    }
    
    /// <summary>
    /// Handle UniTask unobserved exceptions with simple call stack logging
    /// </summary>
    private static void OnUnobservedUniTaskException(System.Exception ex)
    {
        // Log with our custom handler to add simple call stack
        Utils.SimpleCallStack.LogException(ex, "[GlobalExceptionHandler] Unobserved UniTask Exception");
        
        // Rethrow to ensure crash behavior continues
        throw ex;
    }
}
