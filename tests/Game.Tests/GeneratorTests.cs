/*
 * Tests game generation and AI provider routing against a backend host that each test starts and
 * stops. SignIn waits for the auth connection to report a failed login, then logs in
 * interactively. SignInAndSetUpSwitchboard fetches the client config and builds the switchboard
 * whose story LLM becomes the default. End-to-end tests then generate games from a prompt or from
 * inspiration entries and check the resulting steps and characters. Other tests call the
 * validator, fixer, branch expander and phase assembler directly on hand-built data. The rest
 * check that an image edit sends a squared mask, and that provider fallback and demotion work
 * under forced failures and zero timeouts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using LanriNia;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class GeneratorTests
    {
        /// <summary>
        /// A static constructor runs once, before the class is first used, so every test here
        /// shares one temporary data root and one set of installed services.
        /// </summary>
        static GeneratorTests()
        {
            Application.DataRoot = TempDir();
            HostServicesInstaller.Install();
            CoreServices.ImageProcessor = new UnityImageProcessor();
        }

        static async UniTask SignIn()
        {
            // Counts LoginFailed events raised while the auth objects start up.
            int failures = 0;
            Action<string> onFailed = _ => failures++;
            BasicBackendAuthConnection.LoginFailed += onFailed;
            try
            {
                SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(BackendAuthProvider)), SceneLoader.Root(typeof(BasicBackendAuthConnection)) });
                // The interactive login runs only after at least one failed login has been
                // reported. If none comes within 20 real seconds, the wait times out and the test
                // fails.
                await UniTask.WaitUntil(() => failures > 0).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
            }
            finally { BasicBackendAuthConnection.LoginFailed -= onFailed; }
            Assert.True(await Singleton<BackendAuthProvider>.Obj.InteractiveLoginAsync());
        }

        /// <summary>Signs in on the backend stand-in and sets up the switchboard the way the game does on a config push.</summary>
        internal static async UniTask<AISwitchboard> SignInAndSetUpSwitchboard()
        {
            await SignIn();
            // Read directly: SwitchboardSync would remember this config for the process and skip it for a later test's scene.
            var config = SwitchboardConfigExtensions.FromJson(await BackendUtils.GetAsync<string>("switchboard/client-config"));
            Assert.NotNull(config);
            // Built with the config's active quality level and an empty dictionary; the resulting
            // story LLM is also installed as the process default.
            var switchboard = ProviderResolver.InitializeSwitchboard(config, SwitchboardConfigExtensions.ActiveQualityLevel, new Dictionary<string, object>());
            LLMDefault.Instance = switchboard.StoryLLM;
            return switchboard;
        }

        [Fact]
        public void GameDefinitionIsGeneratedFromAPrompt()
        {
            // The host is stopped in finally, synchronously, even when generation or an assertion
            // throws.
            var host = StartBackend();
            try
            {
                var game = OnLoop(async () =>
                {
                    await SignInAndSetUpSwitchboard();
                    var prompt = new GamePrompt
                    {
                        GameTitle = "The Clockmaker's Last Hour",
                        GameDescription = "In a cluttered clock shop, Mira must find out who sabotaged the great astronomical clock before midnight.",
                        GameFictionGenre = default,
                        GameVisualStyle = "storybook watercolor",
                        Objective = "Find the saboteur before midnight",
                        Room = "A cluttered clock shop",
                        Characters = new List<AILib.GameCharacter>
                        {
                            new AILib.GameCharacter { Name = "Mira", ShortDescription = "Curious apprentice", IsPlayer = true },
                            new AILib.GameCharacter { Name = "Otto", ShortDescription = "Grumpy old clockmaker" },
                        },
                    };
                    var def = AIGameDefinition.CreateNew();
                    // The new definition is made current before GenerateGame fills it.
                    AIGameDefinition.SetCurrentGame(def);
                    await GameGenerator.Obj.GenerateGame(prompt, def);
                    return def;
                }, 600);

                // These are structural checks only, since the generated content itself varies from
                // run to run.
                Assert.True(game.Characters.Count() >= 2);
                Assert.NotNull(game.PlayerName);
                Assert.Contains(game.Objects, o => o.Name.IsSet());
                Assert.NotEmpty(game.Steps);
                Assert.All(game.Steps, s => Assert.NotNull(s.Verb));
                Assert.Contains(game.Steps, s => s.IsFinalStep);
                var names = game.Steps.Select(s => s.Name).ToHashSet();
                // Every prerequisite must name a step that exists in the same game.
                Assert.All(game.Steps, s => Assert.All(s.RequiresSteps, r => Assert.Contains(r, names)));
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void AnIdeaAboutFindingAndUsingAnItemGivesAPickUpStepOnItThenAUseStep()
        {
            var host = StartBackend();
            try
            {
                var game = OnLoop(async () =>
                {
                    await SignInAndSetUpSwitchboard();
                    var prompt = KeyIdea();
                    var def = AIGameDefinition.CreateNew();
                    AIGameDefinition.SetCurrentGame(def);
                    await GameGenerator.Obj.GenerateGame(prompt, def);
                    return def;
                }, 600);

                // Single fails unless exactly one pick-up step exists. It must be explicit, not
                // the implicit kind the fixer adds in
                // FixerAddsAPickUpStepForAnInventoryItemNoStepProvides.
                var pickUp = game.Steps.Single(s => s.Verb is PickUpVerb);
                Assert.Equal(("brass_key", false), (((PickUpVerb)pickUp.Verb).Target, pickUp.IsImplicit));
                Assert.True(((AIStoryObject)game.GetElement("brass_key").Story).CanBeInInventories);
                Assert.True(((AIVisualObject)game.GetElement("brass_key").Visual).ImmediatelyAvailable);
                var use = game.Steps.Single(s => s.Verb is UseOnTargetVerb);
                Assert.Equal(("sea_chest", "brass_key"), (((UseOnTargetVerb)use.Verb).Target, ((UseOnTargetVerb)use.Verb).Item));
                // The use step must wait for the pick-up.
                Assert.Contains(pickUp.Name, use.RequiresSteps);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }

        [Fact]
        public void AGameFromTheCompanionsIdeaIsTitledAndCastFromItWithTheHeroAsThePlayerAndStepsPlayableByTalkPickUpAndUse()
        {
            const string idea = "a beekeeper hut on a windy hillside where my neighbour Fergus guards the hives. I must find the copper smoker and use it on the angry beehive before the storm";
            var host = StartBackend();
            try
            {
                // The extra note is appended to the request's notes and forbids role labels as
                // character names.
                var (suggestion, game) = GenerateFromIdea(idea, "loc_hut", "A windy beekeeper hut", "Ingrid", "\n"
                    + "- Every character must have a proper given name fitting the genre (e.g. 'Elena', 'Maro', 'Thorne'). Role labels like 'Player', 'Hero', 'Protagonist', or 'Adventurer' are not valid names.");

                // Every title word after the first must occur, lower-cased, as a substring of the
                // idea. For example, "The Copper Smoker" passes because "copper" and "smoker" both
                // occur.
                Assert.All(suggestion.Title.Split(' ').Skip(1), w => Assert.Contains(w.ToLowerInvariant(), idea));
                // The named hero becomes the player, and the neighbour from the idea is the only
                // other character.
                Assert.Equal(new[] { ("Ingrid", true), ("Fergus", false) }, suggestion.Characters.Select(c => (c.Name, c.IsPlayer)));
                // The definition refers to characters by lower-case ids, so "Ingrid" becomes
                // "ingrid".
                Assert.Equal("ingrid", game.PlayerName);
                Assert.True(((AIStoryCharacterPlayer)game.GetElement("ingrid").Story).InitialItems.Count <= 1);
                // Every step is a talk to another character, a pick up or a use of what the room holds, and one of them ends the game.
                Assert.All(game.Steps, s => Assert.True(s.Verb is TalkToVerb t && (string)t.Character == "fergus" || s.Verb is PickUpVerb { Target: "copper_smoker" }
                    || s.Verb is UseOnTargetVerb { Item: "copper_smoker", Target: "angry_beehive" }, s.Name + ": " + s.Verb.GetType().Name));
                Assert.Contains(game.Steps, s => s.Verb is PickUpVerb);
                Assert.Contains(game.Steps, s => s.Verb is UseOnTargetVerb);
                Assert.Contains(game.Steps, s => s.IsFinalStep);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }

        /// <summary>Sends each request on to the backend stand-in, keeping the mask part of the last one.</summary>
        sealed class MaskCapture : System.Net.Http.DelegatingHandler
        {
            /// <summary>
            /// Stays null until a request passes through; each request overwrites it.
            /// </summary>
            public byte[] Mask;
            public MaskCapture() : base(new System.Net.Http.HttpClientHandler()) { }

            protected override async System.Threading.Tasks.Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, CancellationToken ct)
            {
                // The request must be multipart with a part named mask; the name is compared with
                // its quotes trimmed. If the content is not multipart, the cast throws; if there
                // is no mask part, First throws.
                var part = ((System.Net.Http.MultipartFormDataContent)request.Content).First(p => p.Headers.ContentDisposition.Name.Trim('"') == "mask");
                // The mask bytes are read before the request is forwarded unchanged through the
                // base handler.
                Mask = await part.ReadAsByteArrayAsync(ct);
                return await base.SendAsync(request, ct);
            }
        }

        [Fact]
        public void AnEditOfAWideImageSendsItsMaskSquaredLikeTheImageWithItsClearAreaKept()
        {
            // The HttpClient below is built on this handler, so the edit request passes through
            // it.
            var capture = new MaskCapture();
            var response = WithSignedInBackend(async () =>
            {
                var image = new ImageData(300, 200) { name = "shop" };
                var mask = new ImageData(300, 200);
                var pixels = mask.GetPixels();
                // i % 300 is the column in a 300-wide image. Columns 0 to 149 get alpha 0 and
                // columns 150 to 299 get alpha 1; for example, i = 450 is column 150, so it is
                // opaque.
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new PelnoRo.Color(1, 1, 1, i % 300 < 150 ? 0 : 1);
                mask.SetPixels(pixels);
                return await new ImageGenerationAPI(new System.Net.Http.HttpClient(capture), null).EditImage(image, "Paint a lamp on the left", mask, 1, "256x256");
            });

            Assert.Single(response.Data);
            var sent = new ImageData(2, 2);
            Assert.True(sent.LoadImage(capture.Mask));
            // A 300×200 mask arrives as a 300×300 image, squared to its larger side.
            Assert.Equal((300, 300), (sent.width, sent.height));
            // The clear left half marks the edit area; the opaque right half keeps the picture.
            Assert.Equal((0f, 1f), (sent.GetPixel(10, 150).a, sent.GetPixel(290, 150).a));
        }

        /// <summary>Generates a game from <paramref name="idea"/> as the companion files it, with <paramref name="hero"/> named on the Generate
        /// popup: the request as StartGameNow sends it, then the generator.</summary>
        internal static (GameSuggestion, AIGameDefinition) GenerateFromIdea(string idea, string id, string summary, string hero, string notes = "") => OnLoop(async () =>
        {
            // Signs in and builds a fresh switchboard for this call; only its story LLM is used.
            var llm = (await SignInAndSetUpSwitchboard()).StoryLLM;
            var inspiration = new Inspiration();
            inspiration.InspirationEntries.Add(new InspirationEntry { Id = id, Category = InspirationCategory.Location, Inspiration = idea, InspirationSummary = summary, Progress = 100 });
            inspiration.InspirationEntries.Add(new InspirationEntry { Id = "char_player", Category = InspirationCategory.Character, Inspiration = "The player's character in the story.", CharacterName = hero, IsPlayer = true, Progress = 10 });
            // The inspiration is serialized with snake-case names. The fixed note asks for 2 to 4
            // characters, and the caller's notes follow it.
            var suggestion = await llm.Get<GameSuggestion>("Start a game with the inspiration you have collected:\n" + TextUtils.ToStringPretty(inspiration, 0, SerializationType.SNAKE)
                + "\nNotes on the type of game that can be generated:\n- The game must have at least 2 characters (counting the player), preferably 3, and at most 4." + notes, "Start Game Now");
            // The prompt copies the suggestion's fields and carries the inspiration along to the
            // generator.
            var prompt = new GamePrompt { GameTitle = suggestion.Title, GameSummary = suggestion.StorySummary, GameDescription = suggestion.GameDescription, GameFictionGenre = suggestion.FictionGenre,
                GameVisualStyle = suggestion.VisualStyle, Objective = suggestion.Objective, Room = suggestion.Room, Characters = suggestion.Characters, Inspiration = inspiration };
            var def = AIGameDefinition.CreateNew();
            AIGameDefinition.SetCurrentGame(def);
            await GameGenerator.Obj.GenerateGame(prompt, def);
            return (suggestion, def);
        }, 600);

        /// <summary>
        /// Builds a bare definition for the offline tests: no steps yet, and each named object gets
        /// a visual of the given type that is immediately available, plus a story object.
        /// </summary>
        static AIGameDefinition Game(params (string name, ObjectType type)[] objects)
        {
            var game = new AIGameDefinition { Steps = new List<AIStep>(), Prompt = new GamePrompt { Room = "clock shop" } };
            foreach (var (name, type) in objects)
            {
                var element = game.GetOrAddElement(name);
                element.Visual = new AIVisualObject { Name = name, ObjectType = type, ImmediatelyAvailable = true };
                element.Story = new AIStoryObject { Name = name };
            }
            return game;
        }

        /// <summary>
        /// RequiresSteps is an empty list when no names are given, and Events starts empty, so
        /// tests can AddRange onto it.
        /// </summary>
        static AIStep Step(string name, AIVerb verb, params string[] requires) =>
            new AIStep { Name = name, Description = name, Verb = verb, RequiresSteps = requires.ToList(), Events = new List<AIGameEvent>() };

        [Fact]
        public void ValidatorMarksTargetedObjectsUniqueTheLastRealStepFinalAndKeepsOneCutscene()
        {
            // The desk is the examine target and the key is the pick-up target.
            var game = Game(("brass_key", ObjectType.Static), ("old_desk", ObjectType.Desk));
            var cutscene = new AIGameEvent { EventType = AIGameEventType.Cutscene, Description = "The clock strikes" };
            var examine = Step("examine_desk", new ExamineVerb { Target = "old_desk" });
            examine.Events.AddRange(new[] { cutscene, new AIGameEvent { EventType = AIGameEventType.Cutscene, Description = "Again" } });
            var pickUp = Step("pick_up_key", new PickUpVerb { Target = "brass_key" }, "examine_desk");
            // Marked implicit, so the validator passes it over when it picks the final step.
            pickUp.IsImplicit = true;
            game.Steps.AddRange(new[] { examine, pickUp });

            GameValidator.Validate(game).GetAwaiter().GetResult();

            Assert.True(((AIVisualObject)game.GetElement("old_desk").Visual).UniqueInRoom);
            // The implicit pick-up is skipped, so examine, the last non-implicit step, becomes
            // final.
            Assert.True(examine.IsFinalStep);
            Assert.False(pickUp.IsFinalStep);
            // Of the two cutscenes on the step, only the first is kept.
            Assert.Equal(new[] { cutscene }, examine.Events);
        }

        [Fact]
        public void FixerAddsAPickUpStepForAnInventoryItemNoStepProvides()
        {
            var game = Game(("brass_key", ObjectType.Static), ("clock_case", ObjectType.Cabinet));
            // The use step needs the key, and no step picks the key up.
            game.Steps.Add(Step("open_case", new UseOnTargetVerb { Target = "clock_case", Item = "brass_key" }));

            // Returns a map from item to the name of the implicit step added for it.
            var implicitByItem = StoryGenerator.DoAIFixups(game).GetAwaiter().GetResult();

            var pickUp = game.Steps.Single(s => s.IsImplicit);
            Assert.Equal(pickUp.Name, implicitByItem["brass_key"]);
            Assert.Equal("brass_key", ((PickUpVerb)pickUp.Verb).Target);
            // The new pick-up becomes a prerequisite of the step that uses the key.
            Assert.Contains(pickUp.Name, game.Steps.Single(s => s.Name == "open_case").RequiresSteps);
            Assert.True(((AIStoryObject)game.GetElement("brass_key").Story).CanBeInInventories);
        }

        [Fact]
        public void BranchExpanderFlipsTheLastForkToExplicitWhenNoneIs()
        {
            // Two conversation forks, neither explicit, followed by an ordinary beat.
            var beats = new List<StoryBeat>
            {
                new StoryBeat { Name = "a", Type = BeatType.PlayerAction, IsBranchingStep = true, BranchType = BranchType.Conversation },
                new StoryBeat { Name = "b", Type = BeatType.PlayerAction, IsBranchingStep = true, BranchType = BranchType.Conversation },
                new StoryBeat { Name = "c", Type = BeatType.PlayerAction },
            };

            LanriNia.Internal.StoryBeatGeneration.BranchExpander.SafeFlipToExplicitIfNeeded(beats);

            Assert.Equal(BranchType.Conversation, beats[0].BranchType);
            // Only the last fork, b, is flipped; a keeps its conversation type, and c, which is
            // not a fork, keeps a null type.
            Assert.Equal(BranchType.Explicit, beats[1].BranchType);
            Assert.Null(beats[2].BranchType);
        }

        [Fact]
        public void APhasesLastActionIsNotMadeToRequireAnActionThatRequiresIt()
        {
            // The model lists "open_case" first, though it needs the key the phase's last action finds.
            var phase = new LanriNia.Internal.StoryBeatGenerator.PhaseResult
            {
                IsEnding = true,
                Beats = new List<StoryBeat>
                {
                    new StoryBeat { Name = "open_case", Description = "Open the clock case", Type = BeatType.PlayerAction, RequiresSteps = new List<string> { "find_key" } },
                    new StoryBeat { Name = "find_key", Description = "Find the brass key", Type = BeatType.PlayerAction },
                },
            };

            // AssemblePhase is non-public, so it is found by name through reflection. If the type
            // or method is renamed, GetType or GetMethod returns null and the call throws.
            typeof(GameGenerator).Assembly.GetType("LanriNia.Internal.StoryBeatGeneration.BeatPhaseAssembler")
                .GetMethod("AssemblePhase", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Invoke(null, new object[] { phase, new HashSet<string>() });

            // open_case keeps its requirement on find_key. find_key, the phase's last action, gets
            // no requirement back, which would have made a cycle, and it becomes the ending step.
            Assert.Equal(new[] { "find_key" }, phase.Beats[0].RequiresSteps);
            Assert.Empty(phase.Beats[1].RequiresSteps);
            Assert.True(phase.Beats[1].IsEndingStep);
        }

        /// <summary>A switchboard whose mesh-input images go to Gemini first, then to fal.</summary>
        static AISwitchboard ImageSwitchboard(float? geminiTimeoutMinutes = null)
        {
            var config = new SwitchboardConfig();
            // Only the High quality level is routed: the first provider is tried first, then the
            // second.
            config.Routes["MeshInputImage"] = new Dictionary<string, List<string>> { ["High"] = new List<string> { "Gemini:Flash", "Fal:FluxSchnell" } };
            // The pattern unwraps the nullable, so a timeout entry is added only when a value is
            // given; 0 makes the first provider time out at once.
            if (geminiTimeoutMinutes is float minutes)
                config.Timeouts.Add(new SwitchboardConfig.ProviderTimeout { Provider = "Gemini:Flash", Category = "MeshInputImage", TimeoutMinutes = minutes });
            return ProviderResolver.InitializeSwitchboard(config, GenerationQuality.High, new Dictionary<string, object>());
        }

        static T WithSignedInBackend<T>(Func<UniTask<T>> work)
        {
            var host = StartBackend();
            try
            {
                // Sign-in runs inside the same loop call as the work, and the 120 passed to OnLoop
                // bounds both.
                return OnLoop(async () => { await SignIn(); return await work(); }, 120);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }

        /// <summary>
        /// Asks the mesh-input image generator for one square image of a brass key.
        /// </summary>
        static async UniTask<List<GeneratedImage>> KeyImage(AISwitchboard switchboard) =>
            await switchboard.MeshInputImageGenerator.GenerateImages(null, "Images", "Test", 512, true, OutputData.Square, false, "a brass key", "brass_key");

        [Fact]
        public void SwitchboardFallsBackToTheNextProviderWhenTheFirstFails()
        {
            // The log is reset so the single-entry assertion below sees only this request.
            AISwitchboard.ResetUsageLog();
            // The first provider is forced to fail; finally clears the flag so later tests get it
            // back.
            SwitchboardQueryTracker.SetForceFail("Gemini:Flash", true);
            try
            {
                var images = WithSignedInBackend(() => KeyImage(ImageSwitchboard()));

                Assert.NotNull(Assert.Single(images).Texture);
                var use = Assert.Single(AISwitchboard.GetUsageLog());
                Assert.Equal("Fal:FluxSchnell", use.Provider);
                Assert.True(use.WasFallback);
                // The one usage entry is the second provider, marked as a fallback, with the first
                // listed as failed.
                Assert.Equal(new[] { "Gemini:Flash" }, use.FailedProviders);
            }
            finally { SwitchboardQueryTracker.SetForceFail("Gemini:Flash", false); }
        }

        [Fact]
        public void TwoCallsFailingTogetherOnTheLockedLLMBothFallBack()
        {
            var answers = WithSignedInBackend(async () =>
            {
                var config = new SwitchboardConfig();
                // The story LLM route lists two providers at High quality.
                config.Routes["StoryLLM"] = new Dictionary<string, List<string>> { ["High"] = new List<string> { "Gemini:2.5Flash", "OpenAI:GPT4oMini" } };
                var llm = ProviderResolver.InitializeSwitchboard(config, GenerationQuality.High, new Dictionary<string, object>()).StoryLLM;
                // One call finishes before the concurrent pair starts.
                await llm.Get<string>("Say hello", "lock");
                using var cts = new CancellationTokenSource();
                var first = llm.Get<string>("Say one", "first", ct: cts.Token);
                var second = llm.Get<string>("Say two", "second", ct: cts.Token);
                // The shared token is cancelled while both calls are in flight. The assertion
                // after the loop still requires both to return non-empty text.
                cts.Cancel();
                return await System.Threading.Tasks.Task.WhenAll(first, second);
            });
            Assert.All(answers, a => Assert.False(string.IsNullOrEmpty(a)));
        }

        [Fact]
        public void ATimedOutProviderIsReportedForDemotionAndReplaced()
        {
            var (images, votes) = WithSignedInBackend(async () =>
            {
                var result = await KeyImage(ImageSwitchboard(geminiTimeoutMinutes: 0f));
                // Waits up to 10 real seconds for the timed-out first provider to appear in the
                // demotion log.
                await UniTask.WaitUntil(() => AISwitchboard.GetDemotionLog().Any(d => d.Provider == "Gemini:Flash")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                string votesJson = null;
                // Polls the votes endpoint up to 50 times, 100 ms apart (about 5 seconds), until
                // it mentions the first provider.
                for (int i = 0; i < 50 && (votesJson == null || !votesJson.Contains("Gemini:Flash")); i++)
                {
                    await UniTask.Delay(100);
                    votesJson = await BackendUtils.GetAsync<string>("switchboard/votes");
                }
                return (result, votesJson);
            });

            Assert.NotNull(Assert.Single(images).Texture);
            // The last demotion of the first provider must be in the image category and name the
            // second provider as its replacement.
            var demotion = AISwitchboard.GetDemotionLog().Last(d => d.Provider == "Gemini:Flash");
            Assert.Equal("MeshInputImage", demotion.Category);
            Assert.Equal("Fal:FluxSchnell", demotion.ReplacedBy);
            Assert.Contains("Gemini:Flash", votes);
        }
    }
}
