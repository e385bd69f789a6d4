using System;
using System.Threading;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;

public static class TaskExtensions
{
    /// <summary>
    /// Fire-and-forget execution for background tasks.
    /// Swallows cancellation (intentional) and logs all other exceptions.
    /// </summary>
    public static async void Forget(this Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected on cancellation
        }
        catch (Exception ex)
        {
            Logger?.LogError($"[Forget] Unobserved exception: {ex}");
        }
    }

    /// <summary>
    /// Fire-and-forget overload for Task with result.
    /// </summary>
    public static async void Forget<T>(this Task<T> task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // expected
        }
        catch (Exception ex)
        {
            Logger?.LogError($"[Forget] Unobserved exception: {ex}");
        }
    }




    /// <summary>
    /// Attaches an external cancellation source to an existing task.
    /// Returns a task that is cancelled if the external token is cancelled before completion.
    /// Use when a task must respect an external cancellation token but can't directly
    /// capture it (e.g., library APIs).
    /// </summary>
    public static async Task<T> AttachExternalCancellation<T>(this Task<T> task, CancellationToken ct)
    {
        // Continuations run asynchronously, so the registration callback does not run awaiting
        // code inline on the cancelling thread.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Disposing the registration when the wait ends stops it from firing after the task
        // completes.
        using (ct.Register(() => tcs.TrySetResult(true)))
            if (await Task.WhenAny(task, tcs.Task).ConfigureAwait(false) == tcs.Task)
                ct.ThrowIfCancellationRequested();

        // The original task is not cancelled. If cancellation wins it keeps running unobserved;
        // otherwise its result or fault comes through here.
        return await task.ConfigureAwait(false);
    }




    /// <summary>
    /// Main-thread switch point; completes immediately without changing threads.
    /// </summary>
    /// <returns>An already completed task.</returns>
    public static Task SwitchToMainThread() => Task.CompletedTask;
}
