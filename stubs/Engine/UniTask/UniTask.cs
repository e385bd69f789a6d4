// Stand-in for Cysharp UniTask: UniTask/UniTask<T> as thin awaitables over System.Threading.Tasks; continuations come back to the player loop.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.CompilerServices;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending = 0, Succeeded = 1, Faulted = 2, Canceled = 3 }

    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1, EarlyUpdate = 2, LastEarlyUpdate = 3, FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7, Update = 8, LastUpdate = 9, PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13, TimeUpdate = 14, LastTimeUpdate = 15
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public static class UniTaskStatusExtensions
    {
        public static bool IsCompleted(this UniTaskStatus status) => status != UniTaskStatus.Pending;
        public static bool IsCompletedSuccessfully(this UniTaskStatus status) => status == UniTaskStatus.Succeeded;
        public static bool IsCanceled(this UniTaskStatus status) => status == UniTaskStatus.Canceled;
        public static bool IsFaulted(this UniTaskStatus status) => status == UniTaskStatus.Faulted;
    }

    internal static class TaskStatusMap
    {
        internal static UniTaskStatus Of(Task t)
        {
            if (t == null) return UniTaskStatus.Succeeded;
            switch (t.Status)
            {
                case TaskStatus.RanToCompletion: return UniTaskStatus.Succeeded;
                case TaskStatus.Faulted: return UniTaskStatus.Faulted;
                case TaskStatus.Canceled: return UniTaskStatus.Canceled;
                default: return UniTaskStatus.Pending;
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Task task;

        public UniTask(Task task) { this.task = task; }

        public UniTaskStatus Status => TaskStatusMap.Of(task);
        public Awaiter GetAwaiter() => new Awaiter(task);
        /// <summary>
        /// Returns the same value, because the wrapped Task can be awaited any number of times.
        /// Cysharp UniTask instead wraps the source in a memoizing one, since awaiting an
        /// unpreserved task twice can throw there.
        /// </summary>
        public UniTask Preserve() => this;
        public Task AsTask() => task ?? Task.CompletedTask;
        public UniTask<AsyncUnit> AsAsyncUnitUniTask() => new UniTask<AsyncUnit>(Then(AsTask()));
        private static async Task<AsyncUnit> Then(Task t) { await t.ConfigureAwait(false); return AsyncUnit.Default; }
        public override string ToString() => Status.ToString();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly Task task;
            public Awaiter(Task task) { this.task = task; }
            public bool IsCompleted => task == null || task.IsCompleted;
            public void GetResult() { if (task != null) task.GetAwaiter().GetResult(); }
            public void OnCompleted(Action continuation)
            {
                if (task == null) continuation();
                else if (OffLoop(task)) task.ContinueWith(_ => UnityEngine.PlayerLoopRunner.RunOnMainThread(continuation), TaskContinuationOptions.ExecuteSynchronously);
                else task.GetAwaiter().OnCompleted(continuation);
            }
            public void UnsafeOnCompleted(Action continuation)
            {
                if (task == null) continuation();
                else if (OffLoop(task)) task.ContinueWith(_ => UnityEngine.PlayerLoopRunner.RunOnMainThread(continuation), TaskContinuationOptions.ExecuteSynchronously);
                else task.GetAwaiter().UnsafeOnCompleted(continuation);
            }
            private static bool OffLoop(Task t) => t.AsyncState == FrameWait && SynchronizationContext.Current != UnityEngine.PlayerLoopRunner.Context;
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Task<T> task;
        private readonly T result;

        public UniTask(T result) { this.result = result; task = null; }
        public UniTask(Task<T> task) { this.task = task; result = default; }

        public UniTaskStatus Status => TaskStatusMap.Of(task);
        public Awaiter GetAwaiter() => new Awaiter(this);
        /// <summary>
        /// Like the non-generic Preserve, this only returns itself, whereas Cysharp UniTask
        /// memoizes the result so that repeated awaits work.
        /// </summary>
        public UniTask<T> Preserve() => this;
        public Task<T> AsTask() => task ?? Task.FromResult(result);
        public UniTask AsUniTask() => new UniTask(task);
        public static implicit operator UniTask(UniTask<T> self) => self.AsUniTask();
        public override string ToString() => task == null ? result?.ToString() : Status.ToString();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask<T> source;
            public Awaiter(in UniTask<T> source) { this.source = source; }
            public bool IsCompleted => source.task == null || source.task.IsCompleted;
            public T GetResult() => source.task == null ? source.result : source.task.GetAwaiter().GetResult();
            public void OnCompleted(Action continuation)
            {
                if (source.task == null) continuation();
                else source.task.GetAwaiter().OnCompleted(continuation);
            }
            public void UnsafeOnCompleted(Action continuation)
            {
                if (source.task == null) continuation();
                else source.task.GetAwaiter().UnsafeOnCompleted(continuation);
            }
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public readonly struct AsyncUnit : IEquatable<AsyncUnit>
    {
        public static readonly AsyncUnit Default = new AsyncUnit();
        public bool Equals(AsyncUnit other) => true;
        public override int GetHashCode() => 0;
        public override string ToString() => "()";
    }
}

namespace Cysharp.Threading.Tasks.CompilerServices
{
    public struct AsyncUniTaskMethodBuilder
    {
        private AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskMethodBuilder Create() => new AsyncUniTaskMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new UniTask(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> inner;
        public static AsyncUniTaskMethodBuilder<T> Create() => new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        public UniTask<T> Task => new UniTask<T>(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult(T result) => inner.SetResult(result);
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
    }

    /// <summary>async UniTaskVoid: fire and forget; an exception other than cancellation is logged like UniTask's unobserved handler.</summary>
    public struct AsyncUniTaskVoidMethodBuilder
    {
        private AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskVoidMethodBuilder Create() => new AsyncUniTaskVoidMethodBuilder { inner = AsyncTaskMethodBuilder.Create() };
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => inner.Start(ref stateMachine);
        public void SetStateMachine(IAsyncStateMachine stateMachine) => inner.SetStateMachine(stateMachine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception)
        {
            UniTaskScheduler.PublishUnobservedTaskException(exception);
            inner.SetResult();
        }
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine { bool own = !ExecutionContext.IsFlowSuppressed(); var flow = own ? ExecutionContext.SuppressFlow() : default; try { inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine); } finally { if (own) flow.Undo(); } }
    }
}
