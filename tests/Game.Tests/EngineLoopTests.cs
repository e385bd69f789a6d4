using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one player loop and one scene per process, as Unity does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    public class EngineLoopTests
    {
        public class Probe : MonoBehaviour
        {
            public static readonly List<string> Calls = new List<string>();
            public static int UpdateFrames;
            public static bool AwaitedOnMainThread;

            private void Awake() => Calls.Add("Awake");
            private void OnEnable() => Calls.Add("OnEnable");
            private void Start()
            {
                Calls.Add("Start");
                StartCoroutine(Routine());
                AfterDelay().Forget();
            }
            private void Update() => UpdateFrames++;
            private IEnumerator Routine()
            {
                yield return null;
                yield return new WaitForSeconds(0.05f);
                Calls.Add("Coroutine");
            }
            private async UniTaskVoid AfterDelay()
            {
                await UniTask.Delay(50);
                await UniTask.Yield();
                AwaitedOnMainThread = PlayerLoopRunner.IsMainThread;
                Calls.Add("UniTask");
            }
            private void OnDestroy() => Calls.Add("OnDestroy");
        }

        [Fact]
        public void StartRunsScriptsCoroutinesAndUniTasksUntilEndOfInput()
        {
            Probe.Calls.Clear();
            var previous = SynchronizationContext.Current;
            int code;
            try
            {
                code = PlayerHost.Run(typeof(EngineLoopTests).Assembly, new[] { SceneLoader.Root(typeof(Probe)) }, new StringReader("wait 0.5\n"));
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }

            Assert.Equal(0, code);
            Assert.Equal(new[] { "Awake", "OnEnable", "Start" }, Probe.Calls.GetRange(0, 3));
            Assert.Contains("Coroutine", Probe.Calls);
            Assert.Contains("UniTask", Probe.Calls);
            Assert.True(Probe.AwaitedOnMainThread);
            Assert.True(Probe.UpdateFrames > 0);
            Assert.Equal("OnDestroy", Probe.Calls[^1]);
        }

        [Fact]
        public void DestroyedObjectStaysUntilEndOfFrameThenComparesEqualToNull()
        {
            var previous = SynchronizationContext.Current;
            try
            {
                PlayerLoopRunner.Step();
                var go = new GameObject("doomed", typeof(Probe));
                Object.Destroy(go);
                Assert.True(go != null);
                PlayerLoopRunner.Step();
                Assert.True(go == null);
                Assert.False(go);
                Assert.Null(GameObject.Find("doomed"));
            }
            finally { PlayerLoopRunner.Detach(previous); }
        }

        [Fact]
        public void UniTaskYieldResumesOnTheNextFrame()
        {
            var previous = SynchronizationContext.Current;
            try
            {
                PlayerLoopRunner.Step();
                int before = Time.frameCount, resumedAt = -1;
                async UniTaskVoid Wait() { await UniTask.Yield(); resumedAt = Time.frameCount; }
                Wait().Forget();
                Assert.Equal(-1, resumedAt);
                PlayerLoopRunner.Step();
                Assert.Equal(before + 1, resumedAt);
            }
            finally { PlayerLoopRunner.Detach(previous); }
        }
    }
}
