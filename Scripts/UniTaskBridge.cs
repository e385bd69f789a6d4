using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Utils;

/// <summary>
/// Bridge between UniTask and System.Threading.Tasks.Task.
/// Provides extension methods to convert between the two task types and use timeout functionality.
/// </summary>
public static class UniTaskBridge
{
    /// <summary>
    /// Adds timeout functionality to a UniTask.
    /// </summary>
    public static async Task WithTimeout(this UniTask task, TimeSpan? timeout = null)
    {
        // AsTask converts the UniTask once, so the timeout applies to the Task-based wrapper; the
        // UniTask itself must not be awaited again after this call.
        await task.AsTask().WithTimeout(timeout);
    }

    /// <summary>
    /// Adds timeout functionality to a UniTask<T>.
    /// </summary>
    public static async Task<T> WithTimeout<T>(this UniTask<T> task, TimeSpan? timeout = null)
    {
        // The result is whatever the Task-based WithTimeout yields, so timeout behaviour matches
        // the Task overload exactly.
        return await task.AsTask().WithTimeout(timeout);
    }
    
    /// <summary>
    /// Adds timeout functionality to UniTask and returns success status.
    /// </summary>
    public static async Task<bool> WithTimeoutResult(this UniTask task, TimeSpan? timeout = null)
    {
        // Returns the success flag from the Task-based overload instead of surfacing a timeout as
        // an exception.
        return await task.AsTask().WithTimeoutResult(timeout);
    }
    
    /// <summary>
    /// Adds timeout functionality to UniTask<T> and returns the result along with whether it timed out.
    /// </summary>
    public static async Task<(T Value, bool TimedOut)> WithTimeoutResult<T>(this UniTask<T> task, TimeSpan? timeout = null)
    {
        // The tuple comes back unchanged from the Task-based overload, so Value is only meaningful
        // when Success is true.
        return await task.AsTask().WithTimeoutResult(timeout);
    }
    
    /// <summary>
    /// Performs an operation with multiple retries on timeout or failure.
    /// Preserved here for convenience; mirrors the Task-based overload.
    /// </summary>
    public static async Task<(T Value, bool Success)> DoWithRetries<T>(
        Func<UniTask<(T Value, bool Success)>> operation,
        string operationName,
        int maxRetries = 3, 
        TimeSpan retryDelay = default)
    {
        // The operation delegate is invoked afresh on each attempt, so every retry gets a new
        // UniTask; a UniTask cannot be awaited twice.
        return await TaskUtils.DoWithRetries(() => operation().AsTask(), operationName, maxRetries, retryDelay);
    }
    
    /// <summary>
    /// Waits for a UniTask while reporting progress by estimating elapsed time. If no estimate has been collected, use the default estimate provided.
    /// </summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="onProgress">Callback invoked with progress between 0.0 and 1.0.</param>
    /// <param name="estimateKey">Key used to look up historical estimates that already exist in storage.</param>
    /// <param name="defaultEstimate">The default time estimate in seconds if no estimate has been stored for the key.</param>
    /// <returns>The result of the task.</returns>
    public static async UniTask<T> WaitWithProgressEstimate<T>(
        this UniTask<T> task,
        Action<float> onProgress,
        string estimateKey,
        float defaultEstimate = 5f)
    {
        // Progress reporting and the lookup of stored estimates both happen in the Task-based
        // overload; this only converts the task type.
        return await task.AsTask().WaitWithProgressEstimate(onProgress, estimateKey, defaultEstimate);
    }
    
    /// <summary>
    /// Waits for a UniTask while reporting progress by estimating elapsed time. If no estimate has been collected, use the default estimate provided.
    /// </summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="onProgress">Callback invoked with progress between 0.0 and 1.0.</param>
    /// <param name="estimateKey">Key used to look up historical estimates that already exist in storage.</param>
    /// <param name="defaultEstimate">The default time estimate in seconds if no estimate has been stored for the key.</param>
    public static async UniTask WaitWithProgressEstimate(
        this UniTask task,
        Action<float> onProgress,
        string estimateKey,
        float defaultEstimate = 5f)
    {
        // Same as the generic overload, but there is no result to pass back.
        await task.AsTask().WaitWithProgressEstimate(onProgress, estimateKey, defaultEstimate);
    }
    
    /// <summary>
    /// Waits for a UniTask while reporting progress by estimating elapsed time. If no estimate has been collected, use the default estimate provided.
    /// Includes status message in the progress callback.
    /// </summary>
    /// <param name="task">The task to wait for.</param>
    /// <param name="onProgress">Callback invoked with progress between 0.0 and 1.0 and an optional status message.</param>
    /// <param name="estimateKey">Key used to look up historical estimates that already exist in storage.</param>
    /// <param name="defaultEstimate">The default time estimate in seconds if no estimate has been stored for the key.</param>
    /// <returns>The result of the task.</returns>
    public static async UniTask<T> WaitWithProgressEstimate<T>(
        this UniTask<T> task,
        Action<float, string> onProgress,
        string estimateKey,
        float defaultEstimate = 5f)
    {
        // Uses the two-argument callback so a status message can travel with each progress value.
        return await task.AsTask().WaitWithProgressEstimate(onProgress, estimateKey, defaultEstimate);
    }

    /// <summary>
    /// Bridge for UniTasks: tracks a task so we can evaluate whether it is a leak if it is never disposed.
    /// Usage: await myTask.Track("Waiting for API response");
    /// </summary>
    public static async UniTask Track(this UniTask task, string description = null,
        [System.Runtime.CompilerServices.CallerFilePath] string callerFile = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string callerMethod = "")
    {
        // Convert to Task and use existing tracking
        await task.AsTask().Track(description, callerFile, callerLine, callerMethod);
    }

    /// <summary>
    /// Bridge for UniTask<T>: tracks a task so we can evaluate whether it is a leak if it is never disposed.
    /// Usage: var result = await myTask.Track("Waiting for model response");
    /// </summary>
    public static async UniTask<T> Track<T>(this UniTask<T> task, string description = null,
        [System.Runtime.CompilerServices.CallerFilePath] string callerFile = "",
        [System.Runtime.CompilerServices.CallerLineNumber] int callerLine = 0,
        [System.Runtime.CompilerServices.CallerMemberName] string callerMethod = "")
    {
        // Convert to Task and use existing tracking
        return await task.AsTask().Track(description, callerFile, callerLine, callerMethod);
    }
}
