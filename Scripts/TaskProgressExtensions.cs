using System;
using System.Threading.Tasks;

/// <summary>
/// Task forms of ProgressWaiter: report an estimated progress while waiting, keyed by estimateKey so the
/// measured duration becomes the next estimate.
/// </summary>
public static class TaskProgressExtensions
{
    public static Task<T> WaitWithProgressEstimate<T>(this Task<T> task, Action<float> onProgress, string estimateKey, float defaultEstimate = 5f)
    {
        return ProgressWaiter.WaitWithProgressEstimate(task, onProgress, estimateKey, defaultEstimate, estimateKey);
    }

    public static Task<T> WaitWithProgressEstimate<T>(this Task<T> task, Action<float, string> onProgress, string estimateKey, float defaultEstimate = 5f)
    {
        return ProgressWaiter.WaitWithProgressEstimate(task, onProgress, estimateKey, defaultEstimate, estimateKey);
    }

    public static Task WaitWithProgressEstimate(this Task task, Action<float> onProgress, string estimateKey, float defaultEstimate = 5f)
    {
        return ProgressWaiter.WaitWithProgressEstimate(AsResult(task), onProgress, estimateKey, defaultEstimate, estimateKey);
    }

    private static async Task<bool> AsResult(Task task)
    {
        await task;
        return true;
    }
}
