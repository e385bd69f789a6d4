#nullable enable
using PelnoRo.Models;
using PelnoRo;
using System;

namespace Utils
{
    /// <summary>
    /// Wraps AI payloads with the call context used for billing, and provides
    /// scopes that force the cost phase of wrapped AI calls.
    ///
    /// Usage:
    ///   using (AiPayloadBuilder.ScopeAsPostGeneration())
    ///   {
    ///       return await _client.CallAPIAsync(req);
    ///   }
    /// </summary>
    public static class AiPayloadBuilder
    {
        // Set by the host to report whether the game is actively running.
        // Null (or returning false) → treated as generation.
        public static Func<bool>? IsPlaythroughCallback;

        /// <summary>
        /// Synchronous scope that forces the billing/pricing layer to treat wrapped
        /// AI calls as post-generation tasks for the duration of the block.
        /// </summary>
        public static IDisposable ScopeAsPostGeneration()
        {
            // AsyncLocal makes the depth flow into awaited continuations started inside the scope,
            // while sibling tasks outside it are unaffected. Depth counting lets scopes nest.
            _forcePostGenDepth.Value++;
            return new PostGenCostScope();
        }

        /// <summary>
        /// Synchronous scope that forces the billing/pricing layer to treat wrapped
        /// AI calls as cancelled for the duration of the block.
        /// </summary>
        public static IDisposable ScopeAsCancelled()
        {
            // The cancelled scope takes priority over post-generation in WrapForAI when both are
            // active.
            _forceCancelledDepth.Value++;
            return new CancelledCostScope();
        }

        // True while anything on this logical thread/task is inside
        // ScopeAsCancelled(). Lets non-client code detect that a cancel is
        // already in flight so it can skip its own redundant cancel call.
        public static bool IsDrainingCancelled => _forceCancelledDepth.Value > 0;

        /// <summary>
        /// A counter rather than a bool, so an inner scope's Dispose does not clear an outer one.
        /// </summary>
        static readonly System.Threading.AsyncLocal<int> _forcePostGenDepth =
            new System.Threading.AsyncLocal<int>();

        static readonly System.Threading.AsyncLocal<int> _forceCancelledDepth =
            new System.Threading.AsyncLocal<int>();

        sealed class PostGenCostScope : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                // A second Dispose is ignored, so the depth never drops below what the matching
                // scope added.
                if (_disposed) return;
                _disposed = true;
                // This decrement applies only to the flow that calls Dispose; disposing from
                // another async context does not undo the original increment.
                _forcePostGenDepth.Value--;
            }
        }

        sealed class CancelledCostScope : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                _forceCancelledDepth.Value--;
            }
        }

        public static object WrapForAI(
            object payload,
            FeatureIds featureId,
            TaskType taskType,
            string taskId,
            string gameId,
            string? createdAssetId = null,
            string? providerName = null)
        {
            // Validate providerName to surface unset values early.
            if (string.IsNullOrEmpty(providerName))
                CoreServices.Logger?.LogWarning($"[AiPayloadBuilder] Missing providerName for task '{taskId}' — billing will log at $0. Set ProviderName on the client.");

            // Every call is tagged as coming from a server, and the host machine name is used as
            // the device name.
            string deviceType = "Server";
            string deviceName = Environment.MachineName;

            // Priority order: Cancelled, then PostGeneration, then Runtime or Generation from the
            // host callback.
            CostPhase costPhase;
            if (_forceCancelledDepth.Value > 0)
                costPhase = CostPhase.Cancelled;
            else if (_forcePostGenDepth.Value > 0)
                costPhase = CostPhase.PostGeneration;
            else
            {
                bool isPlaythrough = IsPlaythroughCallback?.Invoke() ?? false;
                costPhase = isPlaythrough ? CostPhase.Runtime : CostPhase.Generation;
            }

            var context = new AICallContext
            {
                featureId = featureId,
                taskType = taskType,
                taskName = taskId,
                gameId = gameId,
                deviceType = deviceType,
                deviceName = deviceName,
                createdAssetId = createdAssetId,
                providerName = providerName,
                costPhase = costPhase
            };

            // Returned boxed as a ValueTuple (payload, context); callers must unpack it with the
            // same tuple shape.
            return (payload, context);
        }

        /// <summary>
        /// Convenience extension that wraps the payload via WrapForAI,
        /// using baseName (or an empty string) as the task id.
        /// </summary>
        public static object WithContext(
            this object payload,
            FeatureIds featureId,
            TaskType taskType,
            string baseName,
            string gameId,
            string? createdAssetId = null,
            string? providerName = null)
        {
            // Guards against a null name passed despite the non-nullable annotation.
            string taskId = baseName ?? "";
            return WrapForAI(payload, featureId, taskType, taskId, gameId, createdAssetId, providerName);
        }

        public static string ToAiJson(this object wrapped)
        {
            return JsonUtils.SerializeForAI(wrapped);
        }
    }
}
