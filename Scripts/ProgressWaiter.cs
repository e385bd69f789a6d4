using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

/// <summary>
/// Reports an estimated progress while waiting for a task that gives none. The estimate for a key
/// is the last measured duration plus 15%, or the default the caller gives; the bar fills linearly
/// to half of it, then eases toward full without reaching it before the task ends.
/// </summary>
public static class ProgressWaiter
{
    /// <summary>Expected duration in milliseconds per key (modeKey or label).</summary>
    public static readonly Dictionary<string, float> timingCache = new();

    private const int TickMs = 100;

    public static Task<T> WaitWithProgressEstimate<T>(Task<T> task, Action<float, string> progress,
        string label = null, float defaultEstimateSeconds = 5f, string modeKey = null)
        => Wait(task, p => progress?.Invoke(p, label), modeKey ?? label, defaultEstimateSeconds);

    public static Task<T> WaitWithProgressEstimate<T>(Task<T> task, Action<float> progress,
        string label = null, float defaultEstimateSeconds = 5f, string modeKey = null)
        => Wait(task, progress, modeKey ?? label, defaultEstimateSeconds);

    private static async Task<T> Wait<T>(Task<T> task, Action<float> progress, string key, float defaultEstimateSeconds)
    {
        float estimateMs = defaultEstimateSeconds * 1000f;
        if (key != null)
        {
            lock (timingCache)
            {
                if (timingCache.TryGetValue(key, out var cached) && cached > 10f)
                    estimateMs = cached;
            }
        }

        var sw = Stopwatch.StartNew();
        progress?.Invoke(0f);
        while (!task.IsCompleted)
        {
            await Task.WhenAny(task, Task.Delay(TickMs));
            if (!task.IsCompleted)
                progress?.Invoke(Estimate((float)sw.Elapsed.TotalMilliseconds / estimateMs));
        }

        T result = await task;
        if (key != null)
        {
            lock (timingCache) timingCache[key] = (float)sw.Elapsed.TotalMilliseconds * 1.15f;
        }
        progress?.Invoke(1f);
        return result;
    }

    private static float Estimate(float linear)
    {
        if (linear < 0.5f) return linear;
        float easeOut = 1f - (float)Math.Exp(-4f * (linear - 0.5f));
        return Math.Clamp(0.5f + 0.5f * easeOut, 0f, 1f);
    }
}
