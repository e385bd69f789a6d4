using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using PelnoRo.Models;

/// <summary>
/// Tracker for switchboard processes. Switchboard processes are the units
/// that link a sender/producer to a receiver/consumer.
///
/// The tracker populates local counters immediately, so queries are counted
/// whether or not the backend connection is healthy. Remote reporting is
/// layered on top via the <see cref="OnQueryStarted"/> /
/// <see cref="OnQueryEnded"/> callbacks that the host app can set; when those
/// callbacks are unset, the tracker falls back to its own backend POST path.
///
/// Short-lived queries (<500ms) are handled via delayed report: the local
/// counter is always updated, but the remote activity signal is deferred to
/// avoid spamming the backend during rapid dialogue.
/// </summary>
public static class SwitchboardQueryTracker
{
    private static readonly Dictionary<string, int> activeCounts = new Dictionary<string, int>();
    private static readonly HashSet<string> forceFail = new HashSet<string>();

    /// <summary>
    /// Monotonically increasing version counter bumped on any mutation (start,
    /// end, metric record, force-fail toggle). The UI reads this to avoid
    /// redundant full-list rebuilds — only rebuild when the version advances.
    /// </summary>
    public static int Version { get; private set; }

    // Pending async start reports — canceled if EndQuery arrives within threshold
    private static readonly Dictionary<string, CancellationTokenSource> pendingStarts = new Dictionary<string, CancellationTokenSource>();
    private const int ReportThresholdMs = 500;

    /// <summary>
    /// Set by the host application to take over remote-reporting of query
    /// start events. When unset, the tracker POSTs directly to the backend
    /// via <see cref="BackendUtils"/>.
    /// </summary>
    public static Action<string, string, string> OnQueryStarted;

    /// <summary>
    /// Same contract as <see cref="OnQueryStarted"/> for the end event.
    /// </summary>
    public static Action<string> OnQueryEnded;

    /// <summary>
    /// Optional hook that resolves an aggregate active count for a provider.
    /// </summary>
    public static Func<string, int> GlobalActiveCountResolver;

    private static string Key(string category, string provider)
    {
        // Category and provider share one key string, for example "chat/alpha", so activeCounts
        // and metrics are keyed alike.
        return $"{category}/{provider}";
    }

    /// <summary>
    /// Begins a query and returns a unique queryId. The local counter is
    /// bumped immediately; the remote start report fires after a short delay
    /// to avoid spamming ultra-fast queries.
    /// </summary>
    public static string BeginQuery(string category, string provider)
    {
        string key = Key(category, provider);
        lock (activeCounts)
        {
            int count;
            activeCounts.TryGetValue(key, out count);
            activeCounts[key] = count + 1;
            Version++;
        }

        string queryId = Guid.NewGuid().ToString("N");
        CancellationTokenSource cts = new CancellationTokenSource();
        lock (pendingStarts)
        {
            // Registered before the delayed task starts so an immediate EndQuery can find and
            // cancel it.
            pendingStarts[queryId] = cts;
        }
        TaskExtensions.Forget(PostStartDelayedAsync(queryId, category, provider, cts.Token));

        return queryId;
    }

    /// <summary>
    /// Ends a query and decrements the count. Cancels a pending start report
    /// if the query finished before the delay elapsed.
    /// </summary>
    public static void EndQuery(string category, string provider, string queryId)
    {
        string key = Key(category, provider);

        bool cancelled = false;
        lock (activeCounts)
        {
            int count;
            // The count is floored at zero, so an EndQuery without a matching BeginQuery does not
            // go negative; the Version is still bumped.
            if (activeCounts.TryGetValue(key, out count) && count > 0)
            {
                activeCounts[key] = count - 1;
            }
            Version++;
        }

        lock (pendingStarts)
        {
            CancellationTokenSource pending;
            if (pendingStarts.TryGetValue(queryId, out pending))
            {
                // Cancelling under the pendingStarts lock guarantees exactly one outcome: either
                // the delayed start is suppressed and no end is sent, or the start already left
                // the map and an end is sent.
                pending.Cancel();
                pendingStarts.Remove(queryId);
                cancelled = true;
            }
        }

        if (!cancelled)
        {
            TaskExtensions.Forget(PostEndAsync(queryId));
        }
    }

    private static async Task PostStartDelayedAsync(string queryId, string category, string provider, CancellationToken ct)
    {
        try
        {
            // Cancellation comes from EndQuery; a query ending inside 500 ms never posts a start,
            // and EndQuery then skips the end post too.
            await Task.Delay(ReportThresholdMs, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Removing the entry here means a later EndQuery finds nothing pending and posts an end
        // report to pair with this start.
        lock (pendingStarts)
        {
            if (!pendingStarts.Remove(queryId))
            {
                return;
            }
        }

        // When the host hook is set, it alone reports the start and the backend POST is skipped.
        if (OnQueryStarted != null)
        {
            OnQueryStarted(queryId, category, provider);
            return;
        }

        try
        {
            await BackendUtils.PostWithResultAsync<object>("switchboard/active/start", new ActiveQueryStartRequest
            {
                QueryId = queryId,
                Category = category,
                Provider = provider
            });
        }
        catch { }
    }

    private static async Task PostEndAsync(string queryId)
    {
        // Mirrors the start path: the hook, when set, replaces the backend POST.
        if (OnQueryEnded != null)
        {
            OnQueryEnded(queryId);
            return;
        }

        try
        {
            await BackendUtils.PostWithResultAsync<object>("switchboard/active/end", new ActiveQueryEndRequest
            {
                QueryId = queryId
            });
        }
        catch { }
    }

    public static int GetActiveCount(string category, string provider)
    {
        string key = Key(category, provider);

        lock (activeCounts)
        {
            int count;
            return activeCounts.TryGetValue(key, out count) ? count : 0;
        }
    }

    public static int GetActiveCountForProvider(string provider)
    {
        lock (activeCounts)
        {
            int total = 0;
            foreach (KeyValuePair<string, int> kvp in activeCounts)
            {
                // Splits at the first '/', so a category containing '/' would misattribute the
                // provider part of the key.
                int separator = kvp.Key.IndexOf('/');
                if (separator < 0)
                {
                    continue;
                }

                if (kvp.Key.Substring(separator + 1) == provider)
                {
                    total += kvp.Value;
                }
            }
            return total;
        }
    }

    public static Dictionary<string, int> SnapshotActiveCounts()
    {
        lock (activeCounts)
        {
            // Returns a copy taken under the lock so callers can iterate without holding it.
            return new Dictionary<string, int>(activeCounts);
        }
    }

    public static bool ShouldForceFail(string provider)
    {
        lock (forceFail)
        {
            return forceFail.Contains(provider);
        }
    }

    public static void SetForceFail(string provider, bool fail)
    {
        lock (forceFail)
        {
            if (fail)
                forceFail.Add(provider);
            else
                forceFail.Remove(provider);
            // Toggling bumps Version even when the set did not change, so the UI still rebuilds.
            Version++;
        }
        Logger.Log("[Switchboard Test] " + provider + " force-fail: " + fail);
    }

    public static HashSet<string> GetForceFailSet()
    {
        lock (forceFail)
        {
            // Copy for the same reason: the live set is mutated under its own lock.
            return new HashSet<string>(forceFail);
        }
    }

    // ---- Telemetry recording ----

    private class MetricAccumulator
    {
        public string Category;
        public string Provider;
        public int HitCount;
        public int SuccessCount;
        public int FailureCount;
        public double TotalLatencyMs;
        public double MaxLatencyMs;
        public DateTime LastHitTime;

        public MetricAccumulator Clone()
        {
            return new MetricAccumulator
            {
                Category = Category,
                Provider = Provider,
                HitCount = HitCount,
                SuccessCount = SuccessCount,
                FailureCount = FailureCount,
                TotalLatencyMs = TotalLatencyMs,
                MaxLatencyMs = MaxLatencyMs,
                LastHitTime = LastHitTime
            };
        }
    }

    private static readonly Dictionary<string, MetricAccumulator> metrics = new Dictionary<string, MetricAccumulator>();

    public static void RecordResult(string category, string provider, bool success, float latencyMs)
    {
        string key = Key(category, provider);
        lock (metrics)
        {
            MetricAccumulator acc;
            if (!metrics.TryGetValue(key, out acc))
            {
                acc = new MetricAccumulator { Category = category, Provider = provider };
                metrics[key] = acc;
            }
            acc.HitCount++;
            if (success) acc.SuccessCount++;
            else acc.FailureCount++;
            acc.TotalLatencyMs += latencyMs;
            // MaxLatencyMs starts at 0, so negative latencies never set it.
            if (latencyMs > acc.MaxLatencyMs) acc.MaxLatencyMs = latencyMs;
            acc.LastHitTime = DateTime.UtcNow;
            Version++;
        }
    }

    public static List<ProviderMetrics> GetMetricsSnapshot()
    {
        lock (metrics)
        {
            // AvgLatencyMs is the lifetime average; a zero HitCount yields 0 rather than a
            // division by zero.
            return metrics.Select(kvp => new ProviderMetrics
            {
                Category = kvp.Value.Category,
                Provider = kvp.Value.Provider,
                HitCount = kvp.Value.HitCount,
                SuccessCount = kvp.Value.SuccessCount,
                FailureCount = kvp.Value.FailureCount,
                AvgLatencyMs = kvp.Value.HitCount > 0 ? (float)(kvp.Value.TotalLatencyMs / kvp.Value.HitCount) : 0f,
                MaxLatencyMs = (float)kvp.Value.MaxLatencyMs,
                LastHitTime = kvp.Value.LastHitTime
            }).ToList();
        }
    }

    public static void ResetMetrics()
    {
        lock (metrics)
        {
            metrics.Clear();
            // The baseline is cleared together with the counters, otherwise the next delta would
            // subtract old totals from fresh ones and go negative.
            lastFlushed.Clear();
            Version++;
        }
    }

    // Last-flushed snapshot per provider so each POST only sends the delta
    private static readonly Dictionary<string, MetricAccumulator> lastFlushed = new Dictionary<string, MetricAccumulator>();

    // 30-second auto flush timer
    private static DateTime lastFlush = DateTime.MinValue;
    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Pushes telemetry to the backend if 30 seconds have elapsed since the
    /// last flush.
    /// </summary>
    public static void TryFlushToBackend()
    {
        // The timestamp is set before the async flush runs, so a failed flush still waits a full
        // 30 seconds before the next automatic attempt.
        if (DateTime.UtcNow - lastFlush < FlushInterval) return;
        lastFlush = DateTime.UtcNow;
        TaskExtensions.Forget(FlushAsync());
    }

    /// <summary>
    /// Force an immediate flush regardless of the 30-second timer.
    /// </summary>
    public static void ForceFlush()
    {
        TaskExtensions.Forget(FlushAsync());
    }

    private static async Task FlushAsync()
    {
        List<ProviderMetrics> deltaList;
        Dictionary<string, MetricAccumulator> snapshot;

        lock (metrics)
        {
            deltaList = new List<ProviderMetrics>();
            snapshot = new Dictionary<string, MetricAccumulator>();
            foreach (var kvp in metrics)
            {
                // A key enters the flush only when it has new hits since its last acknowledged
                // snapshot; keys with zero delta are skipped so an idle interval posts nothing.
                ProviderMetrics delta = BuildDelta(kvp.Key, kvp.Value);
                if (delta.HitCount > 0)
                {
                    deltaList.Add(delta);
                    // Clone the accumulator so the snapshot stays fixed while RecordResult keeps
                    // mutating the live one during the await below.
                    snapshot[kvp.Key] = kvp.Value.Clone();
                }
            }
        }

        if (deltaList.Count == 0) return;

        try
        {
            await BackendUtils.PostWithResultAsync<object>(
                "switchboard/metrics", deltaList
            );
            // lastFlushed advances only after the POST returns without throwing, so a failed post
            // leaves the baseline in place and the next flush resends the whole accumulated delta.
            lock (metrics)
            {
                foreach (var kvp in snapshot)
                    lastFlushed[kvp.Key] = kvp.Value;
            }
        }
        catch
        {
            // Keep counters accumulating — backend will catch up on next flush
        }
    }

    // Must be called under metrics lock
    private static ProviderMetrics BuildDelta(string key, MetricAccumulator curr)
    {
        MetricAccumulator prev;
        lastFlushed.TryGetValue(key, out prev);

        // Example: prev HitCount 10 with 1200 ms total, curr HitCount 14 with 2000 ms total, gives
        // a delta of 4 hits averaging 200 ms.
        int deltaHit = curr.HitCount - (prev != null ? prev.HitCount : 0);
        double deltaLatency = curr.TotalLatencyMs - (prev != null ? prev.TotalLatencyMs : 0);

        return new ProviderMetrics
        {
            Category = curr.Category,
            Provider = curr.Provider,
            HitCount = deltaHit,
            SuccessCount = curr.SuccessCount - (prev != null ? prev.SuccessCount : 0),
            FailureCount = curr.FailureCount - (prev != null ? prev.FailureCount : 0),
            AvgLatencyMs = deltaHit > 0 ? (float)(deltaLatency / deltaHit) : 0f,
            MaxLatencyMs = (float)curr.MaxLatencyMs, // Max is always the real max
            LastHitTime = curr.LastHitTime
        };
    }
}
