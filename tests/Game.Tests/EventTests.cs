/*
 * Generates a game in the play scene and checks that the events attached to its steps run when the
 * game reaches them. Play picks two steps that start open and makes the second require the first.
 * It lets the test attach events, starts the game and waits for the opening to finish. It then
 * completes the first step, either normally or fast-forwarded, and calls a watch callback every
 * frame until the action queue is idle. The first test records the order in which effects first
 * become visible and checks that the second step's events undo them. The fast-forward test checks
 * that nothing is spoken or shown but the room still ends as it would after play. A third test
 * checks that opening cutscenes set on the intro get cutscene data from pre-rendering.
 */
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
        /// <summary>The generated game's room and people, and two of its first steps: completing <see cref="First"/> opens <see cref="Next"/>;
        /// <see cref="Door"/> is the room's way out (its first portal, as an exit takes it, else the object farthest from the first character made one:
        /// copies of an object share its visual, so the exit takes the first of them).</summary>
        record Cast(UnityRoom Room, PelnoRoObj Player, List<PelnoRoObj> Npcs, AIStep First, AIStep Next, PelnoRoObj Door);

        /// <summary>Generates the lighthouse game and its room, lets <paramref name="arrange"/> give two steps their events as the generator
        /// leaves them, starts the game as ShowRoom does and, once the opening's events have run, completes the first step as the player
        /// would (under fast-forward as the dev menu's Complete Up To Step does when <paramref name="fastForward"/>), calling
        /// <paramref name="watch"/> every frame until the queued events are done.</summary>
        static void Play(Action<Cast> arrange, Action<Cast> watch, Action<Cast> after, bool fastForward = false) =>
            FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                PelnoRo.CoreServices.UI = null;
                // Hooks.Value is read and thrown away, so only the side effect of evaluating it
                // before generation matters here.
                _ = PlayTests.Hooks.Value;
                var (game, _, room) = await GenerateGameAndRoom();
                var people = room.Characters.GetComponentsInChildren<PelnoRoObj>(true);
                // A null RequiresSteps counts as none, because null?.Count > 0 is false. open[0]
                // and open[1] are used below, so the generated game needs at least two such steps
                // or the indexing throws.
                var open = game.Steps.Where(s => !(s.RequiresSteps?.Count > 0) && s.Branches == null && !s.IsFinalStep).ToList();
                var npcs = people.Where(x => x.AIStory is AIStoryCharacterNPC && x.Placed).ToList();
                // Ordering by the negative flat distance puts the farthest object first. The
                // fallback needs npcs[0], so the game must place at least one NPC.
                var door = room.AllObjects.FirstOrDefault(x => x.AIVisualObject?.ObjectType == ObjectType.Portal && x.Placed) ?? room.AllObjects
                    .Where(x => !x.IsCharacter && x.Placed && x.gameObject.activeInHierarchy && x.AIVisualObject != null)
                    .OrderBy(x => -VectorUtils.FlatDistance(x.transform.position, npcs[0].transform.position)).First();
                // The chosen object's visual is made a portal even when an existing portal was
                // already found; in that case the assignment changes nothing.
                door.AIVisualObject.ObjectType = ObjectType.Portal;
                door = room.AllObjects.First(x => x.AIVisualObject?.ObjectType == ObjectType.Portal && x.Placed);
                var cast = new Cast(room, people.Single(x => x.AIStory is AIStoryCharacterPlayer), npcs, open[0], open[1], door);
                // This replaces Next's prerequisites, which the filter above left empty, so
                // completing First is the only thing that opens Next.
                cast.Next.RequiresSteps = new List<string> { cast.First.Name };
                // The events are attached before StartGame so they are already on the steps when
                // the game is set up from the definition.
                arrange(cast);
                GameFlow.ChangeMode(GameModeType.LOADED);
                await GameManager.Obj.StartGame(room, game);
                GameManager.Obj.GameFadedIn(room, game);
                // Waiting for the opening and for an idle queue keeps the opening's own events out
                // of what watch records. If that takes more than 180 real seconds, the test fails
                // with a timeout.
                await UniTask.WaitUntil(() => GameManager.OpeningComplete.Initialized && !GameFlow.ActionQueue.IsBusy).Timeout(TimeSpan.FromSeconds(180), DelayType.Realtime);
                // Complete's bool is mapped to 1 or 0, so both branches give an int and the single
                // Assert.Equal(1, ...) below checks either path.
                var completing = fastForward ? StepCompleter.FastForwardSteps(new[] { cast.First }) : StepCompleter.Complete(cast.First, false).ContinueWith(ok => ok ? 1 : 0);
                // The two frames let the completion start queuing work before the loop reads
                // IsBusy, which would otherwise still be false.
                await UniTask.DelayFrame(2);
                var until = Time.realtimeSinceStartup + 120;
                // The loop runs while either the queue or the completion is unfinished. It is
                // capped at 120 real seconds, so a stuck queue reaches the assertions instead of
                // hanging the test.
                while ((GameFlow.ActionQueue.IsBusy || completing.Status == UniTaskStatus.Pending) && Time.realtimeSinceStartup < until)
                {
                    watch(cast);
                    await UniTask.Yield();
                }
                Assert.Equal(1, await completing);
                Assert.False(GameFlow.ActionQueue.IsBusy);
                // Two more frames pass before Open is read, so any state set after the queue
                // drains is in place.
                await UniTask.DelayFrame(2);
                Assert.True(cast.Next.Open);
                after(cast);
                return 0;
            }, PlayTests.PlayScene, 400);

        static ScriptedDialogLine Line(string speaker, string line) => new ScriptedDialogLine { Speaker = speaker, Line = line };

        /// <summary>The first step's completion events and the next step's opening events of the test games.</summary>
        static void StoryEvents(Cast c)
        {
            // The first NPC is the one that leaves on completion and comes back when Next opens.
            var (done, available, leaving) = (AIEventTiming.OnStepCompleted, AIEventTiming.OnStepAvailable, c.Npcs[0].Name);
            // The filter matches the one the first test uses for things, and Skip(3) leaves those
            // three out. The interaction target is therefore never the burning, smoking or
            // destroyed object, and it is the one of the rest farthest from the door.
            var far = c.Room.AllObjects.Where(x => !x.IsCharacter && x.Placed && x.gameObject.activeInHierarchy && x != c.Door).Skip(3)
                .OrderBy(x => -VectorUtils.FlatDistance(x.transform.position, c.Door.transform.position)).First();
            // Completion events in list order. The first test expects their visible signs in the
            // same order: gutters, dark, left, cutscene, blazes.
            c.First.Events = new List<AIGameEvent>
            {
                new AIGameEvent { EventType = AIGameEventType.Narration, Timing = done, NarrationText = "The lamp gutters in the storm." },
                new AIGameEvent { EventType = AIGameEventType.ApplyRoomEffect, Timing = done, RoomEffectType = RoomEffectType.PowerBlackout },
                new AIGameEvent { EventType = AIGameEventType.ApplyRoomEffect, Timing = done, RoomEffectType = RoomEffectType.Flood },
                new AIGameEvent { EventType = AIGameEventType.CharacterExit, Timing = done, Target = leaving },
                new AIGameEvent { EventType = AIGameEventType.Cutscene, Timing = done, Description = "The lamp blazes over the rocks." },
            };
            // Opening events for Next: the leaver comes back, speaks with the player, the player
            // muses, the leaver uses the far object, and the flood is removed.
            c.Next.Events = new List<AIGameEvent>
            {
                new AIGameEvent { EventType = AIGameEventType.CharacterEntrance, Timing = available, Target = leaving },
                new AIGameEvent { EventType = AIGameEventType.ScriptedConversation, Timing = available, Target = leaving, SecondaryTarget = c.Player.Name,
                    DialogLines = new List<ScriptedDialogLine> { Line(leaving, "The ship is close."), Line(c.Player.Name, "Then we light it now.") } },
                new AIGameEvent { EventType = AIGameEventType.Soliloquy, Timing = available, Target = c.Player.Name, SoliloquyLine = "It burns at last." },
                new AIGameEvent { EventType = AIGameEventType.ObjectInteraction, Timing = available, Target = leaving, TargetObject = far.Name, InteractLine = "Now the shutters." },
                new AIGameEvent { EventType = AIGameEventType.RemoveRoomEffect, Timing = available, RoomEffectType = RoomEffectType.Flood },
            };
        }

        /// <summary>
        /// Text fragments looked for in the host UI; each one occurs in exactly one event's text
        /// above.
        /// </summary>
        static readonly string[] Spoken = { "gutters", "blazes", "ship is close", "light it now", "burns at last", "the shutters" };

        [Fact]
        public void AStepsEventsRunWhenItCompletesAndWhenTheStepItOpensBecomesAvailable()
        {
            var seen = new List<string>();
            // Only the first sighting of each sign is kept, so seen holds the order in which signs
            // first appeared.
            void See(string what) { if (!seen.Contains(what)) seen.Add(what); }
            float floodTop = float.MinValue;
            List<PelnoRoObj> things = null;
            string destroyed = null;
            // Captured before play, so that a blackout shows as any change from this value and its
            // removal as a return to it.
            var ambient = RenderSettings.ambientLight;
            // walkEnd follows each MovementStarting destination; exit freezes it on the first
            // frame the leaver is inactive, which gives where it last walked before vanishing.
            Vector3? walkEnd = null;
            Vector3? exit = null;
            Play(c =>
            {
                StoryEvents(c);
                c.Npcs[0].GetComponent<MoveController>().MovementStarting += to => walkEnd = to;
                // The same filter and order as far in StoryEvents, so these are exactly the three
                // objects it skips.
                things = c.Room.AllObjects.Where(x => !x.IsCharacter && x.Placed && x.gameObject.activeInHierarchy && x != c.Door).Take(3).ToList();
                // The name is saved because the destroyed object compares equal to null in Unity
                // afterwards and can no longer be read.
                destroyed = things[2].Name;
                // These are appended after StoryEvents' five completion events, so fire and smoke
                // are expected after "blazes". The fire lasts 1 second; the smoke stays until
                // Next's RemoveEffect.
                c.First.Events.AddRange(new[]
                {
                    new AIGameEvent { EventType = AIGameEventType.ApplyEffect, Timing = AIEventTiming.OnStepCompleted, Target = things[0].Name, EffectType = VisualEffectType.Fire, EffectDurationSeconds = 1 },
                    new AIGameEvent { EventType = AIGameEventType.ApplyEffect, Timing = AIEventTiming.OnStepCompleted, Target = things[1].Name, EffectType = VisualEffectType.Smoke },
                    new AIGameEvent { EventType = AIGameEventType.DestroyObject, Timing = AIEventTiming.OnStepCompleted, Target = things[2].Name, EffectType = VisualEffectType.Explosion },
                    new AIGameEvent { EventType = AIGameEventType.CharacterDeath, Timing = AIEventTiming.OnStepCompleted, Target = c.Npcs[1].Name, Description = "collapses" },
                });
                // Next also removes the blackout, so the ambient light is expected back at its
                // captured value.
                c.Next.Events.Add(new AIGameEvent { EventType = AIGameEventType.RemoveRoomEffect, Timing = AIEventTiming.OnStepAvailable, RoomEffectType = RoomEffectType.PowerBlackout });
                c.Next.Events.Add(new AIGameEvent { EventType = AIGameEventType.RemoveEffect, Timing = AIEventTiming.OnStepAvailable, Target = things[1].Name, EffectType = VisualEffectType.Smoke });
            }, c =>
            {
                var ui = HostUi.Describe();
                foreach (var text in Spoken) if (ui.Contains(text)) See(text);
                if (RenderSettings.ambientLight != ambient) See("dark");
                // Keeps the highest y reached by the first room effect found on any frame; after
                // play it is checked against 0.2.
                if (c.Room.GetComponentsInChildren<RoomEffectProperties>().FirstOrDefault() is { } flood) floodTop = Math.Max(floodTop, flood.transform.position.y);
                // "left" needs the NPC both inactive and unplaced; being inactive alone only
                // freezes exit below.
                if (!c.Npcs[0].gameObject.activeSelf && !c.Npcs[0].Placed) See("left");
                // ??= keeps the destination from the first inactive frame only, so later walks
                // after the NPC comes back do not overwrite it.
                if (!c.Npcs[0].gameObject.activeSelf) exit ??= walkEnd;
                if (CutsceneManager.IsPlaying) See("cutscene");
                if (things[0].GetComponentInChildren<EffectProperties>() != null) See("fire");
                if (things[1].GetComponentInChildren<ParticleSystem>()?.isEmitting == true) See("smoke");
            }, c =>
            {
                // After its 1-second duration the fire effect component is gone.
                Assert.Null(things[0].GetComponentInChildren<EffectProperties>());
                Assert.False(things[1].GetComponentInChildren<ParticleSystem>().isEmitting);
                // things[2] == null relies on Unity's equality for destroyed objects; the
                // dictionary check uses the saved name.
                Assert.True(things[2] == null && !c.Room.AllObjectsDict.ContainsKey(destroyed));
                Assert.True(c.Npcs[1].IsDead);
                // The character that left is active and placed again through Next's
                // CharacterEntrance.
                Assert.True(c.Npcs[0].gameObject.activeSelf && c.Npcs[0].Placed);
                Assert.Equal(ambient, RenderSettings.ambientLight);
                Assert.Empty(c.Room.GetComponentsInChildren<RoomEffectProperties>());
                Assert.False(CutsceneManager.IsPlaying);
                // The leaving character walked to the door's approach (MoveTo's probes lie within a metre of its radius).
                var end = exit.Value;
                // Allowed distance is max(radius + 1.1, 2). For example, a door of radius 0.5
                // gives max(1.6, 2) = 2 metres, and radius 1.5 gives 2.6.
                Assert.True(VectorUtils.FlatDistance(end, c.Door.transform.position) <= Mathf.Max(BoundsUtils.GetBoundingRadius(c.Door.gameObject) + 1.1f, 2f), $"walked to {end} for {c.Door.Name} at {c.Door.transform.position}");
            });

            // The death of the second NPC leaves no recorded sign, so it is checked only
            // afterwards, through IsDead.
            Assert.Equal(new[] { "gutters", "dark", "left", "cutscene", "blazes", "fire", "smoke", "ship is close", "light it now", "burns at last", "the shutters" }, seen);
            Assert.True(floodTop > 0.2f, $"flood top {floodTop}");
        }

        [Fact]
        public void EveryOpeningCutsceneOfTheIntroIsPreRendered()
        {
            var openings = FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                PelnoRo.CoreServices.UI = null;
                var (game, _, _) = await GenerateGameAndRoom();
                var events = new List<AIGameEvent>
                {
                    new AIGameEvent { EventType = AIGameEventType.Cutscene, Description = "The storm ship looms on the horizon." },
                    new AIGameEvent { EventType = AIGameEventType.Cutscene, Description = "Ada climbs the lighthouse stairs." },
                };
                (game.StoryBrief.Intro ??= new AIStoryIntro()).OpeningEvents = events;
                // The cutscene mode is forced to Generate for the pre-render, and the finally
                // block restores it even if the pre-render throws.
                var mode = GameConfig.Obj.CutsceneMode;
                GameConfig.Obj.CutsceneMode = CutsceneMode.Generate;
                try { await CutsceneManager.PreRenderCutscenesAsync(); }
                finally { GameConfig.Obj.CutsceneMode = mode; }
                // Returns the very list assigned to the intro, so the assertion outside sees
                // whatever the pre-render set on those event objects.
                return events;
            }, PlayTests.PlayScene, 400);
            Assert.All(openings, e => Assert.NotNull(e.CutsceneData));
        }

        [Fact]
        public void FastForwardedEventsLeaveTheRoomAsPlayedWithoutSpeakingOrShowingAnything()
        {
            var heard = new HashSet<string>();
            bool cutscene = false, left = false;
            Play(StoryEvents, c =>
            {
                var ui = HostUi.Describe();
                foreach (var text in Spoken) if (ui.Contains(text)) heard.Add(text);
                // The flags are sticky: one frame with a cutscene playing or the leaver inactive
                // is enough to set them.
                cutscene |= CutsceneManager.IsPlaying;
                left |= !c.Npcs[0].gameObject.activeSelf;
            }, c =>
            {
                Assert.True(c.Npcs[0].gameObject.activeSelf && c.Npcs[0].Placed);
                // No event in StoryEvents removes the blackout, so the ambient light is expected
                // to sit at this fixed value until RemoveBlackout below.
                Assert.Equal(new Color(0.3f, 0.3f, 0.35f), RenderSettings.ambientLight);
                Assert.Empty(c.Room.GetComponentsInChildren<RoomEffectProperties>());
                // Undoes the blackout that StoryEvents leaves applied.
                c.Room.GetComponent<BlackoutEffectHandler>().RemoveBlackout();
            }, fastForward: true);

            Assert.Empty(heard);
            Assert.False(cutscene);
            // Even fast-forwarded, the exit really deactivated the leaver for at least one frame.
            Assert.True(left);
        }
    }
}
