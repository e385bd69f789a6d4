using System;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using Utils;
using static PelnoRo.CoreServices;

namespace AILib.Internal
{
    /// <summary>
    /// Keeps an abandoned fal/xAI task polling until it hits a terminal state,
    /// so its (already incurred) cost is still recorded even though this client
    /// no longer wants the result.
    /// </summary>
    public static class AbandonedTaskDrain
    {
        /// <summary>
        /// At most 8 drains poll at once. Others wait up to 30 seconds for a slot and are then
        /// skipped.
        /// </summary>
        private const int MaxConcurrentDrains = 8;
        private static readonly SemaphoreSlim gate = new SemaphoreSlim(MaxConcurrentDrains, MaxConcurrentDrains);

        private static readonly TimeSpan DrainCap = TimeSpan.FromMinutes(5);

        /// <summary>
        /// True when the token tripped because OUR per-provider CTS hit its
        /// timeout — not because the app is shutting down AND not because the
        /// drain itself is the reason we're observing a cancellation.
        /// </summary>
        public static bool IsProviderTimeout(CancellationToken ct)
        {
            // Cancellation from app shutdown, or from inside a drain scope, is not treated as a
            // provider timeout. This stops a drain from starting a nested drain.
            return ct.IsCancellationRequested
                && !AppLifetimeToken.IsCancellationRequested
                && !AiPayloadBuilder.IsDrainingCancelled;
        }

        public static async Task<T> Guard<T>(string label, string taskId, CancellationToken ct,
            Func<CancellationToken, Task<T>> poll)
        {
            try
            {
                return await poll(ct);
            }
            catch (OperationCanceledException) when (IsProviderTimeout(ct))
            {
                // The drain polls with its own token, because the caller's token is already
                // cancelled.
                Drain(label, taskId, c => poll(c));
                throw;
            }
        }

        /// <summary>
        /// Fire-and-forget drain. <paramref name="pollToCompletion"/> just needs
        /// to keep polling with the given token until the underlying task is
        /// gone or reaches a terminal state, swallowing any cancellation — the
        /// result itself is discarded.
        /// </summary>
        public static void Drain(string label, string taskId, Func<CancellationToken, Task> pollToCompletion)
        {
            _ = Task.Run(async () =>
            {
                if (!await gate.WaitAsync(TimeSpan.FromSeconds(30)))
                {
                    Logger.LogWarning($"[Drain] {label} skipped draining {taskId} — drain queue saturated");
                    return;
                }

                try
                {
                    // Each drain is limited to five minutes, after which its cancellation is
                    // caught and logged below.
                    using var cts = new CancellationTokenSource(DrainCap);
                    // Inside this scope, cost is recorded as Cancelled and IsProviderTimeout
                    // returns false.
                    using (AiPayloadBuilder.ScopeAsCancelled())
                    {
                        Logger.Log($"[Drain] {label} draining abandoned task {taskId} to capture its cost…");
                        await pollToCompletion(cts.Token);
                        Logger.Log($"[Drain] {label} drained abandoned task {taskId} (cost captured as Cancelled; result discarded)");
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogWarning($"[Drain] {label} drain of {taskId} failed: {ex.Message}");
                }
                finally
                {
                    // This runs only after a slot was acquired, because the skipped path returns
                    // before this try.
                    gate.Release();
                }
            });
        }
    }
}
