using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Errors met during one game generation (LLM validation failures, provider failures, timeouts),
/// kept so the summary at the end can say what went wrong and what was recovered by a retry or a
/// fallback provider.
/// </summary>
public static class GenerationErrorLog
{
    public class Entry
    {
        public DateTime Time;
        /// <summary>"AI" for language-model calls, "Assets" for media providers.</summary>
        public string Category;
        /// <summary>What failed, e.g. the call name or "Category: Provider".</summary>
        public string Item;
        public string ErrorType;
        public string Message;
        public int RetryAttempt;
        public bool WillRetry;
        public bool Recovered;
        public string ServiceName;
    }

    private static readonly List<Entry> entries = new();

    public static void Clear()
    {
        lock (entries) entries.Clear();
    }

    public static void Log(string category, string item, string errorType, string message,
        int retryAttempt = 1, bool willRetry = false, bool recovered = false, string serviceName = null)
    {
        lock (entries)
        {
            entries.Add(new Entry
            {
                Time = DateTime.Now,
                Category = category,
                Item = item,
                ErrorType = errorType,
                Message = message,
                RetryAttempt = retryAttempt,
                WillRetry = willRetry,
                Recovered = recovered,
                ServiceName = serviceName,
            });
        }
    }

    public static void LogException(string category, string item, Exception ex,
        int retryAttempt = 1, bool willRetry = false, string serviceName = null, string errorType = null)
        => Log(category, item, errorType ?? ex?.GetType().Name ?? "Exception", ex?.Message, retryAttempt, willRetry, false, serviceName);

    /// <summary>Marks every entry logged for item as recovered (a later attempt or another provider succeeded).</summary>
    public static void MarkRecovered(string item)
    {
        lock (entries)
        {
            foreach (var e in entries.Where(e => e.Item == item))
                e.Recovered = true;
        }
    }

    public static List<Entry> GetEntries()
    {
        lock (entries) return entries.ToList();
    }

    /// <summary>A report of all errors grouped by item, or null when none were logged.</summary>
    public static string BuildSummary()
    {
        var all = GetEntries();
        if (all.Count == 0) return null;

        var sb = new StringBuilder();
        sb.AppendLine("=== Generation Errors ===");
        foreach (var group in all.GroupBy(e => (e.Category, e.Item)))
        {
            var last = group.Last();
            string outcome = group.Any(e => e.Recovered) ? "recovered" : last.WillRetry ? "retrying" : "FAILED";
            sb.AppendLine($"[{group.Key.Category}] {group.Key.Item}: {group.Count()} error(s), {outcome}");
            foreach (var e in group)
            {
                string service = string.IsNullOrEmpty(e.ServiceName) ? "" : $" ({e.ServiceName})";
                sb.AppendLine($"  {e.Time:HH:mm:ss} attempt {e.RetryAttempt} {e.ErrorType}{service}: {TextUtils.Truncate(e.Message ?? "", 300)}");
            }
        }
        sb.AppendLine("=== End Generation Errors ===");
        return sb.ToString();
    }

    /// <summary>One line per failed item, skipping recovered ones; null when nothing failed for good.</summary>
    public static string BuildCompactSummary()
    {
        var failed = GetEntries()
            .GroupBy(e => (e.Category, e.Item))
            .Where(g => !g.Any(e => e.Recovered))
            .Select(g => $"{g.Key.Item}: {g.Last().ErrorType} x{g.Count()}")
            .ToList();
        return failed.Count == 0 ? null : string.Join("\n", failed);
    }
}
