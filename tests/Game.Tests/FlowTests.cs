/*
 * FromTheStart is the harness that the flow and event tests share. It starts the backend and runs
 * the BeforeSceneLoad initializers. It then signs in through a throwaway BackendAuthProvider and
 * hands `before` the host, the player id and an authorized HttpClient. After clearing leftover
 * rooms and nav meshes, it builds the scene, waits for AiReady and runs `work`. Its finally block
 * exits any game still playing, takes the scene down and stops the host. The tests poll
 * HostUi.Describe on every tenth frame. They use Until to answer 3D-object cost questions, Dismiss
 * to clear stacked popups, and Menu to read the escape menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The game's top-level flow (GlobalControl) from the main scene, against the backend stand-in.</summary>
    public class FlowTests
    {

        /// <summary>Signs in as an earlier run would (the session stays in the data folder), lets <paramref name="before"/> act on
        /// the player, then creates the main scene and runs <paramref name="work"/> once the AI is ready. The scene is left
        /// afterwards, also when <paramref name="work"/> ran out of time: a game still playing is exited (its queued actions dropped).</summary>
        internal static T FromTheStart<T>(Action<BackendHost, string, System.Net.Http.HttpClient> before, Func<UniTask<T>> work, SceneRoot[] scene = null, int seconds = 90)
        {
            // The backend starts outside the loop and is stopped in finally, whatever `work` does.
            var host = StartBackend();
            // Runs the game assembly's BeforeSceneLoad initialize methods, as the player would
            // before its first scene.
            PlayerHost.RunInitializeMethods(typeof(GlobalControl).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
            // roots stays null until the scene exists, so cleanup tears down a scene only when one
            // was built.
            System.Collections.Generic.List<GameObject> roots = null;
            bool ready = false;
            // The handler is kept in a variable so that finally can unsubscribe the same delegate.
            Action onReady = () => ready = true;
            try
            {
                return OnLoop(async () =>
                {
                    // A separate provider signs in interactively. Its session stays in the data
                    // folder, so the scene's own sign-in finds it.
                    var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                    await earlier.InitializeAsync();
                    Assert.True(await earlier.InteractiveLoginAsync());
                    using (var http = new System.Net.Http.HttpClient())
                    {
                        // Puts the earlier sign-in's bearer token on the client, so `before` can
                        // call the backend as that player.
                        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await earlier.AcquireTokenAsync());
                        // The player id is read from the playerId field of /players/me.
                        before(host, (string)Newtonsoft.Json.Linq.JObject.Parse(await http.GetStringAsync(host.BaseUrl + "/players/me"))["playerId"], http);
                    }
                    // The provider is destroyed before the scene is built, leaving the scene's own
                    // auth as the only one.
                    UnityEngine.Object.Destroy(earlier);
                    // A room an earlier test left (built and never played, or not taken down) would stand in this test's room, its
                    // characters in the way of this one's: the program starts with none.
                    foreach (var left in UnityEngine.Object.FindObjectsByType<UnityRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                        UnityEngine.Object.Destroy(left.gameObject);
                    // Drops nav mesh data that earlier rooms left.
                    UnityEngine.AI.NavMesh.RemoveAllNavMeshData();
                    // Unity's Destroy takes effect at the end of the frame, so one yield lets the
                    // old rooms actually go.
                    await UniTask.Yield();
                    // The handler is subscribed before the roots are created, so a ready signal
                    // raised while they are built is not missed.
                    AIManager.AiReady.Handlers += onReady;
                    roots = SceneLoader.CreateRoots(scene ?? Program.MainScene);
                    // Waits up to 60 real seconds for the AI, counted within the overall `seconds`
                    // limit.
                    await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                    return await work();
                }, seconds);
            }
            finally
            {
                AIManager.AiReady.Handlers -= onReady;
                // Cleanup runs on its own loop run with a 60-second limit.
                if (roots != null) OnLoop(async () =>
                {
                    // A game counts as running when its opening is in progress or complete, or
                    // when its action queue is busy.
                    if (GameManager.Obj != null && (GameManager.OpeningInProgress || GameManager.OpeningComplete.Initialized || GameFlow.ActionQueue.IsBusy))
                    {
                        // Fast-forward ends the running action as leaving the game does.
                        GameFlow.EnableFastForward();
                        // Each wait is capped at 30 seconds without throwing, so teardown
                        // continues even if the game hangs.
                        await UniTask.WaitUntil(() => !GameFlow.ActionQueue.IsExecuting).TimeoutWithoutException(TimeSpan.FromSeconds(30), DelayType.Realtime);
                        await GameFlow.ActionQueue.StopAndClear().TimeoutWithoutException(TimeSpan.FromSeconds(30), DelayType.Realtime);
                        GameManager.Obj.Exit();
                        await UniTask.WaitUntil(() => !GameManager.Obj.Exiting).TimeoutWithoutException(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    }
                    await TakeDown(roots);
                    return 0;
                }, 60);
                // The host is stopped last, after the scene has been taken down.
                host.StopAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Clicks OK until no popup titled <paramref name="title"/> is shown: a popup an earlier test left open lies under it and
        /// takes the first OK.</summary>
        static async UniTask Dismiss(string title)
        {
            // Clicks OK up to five times, with two frames between clicks, then asserts the title
            // is gone.
            for (int i = 0; i < 5 && HostUi.Describe().Contains(title); i++)
            {
                Assert.StartsWith("clicked", HostUi.ClickElement("popup-ok"));
                await UniTask.DelayFrame(2);
            }
            Assert.DoesNotContain(title, HostUi.Describe());
        }

        [Fact]
        public void AfterSignInTheStartEntersTheCompanionAndThePoolGrantPopupGrantsTheFreeCredits()
        {
            // `before` grants the player 25 pool credits on the server before the scene starts.
            var (mode, popup, credits, pending) = FromTheStart((host, player, _) => host.GrantPoolCredits(player, 25), async () =>
            {
                // The described UI is checked only on every tenth frame.
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                Assert.StartsWith("clicked", HostUi.ClickElement("playbutton"));
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Free Credits!")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                var shown = HostUi.Describe();
                await Dismiss("Free Credits!");
                // A null pending grant message shows the grant was acknowledged after the popup
                // was dismissed.
                await UniTask.WaitUntil(() => PlayerManager.Obj.CurrentPlayer?.pendingPoolGrantMessage == null).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                return (GameFlow.CurrentMode, shown, PlayerManager.Obj.CurrentPlayer.availableCredits, PlayerManager.Obj.CurrentPlayer.pendingPoolGrantMessage);
            });

            Assert.Equal(GameModeType.LOADING, mode);
            Assert.Contains("You've been granted 25 free credits", popup);
            // With PlayerRoutesStartingCredits at 100, the balance must be 125.
            Assert.Equal(PlayerRoutesStartingCredits + 25, credits);
            Assert.Null(pending);
        }

        [Fact]
        public void APlayerWithoutCreditsIsStoppedBeforeAConfirmedIdeaIsGenerated()
        {
            var (popup, status) = FromTheStart((host, player, http) =>
            {
                // The -1000 credit post falls between host flag changes, and the flags are back to
                // false, false before the scene starts.
                host.SetPlayerFlags(player, true, false);
                // EnsureSuccessStatusCode throws if the backend refuses the debit, which stops the
                // test before the scene.
                http.PostAsync(host.BaseUrl + "/players/credits", new System.Net.Http.StringContent("{\"creditAmount\":-1000}", System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                host.SetPlayerFlags(player, false, false);
            }, async () =>
            {
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                HostUi.ClickElement("playbutton");
                // Both the creation limit and the companion must be ready, so that the generation
                // request is checked against the limit.
                await UniTask.WaitUntil(() => GameCreationLimitTracker.Obj.Limit != null && CompanionManager.Obj.CompanionInit.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                var idea = new GamePrompt { GameTitle = "The Clockmaker's Last Hour", Room = "A cluttered clock shop" };
                // Invokes the event directly, as the player's confirmation would.
                CompanionManager.Obj.GenerationStartedEvent.Invoke(idea);
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Creation Limit")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                var shown = HostUi.Describe();
                await Dismiss("Creation Limit");
                return (shown, idea.GenerationStatus);
            });

            Assert.Contains("You have no game creations left", popup);
            // A status other than InProgress shows that generation never started.
            Assert.NotEqual(GenerationStatus.InProgress, status);
        }

        [Fact]
        public void LeavingAGameOffersFeedbackThenReturnsToTheCompanion()
        {
            var (feedback, before, after, mode) = FromTheStart((_, _, _) => { }, async () =>
            {
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                HostUi.ClickElement("playbutton");
                await UniTask.WaitUntil(() => CompanionManager.Obj.CompanionInit.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                // A later ForgeConversationStartTime is the proof that the companion was entered
                // again.
                var entered = CompanionManager.Obj.ForgeConversationStartTime;
                // Switching to LOADED and raising GameExitEvent acts out leaving a game without
                // playing one.
                GameFlow.ChangeMode(GameModeType.LOADED);
                GameManager.GameExitEvent.Invoke();
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#cancel-btn")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                var shown = HostUi.Describe();
                // Cancel declines the feedback form and returns to the companion.
                Assert.StartsWith("clicked", HostUi.ClickElement("cancel-btn"));
                await UniTask.WaitUntil(() => CompanionManager.Obj.ForgeConversationStartTime > entered).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                return (shown, entered, CompanionManager.Obj.ForgeConversationStartTime, GameFlow.CurrentMode);
            });

            Assert.Contains("#submit-btn", feedback);
            Assert.True(after > before);
            Assert.Equal(GameModeType.LOADING, mode);
        }

        /// <summary>
        /// Ada is the player and Bram is the other character; the cast check expects their names in
        /// lower case.
        /// </summary>
        static GamePrompt Idea() => new GamePrompt
        {
            GameTitle = "The Lighthouse Keeper", GameVisualStyle = "painterly", Room = "A lighthouse keeper's study",
            GameDescription = "Ada must relight the lighthouse lamp before the storm ship reaches the rocks.", Objective = "Relight the lamp",
            Characters = new System.Collections.Generic.List<AILib.GameCharacter> { new AILib.GameCharacter { Name = "Ada", ShortDescription = "Young keeper", IsPlayer = true },
                new AILib.GameCharacter { Name = "Bram", ShortDescription = "Old sailor" } },
        };

        /// <summary>Waits for <paramref name="done"/> while the player answers each 3D object's cost question with Yes.</summary>
        static UniTask Until(Func<bool> done, int seconds = 300) => UniTask.WaitUntil(() =>
        {
            // On every tenth frame while waiting, any 3D-object cost question is answered Yes. The
            // wait gives up after `seconds`, 300 by default.
            if (Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Generate 3D Object")) HostUi.ClickElement("popup-yes");
            return done();
        }).Timeout(TimeSpan.FromSeconds(seconds), DelayType.Realtime);

        /// <summary>Enters the companion and confirms <see cref="Idea"/> as the game to make, as the proposal's accept does.</summary>
        static async UniTask ConfirmIdea()
        {
            await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
            HostUi.ClickElement("playbutton");
            await UniTask.WaitUntil(() => CompanionManager.Obj.CompanionInit.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
            CompanionManager.Obj.CompanionData.GamePrompt = Idea();
            // The confirmation runs without being awaited, so callers wait for the title screen
            // instead.
            CompanionManager.Obj.GameIdeaConfirmed().Forget();
        }

        /// <summary>From the title: starts the game, plays its open steps until it ends, and returns what the completed screen shows
        /// and the room's characters as the opening left them (whether placed, shown and skinned; the player marked).</summary>
        static async UniTask<(string completed, string[] cast)> StartAndPlayToTheEnd()
        {
            _ = PlayTests.Hooks.Value;
            Assert.StartsWith("clicked", HostUi.ClickElement("StartButton"));
            // Waits up to 120 seconds for the game to load and its opening to finish, still
            // answering cost questions.
            await Until(() => GameFlow.CurrentMode == GameModeType.LOADED && GameManager.OpeningComplete.Initialized, 120);
            // Snapshots the characters sorted by name, as strings such as "ada (player)
            // placed=True shown=True skinned=True".
            var cast = RoomManager.Obj.CurrentRoom.AllObjects.Where(o => o.AIVisualCharacter != null).OrderBy(o => o.Name).Select(o =>
                $"{o.Name}{(o == RoomManager.Obj.Player ? " (player)" : "")} placed={o.Placed} shown={o.gameObject.activeInHierarchy} skinned={o.GetComponentInChildren<SkinnedMeshRenderer>() != null}").ToArray();
            // Completes the first hintable open step until the completed screen shows or no step
            // remains.
            while (!GameCompletedUI.Obj.gameObject.activeInHierarchy && GameplayStepsManager.HintableOpenSteps.FirstOrDefault() is AIStep open)
            {
                await StepCompleter.Complete(open, false);
                // An empty action is enqueued behind the completion's actions and awaited, so the
                // loop continues only once the queue reaches it.
                await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, "played");
            }
            await UniTask.WaitUntil(() => GameCompletedUI.Obj.gameObject.activeInHierarchy).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
            return (HostUi.Describe(), cast);
        }

        [Fact]
        public void AConfirmedIdeaIsGeneratedTitledBuiltPlayedReplayedThenTheCompanionReturns()
        {
            var (title, completed, replayed, (first, cast), feedback, gameId, mode) = FromTheStart((_, _, _) => { }, async () =>
            {
                await ConfirmIdea();
                await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy);
                var title = HostUi.Describe();
                // The id is taken before play; a replay must keep it, which shows that replaying
                // reuses the game.
                var gameId = AIGameDefinition.CurrentGameId;
                var (completed, first) = await StartAndPlayToTheEnd();

                Assert.StartsWith("clicked", HostUi.ClickElement("replayButton"));
                await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy, 120);
                var replayed = AIGameDefinition.CurrentGameId;
                var (_, cast) = await StartAndPlayToTheEnd();

                var entered = CompanionManager.Obj.ForgeConversationStartTime;
                Assert.StartsWith("clicked", HostUi.ClickElement("ReturnToForgeButton"));
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#cancel-btn") || PopupUI.AnyOpen).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                // Any popup that appears on the way back is answered No before the feedback form
                // is awaited.
                if (PopupUI.AnyOpen) HostUi.ClickElement("popup-no");
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#cancel-btn")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                var feedback = HostUi.Describe();
                HostUi.ClickElement("cancel-btn");
                await UniTask.WaitUntil(() => CompanionManager.Obj.ForgeConversationStartTime > entered).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                return (title, completed, replayed, (first, cast), feedback, gameId, GameFlow.CurrentMode);
            }, seconds: 600);
            Assert.Contains("#StartButton", title);
            Assert.Contains("#replayButton", completed);
            Assert.Equal(gameId, replayed);
            // Both runs must show the same placed, visible, skinned cast, with ada marked as the
            // player.
            Assert.Equal(new[] { "ada (player) placed=True shown=True skinned=True", "bram placed=True shown=True skinned=True" }, first);
            Assert.Equal(first, cast);
            Assert.Contains("#submit-btn", feedback);
            Assert.Equal(GameModeType.LOADING, mode);
        }

        [Fact]
        public void AGenerationHitByAnAiOutageIsRetriedWhenThePlayerAsks()
        {
            // The host fails one generation, so the first attempt fails and the retry succeeds.
            var (failure, first, second) = FromTheStart((host, _, _) => host.FailGenerations(1), async () =>
            {
                await ConfirmIdea();
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Generation Failed")).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime);
                var shown = HostUi.Describe();
                var first = AIGameDefinition.CurrentGameId;
                Assert.StartsWith("clicked", HostUi.ClickElement("Retry"));
                await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy);
                return (shown, first, AIGameDefinition.CurrentGame);
            }, seconds: 400);
            Assert.Contains("Return to Forge", failure);
            // The retry produces a game with a new id and a story title.
            Assert.NotEqual(first, second.GameId);
            Assert.NotEmpty(second.StoryBrief.StoryTitle);
        }

        [Fact]
        public void InGenerateLastModeTheStartGeneratesTheSavedIdeaWithoutThePlayer()
        {
            var saved = Idea();
            saved.GameSummary = "A keeper races a storm.";
            saved.Inspiration.InspirationEntries.Add(new InspirationEntry { Category = InspirationCategory.Character, Inspiration = "A young lighthouse keeper", CharacterName = "ada" });
            try
            {
                var game = FromTheStart((_, _, _) =>
                {
                    // The idea and a config with Mode GenerateLast are written to the data folder
                    // before the scene starts.
                    saved.Save();
                    File.WriteAllText(Path.Combine(Application.persistentDataPath, "game_config.json"), "{\"Mode\":\"GenerateLast\"}");
                    // GameConfig.Obj is set to null here and again in finally, so no later test
                    // keeps the GenerateLast config object.
                    GameConfig.Obj = null;
                }, async () =>
                {
                    await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy);
                    // `work` clicks nothing: the title screen appears from the saved idea alone.
                    return AIGameDefinition.CurrentGame;
                }, seconds: 400);
                Assert.Equal("The Lighthouse Keeper", game.Prompt.GameTitle);
                Assert.NotEmpty(game.StoryBrief.StoryTitle);
            }
            finally { GameConfig.Obj = null; }
        }

        /// <summary>Presses Escape until the escape menu shows (a press first closes what lies over the screen, e.g. the idea's
        /// inspiration showcase that a test's confirmation leaves open) and gives the menu's section of the visible UI.</summary>
        static async UniTask<string> Menu()
        {
            // Presses Escape up to three times, each followed by a wait of up to 10 seconds that
            // does not throw.
            for (int i = 0; i < 3 && !EscapeMenuUI.Obj.isOpen; i++)
            {
                HostConsole.Execute("key Escape");
                await UniTask.WaitUntil(() => EscapeMenuUI.Obj.isOpen).TimeoutWithoutException(TimeSpan.FromSeconds(10), DelayType.Realtime);
            }
            Assert.True(EscapeMenuUI.Obj.isOpen);
            var shown = HostUi.Describe();
            // Cuts the text from "[EscapeMenuPanelUI]" up to the next line that starts with "[",
            // or to the end. From "[EscapeMenuPanelUI]\n\"Edit Game\"\n[Other]", that keeps the
            // first two lines.
            var at = shown.IndexOf("[EscapeMenuPanelUI]");
            Assert.True(at >= 0, shown);
            var end = shown.IndexOf("\n[", at + 1);
            return end < 0 ? shown[at..] : shown[at..end];
        }

        [Fact]
        public void InAPlayedGameEscapeOffersEditingMovieModeFeedbackAndTheWayBackToTheCompanionWhoseMenuThenOffersFeedback()
        {
            var (playing, companion, mode) = FromTheStart((_, _, _) => { }, async () =>
            {
                await ConfirmIdea();
                await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy);
                _ = PlayTests.Hooks.Value;
                Assert.StartsWith("clicked", HostUi.ClickElement("StartButton"));
                await Until(() => GameManager.OpeningComplete.Initialized && !GameFlow.ActionQueue.IsBusy, 120);
                var playing = await Menu();
                var entered = CompanionManager.Obj.ForgeConversationStartTime;
                Assert.StartsWith("clicked", HostUi.ClickElement("Return to Forge"));
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Are you sure you want to return to Forge?")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                HostUi.ClickElement("popup-yes");
                // The share popup may or may not appear, so either screen ends the wait.
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && (HostUi.Describe().Contains("#cancel-btn") || HostUi.Describe().Contains("Share Your Game?"))).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                if (HostUi.Describe().Contains("Share Your Game?")) HostUi.ClickElement("popup-no");
                await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#cancel-btn")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                HostUi.ClickElement("cancel-btn");
                await UniTask.WaitUntil(() => CompanionManager.Obj.ForgeConversationStartTime > entered).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                var companion = await Menu();
                // Closing the escape menu means no open menu is left behind when the scene is
                // taken down.
                EscapeMenuUI.Obj.Toggle(false);
                return (playing, companion, GameFlow.CurrentMode);
            }, seconds: 600);
            foreach (var item in new[] { "Edit Game", "Movie Mode: Off", "Give Feedback", "Return to Forge" })
                Assert.Contains($"\"{item}\"", playing);
            Assert.Contains("\"Give Feedback\"", companion);
            // The companion's menu offers feedback but not editing.
            Assert.DoesNotContain("\"Edit Game\"", companion);
            Assert.Equal(GameModeType.LOADING, mode);
        }

        /// <summary>
        /// The balance the test expects a fresh player to start with.
        /// </summary>
        const int PlayerRoutesStartingCredits = 100;
    }
}
