using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using Gameplay.GameFramework;
using LanriNia;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class InteractTests
    {
        static readonly SceneRoot[] Scene = PlayTests.PlayScene.Concat(new[] { GameScene.Interaction(), GameScene.Inventory() }).ToArray();

        /// <summary>Clicks <paramref name="what"/> from the host console, again each second (as a player does) until <paramref name="done"/>.</summary>
        static async UniTask Click(string what, Func<bool> done)
        {
            for (int i = 0; i < 120 && !done(); i++)
            {
                HostConsole.Execute("click " + what);
                await UniTask.Delay(1000);
            }
            Assert.True(done(), $"click {what}");
        }

        /// <summary>Generates and starts a game, waits out its opening, and runs <paramref name="act"/> from the host console on the room object
        /// (a character when <paramref name="character"/>, else a thing a story may take) the camera shows farthest from the player; gives its result and the player's distance
        /// to that object before and after.</summary>
        static (T result, float before, float after) FarOne<T>(bool character, Func<AIGameDefinition, PelnoRoObj, UniTask<T>> act) =>
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                var game = await PlayTests.GenerateAndStart();
                await TalkTests.OpeningOver();
                var player = RoomManager.Obj.Player;
                var far = HostPointer.Targets().Select(t => t.obj.GetComponent<PelnoRoObj>())
                    .Where(o => o != player && o.IsCharacter == character && (character || o.AIVisualObject?.ObjectType.CanBePartOfStory() == true)
                        && HostPointer.ScreenPoint(o.gameObject, Camera.main) != null)
                    .OrderBy(o => -VectorUtils.FlatDistance(o.transform.position, player.transform.position)).First();
                float Distance() => VectorUtils.FlatDistance(far.transform.position, player.transform.position);
                var before = Distance();
                var result = await act(game, far);
                return (result, before, Distance());
            }, Scene, 480);

        static AIStep OpenStep(AIGameDefinition game, AIVerb verb)
        {
            var step = new AIStep { Name = "step " + game.Steps.Count, Verb = verb, RequiresSteps = new List<string>() };
            game.Steps.Add(step);
            GameplayStepsManager.SetStepOpen(step);
            return step;
        }

        [Fact]
        public void AnOutOfReachObjectClickedInTheRoomOpensItsActionMenuAndPickUpWalksThereAndTakesIt()
        {
            (string action, GameObject obj) chosen = default;
            var (item, before, after) = FarOne(false, async (game, item) =>
            {
                var name = item.AIVisual?.Name ?? item.Name; // the name the game takes it by
                item.AIStory = new AIStoryObject { Name = item.Name, CanBeInInventories = true };
                OpenStep(game, new PickUpVerb { Target = name });
                InteractionController.Obj.OnActionSelected += (action, obj) => chosen = (action, obj);
                await Click(item.name, () => HostUi.Describe().Contains("Button #PickUp \"Pick Up\""));
                await Click("Pick Up", () => InteractionUI.Current == null);
                await UniTask.WaitUntil(() => RoomManager.Obj.Player.Inventory?.Contains(name) == true).Timeout(TimeSpan.FromSeconds(300));
                return item;
            });
            Assert.Equal(("PickUp", item.gameObject), chosen);
            Assert.True(after < before, $"{before} -> {after}");
        }

        [Fact]
        public void TalkingToAnOutOfReachCharacterWalksThereAndStartsTheTalk()
        {
            var (talking, before, after) = FarOne(true, async (_, npc) =>
            {
                await Click(npc.name, () => HostUi.Describe().Contains("Button #Talk \"Talk To\""));
                await Click("Talk", () => InteractionUI.Current == null);
                await UniTask.WaitUntil(() => PlayerSpeechUI.Obj.IsOpen()).Timeout(TimeSpan.FromSeconds(300));
                return GameState.InteractTargetObj == npc;
            });
            Assert.True(talking);
            Assert.True(after < before, $"{before} -> {after}");
        }

        [Fact]
        public void TheActionMenuOffersWhatTheObjectAndTheSelectedItemAllow()
        {
            var roots = SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(GameManager)), SceneLoader.Root(typeof(RoomManager)), SceneLoader.Root(typeof(InteractionController)) });
            var previous = UIInterface.DoShowInteractions;
            List<string> shown = null;
            UIInterface.DoShowInteractions = (options, _, _, _) => { shown = options.Select(o => o.Debug + (o.Gray ? " (gray)" : "")).ToList(); return new GameObject("menu"); };
            try
            {
                var game = new AIGameDefinition { GameId = "game-menu" };
                game.StoryRelevantObjects.Add("key");
                AIGameDefinition.SetCurrentGame(game);
                PelnoRoObj Obj(AIStoryElementBase story, string visualName = null)
                {
                    var o = new GameObject(story.Name, typeof(PelnoRoObj)).GetComponent<PelnoRoObj>();
                    o.AIStory = story;
                    o.AIVisual = new AIVisualObject { Name = story.Name, VisualName = visualName };
                    GameManager.Obj.NameToObject[story.Name] = o;
                    return o;
                }
                RoomManager.Obj.Player = Obj(new AIStoryCharacterPlayer { Name = "ada" });
                var key = Obj(new AIStoryObject { Name = "key", CanBeInInventories = true }, "brass key");
                var vase = Obj(new AIStoryObject { Name = "vase" });
                var bram = Obj(new AIStoryCharacterNPC { Name = "bram" });
                List<string> Menu(PelnoRoObj o) { InteractionController.Obj.InteractWith(o.gameObject); InteractionController.Obj.DestroyDialog(); return shown; }

                Assert.Equal(new[] { "Pick Up", "Examine" }, Menu(key));
                Assert.Equal(new[] { "Examine Decoration (gray)" }, Menu(vase));
                Assert.Equal(new[] { "Talk To", "Examine" }, Menu(bram));
                key.InPlayerInventory = true;
                Assert.Equal(new[] { "Use On...", "Examine" }, Menu(key));
                GameState.SelectedItem = "key";
                Assert.Equal(new[] { "Give 'brass key'", "Talk To", "Examine" }, Menu(bram));
                Assert.Equal(new[] { "Use 'brass key'", "Examine Decoration (gray)" }, Menu(vase));
                Assert.Equal(new[] { "Use 'brass key'", "Examine" }, Menu(RoomManager.Obj.Player));
                bram.IsDead = true;
                GameState.SelectedItem = null;
                Assert.Equal(new[] { "Examine" }, Menu(bram));
            }
            finally
            {
                UIInterface.DoShowInteractions = previous;
                GameState.SelectedItem = null;
                foreach (var root in roots) UnityEngine.Object.Destroy(root);
            }
        }
    }
}
