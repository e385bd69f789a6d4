using UnityEngine;
using Cysharp.Threading.Tasks;
using System;
using Utils;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Static state bridge between the PlacementDebugWindow (Editor) and
    /// the object placement loop (runtime). Placers write status here each
    /// iteration and optionally pause for user input to step forward.
    /// </summary>
    public static class PlacementDebugState
    {
        // --- Status fields (written by placers, read by the EditorWindow) ---
        public static string ObjectName;
        public static string DetailLine1;
        public static string DetailLine2;
        public static string BestSurfaceName;
        public static string StepLabel;
        public static int SurfaceIndex;
        public static int SurfaceCount;
        public static int CandidateIndex;
        /// <summary>
        /// Nine is the default total when a placer does not set one.
        /// </summary>
        public static int CandidateTotal = 9;
        /// <summary>
        /// MinValue lets any real score replace it as the best.
        /// </summary>
        public static float BestScore = float.MinValue;

        // --- Stepping control ---
        public static bool WaitingForStep;
        public static bool SkipRemainingDebugSteps;

        // Best candidate so far: bounds, rotation and status label.
        public static (Bounds bounds, Quaternion rotation, string label)? BestSoFarVisual;

        /// <summary>True while at least one scene placement debug session is active (see ReleaseDebugSession).</summary>
        public static bool HasActivePlacementDebugSession => debugSessionRefCount > 0;

        static int debugSessionRefCount;

        /// <summary>Invoked with true when the first debug session begins and with false when the last one ends.</summary>
        public static Action<bool> OnSessionChanged;

        public static void AcquireDebugSession()
        {
            debugSessionRefCount++;
            if (debugSessionRefCount == 1)
                OnSessionChanged?.Invoke(true);
        }

        public static void ReleaseDebugSession()
        {
            // The count is clamped at zero, so an extra release does not make it negative, though
            // it does raise the closed event again.
            debugSessionRefCount = Mathf.Max(0, debugSessionRefCount - 1);
            if (debugSessionRefCount == 0)
                OnSessionChanged?.Invoke(false);
        }
        
        // True while a batch of placement phases is running.
        public static bool InPlacementBatch;

        // DebugDisabledByUser is set when the user closes the debug window (disables debug);
        // WaitForDebugAdvanceAsync then returns immediately.
        public static bool DebugDisabledByUser;

        static bool StepAdvanceSignaled;

        /// <summary>
        /// Call from a placement loop at the point where the debug
        /// visualisation is drawn. If stepping is enabled, pauses until the
        /// user clicks "Step". If no placement debug option is enabled or the
        /// user closed the window, returns immediately.
        /// </summary>
        public static async UniTask WaitForDebugAdvanceAsync()
        {
            // This returns at once unless at least one of the three placer debug options is on.
            if (!GameConfig.Obj.DebugOpts.TabletopObjectPlacer &&
                !GameConfig.Obj.DebugOpts.FloorObjectPlacer &&
                !GameConfig.Obj.DebugOpts.EmptySpaceFiller)
                return;
            if (SkipRemainingDebugSteps || DebugDisabledByUser)
                return;

            WaitingForStep = true;
            StepAdvanceSignaled = false;
            // The loop also exits when play mode stops, so a pending step wait cannot block the
            // loop after play ends.
            while (!StepAdvanceSignaled && !SkipRemainingDebugSteps &&
                   Application.isPlaying && !DebugUtils.IsExitingPlayMode)
                await UniTask.Yield(PlayerLoopTiming.Update);

            // The signal is cleared after use so one Step click advances exactly one wait.
            StepAdvanceSignaled = false;
            WaitingForStep = false;
        }

        /// <summary>Called by the EditorWindow's Step button.</summary>
        public static void SignalAdvanceStepFromEditor()
        {
            StepAdvanceSignaled = true;
        }

        /// <summary>
        /// Called by the EditorWindow when it is closed (e.g. user clicks X). Ends the
        /// debug session as if built with debugging disabled and releases any paused step wait.
        /// Only runs if at least one placement debug session is active.
        /// </summary>
        public static void NotifyPlacementDebugWindowClosedByUser()
        {
            if (debugSessionRefCount == 0)
                return;
            // DebugDisabledByUser is never cleared in the code shown, so every later wait returns
            // immediately.
            DebugDisabledByUser = true;
            SkipRemainingDebugSteps = true;
            StepAdvanceSignaled = true;
        }

        /// <summary>Called by the EditorWindow's Continue button.</summary>
        public static void SignalSkipCurrentObjectFromEditor()
        {
            SkipRemainingDebugSteps = true;
            StepAdvanceSignaled = true;
        }

        /// <summary>
        /// Resets status fields for a new object.
        /// </summary>
        public static void ResetForNewObject(string objectName, string detail1 = null)
        {
            ObjectName = objectName;
            DetailLine1 = detail1 ?? "none";
            DetailLine2 = null;
            BestScore = float.MinValue;
            BestSurfaceName = null;
            StepLabel = null;
            SurfaceIndex = 0;
            SurfaceCount = 0;
            CandidateIndex = 0;
            // Skip is per object: the Continue button skips only the steps left for the current
            // object.
            SkipRemainingDebugSteps = false;
            StepAdvanceSignaled = false;
            WaitingForStep = false;
            BestSoFarVisual = null;
            
        }
    }
}
