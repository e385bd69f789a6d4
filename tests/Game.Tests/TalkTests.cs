/*
 * Tests conversations three ways: in a fully generated game, with a single voiced speech bubble,
 * and in a room built by hand around two talk steps. Talk copies the action menu's Talk To. It
 * opens the dialog, types and sends a line, and collects the bubble texts until no bubble is
 * active or pending and the gameplay LLM is idle. It then leaves with Escape and waits for the
 * action queue to drain. Play runs work in the play scene after resetting AIManager.Init.
 * OpeningOver waits out the opening's events. Character registers hand-made characters in
 * GameManager.Obj.NameToObject, where steps and Talk look them up by name.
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
    public class TalkTests
    {
        /// <summary>Talks to <paramref name="npc"/> as the action menu's Talk To does: the player types <paramref name="line"/>, sends it, and
        /// leaves with Escape once the answer has played; gives the speech bubbles' texts shown meanwhile.</summary>
        static async UniTask<List<string>> Talk(PelnoRoObj npc, string line)
        {
            SpeechController.Obj.StartDialog(npc.gameObject);
            // Typing starts only once the speech UI reports open, within 30 seconds.
            await UniTask.WaitUntil(() => PlayerSpeechUI.Obj.IsOpen()).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
            Assert.StartsWith("typed", HostUi.TypeInto("inputField", line));
            Assert.StartsWith("clicked", HostUi.ClickElement("Send"));
            var shown = new List<string>();
            await UniTask.WaitUntil(() =>
            {
                // Each poll takes the description lines from the first SpeechBubble line onward,
                // keeps the Text #Text lines and appends only those not yet collected; Except also
                // returns distinct items, so two identical texts count once.
                shown.AddRange(HostUi.Describe().Split('\n').SkipWhile(l => !l.Contains("SpeechBubble")).Where(l => l.Contains("Text #Text")).Except(shown));
                // More than one text is required, the player's own line plus at least one other,
                // and the exchange is over only when no bubble is active or pending and the LLM is
                // idle.
                return shown.Count > 1 && !SpeechBubbleManagerUI.Obj.AnyActiveOrPendingBubbles() && !AIManager.Obj.GameplayLLM.IsDoingStuff;
            }).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
            // Leaving goes through the console's Escape key, as a player would leave.
            HostConsole.Execute("key Escape");
            // The talk has ended once the speech UI is closed and the interaction target is
            // cleared.
            await UniTask.WaitUntil(() => !PlayerSpeechUI.Obj.IsOpen() && GameState.InteractTargetObj == null).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
            // Two frames pass before the queue check, so the check does not run on the same frame
            // the dialog closed.
            await UniTask.DelayFrame(2);
            // Talk returns only after the action queue and the LLM are idle, so the next step of a
            // test starts from a quiet game.
            await UniTask.WaitUntil(() => !GameFlow.ActionQueue.IsBusy && !AIManager.Obj.GameplayLLM.IsDoingStuff).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
            return shown;
        }

        /// <summary>Waits until the opening's events have played: nothing queued, said or asked for two seconds.</summary>
        internal static async UniTask OpeningOver()
        {
            // quiet counts idle frames in a row and drops to zero on any busy frame; the wait ends
            // after more than 120 idle frames, two seconds at 60 frames per second.
            int quiet = 0;
            await UniTask.WaitUntil(() => (GameFlow.ActionQueue.HasPendingActions || GameFlow.ActionQueue.IsBusy || SpeechBubbleManagerUI.Obj.AnyActiveOrPendingBubbles()
                || AIManager.Obj.GameplayLLM.IsDoingStuff ? quiet = 0 : ++quiet) > 120).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime);
        }

        /// <summary>Plays <paramref name="work"/> in the play scene from sign-in; the scene's speech tools register with this run's AI clients.</summary>
        static T Play<T>(Func<UniTask<T>> work, int seconds)
        {
            // AIManager.Init is reset before the run, so a finished state left by an earlier test
            // does not carry into this run.
            AIManager.Init.Reset();
            // Setup is empty; the run starts from sign-in and loads PlayTests.PlayScene.
            return FlowTests.FromTheStart((_, _, _) => { }, work, PlayTests.PlayScene, seconds);
        }

        [Fact]
        public void InAGeneratedGameTheCharacterAnswersWhatThePlayerTypesAndTheTalkCompletesItsStep()
        {
            var (step, shown) = Play(async () =>
            {
                await PlayTests.GenerateAndStart();
                await OpeningOver();
                // Takes the first open talk step with no branches whose character is already a
                // named object; First throws, failing the test, if the opening left no such step.
                var step = GameplayStepsManager.OpenSteps.First(s => s.Verb is TalkToVerb t && s.Branches == null && GameManager.Obj.NameToObject.ContainsKey((string)t.Character));
                var talk = (TalkToVerb)step.Verb;
                return (step, await Talk(GameManager.Obj.NameToObject[(string)talk.Character], $"I came about {talk.RequiredResultToSucceedTheStep}, tell me."));
            }, 400);

            // The player's own line must appear among the bubbles.
            Assert.Contains(shown, l => l.Contains("I came about"));
            // At least one bubble without the player's words means the character answered.
            Assert.Contains(shown, l => !l.Contains("I came about"));
            Assert.True(step.Complete);
        }

        /// <summary>
        /// Builds a bare PelnoRoObj for a story character at x on the x axis, marks it placed and
        /// registers it by name, so steps and Talk find it by name.
        /// </summary>
        static PelnoRoObj Character(AIStoryCharacter story, float x)
        {
            var obj = new GameObject(story.Name, typeof(PelnoRoObj)).GetComponent<PelnoRoObj>();
            obj.transform.SetParent(GameManager.Obj.transform); // goes with the scene, so no later test's room finds it by name
            obj.AIStory = story;
            obj.Placed = true;
            obj.transform.position = new Vector3(x, 0, 0);
            // The indexer overwrites any earlier object with the same name.
            GameManager.Obj.NameToObject[story.Name] = obj;
            return obj;
        }

        [Fact]
        public void AVoicedSentencePlaysOnlyItsSliceOfTheLineAndItsBubbleThenCloses()
        {
            var (open, voiced) = Harness.OnLoop(async () =>
            {
                // Only the roots a bubble and its voice need are created; the two frames after
                // them let the roots start up before the bubble opens.
                var roots = SceneLoader.CreateRoots(new[] { UtilsScene.TopCanvas(), CompanionScene.SpeechBubbles(), GameScene.Audio(), GameScene.Cameras(), SceneLoader.Root(typeof(UIPrefabs)) });
                await UniTask.DelayFrame(2);
                // The first of four seconds of synthesised speech is this sentence's, as the speech manager plays a line sentence by sentence.
                var bubble = SpeechBubbleUI.Open("Mind the rocks.", null, characterName: "Bram");
                // The clip is four seconds long, 4 * 16000 mono samples at 16000 Hz, and StartTime
                // 0 with EndTime 1 marks its first second as this sentence's slice.
                bubble.Play(new TimedAudioClip { Clip = AudioClip.Create("line", 4 * 16000, 1, 16000, false), StartTime = 0f, EndTime = 1f }, "Mind the rocks.", "Bram");
                var voice = AudioManager.Obj.Sources.GetVoiceSource("Bram");
                // Two seconds is past the one-second slice but short of the full four, so a source
                // still playing would mean the whole clip ran on.
                await UniTask.Delay(TimeSpan.FromSeconds(2));
                // Both values are read before the roots are destroyed.
                var result = (bubble != null, voice.isPlaying);
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                return result;
            });

            Assert.False(open);
            Assert.False(voiced);
        }

        /// <summary>
        /// With an empty RequiresSteps the step has no prerequisites, so nothing holds it back once
        /// the room initializes.
        /// </summary>
        static AIStep TalkStep(string name, string character, string result) =>
            new AIStep { Name = name, Verb = new TalkToVerb { Character = character, RequiredResultToSucceedTheStep = result }, RequiresSteps = new List<string>() };

        [Fact]
        public void ATalkCompletesItsOwnStepOnlyOnceItsResultIsMet()
        {
            // Two talk steps for different characters: the second must stay open while the first
            // completes.
            var calm = TalkStep("calm the sailor", "bram", "the storm ship");
            var ask = TalkStep("ask the keeper", "ida", "the lamp oil");
            var (afterGreeting, retry) = Play(async () =>
            {
                _ = PlayTests.Hooks.Value;
                // The current game consists only of these two steps.
                AIGameDefinition.SetCurrentGame(new AIGameDefinition { GameId = "game-talk", Steps = new List<AIStep> { calm, ask } });
                // The player stands at x 3 and the two NPCs at 0 and -3.
                RoomManager.Obj.Player = Character(new AIStoryCharacterPlayer { Name = "ada" }, 3);
                var bram = Character(new AIStoryCharacterNPC { Name = "bram" }, 0);
                Character(new AIStoryCharacterNPC { Name = "ida" }, -3);
                // Reset followed by Initialize signals room initialization again; the wait below
                // requires both steps to open within 10 seconds after it.
                RoomManager.RoomInitialized.Reset();
                RoomManager.RoomInitialized.Initialize();
                await UniTask.WaitUntil(() => calm.Open && ask.Open).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                // The greeting does not mention the storm ship, so the step should stay open.
                await Talk(bram, "Good evening to you, old sailor.");
                var afterGreeting = calm.Open;
                // Read after the failed talk, this description should hold the "Conversation
                // failed." message.
                var retry = HostUi.Describe();
                // This line names the step's required result, the storm ship.
                await Talk(bram, "The storm ship will break on the rocks tonight.");
                return (afterGreeting, retry);
            }, 120);

            Assert.True(afterGreeting);
            Assert.Contains("Conversation failed.", retry);
            Assert.True(calm.Complete);
            // A talk with one character must not complete another character's step, which stays
            // open.
            Assert.False(ask.Complete);
            Assert.True(ask.Open);
        }
    }
}
