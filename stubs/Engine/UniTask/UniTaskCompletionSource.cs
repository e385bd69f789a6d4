// Stand-in for Cysharp UniTaskCompletionSource(<T>) and AutoResetUniTaskCompletionSource over TaskCompletionSource.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public interface IPromise
    {
        bool TrySetException(Exception exception);
        bool TrySetCanceled(CancellationToken cancellationToken = default);
    }

    public class UniTaskCompletionSource : IPromise
    {
        private readonly TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        public UniTask Task => new UniTask(tcs.Task);
        public bool TrySetResult() => tcs.TrySetResult(true);
        public bool TrySetException(Exception exception) => tcs.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => tcs.TrySetCanceled(cancellationToken);
        public UniTaskStatus UnsafeGetStatus() => TaskStatusMap.Of(tcs.Task);
    }

    public class UniTaskCompletionSource<T> : IPromise
    {
        private readonly TaskCompletionSource<T> tcs = new TaskCompletionSource<T>();
        public UniTask<T> Task => new UniTask<T>(tcs.Task);
        public bool TrySetResult(T result) => tcs.TrySetResult(result);
        public bool TrySetException(Exception exception) => tcs.TrySetException(exception);
        public bool TrySetCanceled(CancellationToken cancellationToken = default) => tcs.TrySetCanceled(cancellationToken);
        public UniTaskStatus UnsafeGetStatus() => TaskStatusMap.Of(tcs.Task);
    }

    public class AutoResetUniTaskCompletionSource : UniTaskCompletionSource
    {
        /// <summary>
        /// Creates a fresh, unpooled source whose task can be awaited repeatedly. Cysharp's version
        /// rents from a pool and goes back to it after the first await.
        /// </summary>
        public static AutoResetUniTaskCompletionSource Create() => new AutoResetUniTaskCompletionSource();
    }

    public class AutoResetUniTaskCompletionSource<T> : UniTaskCompletionSource<T>
    {
        public static AutoResetUniTaskCompletionSource<T> Create() => new AutoResetUniTaskCompletionSource<T>();
    }
}
