using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;

namespace Utils
{
    /// <summary>
    /// Verbose mode tracking for later analysis
    /// </summary>
    public static class UniTaskMonitor
    {
        /// <summary>
        /// Every piece of monitor state goes through DualLocal wrappers and is lazily created by
        /// the properties below, so each starts empty (or 0/false) on first use.
        /// </summary>
        private static readonly PelnoRo.DualLocal<System.Collections.Generic.List<TrackedTask>> _activeTasks = new PelnoRo.DualLocal<System.Collections.Generic.List<TrackedTask>>();
        private static readonly PelnoRo.DualLocal<System.Collections.Generic.HashSet<int>> _warnedTaskIds = new PelnoRo.DualLocal<System.Collections.Generic.HashSet<int>>();
        private static readonly PelnoRo.DualLocalValue<int> _nextId = new PelnoRo.DualLocalValue<int>();
        private static readonly PelnoRo.DualLocalValue<bool> _monitorLoopRunning = new PelnoRo.DualLocalValue<bool>();

        // Backed by *Locals* above, not by the property itself — never reference `activeTasks` here (that would recurse).
        private static List<TrackedTask> activeTasks => _activeTasks.Value ??= new List<TrackedTask>();
        private static HashSet<int> warnedTaskIds => _warnedTaskIds.Value ??= new HashSet<int>();
        /// <summary>
        /// An unset counter reads as 0, so the first registered id is 1.
        /// </summary>
        private static int nextId { get => _nextId.Value ?? 0; set => _nextId.Value = value; }
        private static bool monitorLoopRunning { get => _monitorLoopRunning.Value == true; set => _monitorLoopRunning.Value = value; }

        /// <summary>
        /// Enable verbose logging of task starts/completions to SmartDebug
        /// </summary>
        public static bool VerboseAll { get; set; } = false;

        /// <summary>
        /// Warn when tasks run longer than threshold (default: true)
        /// </summary>
        public static bool WarnOnLongRunning { get; set; } = true;

        /// <summary>
        /// Threshold in seconds for long-running task warnings (default: 60s)
        /// </summary>
        public static float LongRunningThresholdSeconds { get; set; } = 60f;

        /// <summary>
        /// Get all currently active tracked tasks
        /// </summary>
        public static IReadOnlyList<TrackedTask> ActiveTasks => activeTasks;

        /// <summary>
        /// Get log message for each active tracked task
        /// </summary>
        public static string[] ActiveTaskLines => activeTasks.Select(t => t.ToString()).ToArray();

        /// <summary>
        /// Get count of active tracked tasks
        /// </summary>
        public static int ActiveCount => activeTasks.Count;

        /// <summary>
        /// Get summary of all active tracked tasks for debugging
        /// </summary>
        public static string GetActiveSummary()
        {
            // Locking on the list instance ties all callers to the same lock only while the
            // DualLocal keeps returning the same list.
            lock (activeTasks)
            {
                if (activeTasks.Count == 0)
                    return "No active tracked tasks";

                return string.Join("\n", activeTasks.Select(t => t.ToString()));
            }
        }

        /// <summary>
        /// Clear all completed tasks (manual cleanup)
        /// </summary>
        public static void ClearCompleted()
        {
            lock (activeTasks)
            {
                activeTasks.RemoveAll(t => t.IsCompleted);
            }
        }

        /// <summary>
        /// Clear all tracked tasks (for testing/debugging)
        /// </summary>
        public static void ClearAll()
        {
            lock (activeTasks)
            {
                activeTasks.Clear();
            }
        }

        /// <summary>
        /// Register a task for tracking
        /// </summary>
        internal static TrackedTask Register(string description, string callStack, string callerFile, int callerLine, string callerMethod)
        {
            // The id is incremented outside the lock, so concurrent Register calls can race on it.
            var id = ++nextId;
            var task = new TrackedTask(id, description, callStack, callerFile, callerLine, callerMethod);

            lock (activeTasks)
            {
                activeTasks.Add(task);

                // Start monitor loop if enabled
                if (WarnOnLongRunning && !monitorLoopRunning)
                {
                    StartMonitorLoop();
                }
            }

            return task;
        }

        /// <summary>
        /// Unregister a completed task
        /// </summary>
        internal static void Unregister(TrackedTask task)
        {
            // Marked completed before removal so any holder of the TrackedTask sees its final
            // Elapsed.
            task.MarkCompleted();
            
            lock (activeTasks)
            {
                activeTasks.Remove(task);
                // Clearing the warning id lets a later task with the same id be warned about
                // again.
                warnedTaskIds.Remove(task.Id);
            }
        }
        /// <summary>
        /// Background monitor loop that checks for long-running tasks every 10 seconds
        /// </summary>
        private static async void StartMonitorLoop()
        {
            monitorLoopRunning = true;

            while (true)
            {
                // Checks run every 10 s, so a warning can arrive up to 10 s after the threshold is
                // crossed.
                await Task.Delay(10000);
                
                if (!WarnOnLongRunning)
                {
                    monitorLoopRunning = false;
                    break;
                }

                lock (activeTasks)
                {
                    if (activeTasks.Count == 0)
                    {
                        monitorLoopRunning = false;
                        break;
                    }

                    foreach (var task in activeTasks)
                    {
                        // Check if task is running long (not completed and exceeds threshold)
                        if (task.Elapsed.TotalSeconds >= LongRunningThresholdSeconds && !warnedTaskIds.Contains(task.Id))
                        {
                            warnedTaskIds.Add(task.Id); // Mark as warned so we don't re-warn

                            string lineInfo = !string.IsNullOrEmpty(task.CallerFile) 
                                ? $"{System.IO.Path.GetFileName(task.CallerFile)}:{task.CallerLine}" 
                                : task.CallerMethod;

                            var allTasks = string.Join("\n  ", activeTasks.Select(t => t.ToString()));
                            Logger.LogWarning(
                                $"[Track] Long-running task ({task.Elapsed.TotalSeconds:F0}s): {task.Description} " +
                                $"at {lineInfo}\n  All active ({activeTasks.Count}): \n  {allTasks}\n{task.CallStack}"
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Track a disposable action with verbose logging.
        /// Logs when the resource is created and disposed if VerboseAll is enabled.
        /// 
        /// Example:
        ///   using (UniTaskMonitor.TrackDisposable("WebSocket connection"))
        ///   {
        ///       // Work here
        ///   }
        /// </summary>
        public static IDisposable TrackDisposable(
            string description,
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0,
            [CallerMemberName] string callerMethod = "")
        {
            // Skips Get's own frame and this method, so the stack starts at the code creating the
            // scope.
            var callStack = SimpleCallStack.Get(skipFrames: 2, header: "Tracked from:");
            var tracked = Register(description, callStack, callerFile, callerLine, callerMethod);

            if (VerboseAll)
            {
                var fileName = Path.GetFileName(callerFile);
                Logger.Log($"[Track] Started: {description} at {fileName}:{callerLine}");
            }

            // The verbose flag is captured now, so the completion log follows the setting at start
            // even if VerboseAll changes later.
            return new TrackingScope(tracked, description, VerboseAll);
        }

        /// <summary>
        /// Disposable scope that logs when the wrapped resource is disposed.
        /// </summary>
        private class TrackingScope : IDisposable
        {
            private readonly TrackedTask tracked;
            private readonly string description;
            private readonly bool verbose;

            public TrackingScope(TrackedTask tracked, string description, bool verbose)
            {
                this.tracked = tracked;
                this.description = description;
                this.verbose = verbose;
            }

            public void Dispose()
            {
                if (verbose)
                {
                    Logger.Log($"[Track] Completed: {description} ({tracked.Elapsed.TotalSeconds:F2}s)");
                }

                UniTaskMonitor.Unregister(tracked);
            }
        }
    }

    /// <summary>
    /// Tracked task metadata
    /// </summary>
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class TrackedTask
    {
        public int Id { get; }
        public string Description { get; }
        public string CallStack { get; }
        public string CallerFile { get; }
        public int CallerLine { get; }
        public string CallerMethod { get; }
        public DateTime StartTime { get; }
        public DateTime? EndTime { get; private set; }
        public bool IsCompleted => EndTime.HasValue;
        /// <summary>
        /// An unfinished task measures up to the current local time; finished ones freeze at
        /// EndTime. DateTime.Now can jump with clock changes.
        /// </summary>
        public TimeSpan Elapsed => (EndTime ?? DateTime.Now) - StartTime;
        public Exception Exception { get; private set; }
        public bool IsFaulted => Exception != null;

        private string DebuggerDisplay => 
            $"[{Id}] {Description} ({Elapsed.TotalSeconds:F1}s) - {CallerMethod}";

        internal TrackedTask(int id, string description, string callStack, 
            string callerFile, int callerLine, string callerMethod)
        {
            Id = id;
            // Track passes the raw description, which may be null, so a null description is stored
            // as "Unnamed Task" rather than the caller name used in its logs.
            Description = description ?? "Unnamed Task";
            CallStack = callStack;
            CallerFile = callerFile;
            CallerLine = callerLine;
            CallerMethod = callerMethod;
            StartTime = DateTime.Now;
        }

        internal void MarkCompleted()
        {
            EndTime = DateTime.Now;
        }

        internal void MarkFaulted(Exception ex)
        {
            Exception = ex;
            EndTime = DateTime.Now;
        }

        public override string ToString()
        {
            var status = IsFaulted ? "FAULTED" : (IsCompleted ? "Done" : "Running");

            // Format: [Id] Description (Duration, Status) at file:line, or at the method name when no file is known
            string locationInfo;
            if (!string.IsNullOrEmpty(CallerFile))
            {
                locationInfo = $"{Path.GetFileName(CallerFile)}:{CallerLine}";
            }
            else
            {
                locationInfo = CallerMethod;
            }
            
            return $"[{Id}] {Description} ({Elapsed.TotalSeconds:F1}s, {status}) at {locationInfo}";
        }
    }

    /// <summary>
    /// Extension methods for tracking UniTask lifecycle
    /// </summary>
    public static class UniTaskTrackingExtensions
    {
        /// <summary>
        /// Track a task in verbose mode to log its progression through stages
        /// With UniTaskMonitor.VerboseAll = true, this will log its start, completion and failure
        /// </summary>
        public static async Task Track(
            this Task task,
            string description = null,
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0,
            [CallerMemberName] string callerMethod = "")
        {
            var name = description ?? callerMethod;
            var fileName = Path.GetFileName(callerFile);

            if (UniTaskMonitor.VerboseAll)
            {
                Logger.Log($"[Track] Started: {name} at {fileName}:{callerLine}");
            }

            // Skip 2 covers Get and this method, though compiler state-machine frames may also
            // appear; the filter drops "Task"-named types.
            var callStack = SimpleCallStack.Get(skipFrames: 2, header: "Tracked from:");
            var tracked = UniTaskMonitor.Register(description, callStack, callerFile, callerLine, callerMethod);
            
            try
            {
                await task;

                if (UniTaskMonitor.VerboseAll)
                {
                    Logger.Log($"[Track] Completed: {name} ({tracked.Elapsed.TotalSeconds:F2}s)");
                }
            }
            catch (Exception ex)
            {
                // The fault is recorded before the exception is rethrown, but Unregister in
                // finally removes the task immediately, so the FAULTED status is only seen through
                // a held reference.
                tracked.MarkFaulted(ex);
                
                if (UniTaskMonitor.VerboseAll)
                {
                    Logger.LogError($"[Track] Failed: {name} ({tracked.Elapsed.TotalSeconds:F2}s) - {ex.Message}");
                }

                // A plain throw keeps the original stack trace for FromException.
                throw;
            }
            finally
            {
                // Runs on success, failure and cancellation, so the task never stays in the active
                // list.
                UniTaskMonitor.Unregister(tracked);
            }
        }


        /// <summary>
        /// Track a task return a value in verbose mode to log its progression through stages
        /// With UniTaskMonitor.VerboseAll = true, this will log its start, completion and failure
        /// </summary>
        public static async Task<T> Track<T>(
            this Task<T> task, 
            string description = null,
            [CallerFilePath] string callerFile = "",
            [CallerLineNumber] int callerLine = 0,
            [CallerMemberName] string callerMethod = "")
        {
            var name = description ?? callerMethod;
            var fileName = Path.GetFileName(callerFile);

            if (UniTaskMonitor.VerboseAll)
            {
                Logger.Log($"[Track] Started: {name} at {fileName}:{callerLine}");
            }

            var callStack = SimpleCallStack.Get(skipFrames: 2, header: "Tracked from:");
            var tracked = UniTaskMonitor.Register(description, callStack, callerFile, callerLine, callerMethod);
            
            try
            {
                var result = await task;

                if (UniTaskMonitor.VerboseAll)
                {
                    Logger.Log($"[Track] Completed: {name} ({tracked.Elapsed.TotalSeconds:F2}s)");
                }

                return result;
            }
            catch (Exception ex)
            {
                tracked.MarkFaulted(ex);
                
                if (UniTaskMonitor.VerboseAll)
                {
                    Logger.LogError($"[Track] Failed: {name} ({tracked.Elapsed.TotalSeconds:F2}s) - {ex.Message}");
                }

                throw;
            }
            finally
            {
                UniTaskMonitor.Unregister(tracked);
            }
        }
    }
}
