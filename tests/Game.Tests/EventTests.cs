using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using GameEvents.Internal;
using LanriNia;
using UnityEngine;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class EventTests
    {
        static AIGameEvent Event(AIGameEventType type, AIEventTiming timing, string target = null) =>
            new AIGameEvent { EventType = type, Timing = timing, Target = target };

        static ScriptedDialogLine Line(string speaker, string line) => new ScriptedDialogLine { Speaker = speaker, Line = line };

        [Fact]
        public void AStepsEventsRunWhenItCompletesAndWhenTheStepItOpensBecomesAvailable()
        {
            var seen = new List<string>();
            void See(string what) { if (!seen.Contains(what)) seen.Add(what); }
            float floodTop = float.MinValue;
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                PelnoRo.CoreServices.UI = null;
                _ = PlayTests.Hooks.Value;
                var (game, _, room) = await GenerateGameAndRoom();
                var people = room.Characters.GetComponentsInChildren<PelnoRoObj>(true);
                var player = people.Single(x => x.AIStory is AIStoryCharacterPlayer);
                var npcs = people.Where(x => x.AIStory is AIStoryCharacterNPC && x.Placed).ToList();
                var leaving = npcs[0];
                var first = game.Steps.First(s => !(s.RequiresSteps?.Count > 0) && s.Branches == null && !s.IsFinalStep);
                var next = game.Steps.First(s => s != first && !(s.RequiresSteps?.Count > 0) && s.Branches == null && !s.IsFinalStep);
                next.RequiresSteps = new List<string> { first.Name };
                var done = AIEventTiming.OnStepCompleted;
                first.Events = new List<AIGameEvent>
                {
                    new AIGameEvent { EventType = AIGameEventType.Narration, Timing = done, NarrationText = "The lamp gutters in the storm." },
                    new AIGameEvent { EventType = AIGameEventType.ApplyRoomEffect, Timing = done, RoomEffectType = RoomEffectType.PowerBlackout },
                    new AIGameEvent { EventType = AIGameEventType.ApplyRoomEffect, Timing = done, RoomEffectType = RoomEffectType.Flood },
                    Event(AIGameEventType.CharacterExit, done, leaving.Name),
                        new AIGameEvent { EventType = AIGameEventType.Cutscene, Timing = done, Description = "The lamp blazes over the rocks." },
                };
                var available = AIEventTiming.OnStepAvailable;
                next.Events = new List<AIGameEvent>
                {
                    new AIGameEvent { EventType = AIGameEventType.CharacterEntrance, Timing = available, Target = leaving.Name },
                    new AIGameEvent { EventType = AIGameEventType.ScriptedConversation, Timing = available, Target = leaving.Name, SecondaryTarget = player.Name,
                        DialogLines = new List<ScriptedDialogLine> { Line(leaving.Name, "The ship is close."), Line(player.Name, "Then we light it now.") } },
                    new AIGameEvent { EventType = AIGameEventType.Soliloquy, Timing = available, Target = player.Name, SoliloquyLine = "It burns at last." },
                    new AIGameEvent { EventType = AIGameEventType.RemoveRoomEffect, Timing = available, RoomEffectType = RoomEffectType.PowerBlackout },
                    new AIGameEvent { EventType = AIGameEventType.RemoveRoomEffect, Timing = available, RoomEffectType = RoomEffectType.Flood },
                };
                GameFlow.ChangeMode(GameModeType.LOADED);
                await GameManager.Obj.StartGame(room, game);
                GameManager.Obj.GameFadedIn(room, game);
                await UniTask.WaitUntil(() => GameManager.OpeningComplete.Initialized && !GameFlow.ActionQueue.IsBusy).Timeout(TimeSpan.FromSeconds(180));
                var ambient = RenderSettings.ambientLight;

                Assert.True(await StepCompleter.Complete(first, false));
                await UniTask.DelayFrame(2);
                var until = Time.realtimeSinceStartup + 120;
                while (GameFlow.ActionQueue.IsBusy && Time.realtimeSinceStartup < until)
                {
                    var ui = HostUi.Describe();
                    foreach (var text in new[] { "gutters", "blazes", "ship is close", "light it now", "burns at last" }) if (ui.Contains(text)) See(text);
                    if (RenderSettings.ambientLight != ambient) See("dark");
                    if (room.GetComponentsInChildren<RoomEffectProperties>().FirstOrDefault() is { } flood) floodTop = Math.Max(floodTop, flood.transform.position.y);
                    if (!leaving.gameObject.activeSelf && !leaving.Placed) See("left");
                    if (CutsceneManager.IsPlaying) See("cutscene");
                    await UniTask.Yield();
                }
                Assert.False(GameFlow.ActionQueue.IsBusy);
                await UniTask.DelayFrame(2);
                Assert.True(next.Open);
                Assert.True(leaving.gameObject.activeSelf && leaving.Placed);
                Assert.Equal(ambient, RenderSettings.ambientLight);
                Assert.Empty(room.GetComponentsInChildren<RoomEffectProperties>());
                Assert.False(CutsceneManager.IsPlaying);
                return 0;
            }, PlayTests.PlayScene, 400);

            Assert.Equal(new[] { "gutters", "dark", "left", "cutscene", "blazes", "ship is close", "light it now", "burns at last" }, seen);
            Assert.True(floodTop > 0.2f, $"flood top {floodTop}");
        }
    }
}
