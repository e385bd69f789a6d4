/*
 * Plays generated and hand-built games through their steps. GenerateAndStart generates a game,
 * builds and starts its room, and waits for the opening. Host then feeds console lines one at a
 * time, each once the element it names is shown. Tests that wait for the ending or for
 * conversations set flags from GameFlow events and unsubscribe in finally. PlaySteps sets up a
 * room holding only the player and runs hand-made steps on the loop, so step logic such as
 * branches and items is checked without generation. The RuntimeInitializeOnLoadMethod hooks are
 * invoked through the Lazy Hooks before any game or step is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using LanriNia;
using UnityEngine;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class PlayTests
    {
        /// <summary>What playing needs of the main scene: sign-in, the AI clients, the UI layers and the game's managers (no companion or screens).</summary>
        internal static readonly SceneRoot[] PlayScene =
        {
            SceneLoader.Root(typeof(BackendAuthProvider)), SceneLoader.Root(typeof(PlayerManager)), SceneLoader.Root(typeof(BasicBackendAuthConnection)),
            SceneLoader.Root(nameof(AIManager), typeof(AIManager), typeof(AzureSpeechClient)),
            UtilsScene.TopCanvas(), UtilsScene.Fader(), UtilsScene.Manager(), CompanionScene.SpeechBubbles(),
            SceneLoader.Root(typeof(GameManager)), SceneLoader.Root(typeof(RoomManager)), GameScene.Builders(), GameScene.Audio(), GameScene.Cameras(),
            SceneLoader.Root(typeof(GameTools)), SceneLoader.Root(typeof(SpeechController)), SceneLoader.Root(typeof(InteractionController)),
            SceneLoader.Root(typeof(ItemController)), GameScene.Emotes(), SceneLoader.Root(typeof(UIPrefabs)), FlowScene.DevCanvas(),
            CompanionScene.SpeechInput(), SceneLoader.Root(typeof(SpeechDisplayUIController)),
        };

        /// <summary>The start's [RuntimeInitializeOnLoadMethod] hooks that playing rests on (steps and events; FromTheStart runs the BeforeSceneLoad ones), once a process as in the player.</summary>
        internal static readonly Lazy<bool> Hooks = new(() =>
        {
            // For each of the four types, every static method, public or not, that carries
            // RuntimeInitializeOnLoadMethod is invoked with no arguments. Lazy runs this only on
            // first access.
            foreach (var t in new[] { typeof(GameplayStepsManager), typeof(StepCompleter), typeof(Steps.Internal.StepUnlockEffects), typeof(GameEvents.GameEventManager) })
                foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false).Length > 0) m.Invoke(null, null);
            return true;
        });

        /// <summary>Generates a game and builds its room as GlobalControl's local path does, then shows the room as ShowRoom does.</summary>
        internal static async UniTask<AIGameDefinition> GenerateAndStart(GamePrompt idea = null)
        {
            PelnoRo.CoreServices.UI = null; // no player answers the generation cost confirmations
            // Forces the hooks to run before the game's steps exist; the value itself is not used.
            _ = Hooks.Value;
            var (game, _, room) = await GenerateGameAndRoom(idea);
            // The mode is set to LOADED before StartGame, as the summary's ShowRoom path does.
            GameFlow.ChangeMode(GameModeType.LOADED);
            await GameManager.Obj.StartGame(room, game);
            GameManager.Obj.GameFadedIn(room, game);
            // Allows the opening up to 600 real seconds; Timeout throws TimeoutException if it is
            // not initialized by then.
            await UniTask.WaitUntil(() => GameManager.OpeningComplete.Initialized).Timeout(TimeSpan.FromSeconds(600), DelayType.Realtime);
            return game;
        }

        /// <summary>Runs host-console lines as the player types them, each once what it names is shown.</summary>
        internal static async UniTask Host(params string[] lines)
        {
            foreach (var line in lines)
            {
                // Splits into at most three parts. "click Complete Up To Step" gives what =
                // "Complete Up To Step". For "type popup-dropdown 2 - Moderate", what is just the
                // field name "popup-dropdown", looked up as an input.
                var parts = line.Split(' ', 3);
                var what = parts[0] == "type" ? parts[1] : parts[1] + (parts.Length > 2 ? " " + parts[2] : "");
                // Each line waits up to 60 real seconds for its element.
                await UniTask.WaitUntil(() => HostUi.Find(what, parts[0] == "type") != null).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                HostConsole.Execute(line);
                // Two frames pass before the next line's element is looked for.
                await UniTask.DelayFrame(2);
            }
        }

        [Fact]
        public void AGeneratedGameIsPlayedToItsEndingFromTheHostConsole()
        {
            // Set by the completion handler; the handler is removed in finally even when the test
            // fails.
            bool completed = false;
            Action onCompleted = () => completed = true;
            GameFlow.GameCompletionEvent.Handlers += onCompleted;
            try
            {
                var (game, final, loaded) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    var game = await GenerateAndStart();
                    var final = game.Steps.First(s => s.IsFinalStep);
                    // Each click is sent only when its opened heading is not shown yet, so the Dev
                    // menu and its Game and Gameplay sections end up expanded.
                    if (HostUi.Find("Dev Menu", false) == null) await Host("click Dev");
                    if (HostUi.Find("▼ Game", false) == null) await Host("click ► Game");
                    if (HostUi.Find("▼ Gameplay", false) == null) await Host("click ► Gameplay");
                    // Completes every step up to the final one through the dev popup, picking the
                    // final step's name in the dropdown.
                    await Host("click Complete Up To Step", $"type popup-dropdown {final.Name}", "click popup-yes");
                    await UniTask.WaitUntil(() => final.Open).Timeout(TimeSpan.FromSeconds(90), DelayType.Realtime);
                    // Asks for a moderate hint. After 30 frames and an idle queue, a speech bubble
                    // must be in the described UI.
                    await Host("click Give Hint", "type popup-dropdown 2 - Moderate", "click popup-yes");
                    await UniTask.DelayFrame(30);
                    await UniTask.WaitUntil(() => !GameFlow.ActionQueue.IsBusy).Timeout(TimeSpan.FromSeconds(90), DelayType.Realtime);
                    Assert.Contains("SpeechBubble", HostUi.Describe());
                    // Completes whatever hintable step is open, one per pass, until the game
                    // reports completion or nothing is left.
                    while (!completed && GameplayStepsManager.HintableOpenSteps.FirstOrDefault() is AIStep open)
                    {
                        Assert.True(await StepCompleter.Complete(open, false));
                        // Waits for a no-op action queued after the completion's own actions.
                        await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, "played");
                    }
                    // Saves and reloads the game, so the final step's completion is also checked
                    // as stored.
                    SaveGameManager.SaveGame(game);
                    return (game, final, SaveGameManager.LoadGame(game.GameId));
                }, PlayScene, 480);
                Assert.True(completed);
                Assert.True(final.Complete);
                Assert.True(loaded.Steps.Single(s => s.Name == final.Name).Complete);
            }
            finally { GameFlow.GameCompletionEvent.Handlers -= onCompleted; }
        }

        /// <summary>True when the action menu is open for <paramref name="obj"/> and offers <paramref name="action"/>.</summary>
        static bool MenuOf(PelnoRoObj obj, string action) =>
            InteractionUI.Current != null && InteractionUI.Current.TitleText.text == obj.AIVisual.VisualName && HostUi.Find(action, false) != null;

        /// <summary>Waits until <paramref name="done"/>, failing with <paramref name="what"/> after two minutes.</summary>
        static async UniTask Until(Func<bool> done, string what)
        {
            // A timeout becomes a test failure that names what was awaited.
            try { await UniTask.WaitUntil(done).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime); }
            catch (TimeoutException) { Assert.Fail("waited for " + what); }
        }

        [Fact]
        public void InAGameFromAnIdeaAboutFindingAKeyTheKeyIsPickedUpAndUsedOnTheChestByClicksAndTheGameIsPlayedToItsEnding()
        {
            // met is set by ConversationSucceededEvent and read to know when Bram's answer has
            // succeeded.
            bool completed = false, met = false;
            Action onCompleted = () => completed = true;
            Action<string> onMet = _ => met = true;
            GameFlow.GameCompletionEvent.Handlers += onCompleted;
            GameFlow.ConversationSucceededEvent += onMet;
            try
            {
                var (pick, use, final, held) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    var game = await GenerateAndStart(KeyIdea());
                    // Single requires the generated game to have exactly one pick-up step and one
                    // use step; otherwise the test throws here.
                    var (pick, use) = (game.Steps.Single(s => s.Verb is PickUpVerb), game.Steps.Single(s => s.Verb is UseOnTargetVerb));
                    var (key, chest) = (((PickUpVerb)pick.Verb).Target, GameManager.Obj.NameToObject[((UseOnTargetVerb)use.Verb).Target]);
                    // Pick Up from the key's menu: the player walks there and takes it.
                    await InteractTests.Click(key, () => MenuOf(GameManager.Obj.NameToObject[key], "Pick Up"));
                    await Host("click Pick Up");
                    await Until(() => pick.Complete && use.Open, "the Pick Up step");
                    // Inventory names right after the pick-up, checked outside the loop for the
                    // key.
                    var held = RoomManager.Obj.Player.Inventory.Select(i => (string)i).ToList();
                    // The key's button in the inventory bar selects it; the chest's menu then offers to use it there.
                    await InteractTests.Click(key, () => GameState.SelectedItem == key);
                    await InteractTests.Click(chest.name, () => MenuOf(chest, "Use '"));
                    await Host("click Use '");
                    await Until(() => use.Complete, "the Use step");
                    // The steps after it are talks with Bram (a branching one among them), each played by saying what it asks, until the game ends.
                    AIStep final = null;
                    // Each pass waits for an open talk step and leaves once the game has completed
                    // and no talk step is open.
                    for (AIStep open; !completed; )
                    {
                        await Until(() => completed || GameplayStepsManager.OpenSteps.Any(s => s.Verb is TalkToVerb), "a talk step");
                        if ((open = GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb is TalkToVerb)) == null) break;
                        var talk = (TalkToVerb)open.Verb;
                        var npc = GameManager.Obj.NameToObject[(string)talk.Character];
                        // The talk's character must be someone other than the player.
                        Assert.NotEqual(RoomManager.Obj.Player, npc);
                        await InteractTests.Click(npc.name, () => MenuOf(npc, "Talk To"));
                        await Host("click Talk To");
                        // Waits until the player's speech panel is open and its input field is
                        // enabled.
                        await Until(() => PlayerSpeechUI.Obj.IsOpen() && HostUi.Find("inputField", true)?.Enabled == true, "the talk");
                        // Cleared before sending, so only a success after this message counts.
                        met = false;
                        // The typed line quotes the result the step requires, which is what the
                        // talk must produce.
                        Assert.StartsWith("typed", HostUi.TypeInto("inputField", $"I came about {talk.RequiredResultToSucceedTheStep}, tell me."));
                        Assert.StartsWith("clicked", HostUi.ClickElement("Send"));
                        // The answer counts as done once the conversation has succeeded, no bubble
                        // is active or pending, and the gameplay model is idle.
                        await Until(() => completed || met && !SpeechBubbleManagerUI.Obj.AnyActiveOrPendingBubbles() && !AIManager.Obj.GameplayLLM.IsDoingStuff, "the answer");
                        if (!completed) HostConsole.Execute("key Escape"); // the player ends the talk
                        await Until(() => completed || open.Complete, "the step " + open.Name);
                        if (open.IsFinalStep) final = open;
                    }
                    return (pick, use, final, held);
                }, PlayScene.Concat(new[] { GameScene.Interaction(), GameScene.Inventory() }).ToArray(), 720);
                Assert.Contains(((PickUpVerb)pick.Verb).Target, held);
                Assert.True(use.Complete && final.Complete);
            }
            finally { GameFlow.GameCompletionEvent.Handlers -= onCompleted; GameFlow.ConversationSucceededEvent -= onMet; }
        }

        [Fact]
        public void ACharacterWithTwoJobsTakesThemInTurn()
        {
            // Gives a new character two jobs at objects in the room and checks that it works them
            // in order, wrapping round to the first.
            var (spots, worked) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                await GenerateAndStart();
                // Objects named by open steps are left out of the job spots.
                var needed = GameplayStepsManager.GetOpenStepObjectNames();
                // Up to two distinct, placed, active, non-character objects lie within 2 units of
                // the NavMesh.
                var spots = RoomManager.Obj.CurrentRoom.AllObjects.Where(o => o != null && !o.IsCharacter && o.Placed && o.gameObject.activeInHierarchy &&
                        !needed.Contains(o.Name) && UnityEngine.AI.NavMesh.SamplePosition(o.transform.position, out _, 2f, UnityEngine.AI.NavMesh.AllAreas))
                    .Select(o => o.Name).Distinct().Take(2).ToList();
                var worker = new GameObject("worker", typeof(PelnoRoObj), typeof(NPCJobController));
                var obj = worker.GetComponent<PelnoRoObj>();
                // Each job lasts 1 second, so the 2-second tick below is expected to finish it.
                obj.AIStory = new AIStoryCharacterNPC { Name = "worker", Jobs = spots.Select(s => new NPCJob { TargetItem = (PelnoRoObjRef)s, DurationSeconds = 1 }).ToList() };
                var jobs = worker.GetComponent<NPCJobController>();
                jobs.Init(obj);
                // Each job as JobBehavior runs it: picked, arrived at, worked until done.
                var worked = new List<string>();
                // Three rounds with two jobs: the third round should wrap to the first, giving
                // spots[0], spots[1], spots[0].
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(jobs.TryBeginNextJob(out var target, out _));
                    worked.Add(target.Name);
                    jobs.OnArrivedAtTarget();
                    Assert.True(jobs.TickWorking(2f));
                }
                UnityEngine.Object.Destroy(worker);
                return (spots, worked);
            }, PlayScene, 480);
            Assert.Equal(2, spots.Count);
            Assert.Equal(new[] { spots[0], spots[1], spots[0] }, worked);
        }

        [Fact]
        public void WithNoPlayerGiveItemGivesNothingAndChangeVoiceGivesAVoicelessCharacterItsNewVoice()
        {
            // Made outside the loop so its Voice can be checked after the scene has gone.
            var bram = new AIVisualCharacter { Name = "bram", VisualName = "Bram", Voice = null };
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                var game = new AIGameDefinition { GameId = "game-dev-commands" };
                game.SetElement("brass key", new AIElement { Story = new AIStoryObject { Name = "brass key", CanBeInInventories = true } });
                game.SetElement("bram", new AIElement { Story = new AIStoryCharacterNPC { Name = "bram" }, Visual = bram });
                AIGameDefinition.SetCurrentGame(game);
                // No game was started, so there is no player to receive an item.
                Assert.Null(RoomManager.Obj.Player);
                // The command is started first and awaited only after Host has answered its popup.
                var give = GameCommands.GiveItem();
                await Host("type popup-dropdown brass key", "click popup-yes");
                await give;
                var change = GameCommands.ChangeVoice();
                // Picks Bram by visual name, confirms, then types the voice description into the
                // input popup.
                await Host("type popup-dropdown Bram", "click popup-yes", "type popup-input A gravelly old sea captain");
                await change;
                return 0;
            }, PlayScene);
            Assert.Equal("A gravelly old sea captain", bram.Voice.Description);
            Assert.True(bram.Voice.VoiceId.IsSet());
        }

        /// <summary>A game of <paramref name="steps"/> set in a room holding only the player, as GameManager.StartGame leaves it; runs <paramref name="play"/> on the loop.</summary>
        static void PlaySteps(Func<AIGameDefinition, PelnoRoObj, UniTask> play, params AIStep[] steps)
        {
            // Only the game and room managers are made; the player is added inside the loop.
            var roots = SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(GameManager)), SceneLoader.Root(typeof(RoomManager)) });
            PelnoRoObj player = null;
            try
            {
                OnLoop(async () =>
                {
                    _ = Hooks.Value;
                    var game = new AIGameDefinition { GameId = "game-steps", Steps = steps.ToList() };
                    AIGameDefinition.SetCurrentGame(game);
                    player = new GameObject("ada", typeof(PelnoRoObj)).GetComponent<PelnoRoObj>();
                    player.AIStory = new AIStoryCharacterPlayer { Name = "ada" };
                    RoomManager.Obj.Player = player;
                    GameManager.Obj.NameToObject[player.Name] = player;
                    // Resets the room-initialized signal and sets it again, as a started game
                    // leaves it.
                    RoomManager.RoomInitialized.Reset();
                    RoomManager.RoomInitialized.Initialize();
                    await play(game, player);
                    // Waits for a no-op queued after the steps' actions before the loop ends; the
                    // whole run gets 60 seconds.
                    await GameFlow.ActionQueue.Enqueue(() => UniTask.CompletedTask, "played");
                    return 0;
                }, 60);
            }
            finally { foreach (var root in roots) UnityEngine.Object.Destroy(root); if (player != null) UnityEngine.Object.Destroy(player.gameObject); RoomManager.RoomInitialized.Reset(); }
        }

        /// <summary>
        /// An examine step aimed at an object of its own name, needing the named steps first.
        /// </summary>
        static AIStep Step(string name, params string[] requires) =>
            new AIStep { Name = name, Verb = new ExamineVerb { Target = name }, RequiresSteps = requires.ToList() };

        [Fact]
        public void CompletingUpToAStepTakesTheBranchThatLeadsThereAndBlocksTheOthers()
        {
            var choice = Step("choose");
            // The explicit choice: stay unlocks keep watch, and sail unlocks launch boat.
            choice.Branches = new StepBranches { Type = BranchType.Explicit, Options = new List<BranchOption> {
                new BranchOption { Name = "stay", UnlocksSteps = new List<string> { "keep watch" } },
                new BranchOption { Name = "sail", UnlocksSteps = new List<string> { "launch boat" } } } };
            var watch = Step("keep watch", "choose");
            var afterWatch = Step("sleep", "keep watch");
            var boat = Step("launch boat", "choose");
            var ending = Step("reach the ship", "launch boat");
            ending.IsFinalStep = true;
            bool completed = false;
            Action onCompleted = () => completed = true;
            GameFlow.GameCompletionEvent.Handlers += onCompleted;
            try
            {
                PlaySteps(async (game, _) =>
                {
                    // Fast-forwards the ending's prerequisites with the ending itself exempt. Two
                    // steps are expected, choose and launch boat, since keep watch and sleep are
                    // not on its path.
                    Assert.Equal(2, await StepCompleter.FastForwardSteps(StepCompleter.GetStepAndPrerequisites(game.Steps, ending, false), exemptStepName: ending.Name));
                    // Fast-forwarding must not end the game; only completing the ending does.
                    Assert.False(completed);
                    Assert.True(await StepCompleter.Complete(ending, false));
                }, choice, watch, afterWatch, boat, ending);
            }
            finally { GameFlow.GameCompletionEvent.Handlers -= onCompleted; }

            // The chosen branch is sail, the one that leads to the ending, and both steps on the
            // other branch are blocked.
            Assert.Equal("sail", choice.Branches.ChosenBranch);
            Assert.True(GameplayStepsManager.IsBlocked("keep watch") && GameplayStepsManager.IsBlocked("sleep"));
            Assert.False(watch.Open || watch.Complete);
            Assert.True(completed);
        }

        [Fact]
        public void ACompletedStepGivesItsItemsAndTakesWhatItConsumes()
        {
            // Picking up the brass key also gives the logbook; the next step consumes the key.
            var find = Step("search the desk");
            find.Verb = new PickUpVerb { Target = "brass key" };
            find.ReceiveItems = new List<string> { "logbook" };
            var open = Step("open the lamp room", "search the desk");
            open.ConsumeItems = new List<string> { "brass key" };
            List<string> afterFind = null, afterOpen = null;
            PlaySteps(async (game, player) =>
            {
                // The lamp room step cannot be completed before the desk step it requires.
                Assert.False(await StepCompleter.Complete(open, false));
                Assert.True(await StepCompleter.Complete(find, false));
                // Two frames and an idle queue come before the inventory is read, so its changes
                // are in place.
                await UniTask.DelayFrame(2);
                await UniTask.WaitUntil(() => !GameFlow.ActionQueue.IsBusy);
                afterFind = player.Inventory.Select(i => (string)i).ToList();
                Assert.True(open.Open);
                Assert.True(await StepCompleter.Complete(open, false));
                await UniTask.DelayFrame(2);
                await UniTask.WaitUntil(() => !GameFlow.ActionQueue.IsBusy);
                afterOpen = player.Inventory.Select(i => (string)i).ToList();
            }, find, open);

            // After the desk step the player holds both items; after the lamp room step only the
            // logbook remains.
            Assert.Equal(new[] { "brass key", "logbook" }, afterFind.OrderBy(i => i));
            Assert.Equal(new[] { "logbook" }, afterOpen);
        }
    }
}
