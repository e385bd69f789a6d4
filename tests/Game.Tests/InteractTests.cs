/*
 * Drives the interaction layer of a generated game through the host console and simulated input,
 * then checks the action menu, click-to-walk on walls, a copied NavMeshAgent and the menu's
 * options. Click is the shared helper, also used by PlayTests: it retries a console click until a
 * condition holds, and turns the camera while the named object cannot be seen. The two room tests
 * run inside FlowTests.FromTheStart on Scene. The menu test instead builds three managers by hand
 * and swaps UIInterface.DoShowInteractions to capture the options. Its finally block puts back the
 * swapped hook and the selected item and destroys every object it made.
 */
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
        /// <summary>
        /// PlayTests.PlayScene plus the interaction and inventory roots, so the action menu and the
        /// inventory bar exist in the scene.
        /// </summary>
        static readonly SceneRoot[] Scene = PlayTests.PlayScene.Concat(new[] { GameScene.Interaction(), GameScene.Inventory() }).ToArray();

        /// <summary>`click`s <paramref name="what"/> from the host console once the room takes clicks (nothing queued, said or asked), again
        /// every two seconds until <paramref name="done"/>. While the room object of that name is off screen or hidden behind others, the
        /// player turns the camera with the on-screen stick instead (a thing in the inventory is clicked in the bar).</summary>
        internal static async UniTask Click(string what, Func<bool> done)
        {
            // Real-time bound for the whole helper; the assert below fails with the target's name
            // once it passes.
            var until = DateTime.UtcNow.AddSeconds(240);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < until, $"click {what}");
                // The room object is matched by exact name, and objects in the player's inventory
                // are skipped. A held item therefore gives null here, the camera is never turned
                // for it, and the console click goes to the bar.
                var obj = HostPointer.Targets().Select(t => t.obj).FirstOrDefault(o => o != null && o.activeInHierarchy && o.name == what && !o.GetComponent<PelnoRoObj>().InPlayerInventory);
                // ScreenPoint gives null when the object is off screen or covered, so the camera
                // has to turn before a click can land on it.
                if (obj != null && Camera.main != null && HostPointer.ScreenPoint(obj, Camera.main) == null)
                {
                    // The stick is pushed right for half a second and released; continue re-checks
                    // done and the deadline before anything is clicked.
                    CameraJoystickUI.Value = Vector2.right;
                    await UniTask.Delay(500);
                    CameraJoystickUI.Value = Vector2.zero;
                    continue;
                }
                // The click is sent only while the flow is ready with nothing queued; otherwise
                // this pass just waits and tries again.
                if (GameFlow.Ready && !GameFlow.ActionQueue.HasPendingActions) HostConsole.Execute("click " + what);
                var wait = DateTime.UtcNow.AddSeconds(2);
                // Waits at most two seconds per try and ends early once done holds, so a menu that
                // opens in half a second is seen at once.
                await UniTask.WaitUntil(() => done() || DateTime.UtcNow > wait);
            }
        }

        [Fact]
        public void AnObjectClickedInTheRoomOpensItsActionMenuAndPickUpStartsThere()
        {
            // Takes the first visible object that is neither the player nor a character, makes it
            // able to enter inventories, and adds and opens a pick-up step for it. It then opens
            // its menu by a click and chooses Pick Up.
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                var game = await PlayTests.GenerateAndStart();
                var player = RoomManager.Obj.Player;
                var item = HostPointer.Targets().Select(t => t.obj.GetComponent<PelnoRoObj>())
                    .First(o => o != player && !o.IsCharacter && HostPointer.ScreenPoint(o.gameObject, Camera.main) != null);
                item.AIStory = new AIStoryObject { Name = item.Name, CanBeInInventories = true };
                var take = new AIStep { Name = "take", Verb = new PickUpVerb { Target = item.Name } };
                game.Steps.Add(take);
                GameplayStepsManager.SetStepOpen(take);
                (string action, GameObject obj) chosen = default;
                // Keeps the last action the controller reports, to compare with the expected pair
                // after the two clicks.
                InteractionController.Obj.OnActionSelected += (action, obj) => chosen = (action, obj);
                // The first click ends when the menu's Pick Up button is described. The second
                // clicks that button until the menu has closed.
                await Click(item.name, () => HostUi.Describe().Contains("Button #PickUp \"Pick Up\""));
                await Click("Pick Up", () => InteractionUI.Current == null);
                Assert.Equal(("PickUp", item.gameObject), chosen);
                return 0;
            }, Scene, 480);
        }

        [Fact]
        public void AClickOnAWallWalksThereThoughAnObjectLiesBehindIt()
        {
            // Moves a room object to just behind a visible wall spot, clicks that spot with the
            // simulated mouse, and expects the player to start walking rather than a menu to open.
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                await PlayTests.GenerateAndStart();
                var player = RoomManager.Obj.Player;
                var item = HostPointer.Targets().Select(t => t.obj.GetComponent<PelnoRoObj>())
                    .First(o => o != player && !o.IsCharacter && o.GetComponentInChildren<Collider>() != null);
                bool walked = false;
                UnityEngine.Object.FindFirstObjectByType<SceneInteractionUIController>().MoveStarted += () => walked = true;
                var until = DateTime.UtcNow.AddSeconds(240);
                // Loops until a walk starts or a menu opens; a menu opening leaves the loop and
                // then fails the Null assert.
                while (!walked && InteractionUI.Current == null)
                {
                    Assert.True(DateTime.UtcNow < until, "click on a wall");
                    // A spot of a wall that the click's ray meets first (faded-out walls and door clearances left out, as the game leaves them),
                    // with the object set just behind the wall on that ray.
                    var cam = Camera.main;
                    (Vector3 screen, Ray ray, RaycastHit hit)? spot = null;
                    // Each wall is tried at five points along its collider's extents. For f = .5
                    // the point is the center plus half the x and z extents and a quarter of the y
                    // extent.
                    foreach (var wall in RoomManager.Obj.CurrentRoom.GetAllWallObjects())
                        foreach (var f in new[] { 0f, .5f, -.5f, .8f, -.8f })
                        {
                            var b = wall.GetComponent<Collider>().bounds;
                            var p = cam.WorldToScreenPoint(b.center + Vector3.Scale(b.extents, new Vector3(f, f / 2, f)));
                            // Skips once a spot is found, and skips points behind the camera (z <=
                            // 0) or outside the screen.
                            if (spot != null || p.z <= 0 || p.x < 0 || p.y < 0 || p.x > Screen.width || p.y > Screen.height) continue;
                            var ray = cam.ScreenPointToRay(p);
                            // Of all hits on the click ray, faded-out objects and door clearances
                            // are dropped and the nearest remaining hit is kept.
                            var first = Physics.RaycastAll(ray, 1000f, Utils.LayerUtils.DefaultQueryLayers, QueryTriggerInteraction.Collide)
                                .Where(h => !(h.collider.gameObject.GetComponentInParentOrChildren<ObjectFade>()?.IsFadedOut ?? false) && !h.collider.CompareTag("DoorClearance"))
                                .OrderBy(h => h.distance).FirstOrDefault();
                            // The spot counts only when that nearest hit is the wall itself.
                            if (first.collider != null && first.collider.gameObject == wall) spot = (p, ray, first);
                        }
                    if (spot == null)
                    {
                        CameraJoystickUI.Value = Vector2.right;
                        await UniTask.Delay(500);
                        CameraJoystickUI.Value = Vector2.zero;
                        continue;
                    }
                    // Union of all the object's collider bounds, so the whole object is placed and
                    // not just one part.
                    var bounds = item.GetComponentsInChildren<Collider>().Select(c => c.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
                    // Goes past the hit point along the ray by the wall's thickness, the bounds'
                    // half-diagonal and 0.1. With thickness 0.2 and a half-diagonal of 0.5 that is
                    // 0.8 units, putting the whole object beyond the wall.
                    var behind = spot.Value.hit.point + spot.Value.ray.direction * (RoomManager.Obj.CurrentRoom.WallThickness + bounds.extents.magnitude + 0.1f);
                    // Shifts the object so that its bounds center lands on that point.
                    item.transform.position += behind - bounds.center;
                    // Checks that the unfiltered ray still reaches the object, so a click there
                    // really has the object behind the wall.
                    Assert.Contains(Physics.RaycastAll(spot.Value.ray, cam.farClipPlane), h => h.collider.GetComponentInParent<PelnoRoObj>() == item);
                    if (GameFlow.Ready && !GameFlow.ActionQueue.HasPendingActions)
                    {
                        // Simulated mouse press at the chosen screen point, sent only while the
                        // flow takes input.
                        Input.mousePosition = spot.Value.screen;
                        Input.PressKey(KeyCode.Mouse0);
                    }
                    var wait = DateTime.UtcNow.AddSeconds(2);
                    await UniTask.WaitUntil(() => walked || InteractionUI.Current != null || DateTime.UtcNow > wait);
                }
                // After the loop, a walk must have started and no menu may be open.
                Assert.Null(InteractionUI.Current);
                Assert.True(walked);
                return 0;
            }, Scene, 480);
        }

        [Fact]
        public void ANavMeshAgentCopiedOntoAnActiveObjectStaysDisabled()
        {
            // Copies a NavMeshAgent onto an active object. The target's activeSelf is asserted so
            // the disabled agent is checked on an object that is really active.
            var source = new GameObject("source", typeof(UnityEngine.AI.NavMeshAgent));
            var target = new GameObject("target");
            try
            {
                PrefabUtils.CopyComponent(source, target, typeof(UnityEngine.AI.NavMeshAgent));
                var agent = target.GetComponent<UnityEngine.AI.NavMeshAgent>();
                Assert.True(target.activeSelf);
                Assert.NotNull(agent);
                Assert.False(agent.enabled);
            }
            finally { UnityEngine.Object.Destroy(source); UnityEngine.Object.Destroy(target); }
        }

        [Fact]
        public void TheActionMenuOffersWhatTheObjectAndTheSelectedItemAllow()
        {
            // Only the game, room and interaction managers are made; no game is generated, and
            // every object is set up by hand.
            var roots = SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(GameManager)), SceneLoader.Root(typeof(RoomManager)), SceneLoader.Root(typeof(InteractionController)) });
            // Kept so that finally can put the real menu display back.
            var previous = UIInterface.DoShowInteractions;
            List<string> shown = null;
            var made = new List<PelnoRoObj>(); // destroyed after, so no later test's room finds these by name
            // Records each option's Debug text, with " (gray)" added for grayed ones, and returns
            // a placeholder menu object.
            UIInterface.DoShowInteractions = (options, _, _, _) => { shown = options.Select(o => o.Debug + (o.Gray ? " (gray)" : "")).ToList(); return new GameObject("menu"); };
            try
            {
                var game = new AIGameDefinition { GameId = "game-menu" };
                // Only "key" is listed as story-relevant. The vase is not, and its menu is
                // expected to hold just the gray decoration entry.
                game.StoryRelevantObjects.Add("key");
                AIGameDefinition.SetCurrentGame(game);
                // Makes a named object with a story and a visual name, registers it under its
                // name, and records it for destruction.
                PelnoRoObj Obj(AIStoryElementBase story, string visualName = null)
                {
                    var o = new GameObject(story.Name, typeof(PelnoRoObj)).GetComponent<PelnoRoObj>();
                    made.Add(o);
                    o.AIStory = story;
                    o.AIVisual = new AIVisualObject { Name = story.Name, VisualName = visualName };
                    GameManager.Obj.NameToObject[story.Name] = o;
                    return o;
                }
                RoomManager.Obj.Player = Obj(new AIStoryCharacterPlayer { Name = "ada" });
                var key = Obj(new AIStoryObject { Name = "key", CanBeInInventories = true }, "brass key");
                var vase = Obj(new AIStoryObject { Name = "vase" });
                var bram = Obj(new AIStoryCharacterNPC { Name = "bram" });
                // Opens the object's menu, closes the dialog again, and returns the list the hook
                // last captured.
                List<string> Menu(PelnoRoObj o) { InteractionController.Obj.InteractWith(o.gameObject); InteractionController.Obj.DestroyDialog(); return shown; }

                Assert.Equal(new[] { "Pick Up", "Examine" }, Menu(key));
                Assert.Equal(new[] { "Examine Decoration (gray)" }, Menu(vase));
                Assert.Equal(new[] { "Talk To", "Examine" }, Menu(bram));
                // Once the key is held, its Pick Up entry turns into Use On....
                key.InPlayerInventory = true;
                Assert.Equal(new[] { "Use On...", "Examine" }, Menu(key));
                // With the key selected, characters get a Give entry and objects and the player
                // get a Use entry, both labelled with the visual name "brass key".
                GameState.SelectedItem = "key";
                Assert.Equal(new[] { "Give 'brass key'", "Talk To", "Examine" }, Menu(bram));
                Assert.Equal(new[] { "Use 'brass key'", "Examine Decoration (gray)" }, Menu(vase));
                Assert.Equal(new[] { "Use 'brass key'", "Examine" }, Menu(RoomManager.Obj.Player));
                // A dead character with nothing selected offers only Examine.
                bram.IsDead = true;
                GameState.SelectedItem = null;
                Assert.Equal(new[] { "Examine" }, Menu(bram));
            }
            finally
            {
                UIInterface.DoShowInteractions = previous;
                GameState.SelectedItem = null;
                // The managers and every object made here are destroyed, so a later test's room
                // does not find them by name.
                foreach (var root in roots.Concat(made.Select(o => o.gameObject))) UnityEngine.Object.Destroy(root);
            }
        }
    }
}
