using System;
using System.Threading.Tasks;

public static class TaskTimeoutExtensions
{
	/// <summary>
	/// Awaits the original task if it completes before the timeout, otherwise throws a
	/// <see cref="TimeoutException"/>. The underlying task may still be running after the
	/// timeout fires — the caller decides whether to await the task afterwards.
	/// </summary>
	public static async Task Timeout(this Task task, TimeSpan timeout)
	{
		// The delay task is not cancelled when the task wins; it runs until the timeout elapses.
		if (task == await Task.WhenAny(task, Task.Delay(timeout)))
		{
			// Awaiting again propagates the task's own exception or cancellation instead of
			// returning silently.
			await task;
		}
		else
		{
			// TotalSeconds is formatted with no decimals, so a 0.4 second timeout reads as 0s.
			throw new TimeoutException($"Task timed out after {timeout.TotalSeconds:F0}s");
		}
	}

	/// <summary>
	/// Generic version of the void-task timeout helper — returns the inner value on success or
	/// throws a <see cref="TimeoutException"/> when the timeout elapses first.
	/// </summary>
	public static async Task<T> Timeout<T>(this Task<T> task, TimeSpan timeout)
	{
		if (task == await Task.WhenAny(task, Task.Delay(timeout)))
		{
			return await task;
		}

		throw new TimeoutException($"Task timed out after {timeout.TotalSeconds:F0}s");
	}
}
