/*
 * Runs the game editor against a backend host that the SignedIn fixture starts once for the whole
 * class. The fixture also installs the host services, save manager and JSON settings, then signs
 * in. Each test stores the ClockShop game on the server through InLibrary and opens it by id in a
 * fresh, hidden GameEditorUI made by NewEditor. It then drives the editor with HostUi clicks and
 * typing. Each test checks one result: the server's stored file and the local save, the
 * story-graph cards, or the player's credits. The static field s hands the fixture to the static
 * helpers, so they work only once the constructor has run.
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
using GameEditor;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The game editor's job (open a library game, edit, save) and the story-graph and regen rules under it.</summary>
    public class EditorTests : IClassFixture<EditorTests.SignedIn>
    {
        /// <summary>
        /// xUnit builds one SignedIn for the class and disposes it after the last test. Sign-in
        /// runs last in the constructor, after every service has been installed.
        /// </summary>
        public sealed class SignedIn : IDisposable
        {
            /// <summary>
            /// The backend host for the class: OnServer searches its DataDir, and Dispose stops it.
            /// </summary>
            public readonly BackendHost Host;

            public SignedIn()
            {
                Host = StartBackend();
                Browser.Install();
                HostServicesInstaller.Install();
                SaveGameManager.Init();
                Utils.JsonUtils.EnsureInitialized();
                CoreServices.ImageProcessor = new UnityImageProcessor();
                // OnLoop blocks the constructor until sign-in has finished on the harness loop.
                OnLoop(SignIn);
            }

            public void Dispose()
            {
                // The last test's editor is destroyed before the host stops, so no GameEditorUI
                // singleton is left for a later class to find.
                if (Singleton<GameEditorUI>.Obj != null) UnityEngine.Object.DestroyImmediate(Singleton<GameEditorUI>.Obj.gameObject);
                Host.StopAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// This field is static so that static helpers such as OnServer can reach the host. Every
        /// constructor call writes the same shared fixture into it.
        /// </summary>
        private static SignedIn s;
        public EditorTests(SignedIn fixture) { s = fixture; }

        /// <summary>The definition the server keeps for the game, or null.</summary>
        static string OnServer(string gameId) =>
            Directory.GetFiles(s.Host.DataDir, gameId + ".json", SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault();

        /// <summary>
        /// Waits n player-loop yields (three by default), giving the editor frames to build and
        /// update its UI before the next click or query.
        /// </summary>
        static async UniTask Frames(int n = 3) { for (int i = 0; i < n; i++) await UniTask.Yield(); }

        /// <summary>
        /// Returns HostUi's report of the click; tests assert it contains "clicked" to prove an
        /// element matched the text.
        /// </summary>
        static string Click(string what) => HostUi.ClickElement(what);

        /// <summary>A start step, a plain step, a choice of two options, and one ending for each option.</summary>
        static AIGameDefinition ClockShop(string gameId)
        {
            // Each step uses its name as its description and lists the given names as
            // prerequisites. Events starts as an empty list, not null.
            AIStep Step(string name, params string[] requires) => new AIStep { Name = name, Description = name, RequiresSteps = requires.ToList(), Events = new List<AIGameEvent>() };
            // The choice requires search_bench, so the chain runs enter_shop, search_bench,
            // confront_otto.
            var choice = Step("confront_otto", "search_bench");
            // Each option unlocks exactly one ending, and the graph test expects each option's
            // Description to label its edge.
            choice.Branches = new StepBranches
            {
                StepName = choice.Name, ChoicePrompt = "Accuse Otto or forgive him?",
                Options = { new BranchOption { Name = "accuse", Description = "Accuse him", UnlocksSteps = { "otto_arrested" } },
                            new BranchOption { Name = "forgive", Description = "Forgive him", UnlocksSteps = { "clock_restored" } } },
            };
            // Both endings require the choice and carry an EndingInfo, whose title the graph shows
            // instead of the step name.
            var arrested = Step("otto_arrested", "confront_otto");
            arrested.Ending = new EndingInfo { EndingTitle = "Justice at Midnight" };
            var restored = Step("clock_restored", "confront_otto");
            restored.Ending = new EndingInfo { EndingTitle = "The Clock Chimes Again" };
            // The verb and otto's visual are polymorphic values, which the save test checks
            // survive the round trip through the server.
            choice.Verb = new TalkToVerb { Character = "otto" };
            var game = new AIGameDefinition
            {
                GameId = gameId,
                StoryBrief = new AIStoryBrief { StoryTitle = "The Clock Shop" },
                Steps = new List<AIStep> { Step("enter_shop"), Step("search_bench", "enter_shop"), choice, arrested, restored },
            };
            // GetOrAddElement creates the otto element when the game has none yet.
            game.GetOrAddElement("otto").Visual = new AIVisualCharacter { Name = "otto", VisualDescription = "A grumpy old clockmaker" };
            return game;
        }

        /// <summary>Puts the game in the player's library on the server only, the way a finished generation leaves it.</summary>
        static async UniTask<string> InLibrary(Action<AIGameDefinition> change = null)
        {
            // The first eight characters of an "N"-format Guid give each test its own id, for
            // example "game-" plus 8 hex digits. That keeps OnServer's file search from finding
            // another test's game.
            var gameId = "game-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var game = ClockShop(gameId);
            change?.Invoke(game);
            // The game is current only while it is uploaded. Clearing it afterwards leaves no
            // current game behind, as a finished generation does.
            AIGameDefinition.SetCurrentGame(game);
            await GamePersistenceClient.UpdateGameDefinition(game);
            AIGameDefinition.ClearCurrentGame();
            return gameId;
        }

        /// <summary>A fresh editor as the scene holds it: created with the scene, hidden until opened.</summary>
        static GameEditorUI NewEditor()
        {
            // Any editor an earlier test left is destroyed first, so Singleton<GameEditorUI>.Obj,
            // which the tests read later, cannot refer to it.
            if (Singleton<GameEditorUI>.Obj != null) UnityEngine.Object.DestroyImmediate(Singleton<GameEditorUI>.Obj.gameObject);
            var go = new GameObject("GameEditorUI");
            // The object is deactivated before its components are added, so the editor starts
            // hidden; the save test asserts it is hidden again after saving.
            go.SetActive(false);
            // UIDocument is added before GameEditorUI, and Shown reads its rootVisualElement.
            go.AddComponent<UIDocument>();
            return go.AddComponent<GameEditorUI>();
        }

        [Fact]
        public void EditorOpensALibraryGameAndSavesAnEdit()
        {
            // The whole edit runs on the loop, and only the id comes back for the checks that
            // follow.
            var gameId = OnLoop(async () =>
            {
                var id = await InLibrary();
                await NewEditor().Open(id);
                await Frames();
                // Opening the Story Brief section shows the title field, and TypeInto finds it by
                // its current text and replaces that text.
                Assert.Contains("clicked", Click("Story Brief"));
                Assert.Contains("typed", HostUi.TypeInto("The Clock Shop", "The Clockmaker's Shop"));
                await Frames();
                Assert.Contains("clicked", Click("save-btn"));
                // Polls the server's stored file until it holds the new title, failing after 20
                // real seconds.
                await UniTask.WaitUntil(() => OnServer(id)?.Contains("The Clockmaker's Shop") == true).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                return id;
            });

            // Saving closes the editor, leaving its GameObject inactive.
            Assert.False(Singleton<GameEditorUI>.Obj.gameObject.activeSelf);
            Assert.Equal("The Clockmaker's Shop", SaveGameManager.LoadGame(gameId).StoryBrief.StoryTitle);
            var reopened = OnLoop(async () => await GamePersistenceClient.LoadGameDefinition(gameId));
            Assert.Equal("The Clockmaker's Shop", reopened.StoryBrief.StoryTitle);
            // Steps[2] is confront_otto: the reload must keep both options in order, the
            // TalkToVerb type and otto's character visual.
            Assert.Equal(new[] { "accuse", "forgive" }, reopened.Steps[2].Branches.Options.Select(o => o.Name));
            Assert.IsType<TalkToVerb>(reopened.Steps[2].Verb);
            Assert.IsType<AIVisualCharacter>(reopened.GetElement("otto").Visual);
        }

        /// <summary>
        /// The editor's UIDocument root, which the graph tests query by USS class.
        /// </summary>
        static VisualElement Shown() => Singleton<GameEditorUI>.Obj.GetComponent<UIDocument>().rootVisualElement;

        [Fact]
        public void StoryGraphShowsOnlyKeyStepsLayeredWithOneLabelledEdgePerOption()
        {
            var cards = OnLoop(async () =>
            {
                await NewEditor().Open(await InLibrary());
                await Frames();
                // Each card's title label and its absolute top and left style values, read in
                // query order.
                return Shown().Query<VisualElement>(className: "story-node").ToList()
                    .Select(c => (title: c.Q<Label>(className: "story-node__title").text, top: c.style.top.value.value, left: c.style.left.value.value)).ToList();
            });

            // Only key steps get cards: the start, the choice and both endings. search_bench is
            // left out. Step names show title-cased ("enter_shop" becomes "Enter Shop"), and
            // endings show their EndingTitle.
            Assert.Equal(new[] { "Enter Shop", "Confront Otto", "Justice at Midnight", "The Clock Chimes Again" }, cards.Select(c => c.title));
            // Layers run top to bottom: the start, then the choice, then the endings.
            Assert.True(cards[0].top < cards[1].top && cards[1].top < cards[2].top);
            // Both endings share one layer, placed side by side.
            Assert.Equal(cards[2].top, cards[3].top);
            Assert.NotEqual(cards[2].left, cards[3].left);
            // Each option gets exactly one edge label. The labels are sorted because their order
            // in the tree is not fixed.
            Assert.Equal(new[] { "Accuse him", "Forgive him" }, Shown().Query<Label>(className: "story-edge__label").ToList().Select(l => l.text).OrderBy(t => t));
        }

        [Fact]
        public void StoryGraphShowsAChoiceWhoseOptionLeadsBackToAnEarlierChoice()
        {
            // Forgiving now unlocks ask_again, whose "reconsider" option leads back to
            // confront_otto, so the story graph contains a cycle.
            var titles = OnLoop(async () =>
            {
                // Forgiving Otto leads to a second choice, whose "reconsider" goes back to the first one.
                await NewEditor().Open(await InLibrary(game =>
                {
                    var again = new AIStep { Name = "ask_again", Description = "ask_again", RequiresSteps = new List<string> { "confront_otto" }, Events = new List<AIGameEvent>() };
                    again.Branches = new StepBranches
                    {
                        StepName = again.Name, ChoicePrompt = "Ask Otto once more?",
                        Options = { new BranchOption { Name = "reconsider", Description = "Reconsider", UnlocksSteps = { "confront_otto" } },
                                    new BranchOption { Name = "leave", Description = "Leave him be", UnlocksSteps = { "clock_restored" } } },
                    };
                    // Options[1] is "forgive"; it now unlocks ask_again instead of an ending.
                    game.Steps[2].Branches.Options[1].UnlocksSteps = new List<string> { "ask_again" };
                    // Inserting at index 3 places ask_again right after confront_otto in the step
                    // list.
                    game.Steps.Insert(3, again);
                }));
                await Frames();
                return Shown().Query<Label>(className: "story-node__title").ToList().Select(l => l.text).ToList();
            }, seconds: 30);

            // The sorted titles must include ask_again and every original key step, so the cycle
            // neither drops nor repeats a card.
            Assert.Equal(new[] { "Ask Again", "Confront Otto", "Enter Shop", "Justice at Midnight", "The Clock Chimes Again" }, titles.OrderBy(t => t));
        }

        [Fact]
        public void AFailedBranchRegenTellsThePlayerAndKeepsTheCharge()
        {
            // told is true whenever the lambda returns, which it reaches only after the failure
            // message has shown and been dismissed.
            var (before, after, told) = OnLoop(async () =>
            {
                // Loads the backend's pricing, so GetCreditCost below prices the regen the same
                // way the client charged it.
                GenerationTierConfig.ActivePricing = SwitchboardConfigExtensions.FromJson(await BackendUtils.GetAsync<string>("switchboard/client-config")).Pricing;
                // The balance before the editor opens.
                int balance = Singleton<PlayerManager>.Obj.CurrentPlayer.availableCredits;

                await NewEditor().Open(await InLibrary());
                await Frames();
                // Selects the choice card, asks to regenerate everything downstream of it, then
                // confirms.
                Assert.Contains("clicked", Click("Confront Otto"));
                await Frames();
                Assert.Contains("clicked", Click("Regenerate Downstream"));
                await Frames();
                Assert.Contains("clicked", Click("Regenerate"));
                // Waits up to 20 real seconds for the failure message to appear in the described
                // UI.
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("regeneration failed")).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                // Dismissing the dialog leaves no popup for a later test.
                Assert.Contains("clicked", Click("OK"));
                return (balance, Singleton<PlayerManager>.Obj.CurrentPlayer.availableCredits, true);
            });

            Assert.True(told);
            // Credits fall by exactly one CutscenePic cost at the active quality, so the failed
            // regen keeps its charge. For example, 100 credits with a cost of 5 leaves 95.
            Assert.Equal(before - GenerationTierConfig.GetCreditCost(SwitchboardConfigExtensions.ActiveQualityLevel, DisplayCategory.CutscenePic), after);
        }
    }
}
