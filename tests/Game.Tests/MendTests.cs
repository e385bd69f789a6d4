/*
 * Tests for two game jobs that each run through the full play scene and assert what a run leaves
 * behind. The first starts a game the way GenerateAndStart does but stops before fading in, which
 * lets it rewrite the opening so that one NPC enters. It then checks that with SkipRoomIntro that
 * NPC ends up placed and visible. The second opens the dev menu from the host console and forces
 * an ending that isn't yet open. It then checks the game-completion event, the ending's state and
 * the number the backend recorded. Both tests add to static configuration or event handlers, and
 * both undo those changes in finally blocks.
 */
using System;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using LanriNia;
using UnityEngine;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>Jobs mended after they were seen failing in runs: the opening with SkipRoomIntro, the dev menu's Force Ending.</summary>
    public class MendTests
    {
        [Fact]
        public void WithSkipRoomIntroTheCharactersTheOpeningBringsInStandInTheRoomAtOnce()
        {
            // The body returns a string holding both flags, so a failure shows which of the two
            // was wrong.
            var entering = FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                // Clearing the UI service leaves no player to answer the generation cost
                // confirmations, as in GenerateAndStart.
                PelnoRo.CoreServices.UI = null;
                // Reading the Lazy value runs the start hooks once per process.
                _ = PlayTests.Hooks.Value;
                var (game, _, room) = await GenerateGameAndRoom();
                GameFlow.ChangeMode(GameModeType.LOADED);
                // These steps match GenerateAndStart up to StartGame. GameFadedIn is held back so
                // the opening can be changed first.
                await GameManager.Obj.StartGame(room, game);
                // One of the cast makes an entrance in the opening: the room's placer leaves that character outside (here once the start has
                // set the characters up: a character hidden before it has no animator found for its walker).
                var npc = room.AllObjects.First(o => o.AIStory is AIStoryCharacterNPC);
                ((AIStoryCharacter)npc.AIStory).StartsInRoom = false;
                // The opening now holds a single event: that NPC's entrance, set as immediate.
                game.StoryBrief.Intro.OpeningEvents = new() { new AIGameEvent { EventType = AIGameEventType.CharacterEntrance, Timing = AIEventTiming.Immediate, Target = npc.Name } };
                // The placer runs again with StartsInRoom false, which leaves the NPC out of the
                // room.
                await LanriNia.Internal.CharacterPlacer.Apply(room);
                // This precondition makes the final assertion mean something: before the opening,
                // the NPC is neither placed nor shown.
                Assert.False(npc.Placed || npc.gameObject.activeSelf);
                // SkipRoomIntro is static config. It is reset in finally even when the wait times
                // out.
                GameConfig.Obj.SkipRoomIntro = true;
                try
                {
                    GameManager.Obj.GameFadedIn(room, game);
                    await UniTask.WaitUntil(() => GameManager.OpeningComplete.Initialized).Timeout(TimeSpan.FromSeconds(180), DelayType.Realtime);
                }
                finally { GameConfig.Obj.SkipRoomIntro = false; }
                return $"placed={npc.Placed} shown={npc.gameObject.activeSelf}";
            }, PlayTests.PlayScene, 400);

            Assert.Equal("placed=True shown=True", entering);
        }

        [Fact]
        public void TheDevMenusForceEndingCompletesAnEndingThatIsNotYetOpen()
        {
            // The completion handler is subscribed before the game starts and removed in finally,
            // so it can't fire in later tests.
            bool completed = false;
            Action onCompleted = () => completed = true;
            GameFlow.GameCompletionEvent.Handlers += onCompleted;
            try
            {
                var (wasOpen, ending, recorded) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    var game = await PlayTests.GenerateAndStart();
                    var endings = EndingUtils.GetOrderedEndings(game);
                    // The first ending not yet complete, in the order GetOrderedEndings gives.
                    var ending = endings.First(s => !s.Complete);
                    // The ending's open state is read before forcing, so the test can show that an
                    // ending that wasn't open gets completed.
                    var wasOpen = ending.Open;
                    // Each part of the dev menu is clicked only when it isn't already shown or
                    // expanded. Clicking again would close it.
                    if (HostUi.Find("Dev Menu", false) == null) await PlayTests.Host("click Dev");
                    if (HostUi.Find("▼ Game", false) == null) await PlayTests.Host("click ► Game");
                    if (HostUi.Find("▼ Gameplay", false) == null) await PlayTests.Host("click ► Gameplay");
                    // The dropdown entry is typed as its 1-based number with a dot and a space.
                    // The ending at index 0 is typed as "1. ".
                    await PlayTests.Host("click Force Ending", $"type popup-dropdown {endings.IndexOf(ending) + 1}. ", "click popup-yes");
                    await UniTask.WaitUntil(() => completed).Timeout(TimeSpan.FromSeconds(90), DelayType.Realtime);
                    // The server keeps endings numbered from 1, as the game shows them ("Ending N of M").
                    var summary = await Backend.PlayerEndingsClient.GetSummary();
                    // Single throws unless the backend holds exactly one game with the current id
                    // and one ending for it.
                    var recorded = summary.games.Single(g => g.gameId == AIGameDefinition.CurrentGameId).endings.Single().endingIndex;
                    // The comparison is turned into a bool inside the body, so the outer assertion
                    // needs no backend types.
                    return (wasOpen, ending, recorded == endings.IndexOf(ending) + 1);
                }, PlayTests.PlayScene, 480);
                Assert.False(wasOpen);
                Assert.True(ending.Complete);
                Assert.True(recorded);
            }
            finally { GameFlow.GameCompletionEvent.Handlers -= onCompleted; }
        }
    }
}
