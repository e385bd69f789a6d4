/*
 * Records named timing entries for one generation run and, at the end, turns them into a text
 * report. The report holds timeline bars, per-group totals, AI switchboard usage, fetched costs,
 * demotions and fallbacks. StartGeneration must run first, because Track, TrackSubTask,
 * RecordCompleted and RecordFallbackOnSubTask do nothing while tracking is off, and EndGeneration
 * turns tracking off again. Sub-tasks and fallback data find their parent by the most recent entry
 * with a matching name. EndGeneration builds the report twice, with color tags for the log and as
 * plain text, which is appended to a summary file and uploaded per game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Backend;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Utils;
using SwitchboardConfig = PelnoRo.Models.SwitchboardConfig;
using File = System.IO.File;

namespace LanriNia
{
    /// <summary>
    /// Tracks timing entries during AI generation for performance analysis
    /// </summary>
    public static class GenerationTimingTracker
    {
        /// <summary>
        /// One timed task. EndTime stays null until the task is completed, and only completed
        /// entries reach the summaries. Sub-tasks live in their parent's SubTasks list, never in
        /// the main entries list.
        /// </summary>
        public class TimingEntry
        {
            public string Name;
            public DateTime StartTime;
            public DateTime? EndTime;
            public string Group;
            public string ParentName;
            public string WinningProvider;  // Actual provider that won (overrides Name if set)
            public float WinningElapsedMs;  // Actual elapsed ms of the winning provider

            /// <summary>
            /// Returns -1 while EndTime is unset. Example: start 10:00:00.000 and end 10:00:02.500
            /// give 2500.
            /// </summary>
            public double DurationMs
            {
                get => EndTime.HasValue ? (EndTime.Value - StartTime).TotalMilliseconds : -1;
            }

            /// <summary>
            /// Offsets are measured from the generation start time passed in. Bars and wall-clock
            /// spans are drawn from them.
            /// </summary>
            public double StartOffsetMs(DateTime baseTime) => (StartTime - baseTime).TotalMilliseconds;
            /// <summary>
            /// Returns -1 for an incomplete entry, which FormatOffset shows as 0:00.
            /// </summary>
            public double EndOffsetMs(DateTime baseTime) => EndTime.HasValue ? (EndTime.Value - baseTime).TotalMilliseconds : -1;

            public bool IsComplete => EndTime.HasValue;

            public List<TimingEntry> SubTasks = new List<TimingEntry>();
            /// <summary>
            /// Counts only completed sub-tasks, so a parent whose sub-tasks are all still running
            /// is drawn as a plain bar.
            /// </summary>
            public bool HasSubTasks => SubTasks.Any(s => s.IsComplete);
            /// <summary>
            /// Attempts starts at 1 and RecordAttempt increments it, so a second attempt makes this
            /// true.
            /// </summary>
            public bool HasRetries => Attempts > 1;
            public int Attempts = 1;
            /// <summary>
            /// Failed provider attempts in order. RecordFallbackOnSubTask fills it, and
            /// FormatSubTaskWithFallback prints it before the winner.
            /// </summary>
            public List<(string Provider, float ElapsedMs, bool WasTimeout, string Reason)> FallbackChain = new();
            public bool HasFallbacks => FallbackChain.Count > 0;
        }

        /// <summary>
        /// The list is created on first access whenever the holder's value is null, so callers
        /// never see a null list.
        /// </summary>
        private static List<TimingEntry> entries => _entries.Value ??= new();
        private static readonly DualLocal<List<TimingEntry>> _entries = new();

        private static DateTime generationStartTime
        {
            // Falls back to DateTime.MinValue before StartGeneration has run, so elapsed values
            // read before that point are huge.
            get => _generationStartTime.Value ?? DateTime.MinValue;
            set => _generationStartTime.Value = value;
        }
        private static readonly DualLocalValue<DateTime> _generationStartTime = new();

        private static bool isTracking
        {
            // An unset flag reads as false, so nothing is tracked until StartGeneration.
            get => _isTracking.Value.GetValueOrDefault();
            set => _isTracking.Value = value;
        }
        private static readonly DualLocalValue<bool> _isTracking = new();

        // Asset groups rendered inline via completion — not in the big summary
        private static readonly HashSet<string> AssetGroups = new HashSet<string>
            { "Visuals", "Assets" };

        // Tasks still running (not yet completed by the tracker) — e.g. alt meshes
        private static List<string> pendingAltMeshNames => _pendingAltMeshNames.Value ??= new();
        /// <summary>
        /// Names of alt meshes still generating. RegisterPendingAltMeshes replaces them, and
        /// BuildSummary lists them.
        /// </summary>
        private static readonly DualLocal<List<string>> _pendingAltMeshNames = new();

        /// <summary>
        /// Nothing happens if a run is already being tracked, so a repeated call cannot wipe
        /// entries mid-run.
        /// </summary>
        public static void StartGeneration()
        {
            if (isTracking) return;

            // Entries, pending names and the switchboard usage log are all cleared. This limits
            // the report's counts and costs to the current run.
            entries.Clear();
            pendingAltMeshNames.Clear();
            AISwitchboard.ResetUsageLog();
            // The start time is set before the flag, so entries tracked after this point get
            // offsets from the new base.
            generationStartTime = DateTime.Now;
            isTracking = true;
        }

        /// <summary>
        /// Replaces the whole list rather than appending. It does not check the tracking flag.
        /// </summary>
        public static void RegisterPendingAltMeshes(IEnumerable<string> names)
        {
            pendingAltMeshNames.Clear();
            pendingAltMeshNames.AddRange(names);
        }

        /// <summary>
        /// Start tracking a generation task. Returns a handle to complete it.
        /// </summary>
        public static TimingHandle Track(string name, string group = null)
        {
            // When not tracking, the handle wraps a null entry, so callers can use it the same way
            // either way.
            if (!isTracking) return new TimingHandle(null);

            var entry = new TimingEntry
            {
                Name = name,
                StartTime = DateTime.Now,
                Group = group ?? "General"
            };

            // The entry enters the main list at once, with no EndTime, and stays out of summaries
            // until it is completed.
            entries.Add(entry);
            return new TimingHandle(entry);
        }

        /// <summary>
        /// Track a sub-task within a provider/route (e.g., individual character or object).
        /// Appended to the last entry matching parentName, or creates a standalone entry.
        /// </summary>
        public static TimingHandle TrackSubTask(string parentName, string subTaskName)
        {
            if (!isTracking) return new TimingHandle(null);

            // Find the most recent entry that matches parentName
            var parent = entries.LastOrDefault(e => e.Name == parentName);
            // With no matching parent, the sub-task becomes a top-level entry in the "General"
            // group, because Track is called without a group.
            if (parent == null)
                return Track(subTaskName);

            // The sub-task inherits the parent's group so its color matches. It is added only to
            // the parent, not to entries.
            var sub = new TimingEntry
            {
                Name = subTaskName,
                StartTime = DateTime.Now,
                Group = parent.Group,
                ParentName = parentName
            };
            // Several sub-tasks may share a name. RecordFallbackOnSubTask later finds the most
            // recent one.
            parent.SubTasks.Add(sub);
            return new TimingHandle(sub);
        }

        /// <summary>
        /// Pull fallback info from the latest usage-log entry for the given category
        /// into the given sub-task. Transparently captures provider-level fallbacks
        /// that happen inside a Switchboard route (e.g. Tripo FAIL → Together AI).
        /// Cheap no-op when no fallback occurred.
        /// </summary>
        public static void PushFallbackFromUsageLog(string parentTrackName, string subTaskName, string switchboardCategory)
        {
            // Takes the newest usage-log record in this category that was a fallback. The tracking
            // check is left to RecordFallbackOnSubTask.
            var record = AISwitchboard.GetUsageLog().LastOrDefault(r => r.Category == switchboardCategory && r.WasFallback);
            // A missing record, a null list or an empty list all return early, so the call costs
            // little when no fallback occurred.
            if (record?.FailedAttempts == null || record.FailedAttempts.Count == 0)
                return;
            // Passes the record's winning provider and time along, so the sub-task shows the real
            // winner.
            RecordFallbackOnSubTask(parentTrackName, subTaskName, record.FailedAttempts, record.Provider, record.WinningElapsedMs);
        }

        /// <summary>
        /// Push a pre-extracted fallback event onto a sub-task entry, with the winning
        /// provider/elapsed also backfilled so the summary shows the actual winner.
        /// Use this when the caller is about to lose access to the usage log (e.g. inside
        /// a LocalFirst provider-list callback, where LocalFirst is the "winner" as seen
        /// by the Switchboard but the actual backend is something else).
        /// </summary>
        public static void RecordFallbackOnSubTask(
            string parentName, string subTaskName,
            List<(string Provider, float ElapsedMs, bool WasTimeout, string Reason)> failedAttempts,
            string winningProvider, float winningMs)
        {
            // Ignored outside a tracked run and when there is nothing to record.
            if (!isTracking) return;
            if (failedAttempts == null || failedAttempts.Count == 0) return;

            // Both lookups take the most recent name match. The sub-task must already exist via
            // TrackSubTask; otherwise the call silently returns.
            var parent = entries.LastOrDefault(e => e.Name == parentName);
            var sub = parent?.SubTasks.LastOrDefault(s => s.Name == subTaskName);
            if (sub == null) return;

            // Only set these once per sub-task — a sub-task that handled its own fallbacks
            // already has a richer chain and we don't want to overwrite it.
            if (sub.FallbackChain.Count == 0)
            {
                // Each failed attempt is copied in order, so later changes to the caller's list do
                // not alter the chain.
                foreach (var a in failedAttempts)
                    sub.FallbackChain.Add(a);
            }
            // The winner is overwritten on every call, even when the existing chain was kept.
            if (!string.IsNullOrEmpty(winningProvider))
                sub.WinningProvider = winningProvider;
            // A zero or negative time is ignored, so FormatSubTaskWithFallback falls back to the
            // sub-task's own duration.
            if (winningMs > 0)
                sub.WinningElapsedMs = winningMs;
        }

        /// <summary>
        /// End tracking and output timing summary.
        /// </summary>
        public static async Task EndGeneration()
        {
            // The flag is cleared before the awaits. A second call made while the report is being
            // built returns immediately.
            if (!isTracking) return;
            isTracking = false;

            // Only completed top-level entries are kept, in start order. Sub-tasks come along
            // inside their parents.
            var completed = entries.Where(e => e.IsComplete).OrderBy(e => e.StartTime).ToList();
            // Wall-clock run length in seconds, from the start time to now.
            var totalDuration = (DateTime.Now - generationStartTime).TotalSeconds;
            // Costs are fetched once and shared by both renderings. The fetch returns an empty
            // list on any failure.
            var modelCosts = await TryGetModelCosts();
            // The report is built twice. The colored version goes to the log, and the plain one
            // goes to the file and the blob.
            Logger.Log(BuildSummary(completed, totalDuration, modelCosts, useColor: true));
            await SaveToFile(BuildSummary(completed, totalDuration, modelCosts, useColor: false));
        }

        /// <summary>
        /// Track a retry attempt.
        /// </summary>
        public static void TrackRetry(string name)
        {
            // Adds a near-zero-length entry in the "Retry" group. It has no tracking check, so it
            // records even outside a run. It stays under the 1000 ms bar cutoff but still appears
            // in the group line.
            entries.Add(new TimingEntry
            {
                Name = name,
                StartTime = DateTime.Now,
                EndTime = DateTime.Now,
                Group = "Retry"
            });
        }

        /// <summary>
        /// Record an already-completed generation (e.g., from background pre-generation that finished before tracking started).
        /// Estimates start time backward from the given duration.
        /// </summary>
        public static void RecordCompleted(string name, double durationSeconds, string group = "Audio")
        {
            // Ignored outside a tracked run.
            if (!isTracking) return;

            // The start is placed back from now by the given duration. Example: 12.5 seconds
            // recorded at 10:00:30 starts at 10:00:17.5.
            var end = DateTime.Now;
            entries.Add(new TimingEntry
            {
                Name = name,
                StartTime = end.AddSeconds(-durationSeconds),
                EndTime = end,
                Group = group
            });
        }

        /// <summary>
        /// Get offset to title displayed from generation start.
        /// </summary>
        public static TimeSpan? GetTitleDisplayTime()
        {
            // Looks for the first completed entry with this exact name, the same name BuildSummary
            // reports on.
            var titleEntry = entries.FirstOrDefault(e => e.Name == "Title Displayed" && e.IsComplete);
            if (titleEntry == null) return null;

            // Measures from the generation start to the entry's end, not to its start.
            return TimeSpan.FromMilliseconds(titleEntry.EndOffsetMs(generationStartTime));
        }

        /// <summary>
        /// Get per-phase summary (grouped by category).
        /// </summary>
        public static Dictionary<string, long> GetPhaseDurations()
        {
            // Each group's time is its span, from the earliest start to the latest end, not the
            // sum of its entries. Example: entries at 0–3 s and 2–5 s give 5000 ms, not 6000.
            return entries
                .Where(e => e.IsComplete)
                .GroupBy(e => e.Group)
                .ToDictionary(
                    g => g.Key,
                    g => (long)(g.Max(e => e.EndTime.Value) - g.Min(e => e.StartTime)).TotalMilliseconds
                );
        }

        /// <summary>
        /// Get number of AI calls made during generation.
        /// </summary>
        public static int GetAICallCount()
        {
            // Counts every usage-log record since the last ResetUsageLog, which StartGeneration
            // calls.
            return AISwitchboard.GetUsageLog().Count;
        }

        /// <summary>
        /// Get total generation duration.
        /// </summary>
        public static TimeSpan GetTotalDuration()
        {
            // Always measured to now, so the value keeps growing after EndGeneration.
            return DateTime.Now - generationStartTime;
        }

        /// <summary>
        /// Get a short in-progress summary for UI display during slower generation phases.
        /// </summary>
        public static string GetInProgressSummary()
        {
            // Entries are kept after EndGeneration, so a summary is still produced once tracking
            // has stopped.
            if (!isTracking && entries.Count == 0)
                return null;

            var completed = entries.Where(e => e.IsComplete)
                .OrderBy(e => e.StartTime).ToList();
            // Returns null until at least one entry has completed.
            if (completed.Count == 0) return null;

            // Example: 125.4 seconds gives 125 / 60 = 2 and 125.4 % 60 = 5.4 shown as 5, so the
            // line reads "Elapsed: 2m 5s".
            var elapsed = (DateTime.Now - generationStartTime).TotalSeconds;
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Elapsed: {(int)elapsed / 60}m {elapsed % 60:F0}s");

            // Show only primary pipeline tasks (phases, story, etc.) — skip asset spam
            foreach (var e in completed.Where(e => !AssetGroups.Contains(e.Group)))
                sb.AppendLine($"  ✓ {e.Name}: {e.DurationMs / 1000.0:F1}s");

            // Group completed asset tasks as a single summary line
            foreach (var g in completed.Where(e => AssetGroups.Contains(e.Group)).GroupBy(e => e.Group))
                sb.AppendLine($"  ✓ {g.Key}: {g.Count()} done ({g.Sum(e => e.DurationMs) / 1000.0:F0}s total)");

            // Show active tasks from UniTaskMonitor
            var activeTasks = UniTaskMonitor.ActiveTasks;
            // Active tasks come from UniTaskMonitor, not from this tracker's entries, so they can
            // include work that was never tracked.
            if (activeTasks.Count > 0)
            {
                // Skip asset-related active tasks — they're covered by completed groups
                var assetPrefixes = new[] { "Pipeline:", "Character:", "Object:", "OnComplete:", "AltPipeline:", "Load ", "Generate " };
                // Tasks whose description starts with any of these prefixes count as asset jobs.
                // They are folded into one count instead of being listed one by one.
                var nonAssetTasks = activeTasks.Where(t => !assetPrefixes.Any(p => t.Description.StartsWith(p))).ToList();
                // The difference gives the number of asset-prefixed tasks.
                var assetCount = activeTasks.Count - nonAssetTasks.Count;
                // Each listed task shows its elapsed whole seconds, for example "Outline (14s)".
                var parts = nonAssetTasks.Select(t => $"{t.Description} ({t.Elapsed.TotalSeconds:F0}s)").ToList();
                // Asset jobs are added only when there are some, as in "3 asset jobs".
                if (assetCount > 0) parts.Add($"{assetCount} asset jobs");
                // All active items share one line.
                sb.AppendLine("  ⏳ " + string.Join(", ", parts));
            }

            // The result is multi-line text ending in a newline.
            return sb.ToString();
        }

        /// <summary>
        /// Record an additional attempt for a named entry (for retries).
        /// </summary>
        public static void RecordAttempt(string name)
        {
            // Increments the most recent entry with this name. It is a no-op when none exists and
            // does not check the tracking flag.
            var entry = entries.LastOrDefault(e => e.Name == name);
            if (entry != null) entry.Attempts++;
        }

        // =========================================================================
        // RICH CONSOLE FORMATTING (Unity rich text + plain text fallback)
        // =========================================================================

        private static string C(string text, string color, bool useColor) =>
            useColor ? $"<color={color}>{text}</color>" : text;

        /// <summary>
        /// Truncates to whole seconds and prints minutes:seconds. Example: 75800 ms gives 75 s,
        /// shown as "1:15".
        /// </summary>
        private static string FormatOffset(double ms)
        {
            var s = (int)(ms / 1000);
            return $"{s / 60}:{s % 60:D2}";
        }

        /// <summary>
        /// Example output: "(0:12→1:15)" for an entry from 12 s to 75.8 s after the start.
        /// </summary>
        private static string WallClockSpan(TimingEntry entry, DateTime baseTime) =>
            $"({FormatOffset(entry.StartOffsetMs(baseTime))}→{FormatOffset(entry.EndOffsetMs(baseTime))})";

        // Group colors
        private static readonly Dictionary<string, string> GroupColors = new()
        {
            ["Story"]      = "#8BE9FD",  // Cyan
            ["Visuals"]    = "#FF79C6",  // Pink/magenta
            ["Assets"]     = "#50FA7B",  // Green
            ["Audio"]      = "#FFB86C",  // Amber/orange
            ["Room"]       = "#BD93F9",  // Purple
            ["UI"]         = "#F1FA8C",  // Yellow
            ["Defs"]       = "#E6DB74",  // Olive/dark yellow (differs from UI yellow)
            ["Setup"]      = "#6272A4",  // Blue/cyan (differs from Story cyan)
            ["Validation"] = "#6272A4",  // Blue/cyan (same infrastructure group)
            ["Retry"]      = "#FF5555",  // Red
        };

        /// <summary>
        /// Groups with no assigned color are drawn white.
        /// </summary>
        private static string GroupColor(string group) =>
            GroupColors.TryGetValue(group, out var c) ? c : "#FFFFFF";

        /// <summary>
        /// Map display/internal names to MediaCategory enum.
        /// </summary>
        private static readonly Dictionary<string, MediaCategory> CategoryNameMap = Enum.GetValues(typeof(MediaCategory))
            .Cast<MediaCategory>()
            .ToDictionary(c => c.ToString(), c => c);

        /// <summary>
        /// Runs after the field initializers, so the map built from the enum values already exists
        /// when the alias is added.
        /// </summary>
        static GenerationTimingTracker()
        {
            // "SFX" is an internal GroupConfigKey name, not a MediaCategory enum member
            CategoryNameMap["SFX"] = MediaCategory.SoundEffects;
        }

        /// <summary>
        /// Format the active quality tier as a tag; empty when no Switchboard config is loaded.
        /// </summary>
        private static string GetTierTag(string categoryName, GenerationQuality tier, SwitchboardConfig config)
        {
            // The tag depends only on whether a config is loaded. The category name does not
            // affect it.
            if (config == null) return "";
            // Example: a tier value of High yields " [High]", with a leading space so it can be
            // appended directly.
            return $" [{tier}]";
        }

        /// <summary>
        /// Build summary text. useColor=true → Unity rich text tags; false → plain text for file.
        /// </summary>
        private static string BuildSummary(List<TimingEntry> completed, double totalDuration, List<ProviderCostBreakdownRow> modelCosts, bool useColor)
        {
            // With nothing completed, both the log and the file get just this one line.
            if (completed.Count == 0)
                return "No timing entries recorded.";

            var sb = new System.Text.StringBuilder();
            // Measured at build time, from the start to now. It sets the scale of every bar, so
            // the full bar width covers the whole run so far.
            var totalMs = (DateTime.Now - generationStartTime).TotalMilliseconds;

            // Header
            sb.AppendLine();
            sb.AppendLine(C("=================== GAME GENERATION RESULTS ===================", "#F8F8F2", useColor));
            // Runs of a minute or more use minutes and seconds. Example: 125.4 gives "2m 5s",
            // while 42.37 gives "42.4s".
            var totalDisplay = totalDuration >= 60
                ? $"{(int)totalDuration / 60}m {totalDuration % 60:F0}s"
                : $"{totalDuration:F1}s";
            // The start is shown as a 24-hour clock time.
            sb.AppendLine($"Total: {C(totalDisplay, "#50FA7B", useColor)}  Started: {generationStartTime:HH:mm:ss}");

            // Group summary line — sort by first-started (earliest entry in group)
            sb.AppendLine();
            // Groups are ordered by their earliest start offset, so the line follows the order in
            // which phases began.
            var grouped = completed
                .GroupBy(e => e.Group)
                .OrderBy(g => g.Min(e => e.StartOffsetMs(generationStartTime)))
                .ToList();
            // Each group shows the sum of its entries' durations, so overlapping entries count
            // twice. Example: 3 s and 3 s running together show 6.0s.
            var groupLine = string.Join("  ", grouped.Select(g =>
            {
                var color = GroupColor(g.Key);
                return $"{C(g.Key, color, useColor)}: {g.Sum(e => e.DurationMs) / 1000.0:F1}s";
            }));
            // All groups share one line, separated by two spaces.
            sb.AppendLine(groupLine);
            sb.AppendLine();

            // Per-entry bars with wall clock spans appended
            foreach (var entry in completed.Where(e => e.DurationMs >= 1000 || e.Name == "Title Displayed"))
            {
                // The entry's name and bar use its group color.
                var color = GroupColor(entry.Group);
                // Adds a red "[n attempts]" tag when RecordAttempt raised the count above one.
                var retryTag = entry.HasRetries ? C($" [{entry.Attempts} attempts]", "#FF5555", useColor) : "";

                // Entries with completed sub-tasks get a segmented bar and the list of sub-tasks.
                if (entry.HasSubTasks)
                {
                    // Bars are 40 characters wide, scaled to totalMs.
                    var bar = BuildBarWithSubTasks(entry, generationStartTime, totalMs, 40, useColor);
                    // Sub-tasks are joined with " -- ", each shown with its fallback chain when it
                    // has one.
                    var subTaskList = string.Join(" -- ", entry.SubTasks
                        .Where(s => s.IsComplete)
                        .Select(s => FormatSubTaskWithFallback(s, useColor)));
                    var span = WallClockSpan(entry, generationStartTime);
                    // The line reads: bar, name, retry tag, sub-tasks, total seconds, then the
                    // wall-clock span.
                    sb.AppendLine($"{bar} {C(entry.Name, color, useColor)}{retryTag} -- {subTaskList} -- Total ({entry.DurationMs / 1000.0:F1}s) {span}");
                }
                else
                {
                    // A plain bar colored as a whole, unlike the segmented bar, which colors only
                    // sub-task runs.
                    var bar = BuildBar(entry.StartOffsetMs(generationStartTime), entry.EndOffsetMs(generationStartTime), totalMs, 40);
                    var span = WallClockSpan(entry, generationStartTime);
                    // The duration is right-aligned in five characters, so the names line up.
                    sb.AppendLine($"{C(bar, color, useColor)} {entry.DurationMs / 1000.0,5:F1}s {C(entry.Name, color, useColor)}{retryTag} {span}");
                }
            }

            // Title delay
            var titleEntry = completed.FirstOrDefault(e => e.Name == "Title Displayed");
            // The entry comes from the completed list, so EndTime is set here.
            if (titleEntry != null && titleEntry.EndTime.HasValue)
            {
                // Printed as minutes and seconds since the generation started.
                var ttd = TimeSpan.FromMilliseconds(titleEntry.EndOffsetMs(generationStartTime));
                sb.AppendLine($"\nTitle Displayed: {C(ttd.ToString(@"mm\:ss"), "#50FA7B", useColor)}");
            }

            // Parallel group summary
            var parallelGroups = FindParallelGroups(completed);
            // The groups only decide whether the savings line is considered. Their contents are
            // not printed.
            if (parallelGroups.Any())
            {
                sb.AppendLine();
                // Savings are the sum of entry durations minus the run's wall-clock time. Example:
                // three 10 s tasks in a 12 s run give 30 − 12 = 18 s and 18 / 30 = 60% faster.
                var totalSequential = completed.Sum(e => e.DurationMs);
                var savings = totalSequential - totalMs;
                // Nothing is printed unless the sum exceeds the wall-clock time.
                if (savings > 0)
                    sb.AppendLine(C($"Parallel savings: {savings / 1000.0:F1}s ({savings / totalSequential * 100:F0}% faster)", "#50FA7B", useColor));
            }

            // Pending alt meshes still generating in background
            if (pendingAltMeshNames.Count > 0)
            {
                // Lists the alt meshes still pending at report time.
                sb.AppendLine();
                // Names are joined with commas on one amber line.
                sb.AppendLine(C($"Pending alt meshes (generating in background): {string.Join(", ", pendingAltMeshNames)}", "#FFB86C", useColor));
            }

            // Switchboard model assignments summary
            var usageLog = AISwitchboard.GetUsageLog();
            // The switchboard section, including its cost total, appears only when the usage log
            // has records.
            if (usageLog.Count > 0)
            {
                // The active quality tier heads the section and is passed to every tier tag.
                var tier = SwitchboardConfigExtensions.ActiveQualityLevel;
                sb.AppendLine();
                sb.AppendLine(C($"── Switchboard Models ({tier}) ──", "#F8F8F2", useColor));

                // The config may be null. In that case tier tags are empty and no cutscene line is
                // printed.
                var config = AISwitchboard.Obj?.Config;
                // Costs are summed per (ModelType, SwitchboardProvider) pair. A usage category
                // finds its cost when the ModelType string equals the category name; otherwise
                // GetValueOrDefault gives 0.
                var costByCatProvider = modelCosts
                    .GroupBy(c => (c.ModelType, c.SwitchboardProvider))
                    .ToDictionary(g => g.Key, g => g.Sum(x => x.Generation.TotalCostUsd));

                // Per-category provider usage
                foreach (var group in usageLog.GroupBy(u => u.Category).OrderBy(g => g.Key))
                {
                    // "CharacterMesh" gets two lines: one for mesh providers from the usage log,
                    // and one for rigging built from cost rows.
                    if (group.Key == "CharacterMesh")
                    {
                        // Providers appear in first-seen order, each with its usage-log query
                        // count and matched cost.
                        var meshProviders = group.Select(u => u.Provider).Distinct().ToList();
                        var meshLine = string.Join(", ", meshProviders.Select(p =>
                        {
                            var count = group.Count(u => u.Provider == p);
                            return FormatProviderUsage(p, count, costByCatProvider.GetValueOrDefault(("CharacterMesh", p)));
                        }));

                        // Rigging costs come only from cost rows of model type "Rigging", summed
                        // per provider and sorted by cost. Query counts here come from the cost
                        // rows, not from the usage log.
                        var riggingCats = modelCosts
                            .Where(c => c.ModelType == "Rigging")
                            .GroupBy(c => c.SwitchboardProvider)
                            .Select(g => (Provider: g.Key, TotalCost: g.Sum(x => x.Generation.TotalCostUsd), Queries: g.Sum(x => x.Generation.QueryCount)))
                            .OrderByDescending(x => x.TotalCost)
                            .ToList();
                        // Prints "none" when no rigging rows exist.
                        var riggingLine = riggingCats.Count > 0
                            ? string.Join(", ", riggingCats.Select(r => FormatProviderUsage(r.Provider, r.Queries, r.TotalCost)))
                            : "none";

                        var tierTag = GetTierTag(group.Key, tier, config);
                        // The mesh line is ended here, but the rigging line uses Append, so any
                        // fallback note below lands on the rigging line.
                        sb.AppendLine($"  {C("Character Mesh", "#8BE9FD", useColor)}{tierTag}: {meshLine}");
                        sb.Append($"  {C("Character Rigging", "#8BE9FD", useColor)}: {riggingLine}");
                    }
                    else
                    {
                        // Other categories list each distinct provider with its count and cost. An
                        // example item is "P (3 q, $0.12)".
                        var providers = group.Select(u => u.Provider).Distinct().ToList();
                        var providerLine = string.Join(", ", providers.Select(p =>
                        {
                            var count = group.Count(u => u.Provider == p);
                            return FormatProviderUsage(p, count, costByCatProvider.GetValueOrDefault((group.Key, p)));
                        }));
                        var tierTag = GetTierTag(group.Key, tier, config);
                        sb.Append($"  {C(GetDisplayCategoryName(group.Key), "#8BE9FD", useColor)}{tierTag}: {providerLine}");
                    }

                    // Only records that were fallbacks count toward the warning.
                    var fallbackList = group.Where(u => u.WasFallback).ToList();
                    if (fallbackList.Count > 0)
                    {
                        // Each record becomes a "failed → … → winner" string. Duplicate chains
                        // collapse, while the count still includes every record.
                        var fallbackInfo = fallbackList.Select(f => (f.FailedProviders != null ? string.Join(" → ", f.FailedProviders) + " → " : "") + f.Provider).Distinct();
                        sb.Append($"  {C($"⚠ {fallbackList.Count} fallback(s): {string.Join("; ", fallbackInfo)}", "#FF5555", useColor)}");
                    }
                    // Ends the category line in both branches.
                    sb.AppendLine();
                }

                // Cutscene images (provider chain from the Switchboard config)
                var cutsceneProviders = config?.GetProviders(MediaCategory.CutsceneImage, tier) ?? new List<string>();
                // The first configured provider is treated as primary, and the rest are shown as
                // its fallback order.
                if (cutsceneProviders.Count > 0)
                {
                    var cutsceneFirst = cutsceneProviders[0];
                    // Only the primary provider's settings are printed, as "key: value" pairs in
                    // parentheses.
                    var cutsceneSettings = config?.GetProviderSettings(MediaCategory.CutsceneImage, cutsceneFirst);
                    var cutsceneSettingStr = "";
                    if (cutsceneSettings != null && cutsceneSettings.Count > 0)
                    {
                        var kvs = cutsceneSettings.Select(kv => $"{kv.Key}: {kv.Value}");
                        cutsceneSettingStr = $" ({string.Join(", ", kvs)})";
                    }
                    // Everything after the first provider is joined with " -> ".
                    var cutsceneFallback = cutsceneProviders.Skip(1).ToList();
                    var cutsceneFallbackStr = cutsceneFallback.Count > 0
                        ? $" {C($"[fallback: {string.Join(" -> ", cutsceneFallback)}]", "#6272A4", useColor)}"
                        : "";
                    // This line describes the configured chain, not the calls actually made.
                    var cutsceneTierTag = GetTierTag("CutsceneImage", tier, config);
                    sb.AppendLine($"  {C("CutsceneImage", "#8BE9FD", useColor)}{cutsceneTierTag}: {cutsceneFirst}{cutsceneSettingStr}{cutsceneFallbackStr}");
                }

                // Provider totals
                var providerTotals = usageLog.GroupBy(u => u.Provider)
                    .OrderByDescending(g => g.Count())
                    .ToList();
                // Providers are sorted by how many requests each served, across all categories.
                var totalLine = string.Join("  ", providerTotals.Select(g => $"{C(g.Key, "#BD93F9", useColor)}: {g.Count()}"));
                sb.AppendLine($"  Queries: {totalLine}");

                // Counts fallback records against all usage-log records, as in "2/40 requests".
                var totalFallbacks = usageLog.Count(u => u.WasFallback);
                if (totalFallbacks > 0)
                    sb.AppendLine(C($"  Total fallbacks: {totalFallbacks}/{usageLog.Count} requests", "#FF5555", useColor));
                // Sums every cost row, including rigging and any model types with no usage-log
                // category.
                var totalCost = modelCosts.Sum(c => c.Generation.TotalCostUsd);
                // Formatted with FormatUsd, so it shows at least two decimals.
                sb.AppendLine($"  Total: {C(FormatUsd(totalCost), "#50FA7B", useColor)}");
            }

            // The breakdown is independent of the usage log. It lists rows with at least one
            // query, most expensive first.
            var breakdownRows = modelCosts
                .Where(r => r.Generation.QueryCount > 0)
                .OrderByDescending(r => r.Generation.TotalCostUsd)
                .ToList();
            if (breakdownRows.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(C("── Provider Breakdown ──", "#F8F8F2", useColor));
                foreach (var row in breakdownRows)
                {
                    // Each row is indented two spaces, with column widths fixed by
                    // FormatBreakdownLine.
                    sb.AppendLine("  " + FormatBreakdownLine(row, useColor));
                }
            }

            // Demotion log (provider timeouts)
            var demotions = AISwitchboard.GetDemotionLog();
            // The demotion section is printed only when the switchboard logged timeouts.
            if (demotions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(C($"── Switchboard Demotions ({demotions.Count}) ──", "#FF5555", useColor));
                foreach (var d in demotions)
                {
                    // Time of the timeout as a 24-hour clock time.
                    var time = d.Timestamp.ToString("HH:mm:ss");
                    // The actual run time is shown only when it is positive.
                    var ran = d.ActualElapsedSeconds > 0 ? $", ran {d.ActualElapsedSeconds:F1}s" : "";
                    // A null replacement means no other provider was available.
                    var fallback = d.ReplacedBy != null ? $" → fell back to {d.ReplacedBy}" : " → no fallback available";
                    // Timeouts during an app switch are shown in amber and marked as not demoted.
                    // Other timeouts are shown in red.
                    if (d.WasAppSwitch)
                        sb.AppendLine(C($"  📱 {time}  {GetDisplayCategoryName(d.Category)}: {d.Provider} timed out during APP-SWITCH ({d.TimeoutMinutes:F1}min threshold{ran}){fallback} (not demoted)", "#FFB86C", useColor));
                    else
                        sb.AppendLine(C($"  ⚠ {time}  {GetDisplayCategoryName(d.Category)}: {d.Provider} timed out ({d.TimeoutMinutes:F1}min threshold{ran}){fallback}", "#FF5555", useColor));
                }
            }

            // Fallback/retry events summary (consolidated)
            var pipelineFallbacks = usageLog.Where(u => u.WasFallback && u.FailedAttempts != null && u.FailedAttempts.Count > 0).ToList();

            // Only fallback records that carry failed attempts are listed here.
            if (pipelineFallbacks.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(C($"── Switchboard Fallbacks ({pipelineFallbacks.Count}) ──", "#FF5555", useColor));
                foreach (var record in pipelineFallbacks)
                {
                    // Example path: "A 30.0s TIMEOUT, B 2.1s FAIL", followed by "→ C 8.4s OK".
                    var path = string.Join(", ",
                        record.FailedAttempts.Select(fa =>
                        {
                            var label = fa.WasTimeout ? "TIMEOUT" : "FAIL";
                            return $"{fa.Provider} {fa.ElapsedMs / 1000f:F1}s {label}";
                        }));
                    // The winner's time is left out when it was not recorded.
                    var winTime = record.WinningElapsedMs > 0 ? $" {record.WinningElapsedMs / 1000f:F1}s" : "";
                    sb.AppendLine(C($"  {GetDisplayCategoryName(record.Category)}: {path} → {record.Provider}{winTime} OK", "#FF5555", useColor));
                    // Reports the last non-empty failure reason, or nothing when every reason is
                    // blank.
                    var reason = record.FailedAttempts.Select(fa => fa.Reason).LastOrDefault(r => !string.IsNullOrEmpty(r));
                    if (!string.IsNullOrEmpty(reason))
                        sb.AppendLine($"    Reason: {reason}");
                }
            }


            // A closing rule always ends the report.
            sb.AppendLine(C("================================================================", "#6272A4", useColor));
            return sb.ToString();
        }

        // =========================================================================
        // HELPERS (rich text variants)
        // =========================================================================

        /// <summary>Map switchboard category names to human-readable display names.</summary>
        private static string GetDisplayCategoryName(string category) => category switch
        {
            "BackgroundMusic" => "Background Music",
            "ThemeMusic" => "Theme Music",
            "SoundEffects" => "Sound Effects",
            "ObjectMesh" => "Object Mesh",
            "CharacterMesh" => "Character Mesh",
            "StoryLLM" => "Story LLM",
            "CompanionLLM" => "Companion LLM",
            "GameplayLLM" => "Gameplay LLM",
            _ => category
        };

        /// <summary>
        /// Without fallbacks, this yields "Name (2.3s)". With them it yields "Name [A 30.0s TIMEOUT
        /// &gt;&gt; B 8.4s]", with failures in red and the winner in green.
        /// </summary>
        private static string FormatSubTaskWithFallback(TimingEntry sub, bool useColor)
        {
            if (!sub.HasFallbacks)
                return $"{sub.Name} ({sub.DurationMs / 1000.0:F1}s)";

            var parts = sub.FallbackChain.Select(f =>
            {
                var flag = f.WasTimeout ? " TIMEOUT" : " FAIL";
                return $"{C(f.Provider, "#FF5555", useColor)} {f.ElapsedMs / 1000f:F1}s{C(flag, "#FF5555", useColor)}";
            }).ToList();

            // Use actual winning provider and elapsed time instead of total task duration
            var winningName = sub.WinningProvider ?? sub.Name;
            // Prefers the winner's own elapsed time. Without it, the sub-task's whole duration is
            // used, which includes the failed attempts.
            var winningTime = sub.WinningElapsedMs > 0
                ? sub.WinningElapsedMs / 1000f
                : sub.DurationMs / 1000.0;

            // The winner always comes last in the chain. When no winner was recorded, the sub-task
            // name stands in.
            parts.Add($"{C(winningName, "#50FA7B", useColor)} {winningTime:F1}s");
            return $"{sub.Name} [{string.Join(" >> ", parts)}]";
        }

        /// <summary>
        /// Shows at most four decimals and at least two. Examples: 3 gives "$3.00", 0.5 gives
        /// "$0.50", and 0.0123 gives "$0.0123". The invariant culture guarantees the '.' that
        /// IndexOf looks for.
        /// </summary>
        private static string FormatUsd(decimal cost)
        {
            var formatted = cost.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            var dotIndex = formatted.IndexOf('.');
            // A whole number has no decimal point, so ".00" is appended.
            if (dotIndex < 0)
                return $"${formatted}.00";

            var decimals = formatted.Length - dotIndex - 1;
            if (decimals >= 2)
                return $"${formatted}";

            // With one decimal, pads a single zero, so "0.5" becomes "0.50".
            return $"${formatted.PadRight(formatted.Length + (2 - decimals), '0')}";
        }

        private static string FormatProviderUsage(string provider, int queryCount, decimal totalCost)
        {
            return $"{provider} ({queryCount} q, {FormatUsd(totalCost)})";
        }

        private static string FormatBreakdownLine(ProviderCostBreakdownRow row, bool useColor)
        {
            var g = row.Generation;
            // Padding is applied before the color tags, so the plain-text columns line up.
            var provider = C(row.SwitchboardProvider.PadRight(28), "#BD93F9", useColor);
            var modelType = C(row.ModelType.PadRight(14), "#8BE9FD", useColor);

            // Units are padded to fixed widths: 10 for input, 10 for output and 8 for cached.
            var unitsStr = $"in:{FormatUnits(g.InputUnits),-10}  out:{FormatUnits(g.OutputUnits),-10}  cached:{FormatUnits(g.CachedUnits),-8}";
            var costStr = C(FormatUsd(g.TotalCostUsd), "#50FA7B", useColor);

            return $"{provider} {modelType} {unitsStr}  {costStr,-10}  ({g.QueryCount} calls)";
        }

        /// <summary>
        /// Truncates toward zero and adds thousands separators. Example: 1234.9 gives "1,234".
        /// </summary>
        private static string FormatUnits(decimal units)
        {
            return ((long)units).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every path returns a list: none when there is no game id, a null response or an
        /// exception. Callers can therefore use it without null checks.
        /// </summary>
        private static async Task<List<ProviderCostBreakdownRow>> TryGetModelCosts()
        {
            try
            {
                var gameId = AIGameDefinition.CurrentGameId;
                if (!TextUtils.IsSet(gameId))
                    return new List<ProviderCostBreakdownRow>();
                // Costs are requested per game from the backend route "games/{gameId}/modelCosts".
                return await BackendUtils.GetAsync<List<ProviderCostBreakdownRow>>($"games/{gameId}/modelCosts")
                       ?? new List<ProviderCostBreakdownRow>();
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and not rethrown, so the report is still
                // produced.
                Logger.LogWarning($"Failed to fetch model costs: {ex.Message}");
                return new List<ProviderCostBreakdownRow>();
            }
        }

        /// <summary>
        /// Each of the width cells covers totalMs / width milliseconds and is filled when the span
        /// overlaps it. Example: totalMs 40000 and width 40 give 1000 ms cells, so an entry at
        /// 2500–4200 ms fills cells 2, 3 and 4.
        /// </summary>
        private static string BuildBar(double startMs, double endMs, double totalMs, int width)
        {
            var bar = new char[width];
            for (int i = 0; i < width; i++)
            {
                var barStart = i * totalMs / width;
                var barEnd = (i + 1) * totalMs / width;
                var overlaps = endMs > barStart && startMs < barEnd;
                bar[i] = overlaps ? '▓' : '░';
            }
            return new string(bar);
        }

        /// <summary>
        /// Build a bar with sub-task segments. Sub-tasks get progressively shifted colors.
        /// Sub-task segments are drawn '▓', the rest of the parent span '▒'; colors only apply with useColor.
        /// </summary>
        private static string BuildBarWithSubTasks(TimingEntry entry, DateTime baseTime, double totalMs, int width, bool useColor)
        {
            // Only completed sub-tasks are drawn, in start order. That order decides ownership
            // below.
            var subTasks = entry.SubTasks.Where(s => s.IsComplete).OrderBy(s => s.StartTime).ToList();
            if (!subTasks.Any())
                return BuildBar(entry.StartOffsetMs(baseTime), entry.EndOffsetMs(baseTime), totalMs, width);

            // First pass: compute which sub-task (if any) owns each bar position
            var owners = new (char shape, int subTaskIndex)[width]; // subTaskIndex=-1 means no sub-task
            // First pass: each cell records its character and which sub-task, if any, covers it.
            for (int i = 0; i < width; i++)
            {
                var barStart = i * totalMs / width;
                var barEnd = (i + 1) * totalMs / width;

                int owner = -1;
                // The earliest-started sub-task overlapping a cell owns it, so later overlapping
                // sub-tasks lose shared cells.
                for (int s = 0; s < subTasks.Count; s++)
                {
                    var sub = subTasks[s];
                    if (sub.EndOffsetMs(baseTime) > barStart && sub.StartOffsetMs(baseTime) < barEnd)
                    { owner = s; break; }
                }

                // Sub-task cells use '▓'. Cells covered only by the parent use '▒', and cells
                // outside the parent use '░'.
                if (owner >= 0)
                {
                    owners[i] = ('▓', owner);
                }
                else
                {
                    var overlaps = entry.EndOffsetMs(baseTime) > barStart && entry.StartOffsetMs(baseTime) < barEnd;
                    owners[i] = (overlaps ? '▒' : '░', -1);
                }
            }

            // Second pass: group consecutive chars by owner, apply color per group
            var baseColor = GroupColor(entry.Group);
            var result = new System.Text.StringBuilder();
            // Second pass: consecutive cells with the same owner index form one run. Runs with
            // index -1 can mix '▒' and '░'.
            int i2 = 0;
            while (i2 < width)
            {
                var (ch, owner) = owners[i2];
                int end = i2 + 1;
                while (end < width && owners[end].subTaskIndex == owner) end++;

                var text = new string(owners.Skip(i2).Take(end - i2).Select(o => o.shape).ToArray());
                // Only sub-task runs get a color, shifted by the sub-task's index. Parent-only
                // runs stay untagged even when useColor is set.
                if (owner >= 0 && useColor)
                    result.Append(C(text, ShiftColor(baseColor, owner), useColor: true));
                else
                    result.Append(text);

                // Jumps to the first cell of the next run.
                i2 = end;
            }
            return result.ToString();
        }

        /// <summary>
        /// Converts the color to HSV, rotates the hue by 0.08 per index, then raises value by 0.10
        /// for even indexes and lowers it for odd ones. Index 0 keeps the hue and only brightens.
        /// </summary>
        private static string ShiftColor(string hexColor, int index)
        {
            // Malformed or short inputs are returned unchanged.
            if (string.IsNullOrEmpty(hexColor) || hexColor.Length < 7) return hexColor;
            var hex = hexColor.TrimStart('#');
            if (hex.Length < 6) return hexColor;
            // Each two-digit pair is parsed as hex. Any failure returns the input.
            if (!int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out var r) ||
                !int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out var g) ||
                !int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                return hexColor;

            // RGB is scaled to the range 0–1 before conversion.
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            var max = Math.Max(rf, Math.Max(gf, bf));
            var min = Math.Min(rf, Math.Min(gf, bf));
            float h = 0, s = 0, v = max;
            // Gray colors keep hue and saturation at 0, so shifting them only changes brightness.
            if (max != min)
            {
                var d = max - min;
                s = max == 0 ? 0 : d / max;
                if (max == rf) h = (gf - bf) / d + (gf < bf ? 6 : 0);
                else if (max == gf) h = (bf - rf) / d + 2;
                else h = (rf - gf) / d + 4;
                h /= 6f;
            }

            // The hue wraps past 1. Example: 0.95 + 0.08 gives 0.03.
            h = (h + index * 0.08f) % 1f;
            // Value is clamped, so white with an even index stays at 1.
            v = Math.Clamp(v + ((index % 2 == 0) ? 0.10f : -0.10f), 0f, 1f);

            // i picks the hue sector from 0 to 5, and f is the position within that sector.
            var i = (int)(h * 6f) % 6;
            var f = h * 6f - i;
            var p = v * (1f - s);
            var q = v * (1f - f * s);
            var t = v * (1f - (1f - f) * s);

            float r2, g2, b2;
            switch (i % 6)
            {
                case 0: r2 = v; g2 = t; b2 = p; break;
                case 1: r2 = q; g2 = v; b2 = p; break;
                case 2: r2 = p; g2 = v; b2 = t; break;
                case 3: r2 = p; g2 = q; b2 = v; break;
                case 4: r2 = t; g2 = p; b2 = v; break;
                default: r2 = v; g2 = p; b2 = q; break;
            }

            // Channels are truncated to bytes, so 1.0 becomes FF.
            return $"#{(int)(r2 * 255):X2}{(int)(g2 * 255):X2}{(int)(b2 * 255):X2}";
        }

        // =========================================================================
        // GROUPING
        // =========================================================================

        private static List<List<TimingEntry>> FindParallelGroups(List<TimingEntry> completed)
        {
            // Groups entries whose time spans overlap.
            var parallelGroups = new List<List<TimingEntry>>();

            foreach (var entry in completed)
            {
                // Uses strict comparisons, so an entry ending exactly when another starts does not
                // overlap it. Every entry is compared with all the others.
                var overlapping = completed.Where(other =>
                    other != entry &&
                    other.StartTime < entry.EndTime &&
                    other.EndTime > entry.StartTime).ToList();

                if (overlapping.Any())
                {
                    // Joins the first group that already holds this entry or any entry it
                    // overlaps. Otherwise a new group starts.
                    var existingGroup = parallelGroups.FirstOrDefault(g => g.Contains(entry) || g.Any(e => overlapping.Contains(e)));
                    if (existingGroup != null)
                    {
                        if (!existingGroup.Contains(entry)) existingGroup.Add(entry);
                        foreach (var o in overlapping) if (!existingGroup.Contains(o)) existingGroup.Add(o);
                    }
                    else
                    {
                        // A new group is the entry plus everything overlapping it.
                        parallelGroups.Add(new List<TimingEntry> { entry }.Concat(overlapping).ToList());
                    }
                }
            }

            // Duplicates are removed within each group, then groups with equal contents are
            // removed using ListComparer.
            return parallelGroups.Select(g => g.Distinct().ToList()).Distinct(new ListComparer<TimingEntry>()).ToList();
        }

        private class ListComparer<T> : IEqualityComparer<List<T>>
        {
            /// <summary>
            /// Lists are equal when they have the same count and every item of x appears in y,
            /// regardless of order.
            /// </summary>
            public bool Equals(List<T> x, List<T> y) => x != null && y != null && x.Count == y.Count && !x.Except(y).Any();
            /// <summary>
            /// Hashing by count keeps lists of different sizes apart, in line with Equals.
            /// </summary>
            public int GetHashCode(List<T> obj) => obj.Count;
        }

        // =========================================================================
        // OUTPUT
        // =========================================================================

        private static async Task SaveToFile(string summary)
        {
            // Any failure is logged as a warning and not rethrown, so EndGeneration completes.
            try
            {
                // The summary is appended after a blank line, so successive runs accumulate in one
                // file.
                GenerationSummaryFile.Append("\n" + summary);

                var gameId = AIGameDefinition.CurrentGameId;
                if (TextUtils.IsSet(gameId))
                {
                    // The whole accumulated file is uploaded, not just this summary. It is
                    // uploaded only when a game id is set.
                    var bytes = GenerationSummaryFile.ReadBytes();
                    if (bytes != null)
                        await DreamFile.SaveDirectlyToBlob(bytes, $"{gameId}/GenerationLog.txt");
                }
            }
            catch (Exception ex)
            {
                // The upload is skipped when the append or the read throws.
                Logger.LogWarning($"Failed to write timing file: {ex.Message}");
            }
        }

        /// <summary>
        /// Upload the on-disk generation logs (GenerationLog.txt, StoryGenLog.txt)
        /// to DreamFiles for the current game.
        /// </summary>
        public static async Task SyncGenerationCacheLogsToDreamFiles()
        {
            // Logs live under the generation cache root.
            var root = PathLocations.GenerationCacheRoot;
            var gameId = AIGameDefinition.CurrentGameId;
            // Nothing is uploaded without a current game id.
            if (!TextUtils.IsSet(gameId)) return;

            try
            {
                // GenerationLog.txt
                var genLog = GenerationSummaryFile.ReadBytes();
                // The summary file goes to the same blob path SaveToFile uses.
                if (genLog != null)
                    await DreamFile.SaveDirectlyToBlob(genLog, $"{gameId}/GenerationLog.txt");

                // StoryGenLog.txt
                var storyLog = Path.Combine(root, "Log_Story.txt");
                // The local "Log_Story.txt" is uploaded under the name StoryGenLog.txt, and only
                // when it exists.
                if (File.Exists(storyLog))
                    await DreamFile.SaveDirectlyToBlob(File.ReadAllBytes(storyLog), $"{gameId}/StoryGenLog.txt");
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining uploads and is logged as a warning.
                Logger.LogWarning($"Failed to sync generation logs to DreamFiles: {ex.Message}");
            }
        }

        /// <summary>
        /// Append a single timing entry line to the on-disk log (called on track completion).
        /// Separate from BuildSummary to avoid rebuilding the whole document per entry.
        /// </summary>
        internal static void WriteEntryToFile(TimingEntry entry)
        {
            try
            {
                // Shown in seconds with one decimal.
                var durationSec = entry.DurationMs / 1000.0;
                // The retry tag has no color, since this line is written to plain text.
                var retryStr = entry.HasRetries ? $" [{entry.Attempts} attempts]" : "";
                // Sub-tasks are joined with ", " here, not with " -- " as in the summary, and only
                // completed ones are listed.
                var subStr = entry.HasSubTasks
                    ? " -- " + string.Join(", ", entry.SubTasks
                        .Where(s => s.IsComplete)
                        .Select(s => $"{s.Name} ({s.DurationMs / 1000.0:F1}s)"))
                    : "";
                // Example line: "  [Story] Outline: 12.3s [2 attempts] -- Act 1 (4.0s)". Any
                // exception while writing is ignored silently.
                GenerationSummaryFile.Append($"  [{entry.Group}] {entry.Name}: {durationSec:F1}s{retryStr}{subStr}\n");
            }
            catch { }
        }
    }
}
