// Stand-in for Cysharp UniTask's static factory: frame waits, delays and combinators served by the stand-in's player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);
        public static UniTask FromException(Exception ex) => new UniTask(Task.FromException(ex));
        public static UniTask<T> FromException<T>(Exception ex) => new UniTask<T>(Task.FromException<T>(ex));
        public static UniTask FromCanceled(CancellationToken cancellationToken = default) => new UniTask(Task.FromCanceled(cancellationToken.IsCancellationRequested ? cancellationToken : new CancellationToken(true)));
        public static UniTask<T> FromCanceled<T>(CancellationToken cancellationToken = default) => new UniTask<T>(Task.FromCanceled<T>(cancellationToken.IsCancellationRequested ? cancellationToken : new CancellationToken(true)));
        public static UniTask Never(CancellationToken cancellationToken) => WaitUntilCanceled(cancellationToken);
        public static UniTask<T> Never<T>(CancellationToken cancellationToken) => new UniTask<T>(NeverOf<T>(cancellationToken));
        private static async Task<T> NeverOf<T>(CancellationToken ct) { await WaitUntilCanceled(ct); throw new OperationCanceledException(ct); }

        public static UniTask Create(Func<UniTask> factory) => factory();
        public static UniTask<T> Create<T>(Func<UniTask<T>> factory) => factory();
        public static UniTask Defer(Func<UniTask> factory) => factory();
        public static UniTask<T> Defer<T>(Func<UniTask<T>> factory) => factory();
        public static Action Action(Func<UniTaskVoid> asyncAction) => () => asyncAction().Forget();
        public static void Void(Func<UniTaskVoid> asyncAction) => asyncAction().Forget();

        // ---- loop-driven waits ----
        private static bool EndOfFrame(PlayerLoopTiming t) => t >= PlayerLoopTiming.PostLateUpdate && t <= PlayerLoopTiming.LastPostLateUpdate;

        /// <summary>Marks the loop's waits: awaited where the loop's context is not current (a static's forever loop started off the
        /// loop), they resume on the main thread as UniTask's player-loop waits do, not on the thread pool.</summary>
        internal static readonly object FrameWait = new object();

        /// <summary>Completes when <paramref name="step"/> (called once a frame on the main thread) returns true; fails on its exception; cancels on the token.</summary>
        internal static UniTask Loop(Func<bool> step, PlayerLoopTiming timing, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return FromCanceled(ct);
            var tcs = new TaskCompletionSource<bool>(FrameWait);
            Func<bool> poll = () =>
            {
                if (tcs.Task.IsCompleted) return false;
                if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return false; }
                bool done;
                try { done = step(); }
                catch (Exception e) { tcs.TrySetException(e); return false; }
                if (done) tcs.TrySetResult(true);
                return !done;
            };
            if (EndOfFrame(timing)) PlayerLoopRunner.AddEndOfFramePoller(poll);
            else PlayerLoopRunner.AddPoller(poll);
            return new UniTask(tcs.Task);
        }

        private static UniTask FramesLater(int frames, PlayerLoopTiming timing, CancellationToken ct)
        {
            if (!PlayerLoopRunner.IsActive) return new UniTask(NoLoopYield(ct));
            int target = Time.frameCount + Math.Max(frames, 0);
            return Loop(() => Time.frameCount >= target, timing, ct);
        }
        private static async Task NoLoopYield(CancellationToken ct) => await Task.Delay(1, ct).ConfigureAwait(false);

        public static UniTask Yield() => FramesLater(1, PlayerLoopTiming.Update, default);
        public static UniTask Yield(PlayerLoopTiming timing) => FramesLater(1, timing, default);
        public static UniTask Yield(CancellationToken cancellationToken, bool cancelImmediately = false) => FramesLater(1, PlayerLoopTiming.Update, cancellationToken);
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately = false) => FramesLater(1, timing, cancellationToken);
        public static UniTask NextFrame() => FramesLater(1, PlayerLoopTiming.Update, default);
        public static UniTask NextFrame(PlayerLoopTiming timing) => FramesLater(1, timing, default);
        public static UniTask NextFrame(CancellationToken cancellationToken, bool cancelImmediately = false) => FramesLater(1, PlayerLoopTiming.Update, cancellationToken);
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately = false) => FramesLater(1, timing, cancellationToken);
        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            FramesLater(delayFrameCount, delayTiming, cancellationToken);
        public static UniTask WaitForEndOfFrame(CancellationToken cancellationToken = default) => FramesLater(0, PlayerLoopTiming.LastPostLateUpdate, cancellationToken);
        public static UniTask WaitForEndOfFrame(MonoBehaviour coroutineRunner, CancellationToken cancellationToken = default) => WaitForEndOfFrame(cancellationToken);
        public static UniTask WaitForFixedUpdate(CancellationToken cancellationToken = default) => FramesLater(1, PlayerLoopTiming.FixedUpdate, cancellationToken);

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(delayTimeSpan, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken);
        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            Delay(TimeSpan.FromMilliseconds(millisecondsDelay), delayType, delayTiming, cancellationToken);
        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (delayTimeSpan < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delayTimeSpan), "Delay does not allow minus delayTimeSpan.");
            if (!PlayerLoopRunner.IsActive) return new UniTask(Task.Delay(delayTimeSpan, cancellationToken));
            double seconds = delayTimeSpan.TotalSeconds;
            int startFrame = Time.frameCount;
            switch (delayType)
            {
                case DelayType.UnscaledDeltaTime:
                {
                    double start = Time.unscaledTime;
                    return Loop(() => Time.frameCount > startFrame && Time.unscaledTime - start >= seconds, delayTiming, cancellationToken);
                }
                case DelayType.Realtime:
                {
                    double start = Time.realtimeSinceStartupAsDouble;
                    return Loop(() => Time.frameCount > startFrame && Time.realtimeSinceStartupAsDouble - start >= seconds, delayTiming, cancellationToken);
                }
                default:
                {
                    double start = Time.time;
                    return Loop(() => Time.frameCount > startFrame && Time.time - start >= seconds, delayTiming, cancellationToken);
                }
            }
        }

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (!PlayerLoopRunner.IsActive) return new UniTask(PollWithoutLoop(predicate, cancellationToken));
            return Loop(predicate, timing, cancellationToken);
        }
        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false) =>
            WaitUntil(() => !predicate(), timing, cancellationToken);
        public static UniTask WaitUntilCanceled(CancellationToken cancellationToken, PlayerLoopTiming timing = PlayerLoopTiming.Update, bool completeImmediately = false)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            cancellationToken.Register(() => tcs.TrySetResult(true));
            return new UniTask(tcs.Task);
        }
        public static UniTask<U> WaitUntilValueChanged<T, U>(T target, Func<T, U> monitorFunction, PlayerLoopTiming monitorTiming = PlayerLoopTiming.Update, IEqualityComparer<U> equalityComparer = null, CancellationToken cancellationToken = default)
            where T : class
        {
            var cmp = equalityComparer ?? EqualityComparer<U>.Default;
            U first = monitorFunction(target), current = first;
            return new UniTask<U>(Then(WaitUntil(() => !cmp.Equals(first, current = monitorFunction(target)), monitorTiming, cancellationToken), () => current));
        }
        private static async Task<U> Then<U>(UniTask t, Func<U> value) { await t; return value(); }

        private static async Task PollWithoutLoop(Func<bool> predicate, CancellationToken ct)
        {
            while (!predicate()) await Task.Delay(1, ct).ConfigureAwait(false);
        }

        // ---- threads ----
        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);
        public static SwitchToMainThreadAwaitable SwitchToMainThread(PlayerLoopTiming timing, CancellationToken cancellationToken = default) => new SwitchToMainThreadAwaitable(cancellationToken);
        public static SwitchToThreadPoolAwaitable SwitchToThreadPool() => default;

        public static void Post(Action action, PlayerLoopTiming timing = PlayerLoopTiming.Update) =>
            PlayerLoopRunner.Context.Post(_ => action(), null);

        public static async UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (configureAwait) await Task.Run(action, cancellationToken);
            else await Task.Run(action, cancellationToken).ConfigureAwait(false);
        }
        public static async UniTask RunOnThreadPool(Func<UniTask> action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (configureAwait) await Task.Run(() => action().AsTask(), cancellationToken);
            else await Task.Run(() => action().AsTask(), cancellationToken).ConfigureAwait(false);
        }
        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (configureAwait) return await Task.Run(func, cancellationToken);
            return await Task.Run(func, cancellationToken).ConfigureAwait(false);
        }
        public static async UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (configureAwait) return await Task.Run(() => func().AsTask(), cancellationToken);
            return await Task.Run(() => func().AsTask(), cancellationToken).ConfigureAwait(false);
        }

        // ---- combinators ----
        public static UniTask WhenAll(params UniTask[] tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask WhenAll(IEnumerable<UniTask> tasks) => new UniTask(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<T[]>(Task.WhenAll(tasks.Select(t => t.AsTask())));
        public static UniTask<(T1, T2)> WhenAll<T1, T2>(UniTask<T1> task1, UniTask<T2> task2) => new UniTask<(T1, T2)>(All(task1.AsTask(), task2.AsTask()));
        public static UniTask<(T1, T2, T3)> WhenAll<T1, T2, T3>(UniTask<T1> task1, UniTask<T2> task2, UniTask<T3> task3) => new UniTask<(T1, T2, T3)>(All(task1.AsTask(), task2.AsTask(), task3.AsTask()));
        public static UniTask<(T1, T2, T3, T4)> WhenAll<T1, T2, T3, T4>(UniTask<T1> task1, UniTask<T2> task2, UniTask<T3> task3, UniTask<T4> task4) =>
            new UniTask<(T1, T2, T3, T4)>(All(task1.AsTask(), task2.AsTask(), task3.AsTask(), task4.AsTask()));
        private static async Task<(T1, T2)> All<T1, T2>(Task<T1> a, Task<T2> b) { await Task.WhenAll(a, b).ConfigureAwait(false); return (a.Result, b.Result); }
        private static async Task<(T1, T2, T3)> All<T1, T2, T3>(Task<T1> a, Task<T2> b, Task<T3> c) { await Task.WhenAll(a, b, c).ConfigureAwait(false); return (a.Result, b.Result, c.Result); }
        private static async Task<(T1, T2, T3, T4)> All<T1, T2, T3, T4>(Task<T1> a, Task<T2> b, Task<T3> c, Task<T4> d) { await Task.WhenAll(a, b, c, d).ConfigureAwait(false); return (a.Result, b.Result, c.Result, d.Result); }

        public static UniTask<int> WhenAny(params UniTask[] tasks) => new UniTask<int>(Any(tasks.Select(t => t.AsTask()).ToArray()));
        public static UniTask<int> WhenAny(IEnumerable<UniTask> tasks) => new UniTask<int>(Any(tasks.Select(t => t.AsTask()).ToArray()));
        public static UniTask<(int winArgumentIndex, T result)> WhenAny<T>(params UniTask<T>[] tasks) => new UniTask<(int, T)>(AnyOf(tasks.Select(t => t.AsTask()).ToArray()));
        public static UniTask<(int winArgumentIndex, T result)> WhenAny<T>(IEnumerable<UniTask<T>> tasks) => new UniTask<(int, T)>(AnyOf(tasks.Select(t => t.AsTask()).ToArray()));
        public static UniTask<(bool hasResultLeft, T result)> WhenAny<T>(UniTask<T> leftTask, UniTask rightTask) => new UniTask<(bool, T)>(LeftOrRight(leftTask.AsTask(), rightTask.AsTask()));
        public static UniTask<(int winArgumentIndex, T1 result1, T2 result2)> WhenAny<T1, T2>(UniTask<T1> task1, UniTask<T2> task2) => new UniTask<(int, T1, T2)>(AnyOf2(task1.AsTask(), task2.AsTask()));
        private static async Task<int> Any(Task[] tasks)
        {
            var won = await Task.WhenAny(tasks).ConfigureAwait(false);
            await won.ConfigureAwait(false);
            return Array.IndexOf(tasks, won);
        }
        private static async Task<(int, T)> AnyOf<T>(Task<T>[] tasks)
        {
            var won = await Task.WhenAny(tasks).ConfigureAwait(false);
            return (Array.IndexOf(tasks, won), await won.ConfigureAwait(false));
        }
        private static async Task<(bool, T)> LeftOrRight<T>(Task<T> left, Task right)
        {
            var won = await Task.WhenAny(left, right).ConfigureAwait(false);
            if (won == left) return (true, await left.ConfigureAwait(false));
            await right.ConfigureAwait(false);
            return (false, default);
        }
        private static async Task<(int, T1, T2)> AnyOf2<T1, T2>(Task<T1> a, Task<T2> b)
        {
            var won = await Task.WhenAny(a, b).ConfigureAwait(false);
            if (won == a) return (0, await a.ConfigureAwait(false), default);
            return (1, default, await b.ConfigureAwait(false));
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        private readonly CancellationToken ct;
        public SwitchToMainThreadAwaitable(CancellationToken cancellationToken) { ct = cancellationToken; }
        public Awaiter GetAwaiter() => new Awaiter(ct);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly CancellationToken ct;
            public Awaiter(CancellationToken cancellationToken) { ct = cancellationToken; }
            public bool IsCompleted => PlayerLoopRunner.IsMainThread || PlayerLoopRunner.MainThreadId == -1;
            public void GetResult() => ct.ThrowIfCancellationRequested();
            public void OnCompleted(Action continuation) => PlayerLoopRunner.Context.Post(_ => continuation(), null);
            public void UnsafeOnCompleted(Action continuation) => PlayerLoopRunner.Context.Post(_ => continuation(), null);
        }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public Awaiter GetAwaiter() => new Awaiter();

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => false;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());
            public void UnsafeOnCompleted(Action continuation) => ThreadPool.UnsafeQueueUserWorkItem(_ => continuation(), null);
        }
    }
}
