// Stand-in for UnityEngine.Application: paths under the data folder (GAME_DATA_DIR), platform facts, quit and log events.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, WSAPlayerX86 = 18, WSAPlayerX64 = 19, WSAPlayerARM = 20,
        PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, Stadia = 34, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38,
        VisionOS = 47
    }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese,
        Finnish, French, German, Greek, Hebrew, Hugarian, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian,
        Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish, Swedish, Thai, Turkish,
        Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Hindi, Unknown, Hungarian = Hugarian
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        private static string s_DataRoot;
        private static readonly Dictionary<LogType, StackTraceLogType> s_StackTrace = new Dictionary<LogType, StackTraceLogType>
        {
            { LogType.Log, StackTraceLogType.None }, { LogType.Warning, StackTraceLogType.None },
            { LogType.Error, StackTraceLogType.None }, { LogType.Assert, StackTraceLogType.None }, { LogType.Exception, StackTraceLogType.ScriptOnly },
        };
        internal static volatile bool s_QuitRequested;
        internal static int s_ExitCode;
        [ThreadStatic] private static bool t_InLogCallback;

        /// <summary>The stand-in's data folder: GAME_DATA_DIR, default ./.data. Created on first use.</summary>
        public static string DataRoot
        {
            get
            {
                if (s_DataRoot == null)
                {
                    var env = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                    s_DataRoot = Path.GetFullPath(string.IsNullOrEmpty(env) ? ".data" : env);
                }
                Directory.CreateDirectory(s_DataRoot);
                return s_DataRoot;
            }
            set { s_DataRoot = value == null ? null : Path.GetFullPath(value); }
        }
        private static string Sub(string name) { var p = Path.Combine(DataRoot, name); Directory.CreateDirectory(p); return p; }

        public static string persistentDataPath => Sub("persistent");
        /// <summary>
        /// Unity's dataPath is the player's own game data folder; here it is a folder named data
        /// made under DataRoot.
        /// </summary>
        public static string dataPath => Sub("data");
        public static string temporaryCachePath => Sub("cache");
        /// <summary>The build's read-only StreamingAssets: GAME_STREAMING_DIR, else `StreamingAssets` beside the Resources folder.</summary>
        public static string streamingAssetsPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("GAME_STREAMING_DIR");
                return Path.GetFullPath(!string.IsNullOrEmpty(env) ? env : Path.Combine(Resources.RootPath, "..", "StreamingAssets"));
            }
        }
        public static string consoleLogPath => Path.Combine(DataRoot, "Player.log");
        public static string absoluteURL => "";

        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Studio";
        public static string identifier { get; set; } = "com.studio.game";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "00000000000000000000000000000000";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isBatchMode => false;
        public static bool isFocused { get; private set; } = true;
        public static bool isMobilePlatform => platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;
        /// <summary>
        /// Always false, even when platform is set to a console such as PS5, where Unity reports
        /// true.
        /// </summary>
        public static bool isConsolePlatform => false;
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        public static int backgroundLoadingPriority { get; set; }
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;
        /// <summary>False when GAME_LOG=off: Debug output then only reaches the log events.</summary>
        public static bool LogToConsole { get; set; } = Environment.GetEnvironmentVariable("GAME_LOG") != "off";

        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action unloading;
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<string> deepLinkActivated;

        /// <summary>Where OpenURL sends a URL; the browser stand-in replaces it.</summary>
        public static Action<string> UrlOpener { get; set; } = url => Debug.Log($"[OpenURL] {url}");

        public static void OpenURL(string url) => UrlOpener?.Invoke(url);

        public static void Quit() => Quit(0);
        /// <summary>
        /// Unity ends the player after the frame; here Quit only stores the exit code and sets the
        /// flag that QuitRequested reads, and the quitting event fires only when RaiseQuitting is
        /// called.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            s_ExitCode = exitCode;
            s_QuitRequested = true;
        }
        public static bool QuitRequested => s_QuitRequested;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => s_StackTrace.TryGetValue(logType, out var t) ? t : StackTraceLogType.None;
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => s_StackTrace[logType] = stackTraceType;
        /// <summary>
        /// Always true, where Unity returns false for a scene that is not in the build.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => true;
        public static bool HasUserAuthorization(UserAuthorization mode) => true;
        public static AsyncOperation RequestUserAuthorization(UserAuthorization mode) { var op = new AsyncOperation(); op.SetDone(); return op; }

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseFocus(bool focus)
        {
            isFocused = focus;
            focusChanged?.Invoke(focus);
        }
        internal static void RaiseLowMemory() => lowMemory?.Invoke();
        internal static void RaiseDeepLink(string url) => deepLinkActivated?.Invoke(url);

        internal static void RaiseLog(string message, string trace, LogType type)
        {
            if (t_InLogCallback) return;
            t_InLogCallback = true;
            try
            {
                try { logMessageReceivedThreaded?.Invoke(message, trace, type); } catch (Exception) { }
                var main = logMessageReceived;
                if (main != null)
                {
                    if (PlayerLoopRunner.IsMainThread || PlayerLoopRunner.MainThreadId == -1) { try { main(message, trace, type); } catch (Exception) { } }
                    else PlayerLoopRunner.Context.Post(_ => { try { main(message, trace, type); } catch (Exception) { } }, null);
                }
            }
            finally { t_InLogCallback = false; }
        }

        /// <summary>Reset for tests: clears the quit request.</summary>
        public static void ResetQuit() { s_QuitRequested = false; s_ExitCode = 0; }
    }

    public enum UserAuthorization { WebCam = 1, Microphone = 2 }
}

namespace UnityEngine.Device
{
    public static class Application
    {
        public static RuntimePlatform platform => UnityEngine.Application.platform;
        public static bool isMobilePlatform => UnityEngine.Application.isMobilePlatform;
        public static bool isEditor => UnityEngine.Application.isEditor;
        public static string persistentDataPath => UnityEngine.Application.persistentDataPath;
        public static SystemLanguage systemLanguage => UnityEngine.Application.systemLanguage;
    }
    public static class Screen
    {
        public static int width => UnityEngine.Screen.width;
        public static int height => UnityEngine.Screen.height;
        public static float dpi => UnityEngine.Screen.dpi;
        public static Rect safeArea => UnityEngine.Screen.safeArea;
    }
    public static class SystemInfo
    {
        public static string deviceModel => UnityEngine.SystemInfo.deviceModel;
        public static string deviceUniqueIdentifier => UnityEngine.SystemInfo.deviceUniqueIdentifier;
        public static DeviceType deviceType => UnityEngine.SystemInfo.deviceType;
        public static string operatingSystem => UnityEngine.SystemInfo.operatingSystem;
    }
}
