/*
 * Small support types: ToolRegistration wraps an unregister action that Dispose runs at most once,
 * and CallContext and ResponseContext each hold a TaskCompletionSource<string> together with a
 * delegate or with text that starts empty.
 */
using System;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using AILib.Internal;
using Stopwatch = System.Diagnostics.Stopwatch;
using Utils;

namespace AILib.Internal
{
    /// <summary>
    /// Disposable handle that runs its unregister action once when disposed.
    /// </summary>
    public class ToolRegistration : IDisposable
    {
        private readonly Action unregisterAction;
        private bool disposed;

        public ToolRegistration(Action unregisterAction)
        {
            this.unregisterAction = unregisterAction;
        }

        public void Dispose()
        {
            // Repeated Dispose calls return here, so the action runs only on the first call, and a
            // null action makes disposal a no-op.
            if (disposed)
                return;

            disposed = true;
            unregisterAction?.Invoke();
        }
    }

    public class CallContext
    {
        public Delegate Function { get; set; }
        public TaskCompletionSource<string> task { get; set; }
    }

    public class ResponseContext
    {
        public TaskCompletionSource<string> Task { get; set; }
        public string AggregatedText { get; set; } = "";
    }
}
