using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Game.Tests
{
    /// <summary>The developer tools run from the host console (menu/call) against the stand-ins, with the main scene signed in.</summary>
    public class DevToolsTests : IClassFixture<DevToolsTests.Started>
    {
        private readonly Started s;
        public DevToolsTests(Started fixture) { s = fixture; }

        public sealed class Started : IDisposable
        {
            public readonly BackendHost Host;
            readonly List<GameObject> roots;

            public Started()
            {
                Host = BackendHost.Start(0, TempDir());
                OutsideHosts.BackendUrl = Host.BaseUrl;
                Application.DataRoot = TempDir();
                HostServicesInstaller.Install();
                PelnoRo.CoreServices.UI = null; // the tools run unattended: no player answers cost confirmations
                bool ready = false;
                Action onReady = () => ready = true;
                AIManager.AiReady.SubscribePermanent(onReady);
                try
                {
                    roots = OnLoop(async () =>
                    {
                        var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                        await earlier.InitializeAsync();
                        Assert.True(await earlier.InteractiveLoginAsync());
                        UnityEngine.Object.Destroy(earlier.gameObject);
                        var made = SceneLoader.CreateRoots(Program.MainScene);
                        await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60));
                        // SwitchboardSync skips a config it already applied in this process (an earlier test's backend
                        // sends the same one), so this scene's AIManager gets it as a first push would give it.
                        var json = await BackendUtils.GetAsync<string>("switchboard/client-config");
                        AIManager.Obj.ApplySwitchboardConfig(PelnoRo.SwitchboardConfigExtensions.FromJson(json));
                        return made;
                    });
                }
                finally { AIManager.AiReady.Handlers -= onReady; }
            }

            public void Dispose()
            {
                OnLoop(async () =>
                {
                    await ((OpenAIRealTimeClient)AIManager.Obj.GetClientForTesting(LLMClient.OpenAIRealtime)).Disconnect();
                    await SwitchboardSync.StopAsync();
                    await PelnoRo.Shared.NotificationSync.StopAsync();
                    foreach (var root in roots) UnityEngine.Object.Destroy(root);
                    return 0;
                });
                Host.StopAsync().GetAwaiter().GetResult();
            }
        }

        static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tools-" + Guid.NewGuid().ToString("N"))).FullName;

        static T OnLoop<T>(Func<UniTask<T>> work, int seconds = 90)
        {
            var previous = SynchronizationContext.Current;
            try
            {
                PlayerLoopRunner.Step();
                var task = work().AsTask();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    PlayerLoopRunner.Step();
                    Thread.Sleep(5);
                }
                Assert.True(task.IsCompleted, "timed out");
                return task.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>What the console printed while <paramref name="work"/> ran.</summary>
        static string Printed(Func<UniTask> work)
        {
            var previous = HostConsole.Out;
            var output = new StringWriter();
            HostConsole.Out = output;
            try { OnLoop(async () => { await work(); return 0; }); }
            finally { HostConsole.Out = previous; }
            return output.ToString();
        }

        [Fact]
        public void LlmTestRunnerReportsItsSuites()
        {
            var printed = Printed(() => HostEditor.Call("LLMTestRunner.RunTests").AsUniTask());

            Assert.Contains("Clients: OpenAIRest", printed);
            Assert.Contains("Suites: Core, Threads, Validation, AIVerbs, Extensions, ToolCalling, Concurrent", printed);
            Assert.Contains("[Core]", printed);
            Assert.Contains("Per-Client Results", printed);
        }

        [Fact]
        public void PlayerManagerTestAddsCreditsForAnInternalPlayer()
        {
            var player = PlayerManager.Obj.CurrentPlayer;
            s.Host.SetPlayerFlags(player.playerId, isInternal: true, canEditSwitchboard: false);
            int before = player.availableCredits;

            int after = OnLoop(async () =>
            {
                await HostEditor.Menu("PlayerManagerTest \"Add changeCreditAmount Credits\"");
                await UniTask.WaitUntil(() => PlayerManager.Obj.CurrentPlayer.availableCredits != before).Timeout(TimeSpan.FromSeconds(20));
                return PlayerManager.Obj.CurrentPlayer.availableCredits;
            });

            Assert.Equal(before + 50, after);
        }

        [Fact]
        public void MeshRigTesterFullPipelinePlacesARiggedMesh()
        {
            var placed = OnLoop(async () =>
            {
                await HostEditor.Menu("CharacterMeshRigTester \"1. Test Full Pipeline (Switchboard)\"");
                await UniTask.WaitUntil(() => GameObject.Find("[MeshRigTest] FullPipeline #0") != null).Timeout(TimeSpan.FromSeconds(60));
                return GameObject.Find("[MeshRigTest] FullPipeline #0");
            });

            // Placed only after the rig step succeeded (the stand-in's rigged GLB is a plain mesh).
            Assert.NotNull(placed.GetComponentInChildren<Renderer>(true));
            Assert.True(File.Exists(Path.Combine(PathLocations.GenerationCacheRoot, "MeshRigTest", "TestCharacter.glb")));
        }

        [Fact]
        public void SplatToolSyncsTheAccountsWorldIntoTheCache()
        {
            Environment.SetEnvironmentVariable("WORLDLABS_API_KEY", "dev-key");
            using (var http = new HttpClient())
            {
                var body = new JObject { ["display_name"] = "Quiet Harbor", ["world_prompt"] = new JObject { ["type"] = "text", ["text_prompt"] = "A quiet harbor at dusk" } };
                var made = http.PostAsync("https://api.worldlabs.ai/marble/v1/worlds:generate", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                Assert.True(made.IsSuccessStatusCode);
            }

            var shown = OnLoop(async () =>
            {
                await HostEditor.Menu("SplatTestController");
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("Backend: signed in.")).Timeout(TimeSpan.FromSeconds(20));
                HostConsole.Execute("click Sync account");
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("Sync complete")).Timeout(TimeSpan.FromSeconds(30));
                var ui = HostUi.Describe();
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<Splats.SplatTestController>().gameObject);
                return ui;
            });

            Assert.Contains("Sync complete — downloaded 1 world(s)", shown);
            Assert.Contains("Cached: Quiet Harbor", shown);
            var folder = Path.Combine(PathLocations.SplatCacheRoot, "Quiet Harbor");
            Assert.Single(Directory.GetFiles(folder, "*.spz"));
            Assert.True(File.Exists(Path.Combine(folder, "collider.glb")));
        }
    }
}
