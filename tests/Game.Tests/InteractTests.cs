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

        /// <summary>How far the game lets the player act on <paramref name="o"/> without walking: its bounding radius and 3 m
        /// (SceneInteractionUIController.DoAction cancels an action beyond that).</summary>
        static float Reach(PelnoRoObj o) => BoundsUtils.GetBoundingRadius(o.gameObject) + 3f;

        static float Distance(PelnoRoObj o) => VectorUtils.FlatDistance(o.transform.position, RoomManager.Obj.Player.transform.position);

        /// <summary>True when the mouse can point at <paramref name="o"/>: a spot of it is on screen with no other room object in front.</summary>
        static bool InView(PelnoRoObj o) => HostPointer.ScreenPoint(o.gameObject, Camera.main) != null;

        /// <summary>`click`s <paramref name="o"/> from the host console, again each second while no action menu opens (a click lands only
        /// when the game takes clicks and the object is in view), checks that the menu is <paramref name="o"/>'s (titled with its name)
        /// and clicks <paramref name="action"/> on it; gives the object the game then acts on.</summary>
        static async UniTask<GameObject> Act(PelnoRoObj o, string action)
        {
            float next = 0;
            await UniTask.WaitUntil(() =>
            {
                if (InteractionUI.Current == null && Time.realtimeSinceStartup >= next)
                {
                    HostConsole.Execute("click " + o.name);
                    next = Time.realtimeSinceStartup + 1;
                }
                return InteractionUI.Current != null;
            }).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime);
            Assert.Equal(o.AIVisual?.VisualName ?? "", InteractionUI.Current.TitleText.text);
            GameObject chosen = null;
            void Chosen(string _, GameObject obj) => chosen = obj;
            InteractionController.Obj.OnActionSelected += Chosen;
            try { Assert.StartsWith("clicked", HostUi.ClickElement(action)); }
            finally { InteractionController.Obj.OnActionSelected -= Chosen; }
            return chosen;
        }

        [Fact]
        public void OutOfReachThePlayerWalksToWhatPickUpAndTalkToNameAndTheActionRunsThere()
        {
            var actedFrom = new Dictionary<GameObject, float>(); // the player's distance to each object as the game first makes it the interaction target
            void Acting(GameObject target, InteractionCameraState _) { if (target != null && !actedFrom.ContainsKey(target)) actedFrom[target] = Distance(target.GetComponentInParent<PelnoRoObj>()); }
            GameState.InteractTargetChanged += Acting;
            try
            {
                var (thing, took, npc, talked, speaking) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    var game = await PlayTests.GenerateAndStart();
                    await TalkTests.OpeningOver();
                    var room = HostPointer.Targets().Select(t => t.obj.GetComponent<PelnoRoObj>()).Where(o => o != RoomManager.Obj.Player && o.Placed).ToList();
                    var npcs = room.Where(o => o.IsCharacter && !o.IsDead).ToList();
                    // a thing (it stays put) that a story may take, in view and out of reach, and the character farthest from it:
                    // once the player has walked to the thing, that character is out of reach
                    var (thing, npc) = (from o in room.Where(o => !o.IsCharacter && o.AIVisualObject?.ObjectType.CanBePartOfStory() == true && InView(o) && Distance(o) > Reach(o))
                                        from c in npcs orderby VectorUtils.FlatDistance(c.transform.position, o.transform.position) descending select (o, c)).First();
                    var name = thing.AIVisual?.Name ?? thing.Name; // the name the game takes it by
                    thing.AIStory = new AIStoryObject { Name = thing.Name, CanBeInInventories = true };
                    var step = new AIStep { Name = "take", Verb = new PickUpVerb { Target = name }, RequiresSteps = new List<string>() };
                    game.Steps.Add(step);
                    GameplayStepsManager.SetStepOpen(step);
                    actedFrom.Clear();
                    var took = await Act(thing, "Pick Up");
                    await UniTask.WaitUntil(() => RoomManager.Obj.Player.Inventory?.Contains(name) == true).Timeout(TimeSpan.FromSeconds(180), DelayType.Realtime);
                    await TalkTests.OpeningOver();

                    Assert.True(Distance(npc) > Reach(npc), $"{npc.name} is {Distance(npc)} m away");
                    actedFrom.Remove(npc.gameObject);
                    var talked = await Act(npc, "Talk To");
                    await UniTask.WaitUntil(() => PlayerSpeechUI.Obj.IsOpen()).Timeout(TimeSpan.FromSeconds(180), DelayType.Realtime);
                    return ((thing.gameObject, Reach(thing)), took, (npc.gameObject, Reach(npc)), talked, GameState.InteractTarget);
                }, Scene, 480);

                Assert.Equal(thing.Item1, took);
                Assert.True(actedFrom.TryGetValue(took, out var from) && from <= thing.Item2, $"picked up {took.name} from {from} m");
                Assert.Equal(npc.Item1, talked);
                Assert.Equal(talked, speaking);
                Assert.True(actedFrom.TryGetValue(talked, out from) && from <= npc.Item2, $"talked to {talked.name} from {from} m");
            }
            finally { GameState.InteractTargetChanged -= Acting; }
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
