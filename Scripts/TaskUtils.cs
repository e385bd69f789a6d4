using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using Utils;

/// <summary>
/// Utility class providing asynchronous task handling, fault detection, concurrency control,
/// timeout utilities, and waiting helpers.
/// </summary>
public static class TaskUtils
{
    /// <summary>
    /// Event or action invoked when a fatal error is detected in tasks.
    /// If set, this will be called with the exception when any detected error occurs.
    /// </summary>
    public static Action<Exception>? HandleFatalError;


    /// <summary>
    /// Default timeout duration in seconds used by timeout wrappers.
    /// </summary>
    private const float DefaultTimeoutSeconds = 30f;


    /// <summary>
    /// Awaits a Task and detects any exceptions thrown, calling <see cref="HandleFatalError"/> if set.
    /// Rethrows exceptions if a debugger is attached.
    /// </summary>
    /// <param name="task">Task to monitor for exceptions.</param>
    public static async Task DetectFail(this Task task)
    {
        // When no debugger is attached, a failure is reported and swallowed, so the returned task
        // still completes successfully.
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            HandleFatalError?.Invoke(ex);

            // Bare throw keeps the original stack trace, so an attached debugger breaks on the
            // real failure site.
            if (Debugger.IsAttached) throw;
        }
    }

    /// <summary>
    /// Invokes a task-returning function and detects any exceptions thrown, calling <see cref="HandleFatalError"/> if set.
    /// Rethrows exceptions if a debugger is attached.
    /// </summary>
    /// <param name="action">Function returning a Task to execute and monitor.</param>
    public static async Task DetectFail(this Func<Task> action)
    {
        try
        {
            // Exceptions thrown synchronously by action before it returns a task are caught here
            // too.
            await action();
        }
        catch (Exception ex)
        {
            HandleFatalError?.Invoke(ex);

            if (Debugger.IsAttached) throw;
        }
    }

    /// <summary>
    /// Checks if any tasks in the enumerable are not yet completed.
    /// </summary>
    /// <param name="tasks">Enumerable of tasks.</param>
    /// <returns>True if any task is still pending; otherwise, false.</returns>
    public static bool AnyPending(this IEnumerable<Task> tasks)
    {
        // IsCompleted is also true for faulted and cancelled tasks, so only tasks still running
        // count as pending.
        return tasks.Any(task => !task.IsCompleted);
    }

    /// <summary>
    /// Checks if any tasks (with result type T) in the enumerable are not yet completed.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="tasks">Enumerable of tasks.</param>
    /// <returns>True if any task is still pending; otherwise, false.</returns>
    public static bool AnyPending<T>(this IEnumerable<Task<T>> tasks)
    {
        return tasks.Any(task => !task.IsCompleted);
    }

    /// <summary>
    /// Processes a collection of inputs with a maximum degree of concurrency, storing results into the provided list.
    /// </summary>
    /// <typeparam name="TInput">Type of input parameter for the processor function.</typeparam>
    /// <typeparam name="TResult">Type of result returned by the processor function.</typeparam>
    /// <param name="inputs">List of input items to process.</param>
    /// <param name="maxConcurrent">Maximum number of tasks to run concurrently.</param>
    /// <param name="results">Preallocated list to store results.</param>
    /// <param name="processor">Function to process each input that returns a Task of TResult.</param>
    /// <returns>The list of results after all processing is complete.</returns>
    public static async Task<List<TResult>> ProcessWithLimit<TInput, TResult>(
        this IList<TInput> inputs,
        int maxConcurrent,
        List<TResult> results,
        Func<TInput, Task<TResult>> processor)
    {
        // The semaphore is taken before each task starts and released in finally, so at most
        // maxConcurrent processors run at once. With 10 inputs and a limit of 3, the loop stalls
        // on the fourth input until one of the first three finishes.
        var semaphore = new SemaphoreSlim(maxConcurrent);
        var tasks = new List<Task>(inputs.Count);

        // Inputs are started in order, but results are appended as processors finish, so their
        // order can differ from inputs.
        foreach (var input in inputs)
        {
            await semaphore.WaitAsync();
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var result = await processor(input);
                    // Processors can finish on different threads, and List is not thread-safe, so
                    // every append to results goes through this lock.
                    lock (results)
                    {
                        // Results are appended to whatever results already holds, so the list is
                        // never cleared first.
                        results.Add(result);
                    }
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // Release sits in finally so a throwing processor still frees its slot and the
                    // loop cannot wait forever.
                    semaphore.Release();
                }
            }));
        }

        // WhenAll waits for every task, even after one has faulted, and then throws the first
        // failure.
        await Task.WhenAll(tasks);
        return results;
    }


    /// <summary>
    /// Processes a collection of inputs with a maximum degree of concurrency, without storing results.
    /// </summary>
    /// <typeparam name="TInput">Type of input parameter for the processor function.</typeparam>
    /// <param name="inputs">List of input items to process.</param>
    /// <param name="maxConcurrent">Maximum number of tasks to run concurrently.</param>
    /// <param name="processor">Function to process each input that returns a Task.</param>
    public static async Task ProcessWithLimit<TInput>(
        this IList<TInput> inputs,
        int maxConcurrent,
        Func<TInput, Task> processor)
    {
        var semaphore = new SemaphoreSlim(maxConcurrent);
        var tasks = new List<Task>(inputs.Count);

        foreach (var input in inputs)
        {
            // Each slot is taken here, before its task is started, so the limit holds from the
            // first input.
            await semaphore.WaitAsync();
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    await processor(input);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    semaphore.Release();
                }
            }));
        }

        await Task.WhenAll(tasks);
    }



    /// <summary>
    /// Waits for the first task to complete from a collection of tasks and returns its result.
    /// Note: Does not cancel other tasks after completion.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="tasks">Tasks to await first completion.</param>
    /// <returns>Result of the first completed task.</returns>
    public static async Task<T> WhenAnyCancel<T>(params Task<T>[] tasks)
    {
        // The outer await yields the first task to finish. The inner await returns its result or
        // rethrows its failure. The other tasks keep running.
        return await await Task.WhenAny(tasks);
    }

    /// <summary>
    /// Waits for the first task to complete from an array of tasks and returns a tuple of its result and index.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="tasks">Array of tasks to await first completion.</param>
    /// <returns>Tuple containing the first task's result and its index in the array.</returns>
    public static async Task<(T result, int index)> WhenAnyCancelWithIndex<T>(params Task<T>[] tasks)
    {
        // WhenAny with an empty array throws an ArgumentException.
        var completedTask = await Task.WhenAny(tasks);
        // IndexOf compares references, so it finds the same task instance that WhenAny returned.
        var index = Array.IndexOf(tasks, completedTask);
        var result = await completedTask;
        return (result, index);
    }

    /// <summary>
    /// Waits for the first task to complete from an enumerable of tasks and returns its result.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="tasks">Enumerable of tasks.</param>
    /// <returns>Result of the first completed task.</returns>
    public static async Task<T> WhenAnyCancel<T>(IEnumerable<Task<T>> tasks)
    {
        // ToArray enumerates the sequence once, so lazy sequences start their tasks only here.
        return await WhenAnyCancel(tasks.ToArray());
    }

    /// <summary>
    /// Waits for the first task to complete from an enumerable of tasks and returns a tuple of its result and index.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="tasks">Enumerable of tasks.</param>
    /// <returns>Tuple containing the first task's result and its index in the enumerable.</returns>
    public static async Task<(T result, int index)> WhenAnyCancelWithIndex<T>(IEnumerable<Task<T>> tasks)
    {
        return await WhenAnyCancelWithIndex(tasks.ToArray());
    }



    /// <summary>
    /// Waits until a condition returns true, checking at specified intervals.
    /// Logs when the condition is met and logs timeout errors if the max wait time is exceeded.
    /// </summary>
    /// <param name="condition">Function returning true when wait condition is satisfied.</param>
    /// <param name="intervalMs">Check interval in milliseconds (default 1000 ms).</param>
    /// <param name="completionMessage">Optional log message when the condition is met.</param>
    /// <param name="maxWaitTimeSeconds">Maximum time to wait in seconds before timeout (default 120 seconds).</param>
    public static async Task WaitUntil(Func<bool> condition,
        int intervalMs = 1000,
        string? completionMessage = null,
        float maxWaitTimeSeconds = 120f)
    {
        var sw = Stopwatch.StartNew();

        // The condition is checked before any delay, so a condition that is already true returns
        // at once.
        while (!condition())
        {
            // On timeout only an error is logged and the method returns normally, so callers
            // cannot tell a timeout from success.
            if (sw.Elapsed.TotalSeconds >= maxWaitTimeSeconds)
            {
                Logger.LogError($"WaitUntil timed out after {maxWaitTimeSeconds} seconds");
                return;
            }

            // The elapsed time is checked only between delays, so the wait can overrun
            // maxWaitTimeSeconds by up to one interval.
            await Task.Delay(intervalMs);
        }

        if (!string.IsNullOrEmpty(completionMessage))
            Logger.Log(completionMessage);
    }




    /// <summary>
    /// Executes an asynchronous operation that returns a tuple (result, success) repeatedly with a retry delay.
    /// Returns the first successful result, or default with success=false after max retries.
    /// </summary>
    /// <typeparam name="T">Type of the result returned by the operation.</typeparam>
    /// <param name="operation">The asynchronous operation to execute.</param>
    /// <param name="operationName">Descriptive name used in logs.</param>
    /// <param name="maxRetries">Maximum number of attempts.</param>
    /// <param name="retryDelay">Delay after each failed attempt.</param>
    /// <returns>Tuple containing the successful result (or default on failure) and a boolean success flag.</returns>
    public static async Task<(T Content, bool Success)> DoWithRetries<T>(
        Func<Task<(T Result, bool Success)>> operation,
        string operationName,
        int maxRetries,
        TimeSpan retryDelay)
    {
        T result = default;

        for (var attempt = 0; attempt < maxRetries; attempt++)
        {
            // Cancellation is checked before each attempt, so app shutdown ends the loop with
            // OperationCanceledException.
            AppLifetimeToken.ThrowIfCancellationRequested();

            var (taskResult, success) = await operation();
            result = taskResult;

            if (success)
                return (result, true);



            // No warning is logged after the last attempt, because the error after the loop covers
            // it.
            if (attempt < maxRetries - 1)
                Logger.LogWarning(
                    $"<b>{operationName}</b> attempt {attempt + 1}/{maxRetries} failed, retrying in {retryDelay.TotalSeconds:F0}s...");

            // The delay also runs after the final failed attempt, so a full failure takes
            // maxRetries delays. Three tries with 2s each wait 6s in total.
            await Task.Delay(retryDelay, AppLifetimeToken);
        }

        Logger.LogError(
            $"<b><color=red>{operationName}</color></b> failed after {maxRetries} attempts. Last result: {result}");
        // The last result is only logged, never returned, so callers get default on failure.
        return (default, false);
    }







    /// <summary>
    /// Internal helper method that waits for a task with timeout and logs errors on timeout.
    /// </summary>
    private static async Task ExecuteWithTimeout(Task task, TimeSpan? timeout)
    {
        // The call stack is captured before the await, while the caller's frames are still on the
        // stack. After the continuation they would be gone.
        var callStack = SimpleCallStack.Get(4, "Original Call Stack:", true); // 4 frames down to the original caller
        try { await task.Timeout(timeout ?? TimeSpan.FromSeconds(DefaultTimeoutSeconds)); }
        catch (TimeoutException)
        {
            Logger.LogError($"<b><color=red>Timeout at:</color></b>\n{callStack}");
            throw;
        }
    }

    /// <summary>
    /// Internal helper method that waits for a task with timeout and result, logging errors on timeout.
    /// </summary>
    private static async Task<T> ExecuteWithTimeout<T>(Task<T> task, TimeSpan? timeout)
    {
        var callStack = SimpleCallStack.Get(4, "Original Call Stack:", true); // 4 frames down to the original caller
        try { return await task.Timeout(timeout ?? TimeSpan.FromSeconds(DefaultTimeoutSeconds)); }
        catch (TimeoutException)
        {
            Logger.LogError($"<b><color=red>Timeout at:</color></b>\n{callStack}");
            throw;
        }
    }

    /// <summary>
    /// Internal helper method that waits for a task and returns whether a timeout occurred, logging errors on timeout.
    /// </summary>
    private static async Task<bool> ExecuteWithTimeoutResult(Task task, TimeSpan? timeout)
    {
        var callStack = SimpleCallStack.Get(4, "Original Call Stack:", true); // 4 frames down to the original caller
        // A fault other than a timeout still propagates; only a TimeoutException becomes true.
        try { await task.Timeout(timeout ?? TimeSpan.FromSeconds(DefaultTimeoutSeconds)); return false; }
        catch (TimeoutException)
        {
            Logger.LogError($"<b><color=red>Timeout at:</color></b>\n{callStack}");
            return true;
        }
    }

    /// <summary>
    /// Internal helper method that waits for a task with timeout and returns both result and timeout flag,
    /// logging errors on timeout.
    /// </summary>
    private static async Task<(T Result, bool TimedOut)> ExecuteWithTimeoutResult<T>(Task<T> task,
        TimeSpan? timeout)
    {
        var callStack = SimpleCallStack.Get(4, "Original Call Stack:", true); // 4 frames down to the original caller
        try { return (await task.Timeout(timeout ?? TimeSpan.FromSeconds(DefaultTimeoutSeconds)), false); }
        catch (TimeoutException)
        {
            Logger.LogError($"<b><color=red>Timeout at:</color></b>\n{callStack}");
            // On timeout the result is default, which can be null for reference types despite the
            // non-null T.
            return (default!, true);
        }
    }


    /// <summary>
    /// Extension method that wraps a task with a timeout.
    /// Logs a timeout error with a snippet of the original call stack if timed out.
    /// </summary>
    /// <param name="task">Task to wrap with timeout.</param>
    /// <param name="timeout">Optional timeout duration; default is 30 seconds.</param>
    public static async Task WithTimeout(this Task task, TimeSpan? timeout = null)
    {
        await ExecuteWithTimeout(task, timeout);
    }

    /// <summary>
    /// Extension method that wraps a task with result with a timeout.
    /// Logs a timeout error with a snippet of the original call stack if timed out.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="task">Task to wrap with timeout.</param>
    /// <param name="timeout">Optional timeout duration; default is 30 seconds.</param>
    public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan? timeout = null)
    {
        return await ExecuteWithTimeout(task, timeout);
    }

    /// <summary>
    /// Extension method that wraps a task with timeout and returns a bool indicating whether timeout occurred.
    /// Logs a timeout error with a snippet of the original call stack if timed out.
    /// </summary>
    /// <param name="task">Task to wrap with timeout.</param>
    /// <param name="timeout">Optional timeout duration; default is 30 seconds.</param>
    public static async Task<bool> WithTimeoutResult(this Task task, TimeSpan? timeout = null)
    {
        return await ExecuteWithTimeoutResult(task, timeout);
    }

    /// <summary>
    /// Extension method that wraps a task with result with timeout and returns both the result and a bool indicating timeout.
    /// Logs a timeout error with a snippet of the original call stack if timed out.
    /// </summary>
    /// <typeparam name="T">Task result type.</typeparam>
    /// <param name="task">Task to wrap with timeout.</param>
    /// <param name="timeout">Optional timeout duration; default is 30 seconds.</param>
    public static async Task<(T Result, bool TimedOut)> WithTimeoutResult<T>(this Task<T> task,
        TimeSpan? timeout = null)
    {
        return await ExecuteWithTimeoutResult(task, timeout);
    }
}
