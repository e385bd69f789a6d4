/*
 * Drives the game's remote generation client against a backend started locally with generation
 * switched on. Every test shares one backend and one signed-in player through the SignedIn
 * fixture, which stores itself in the static s so the static helpers can reach the host. Each test
 * runs its client calls inside OnLoop. It listens to the client's static events only for its own
 * job and removes the handlers in finally blocks. It then cancels what it started or credits the
 * balance back, so the shared queue and credits stay usable for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UI.NewUI.GenerationQueue;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>A game idea generated on the server through its generation queue (BackendGenerationClient, the stand-in's queue).</summary>
    public class BackendGenerationTests : IClassFixture<BackendGenerationTests.SignedIn>
    {
        /// <summary>
        /// Class fixture: its constructor runs once before the tests and its Dispose stops the
        /// backend after them. Generation takes four seconds per game and the queue setting is 2.
        /// With one job running and two waiting, a third job first reports position 2, and three
        /// outstanding jobs make the backend count as full.
        /// </summary>
        public sealed class SignedIn : IDisposable
        {
            public readonly BackendHost Host;

            public SignedIn()
            {
                Host = StartBackend(("BACKEND_GENERATION", "on"), ("BACKEND_GENERATION_SECONDS", "4"), ("BACKEND_GENERATION_QUEUE", "2"));
                // Assigned before the sign-in loop because Credits, which runs inside it, reads
                // s.Host. The test class constructor later assigns the same instance again.
                s = this;
                HostServicesInstaller.Install();
                Utils.JsonUtils.EnsureInitialized();
                OnLoop(async () =>
                {
                    await SignIn();
                    await Credits(1000);
                    return await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                });
            }

            public void Dispose() => Host.StopAsync().GetAwaiter().GetResult();
        }

        private static SignedIn s;
        public BackendGenerationTests(SignedIn fixture) { s = fixture; }

        /// <summary>Changes the player's credits as an admin would.</summary>
        static async UniTask Credits(int amount)
        {
            // The player's first flag is raised only around the credits post and cleared right
            // after it. The player is then fetched again so CurrentPlayer shows the new balance,
            // which the refused-start test reads.
            var player = (await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend()).playerId;
            s.Host.SetPlayerFlags(player, true, false);
            Assert.True((await BackendUtils.PostWithResultAsync<object>("players/credits", new { creditAmount = amount })).Success);
            s.Host.SetPlayerFlags(player, false, false);
            await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
        }

        static GamePrompt Idea(string title) => new GamePrompt { GameTitle = title, Room = "A cluttered clock shop", Objective = "Wind the great clock" };

        /// <summary>Starts a generation as GlobalControl does and returns its job id.</summary>
        static async UniTask<string> Start(GamePrompt prompt)
        {
            string jobId = null;
            // Picks out this call's prompt, so starts of other jobs that raise the same static
            // event are ignored. jobId stays null if the event has not fired by the time
            // StartRemoteGeneration returns.
            Action<string, string, GamePrompt> started = (id, _, p) => { if (p == prompt) jobId = id; };
            BackendGenerationClient.OnGenerationStarted += started;
            // A null result means the start was accepted, while the refused-start test shows that
            // a refusal comes back as a message string. The handler is removed in finally so that
            // a failed assertion does not leave it attached to the static event.
            try { Assert.Null(await BackendGenerationClient.StartRemoteGeneration(prompt, "Player: a clock shop game", 30)); }
            finally { BackendGenerationClient.OnGenerationStarted -= started; }
            return jobId;
        }

        [Fact]
        public void AConfirmedIdeaWaitsInTheQueueRunsOnTheServerAndItsGameLoads()
        {
            var (messages, game, charged, created) = OnLoop(async () =>
            {
                Assert.Null(await BackendGenerationClient.GetStartBlockReason());
                Assert.True(BackendGenerationClient.UseBackendGeneration);
                var before = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                int spent = before.creditsSpent, games = before.gamesCreated;
                GenerationTracker.Initialize();
                var idea = Idea("The Clockmaker's Last Hour");
                var seen = new List<string>();
                TrackedGeneration ready = null;
                Action<string, float, string, string> progress = (id, _, step, msg) => seen.Add(id + " " + step + ": " + msg);
                Action<TrackedGeneration> onReady = g => { if (g.Title == idea.GameTitle) ready = g; };
                BackendGenerationClient.OnProgressUpdated += progress;
                GenerationTracker.OnGameReady += onReady;
                try
                {
                    await Start(Idea("First in line"));
                    await Start(Idea("Second in line"));
                    var jobId = await Start(idea);
                    // The three four-second jobs run one after another, so the third is ready
                    // after about 12 seconds, well inside the 40-second real-time timeout.
                    await UniTask.WaitUntil(() => ready != null).Timeout(TimeSpan.FromSeconds(40), DelayType.Realtime);
                    var loaded = await GamePersistenceClient.LoadGameDefinition(ready.GameId);
                    var after = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                    // Only the third job's progress lines are kept. Its id and the following space
                    // are stripped, and Distinct drops repeats while keeping the order in which
                    // each step and message was first seen.
                    return (seen.Where(m => m.StartsWith(jobId)).Select(m => m.Substring(jobId.Length + 1)).Distinct().ToList(), loaded, after.creditsSpent - spent, after.gamesCreated - games);
                }
                finally
                {
                    BackendGenerationClient.OnProgressUpdated -= progress;
                    GenerationTracker.OnGameReady -= onReady;
                }
            });

            // The third job starts behind one running and one waiting job, so it first reports
            // position 2, then moves to 1. Its last reported step is building the game definition.
            Assert.Equal("Queued: Waiting in the queue: position 2", messages.First());
            Assert.Contains("Queued: Waiting in the queue: position 1", messages);
            Assert.Equal("GeneratingGameDefinition: Creating game world...", messages.Last());
            Assert.Equal("The Clockmaker's Last Hour", game.Prompt.GameTitle);
            Assert.Equal("A cluttered clock shop", game.Prompt.Room);
            Assert.NotNull(game.CoverImagePath);
            // Each of the three games charges 75 credits, so the spent difference is 225 and three
            // games were created.
            Assert.Equal(3 * 75, charged);
            Assert.Equal(3, created);
        }

        [Fact]
        public void WithTheQueueFullTheGameIsMadeOnTheDevice()
        {
            var (reason, backend, cancelled, again) = OnLoop(async () =>
            {
                var jobs = new List<string>();
                // Three starts fill the backend. The block reason stays null, yet
                // UseBackendGeneration turns false, so a new game would be made on the device.
                for (int i = 0; i < 3; i++) jobs.Add(await Start(Idea("Filler " + i)));
                var why = await BackendGenerationClient.GetStartBlockReason();
                var useBackend = BackendGenerationClient.UseBackendGeneration;
                bool all = true;
                // & does not short-circuit, so every job is cancelled even after one cancel
                // returns false, which leaves the shared queue empty. A second cancel of jobs[0]
                // must then return false.
                foreach (var job in jobs) all &= await BackendGenerationClient.CancelGeneration(job);
                return (why, useBackend, all, await BackendGenerationClient.CancelGeneration(jobs[0]));
            });

            Assert.Null(reason);
            Assert.False(backend);
            Assert.True(cancelled);
            Assert.False(again);
        }

        [Fact]
        public void AGenerationThePlayerCanNoLongerPayForIsReportedFailed()
        {
            var error = OnLoop(async () =>
            {
                await BackendGenerationClient.GetStartBlockReason();
                string failed = null;
                var idea = Idea("The Unpaid Clock");
                string jobId = null;
                Action<string, string> onFailed = (id, e) => { if (id == jobId) failed = e; };
                BackendGenerationClient.OnGenerationFailed += onFailed;
                try
                {
                    jobId = await Start(idea);
                    // Draining the balance after the start makes the charge at completion fail.
                    // The finally block then credits 1000 back for the other tests.
                    await Credits(-100000);
                    // Start returns while the job is still queued or running, so jobId is already
                    // set when the handler compares the failing job's id against it.
                    await UniTask.WaitUntil(() => failed != null).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                    return failed;
                }
                finally
                {
                    BackendGenerationClient.OnGenerationFailed -= onFailed;
                    await Credits(1000);
                }
            });

            Assert.StartsWith("not enough credits to finish the game", error);
        }

        [Fact]
        public void AStartIsRefusedWithTheReasonWhenCreditsAreAlreadyPromisedToWaitingGames()
        {
            var (reason, refused) = OnLoop(async () =>
            {
                var first = await Start(Idea("The Promised Clock"));
                // With the amount added to the balance, this leaves 85 credits; for example, a
                // balance of 40 gets 45 added. That covers one 75-credit game but not the first
                // game's promised 75 plus another 75, so both the block reason and a new start
                // refuse.
                await Credits(75 - Singleton<PlayerManager>.Obj.CurrentPlayer.availableCredits + 10);
                try { return (await BackendGenerationClient.GetStartBlockReason(), await BackendGenerationClient.StartRemoteGeneration(Idea("One Too Many"), "", 0)); }
                finally
                {
                    // Cancelling the promised job and crediting 1000 again leave the shared queue
                    // and balance usable by the other tests.
                    await BackendGenerationClient.CancelGeneration(first);
                    await Credits(1000);
                }
            });

            Assert.StartsWith("you need", reason);
            Assert.StartsWith("not enough credits", refused);
        }

        [Fact]
        public void AGenerationLeftRunningByAnEarlierRunIsPickedUpAtTheStart()
        {
            var (resumed, completed) = OnLoop(async () =>
            {
                // Started through the backend API directly, so the client has no record of this
                // job until CheckAndResumeActiveGeneration finds it. The response already carries
                // both its jobId and its gameId.
                var (ok, earlier) = await BackendUtils.PostWithResultAsync<Newtonsoft.Json.Linq.JObject>("generation/start", new { prompt = Idea("The Clock Left Ticking") });
                Assert.True(ok);
                string title = null, done = null;
                Action<string, string, GamePrompt> onStarted = (id, _, p) => { if (id == (string)earlier["jobId"]) title = p.GameTitle; };
                Action<string, string> onCompleted = (id, gameId) => { if (id == (string)earlier["jobId"]) done = gameId; };
                BackendGenerationClient.OnGenerationStarted += onStarted;
                BackendGenerationClient.OnGenerationCompleted += onCompleted;
                try
                {
                    await BackendGenerationClient.CheckAndResumeActiveGeneration();
                    await UniTask.WaitUntil(() => done != null).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                    // The resumed job must raise OnGenerationStarted with its original prompt and
                    // complete with the gameId the server handed out at the start.
                    return (title, done == (string)earlier["gameId"]);
                }
                finally
                {
                    BackendGenerationClient.OnGenerationStarted -= onStarted;
                    BackendGenerationClient.OnGenerationCompleted -= onCompleted;
                }
            });

            Assert.Equal("The Clock Left Ticking", resumed);
            Assert.True(completed);
        }
    }
}
