using System.Diagnostics;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Utils
{
    /// <summary>Debug-only helpers: assertions and stepping points for placement debugging.</summary>
    public static class DebugUtils
    {
        /// <summary>Set while the editor leaves play mode; debug waits stop blocking then.</summary>
        public static bool IsExitingPlayMode { get; set; }

        /// <summary>Seconds a debug break waits before going on by itself.</summary>
        public static float BreakSeconds { get; set; } = 0f;

        [Conditional("UNITY_ASSERTIONS"), Conditional("DEBUG")]
        public static void Assert(bool condition, string message)
        {
            if (!condition) Debug.LogError("Assertion failed: " + message);
        }

        /// <summary>A stepping point: yields a frame (or BreakSeconds) so drawn debug shapes can be seen.</summary>
        public static async UniTask BreakAndWait()
        {
            if (IsExitingPlayMode || !Application.isPlaying) return;
            if (BreakSeconds > 0f) await UniTask.Delay(System.TimeSpan.FromSeconds(BreakSeconds));
            else await UniTask.Yield();
        }
    }
}
