/*
 * Drives developer tools of the game through the host console and editor helpers (HostEditor.Menu,
 * Call and Set, HostConsole.Execute) and checks what they print, log, build or write to disk. One
 * Started fixture is shared by every test in the class. It starts the backend host, installs host
 * services, signs in, loads the main scene and hands the AI manager its switchboard config, and
 * its Dispose takes all of that down again. Each test runs its game work through OnLoop, and
 * Printed and Logged capture console output or log text around one such run. The static frame
 * field sets how much game time a loop step stands for, so tests that change it put it back in a
 * finally block.
 */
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
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The developer tools run from the host console (menu/call) against the stand-ins, with the main scene signed in.</summary>
    public class DevToolsTests : IClassFixture<DevToolsTests.Started>
    {
        /// <summary>
        /// The shared fixture; tests reach the backend through its Host for player flags, the base
        /// URL and the data folder.
        /// </summary>
        private readonly Started s;
        public DevToolsTests(Started fixture) { s = fixture; }

        public sealed class Started : IDisposable
        {
            /// <summary>
            /// The running backend that every request in these tests goes to; Dispose stops it only
            /// after the scene roots are gone.
            /// </summary>
            public readonly BackendHost Host;
            /// <summary>
            /// Scene roots made by SceneLoader.CreateRoots, kept so Dispose can hand them to
            /// TakeDown.
            /// </summary>
            readonly List<GameObject> roots;

            public Started()
            {
                Host = StartBackend();
                HostServicesInstaller.Install();
                PelnoRo.CoreServices.UI = null; // the tools run unattended: no player answers cost confirmations
                PelnoRo.CoreServices.ImageProcessor = new UnityImageProcessor();
                // ready is set by the AiReady handler and polled by the wait below. The handler is
                // added before the scene is created, so an AiReady raised while the roots are
                // being built is still seen.
                bool ready = false;
                Action onReady = () => ready = true;
                AIManager.AiReady.SubscribePermanent(onReady);
                // The finally takes the handler off AiReady.Handlers whether setup succeeds or
                // throws.
                try
                {
                    roots = OnLoop(async () =>
                    {
                        // A throwaway BackendAuthProvider signs in interactively and is then
                        // destroyed, so the main scene is loaded after a sign-in has already
                        // happened in this process. If the login returns false, the Assert fails
                        // the whole fixture.
                        var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                        await earlier.InitializeAsync();
                        Assert.True(await earlier.InteractiveLoginAsync());
                        UnityEngine.Object.Destroy(earlier.gameObject);
                        var made = SceneLoader.CreateRoots(Program.MainScene);
                        // Waits up to 60 seconds of real time for the AI manager to report ready;
                        // a slower start fails the fixture with a timeout.
                        await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                        // SwitchboardSync skips a config it already applied in this process (an earlier test's backend
                        // sends the same one), so this scene's AIManager gets it as a first push would give it.
                        var json = await BackendUtils.GetAsync<string>("switchboard/client-config");
                        AIManager.Obj.ApplySwitchboardConfig(PelnoRo.SwitchboardConfigExtensions.FromJson(json));
                        // LLMDefault.Instance is pointed at the AIManager's LLM only after the
                        // config has been applied.
                        LLMDefault.Instance = AIManager.Obj.LLM;
                        return made;
                    });
                }
                finally { AIManager.AiReady.Handlers -= onReady; }
            }

            /// <summary>
            /// Takes the scene roots down on the loop first and only then stops the host, so the
            /// scene's objects are gone before the backend is.
            /// </summary>
            public void Dispose()
            {
                OnLoop(async () =>
                {
                    await TakeDown(roots);
                    return 0;
                });
                Host.StopAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Game time a loop step stands for (a test may fast-forward a tool's own waits).</summary>
        static float frame = 1f / 60f;

        /// <summary>
        /// Every test's loop run goes through here, so it uses the current frame step; seconds
        /// defaults to 90.
        /// </summary>
        static T OnLoop<T>(Func<UniTask<T>> work, int seconds = 90) => Harness.OnLoop(work, seconds, frame);

        /// <summary>What the console printed while <paramref name="work"/> ran.</summary>
        static string Printed(Func<UniTask> work)
        {
            // Swaps HostConsole.Out for a StringWriter during the run. The finally restores the
            // previous writer even if work throws or times out, so later tests print to the real
            // console again.
            var previous = HostConsole.Out;
            var output = new StringWriter();
            HostConsole.Out = output;
            try { OnLoop(async () => { await work(); return 0; }); }
            finally { HostConsole.Out = previous; }
            return output.ToString();
        }

        /// <summary>What the game logged while the console line ran, up to the first log line holding one of <paramref name="until"/>.</summary>
        static string Logged(string line, int seconds, params string[] until)
        {
            // Log lines arrive through logMessageReceivedThreaded, which may be called from other
            // threads, so both appends and reads lock the builder.
            var log = new StringBuilder();
            Application.LogCallback onLog = (message, _, _) => { lock (log) log.AppendLine(message); };
            string Text() { lock (log) return log.ToString(); }
            Application.logMessageReceivedThreaded += onLog;
            try
            {
                OnLoop(async () =>
                {
                    // Splits the line at its first space only. For example, menu
                    // PolygonRoomDebugTester "Generate L-Shape" gives "menu" plus the rest, and
                    // the rest goes whole to HostEditor.Menu. "call" goes to HostEditor.Call, and
                    // any other line runs through HostConsole.Execute on a thread-pool task.
                    var words = line.Split(' ', 2);
                    await (words[0] == "menu" ? HostEditor.Menu(words[1]) : words[0] == "call" ? HostEditor.Call(words[1]) : System.Threading.Tasks.Task.Run(() => HostConsole.Execute(line)));
                    // Any one of the until strings ends the wait, so tests name both their success
                    // text and their failure text (such as FAILED or ✗) to stop early on either.
                    // The wait times out after the given seconds of real time, and OnLoop gets 30
                    // seconds more than that.
                    await UniTask.WaitUntil(() => until.Any(Text().Contains)).Timeout(TimeSpan.FromSeconds(seconds), DelayType.Realtime);
                    return 0;
                }, seconds + 30);
            }
            finally { Application.logMessageReceivedThreaded -= onLog; }
            return Text();
        }

        /// <summary>
        /// Runs the LLM test runner through HostEditor.Call and checks the printed report. It must
        /// name the client, list the seven suites in that order, and hold a Core section and the
        /// per-client table.
        /// </summary>
        [Fact]
        public void LlmTestRunnerReportsItsSuites()
        {
            var printed = Printed(() => HostEditor.Call("LLMTestRunner.RunTests").AsUniTask());

            Assert.Contains("Clients: OpenAIRest", printed);
            Assert.Contains("Suites: Core, Threads, Validation, AIVerbs, Extensions, ToolCalling, Concurrent", printed);
            Assert.Contains("[Core]", printed);
            Assert.Contains("Per-Client Results", printed);
        }

        /// <summary>
        /// Marks the signed-in player as internal and expects the menu action to add 50 credits.
        /// The wait polls for any change within 20 real seconds, and the Equal then checks the
        /// amount.
        /// </summary>
        [Fact]
        public void PlayerManagerTestAddsCreditsForAnInternalPlayer()
        {
            var player = PlayerManager.Obj.CurrentPlayer;
            s.Host.SetPlayerFlags(player.playerId, isInternal: true, canEditSwitchboard: false);
            int before = player.availableCredits;

            int after = OnLoop(async () =>
            {
                await HostEditor.Menu("PlayerManagerTest \"Add changeCreditAmount Credits\"");
                await UniTask.WaitUntil(() => PlayerManager.Obj.CurrentPlayer.availableCredits != before).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                return PlayerManager.Obj.CurrentPlayer.availableCredits;
            });

            Assert.Equal(before + 50, after);
        }

        [Fact]
        public void MeshRigTesterFullPipelinePlacesARiggedMesh()
        {
            // The log wait stops on either the Placed line or FAILED, so a failing run still
            // returns and the success Assert fails with the log text.
            var log = Logged("menu CharacterMeshRigTester \"1. Test Full Pipeline (Switchboard)\"", 120, "[MeshRigTest] Placed", "FAILED");

            Assert.Contains("Full pipeline SUCCESS", log);
            // Placed only after the rig step succeeded (the stand-in's rigged GLB is a plain mesh).
            Assert.NotNull(GameObject.Find("[MeshRigTest] FullPipeline #0").GetComponentInChildren<Renderer>(true));
            // The pipeline must also leave TestCharacter.glb under
            // GenerationCacheRoot/MeshRigTest.
            Assert.True(File.Exists(Path.Combine(PathLocations.GenerationCacheRoot, "MeshRigTest", "TestCharacter.glb")));
        }

        [Fact]
        public void SplatToolSyncsTheAccountsWorldIntoTheCache()
        {
            // The splat tool reads its key from WORLDLABS_API_KEY. The world is created directly
            // on the host's marble endpoint over HTTP, so the account already holds Quiet Harbor
            // before the tool syncs.
            Environment.SetEnvironmentVariable("WORLDLABS_API_KEY", "dev-key");
            using (var http = new HttpClient())
            {
                var body = new JObject { ["display_name"] = "Quiet Harbor", ["world_prompt"] = new JObject { ["type"] = "text", ["text_prompt"] = "A quiet harbor at dusk" } };
                var made = http.PostAsync(s.Host.BaseUrl + "/marble/v1/worlds:generate", new StringContent(body.ToString(), Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                Assert.True(made.IsSuccessStatusCode);
            }

            var shown = OnLoop(async () =>
            {
                await HostEditor.Menu("SplatTestController");
                // Opens the tool, waits for its UI to report the backend sign-in, clicks Sync
                // account and waits for the completion text. The UI text is read before the
                // controller is destroyed because the assertions run after the loop.
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("Backend: signed in.")).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                HostConsole.Execute("click Sync account");
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("Sync complete")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                var ui = HostUi.Describe();
                UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<Splats.SplatTestController>().gameObject);
                return ui;
            });

            Assert.Contains("Sync complete — downloaded 1 world(s)", shown);
            Assert.Contains("Cached: Quiet Harbor", shown);
            // The test expects the world's files in a folder named after its display name: exactly
            // one .spz file and a collider.glb.
            var folder = Path.Combine(PathLocations.SplatCacheRoot, "Quiet Harbor");
            Assert.Single(Directory.GetFiles(folder, "*.spz"));
            Assert.True(File.Exists(Path.Combine(folder, "collider.glb")));
        }

        [Fact]
        public void SpriteSheetPreviewBuildsASheetFromInspectorImages()
        {
            // A blank 64x64 PNG in a temp folder serves as both the reference atlas and the cover
            // override. HostEditor.Set writes both inspector fields, and one frame passes before
            // Generate runs.
            var image = Path.Combine(TempDir(), "cover.png");
            File.WriteAllBytes(image, new Texture2D(64, 64).EncodeToPNG());
            OnLoop(async () => { HostEditor.Set($"SpriteSheetGenerationPreview referenceAtlas {image} coverImageOverride {image}"); await UniTask.NextFrame(); return 0; });

            var log = Logged("menu SpriteSheetGenerationPreview Generate", 60, "Sprite sheet generation complete", "✗");

            // Cuts the saved folder out of the log: the text after "All files saved to: " up to
            // the next '<'. For example, "All files saved to: /tmp/a</color>" gives /tmp/a. A log
            // without that phrase throws IndexOutOfRangeException here. The log is passed as the
            // Assert's message if the file is missing.
            var folder = log.Split("All files saved to: ")[1].Split('<')[0];
            Assert.True(File.Exists(Path.Combine(folder, "result_final.png")), log);
        }

        [Fact]
        public void QuadrupedPreviewImportsTheRiggedAnimalItMadeWalkingOnALoop()
        {
            // Sets the animal's name and description on the preview component, then lets one frame
            // pass before generating.
            OnLoop(async () => { HostEditor.Set("QuadrupedGenerationPreview animalName Pip animalDescription \"A small grey donkey\""); await UniTask.NextFrame(); return 0; });

            var log = Logged("menu QuadrupedGenerationPreview Generate", 60, "Quadruped generation complete", "✗");

            Assert.DoesNotContain("✗", log);
            var preview = UnityEngine.Object.FindObjectOfType<QuadrupedGenerationPreview>();
            Assert.NotNull(preview.GetComponentInChildren<SkinnedMeshRenderer>(true));
            var walk = preview.GetComponentInChildren<Animation>(true);
            Assert.NotNull(walk);
            // Waits twice the walk clip's length in game time (UniTask.Delay's default delay type,
            // not Realtime). If walk is still playing afterwards, the clip loops rather than
            // stopping after one pass.
            OnLoop(async () => { await UniTask.Delay(TimeSpan.FromSeconds(2 * walk.clip.length)); return 0; });
            Assert.True(walk.IsPlaying("walk"));
            UnityEngine.Object.Destroy(preview.gameObject);
        }

        [Fact]
        public void CleanerTesterSizesAndOrientsAMesh()
        {
            // basePath has no extension: the mesh is written as crate.glb beside it, and
            // RunCleanerTest gets the bare base path.
            var basePath = Path.Combine(TempDir(), "crate");
            File.WriteAllBytes(basePath + ".glb", BackendHost.PlaceholderMesh("crate"));

            var printed = Printed(() => HostEditor.Call("CleanerTester.RunCleanerTest " + basePath).AsUniTask());

            // Checks the printed JSON: generationIsCorrect must be true, and frontViewIndex must
            // start with a digit from 1 to 4.
            Assert.Contains("\"generationIsCorrect\": true", printed);
            Assert.Matches("\"frontViewIndex\": [1-4]", printed);
        }

        [Fact]
        public void MeshLoadedAgainInAnotherAlphaModeLeavesTheFirstCopysMaterials()
        {
            var path = Path.Combine(TempDir(), "vase.glb");
            File.WriteAllBytes(path, BackendHost.PlaceholderMesh("vase"));

            // Loads the same GLB twice, opaque and then blend, and reads both render queues only
            // after the second load. If the copies shared a material that the second load changed,
            // the first copy would read Transparent too.
            var (opaque, blend) = OnLoop(async () =>
            {
                var first = await MeshLoader.Do("Objects", "vase", "", path, false, PelnoRo.MeshAlphaMode.Opaque);
                var second = await MeshLoader.Do("Objects", "glass vase", "", path, false, PelnoRo.MeshAlphaMode.Blend);
                var queues = (first.GetComponentInChildren<Renderer>().sharedMaterial.renderQueue, second.GetComponentInChildren<Renderer>().sharedMaterial.renderQueue);
                UnityEngine.Object.Destroy(first);
                UnityEngine.Object.Destroy(second);
                return queues;
            });

            // In Unity's RenderQueue, Geometry is 2000 and Transparent is 3000, so each copy must
            // keep the queue of its own alpha mode.
            Assert.Equal((int)UnityEngine.Rendering.RenderQueue.Geometry, opaque);
            Assert.Equal((int)UnityEngine.Rendering.RenderQueue.Transparent, blend);
        }

        [Fact]
        public void SwitchboardDemotionTesterDemotesAtQuorumOne()
        {
            // This tester needs a player who is internal and may edit the switchboard. The log
            // wait ends only on "Config restored.", so the tester's restore step must run before
            // the test continues.
            s.Host.SetPlayerFlags(PlayerManager.Obj.CurrentPlayer.playerId, isInternal: true, canEditSwitchboard: true);

            var log = Logged("menu AppSwitchDemotionTester \"4. Test Quorum=1 (Instant Demotion)\"", 60, "Config restored.");

            Assert.Contains("Config after update: quorum=1", log);
            Assert.Contains("Vote 1/3: <color=green>demoted=True", log);
        }

        [Fact]
        public void PolygonRoomTesterBuildsAnLShapedRoom()
        {
            // An L-shaped floor plan has six corners and so six walls. The room is found by its
            // object name once the wall count is logged, and Clean Up runs last to remove it.
            Logged("menu PolygonRoomDebugTester \"Generate L-Shape\"", 20, "Wall Count");

            var room = GameObject.Find("PolygonRoom_Debug").GetComponent<UnityRoom>();
            Assert.Equal(6, room.WallCount);
            OnLoop(async () => { await HostEditor.Menu("PolygonRoomDebugTester \"Clean Up\""); return 0; });
        }

        [Fact]
        public void OrientationVerifierCleansALibraryMeshAndWritesItsFront()
        {
            // Puts a placeholder lamp mesh into the asset library with assetType Object, so the
            // verifier's test has an asset to clean. The wait also stops on "No assets found.", so
            // a run without it fails fast instead of timing out.
            OnLoop(async () =>
            {
                await PelnoRo.CoreServices.File.UploadAssetAsync(BackendHost.PlaceholderMesh("lamp"), "game-orient/lamp.glb", "{\"assetType\":\"Object\"}");
                return 0;
            });

            var log = Logged("menu OrientationVerifier \"2. Test 5 (clean + spawn + write)\"", 60, "Test done.", "No assets found.");

            Assert.Contains("[OrientationVerifier] Wrote 1 to DB.", log);
            // A second run, Audit, must then count the lamp written above as verified.
            Assert.Contains("\"verified\": 1", Logged("menu OrientationVerifier \"1. Audit\"", 20, "Audit complete"));
        }

        [Fact]
        public void ObjRefValidatorGetsTheToolCallsItAsksFor()
        {
            frame = 0.3f; // its lead tests wait 30 s of game time each for tools it never registers
            string log;
            // frame is static and read by every test through OnLoop, so the finally resets it to
            // 1/60 even when the run fails.
            try { log = Logged("call PelnoRoObjRefValidatorTest.RunTests", 60, "Test tools unregistered"); }
            finally { frame = 1f / 60f; }

            Assert.Contains("Test 2 Results: TransferItem | Calls: 1 | Objects: player, fake_chest", log);
            Assert.Contains("Test 6 Results: MoveObject | Calls: 1 | Objects: player", log);
            Assert.Contains("Test 8: Function 'CompleteLead' not called yet", log);
        }

        /// <summary>
        /// A tool argument type whose Validate returns the same message for every instance, so
        /// every call of the Rejected tool gets a validation message.
        /// </summary>
        public class AlwaysInvalid : IValidated
        {
            public string Name;
            public string Validate() => "No item is ever valid here.";
        }

        /// <summary>
        /// Counts how often the Rejected tool body runs; the realtime test below expects it to stay
        /// at 0.
        /// </summary>
        static int rejectedRuns;
        static void Rejected(AlwaysInvalid item) => rejectedRuns++;

        [Fact]
        public void RealtimeRequestEndsWhenTheModelKeepsSendingArgumentsThatFailValidation()
        {
            // Uses the realtime client that the AI manager holds; the using declaration disposes
            // the tool registration when the test method returns.
            var client = (OpenAIRealTimeClient)AIManager.Obj.GetClientForTesting(LLMClient.OpenAIRealtime);
            using var registration = client.RegisterTool(new Action<AlwaysInvalid>(Rejected));

            OnLoop(async () =>
            {
                await client.UpdateSession("Call the tool the player names.");
                // The request must end within 60 real seconds even though the model's tool
                // arguments always fail validation. Afterwards the client must be idle and the
                // tool body must never have run.
                await client.GetToolCallsOnly(ContextMode.Ephemeral, "Call Rejected with an item named cup.", "rejected", AILogType.Test).AsUniTask()
                    .Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                return 0;
            }, 90);

            Assert.False(client.IsDoingStuff);
            Assert.Equal(0, rejectedRuns);
        }

        [Fact]
        public void AnEarlierRealtimeSendStillWaitingEndsWhenANewSendStarts()
        {
            // A transport built on its own, with a fresh tool registry, a logging config and
            // do-nothing callbacks, so the test drives the connection without going through the AI
            // manager's client.
            var transport = new RealTimeTransport(new RealTimeToolRegistry(), new RealTimeLoggingConfig(), () => null, _ => { });

            var firstEnded = OnLoop(async () =>
            {
                await transport.Connect("gpt-realtime", "openai", RealTimeContext.Game);
                // The first send is not awaited before the second starts. The second gets 30 real
                // seconds, the first then gets up to 10 more, and the result is whether the first
                // has finished by then.
                var first = transport.Send("Tell me about the lighthouse.", instructions: "Answer briefly.", ephemeral: true).AsTask();
                var second = transport.Send("Tell me about the harbour.", instructions: "Answer briefly.", ephemeral: true).AsTask();
                try
                {
                    await second.AsUniTask().Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    await UniTask.WhenAny(first.AsUniTask(), UniTask.Delay(TimeSpan.FromSeconds(10), DelayType.Realtime));
                    return first.IsCompleted;
                }
                finally { await transport.Disconnect(); }
            }, 60);

            Assert.True(firstEnded);
        }

        [Fact]
        public void SfxLibraryTesterFindsAndPlaysASoundEffect()
        {
            // The log wait stops on either "Playing clip" or MISS; the HIT line must name the
            // query and a 5.0 s clip.
            var log = Logged("menu SfxLibraryTester \"1. Search SFX Library (Single)\"", 30, "Playing clip", "MISS");

            Assert.Contains("HIT</color> -- \"door creaking open slowly\" -> 5.0s clip", log);
        }

        [Fact]
        public void SlackTestSendsTheGameCreatedMessageThroughTheServer()
        {
            // The developer's files and game the tool names (Windows paths: plain file names in the working folder here).
            File.WriteAllText(@"C:\Users\devuser\Downloads\ForgeConversation.txt", "Forge conversation");
            File.WriteAllText(@"C:\Users\devuser\Desktop\Current project WIP\PelnoRo\GenerationCache\LastGameGenSummary.txt", "Generation log");
            // Stores a cover image (an 8x8 JPG) and a cover video in the game's blob folder
            // through DreamFile.SaveDirectlyToBlob, each passed base64-encoded on the call line.
            OnLoop(async () =>
            {
                await HostEditor.Call("DreamFile.SaveDirectlyToBlob " + Convert.ToBase64String(new Texture2D(8, 8).EncodeToJPG()) + " \"game-D6512A/Cover Image/Chronos_Echo.jpg\"");
                await HostEditor.Call("DreamFile.SaveDirectlyToBlob AAAAIGZ0eXBpc29t \"game-D6512A/Cover Video/Chronos_Echo.mp4\"");
                return 0;
            });

            frame = 0.3f; // the notifier waits 5 s for the generation log
            try { Logged("menu SlackNotifierTest \"Test Slack Notification\"", 30, "Test notification sent!"); }
            finally { frame = 1f / 60f; }

            // The sent message is read back from messages.json in the host's data folder. It must
            // carry the game's name and the path of the uploaded conversation file.
            var sent = File.ReadAllText(Path.Combine(s.Host.DataDir, "messages.json"));
            Assert.Contains("Neon Echoes", sent);
            Assert.Contains("game-test/ForgeConversation.txt", sent);
        }
    }
}
