// Stand-in for Cysharp UniTaskScheduler: where exceptions of forgotten tasks go (logged; cancellation ignored).
using System;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskScheduler
    {
        public static event Action<Exception> UnobservedTaskException;
        public static bool PropagateOperationCanceledException { get; set; }

        internal static void PublishUnobservedTaskException(Exception ex)
        {
            if (ex == null) return;
            if (ex is AggregateException ae && ae.InnerExceptions.Count == 1) ex = ae.InnerException;
            if (ex is OperationCanceledException && !PropagateOperationCanceledException) return;
            if (UnobservedTaskException != null) UnobservedTaskException(ex);
            else UnityEngine.Debug.LogException(ex);
        }
    }
}
