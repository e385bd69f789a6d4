// Stand-in for Cysharp UniTask's extension methods: Forget, conversions, cancellation, timeouts and Unity awaitables.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            var t = task.task;
            if (t == null) return;
            if (t.IsCompleted) { if (t.IsFaulted) UniTaskScheduler.PublishUnobservedTaskException(t.Exception); return; }
            t.ContinueWith(x => UniTaskScheduler.PublishUnobservedTaskException(x.Exception), TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
        public static void Forget<T>(this UniTask<T> task) => task.AsUniTask().Forget();
        public static void Forget(this UniTask task, Action<Exception> exceptionHandler, bool handleExceptionOnMainThread = true)
        {
            if (exceptionHandler == null) { task.Forget(); return; }
            var t = task.AsTask();
            t.ContinueWith(x =>
            {
                var ex = x.Exception?.InnerExceptions.Count == 1 ? x.Exception.InnerException : x.Exception;
                if (handleExceptionOnMainThread) PlayerLoopRunner.RunOnMainThread(() => exceptionHandler(ex));
                else exceptionHandler(ex);
            }, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
        public static void Forget(this Task task) => new UniTask(task).Forget();

        /// <summary>
        /// useCurrentSynchronizationContext is ignored in this stub. Cysharp UniTask, when it is
        /// true, resumes on the caller's synchronization context.
        /// </summary>
        public static UniTask AsUniTask(this Task task, bool useCurrentSynchronizationContext = true) => new UniTask(task);
        /// <summary>
        /// useCurrentSynchronizationContext is ignored here too, unlike in Cysharp UniTask.
        /// </summary>
        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true) => new UniTask<T>(task);
        public static UniTask AsUniTask<T>(this UniTask<T> task) => new UniTask(task.task);
        public static Task AsTask(this UniTask task) => task.AsTask();
        public static Task<T> AsTask<T>(this UniTask<T> task) => task.AsTask();

        public static async UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            try { await task; return false; }
            catch (OperationCanceledException) { return true; }
        }
        public static async UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow<T>(this UniTask<T> task)
        {
            try { return (false, await task); }
            catch (OperationCanceledException) { return (true, default); }
        }

        public static async UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) { await task; return; }
            cancellationToken.ThrowIfCancellationRequested();
            var cancel = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancel.TrySetResult(true)))
            {
                var t = task.AsTask();
                if (await Task.WhenAny(t, cancel.Task) != t) throw new OperationCanceledException(cancellationToken);
                await t;
            }
        }
        public static async UniTask<T> AttachExternalCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) return await task;
            cancellationToken.ThrowIfCancellationRequested();
            var cancel = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancel.TrySetResult(true)))
            {
                var t = task.AsTask();
                if (await Task.WhenAny(t, cancel.Task) != t) throw new OperationCanceledException(cancellationToken);
                return await t;
            }
        }
        public static UniTask WithCancellation(this UniTask task, CancellationToken cancellationToken) => task.AttachExternalCancellation(cancellationToken);
        public static UniTask<T> WithCancellation<T>(this UniTask<T> task, CancellationToken cancellationToken) => task.AttachExternalCancellation(cancellationToken);

        public static async UniTask Timeout(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            using var delayCts = new CancellationTokenSource();
            var t = task.AsTask();
            var delay = UniTask.Delay(timeout, delayType, timeoutCheckTiming, delayCts.Token).AsTask();
            if (await Task.WhenAny(t, delay) != t)
            {
                taskCancellationTokenSource?.Cancel();
                throw new TimeoutException("Exceed Timeout:" + timeout);
            }
            delayCts.Cancel();
            await t;
        }
        public static async UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            using var delayCts = new CancellationTokenSource();
            var t = task.AsTask();
            var delay = UniTask.Delay(timeout, delayType, timeoutCheckTiming, delayCts.Token).AsTask();
            if (await Task.WhenAny(t, delay) != t)
            {
                taskCancellationTokenSource?.Cancel();
                throw new TimeoutException("Exceed Timeout:" + timeout);
            }
            delayCts.Cancel();
            return await t;
        }
        public static async UniTask<bool> TimeoutWithoutException(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            try { await task.Timeout(timeout, delayType, timeoutCheckTiming, taskCancellationTokenSource); return false; }
            catch (TimeoutException) { return true; }
        }

        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuationFunction) => continuationFunction(await task);
        public static async UniTask<TR> ContinueWith<T, TR>(this UniTask<T> task, Func<T, TR> continuationFunction) => continuationFunction(await task);
        public static async UniTask ContinueWith(this UniTask task, Action continuationFunction) { await task; continuationFunction(); }

        public static IEnumerator ToCoroutine(this UniTask task, Action<Exception> exceptionHandler = null)
        {
            var t = task.AsTask();
            while (!t.IsCompleted) yield return null;
            if (t.IsFaulted)
            {
                var ex = t.Exception.InnerExceptions.Count == 1 ? t.Exception.InnerException : t.Exception;
                if (exceptionHandler != null) exceptionHandler(ex); else UniTaskScheduler.PublishUnobservedTaskException(ex);
            }
        }
    }

    public static class UnityAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this AsyncOperation asyncOperation) => asyncOperation.ToUniTask().GetAwaiter();
        /// <summary>Awaiting a sent request gives the request, and throws UnityWebRequestException when it did not succeed.</summary>
        public static UniTask<UnityEngine.Networking.UnityWebRequest>.Awaiter GetAwaiter(this UnityEngine.Networking.UnityWebRequestAsyncOperation asyncOperation) =>
            new UniTask<UnityEngine.Networking.UnityWebRequest>(ThenRequest(asyncOperation)).GetAwaiter();
        private static async Task<UnityEngine.Networking.UnityWebRequest> ThenRequest(UnityEngine.Networking.UnityWebRequestAsyncOperation asyncOperation)
        {
            await ((AsyncOperation)asyncOperation).ToUniTask();
            var request = asyncOperation.webRequest;
            if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success) throw new UnityWebRequestException(request);
            return request;
        }
        /// <summary>
        /// cancelImmediately is ignored here. In Cysharp UniTask, true makes the task cancel as
        /// soon as the token fires, rather than at the next player-loop check.
        /// </summary>
        public static UniTask ToUniTask(this AsyncOperation asyncOperation, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (asyncOperation.isDone) return UniTask.CompletedTask;
            return UniTask.WaitUntil(() => { progress?.Report(asyncOperation.progress); return asyncOperation.isDone; }, timing, cancellationToken);
        }
        public static UniTask WithCancellation(this AsyncOperation asyncOperation, CancellationToken cancellationToken) => asyncOperation.ToUniTask(cancellationToken: cancellationToken);

        public static UniTask<UnityEngine.Object>.Awaiter GetAwaiter(this ResourceRequest request) => request.ToUniTask().GetAwaiter();
        /// <summary>
        /// cancelImmediately is ignored here as well, unlike in Cysharp UniTask.
        /// </summary>
        public static UniTask<UnityEngine.Object> ToUniTask(this ResourceRequest request, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            if (request.isDone) return UniTask.FromResult(request.asset);
            return new UniTask<UnityEngine.Object>(ThenAsset(((AsyncOperation)request).ToUniTask(progress, timing, cancellationToken), request));
        }
        private static async Task<UnityEngine.Object> ThenAsset(UniTask wait, ResourceRequest r) { await wait; return r.asset; }

        public static UniTask.Awaiter GetAwaiter(this IEnumerator enumerator) => enumerator.ToUniTask().GetAwaiter();
        /// <summary>
        /// The coroutineRunner argument is ignored, and the enumerator is started through
        /// PlayerLoopRunner instead. Cysharp UniTask starts the coroutine on the given
        /// MonoBehaviour, which ties it to that object's lifetime.
        /// </summary>
        public static UniTask ToUniTask(this IEnumerator enumerator, MonoBehaviour coroutineRunner) => enumerator.ToUniTask();
        public static UniTask ToUniTask(this IEnumerator enumerator, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            Coroutine c = null;
            bool started = false;
            return UniTask.Loop(() =>
            {
                if (!started) { started = true; c = PlayerLoopRunner.StartCoroutine(enumerator); }
                return c.m_Done;
            }, timing, cancellationToken);
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this MonoBehaviour monoBehaviour) => monoBehaviour.destroyCancellationToken;
        public static CancellationToken GetCancellationTokenOnDestroy(this Component component) =>
            component is MonoBehaviour mb ? mb.destroyCancellationToken : component.gameObject.GetCancellationTokenOnDestroy();
        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>() ?? gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.destroyCancellationToken;
        }
    }

    /// <summary>Carries a GameObject's destroy token (added on demand).</summary>
    public sealed class AsyncDestroyTrigger : MonoBehaviour { }

    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityEngine.Networking.UnityWebRequest request) : base(request.error) { }
    }
}
