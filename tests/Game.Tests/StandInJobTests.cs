/*
 * Drives the main scene's UI as a player flagged as internal, through FlowTests.FromTheStart.
 * Click waits for each named element to appear and clicks it through HostUi, and Until waits on a
 * condition for up to 60 s of real time, failing with a dump of the UI. Each job returns what it
 * saw from the async work, and the assertions run afterwards on those values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>Jobs from the main scene that rest on the stand-ins: the level-up celebration, the bell's notifications, the voice
    /// recorder's Stop and the ending badges.</summary>
    public class StandInJobTests
    {
        /// <summary>Clicks each of <paramref name="what"/> as the player does, once it is shown.</summary>
        static async UniTask Click(params string[] what)
        {
            // Clicks in order, waiting before each one until the element is shown.
            foreach (var w in what)
            {
                await Until(() => HostUi.Find(w, false) != null, w);
                // ClickElement's reply must start with "clicked", and the two-frame delay gives
                // the UI time to react before the next click.
                Assert.StartsWith("clicked", HostUi.ClickElement(w));
                await UniTask.DelayFrame(2);
            }
        }

        static async UniTask Until(Func<bool> done, string what)
        {
            // The timeout uses real time, so it runs even if game time is paused. A timeout is
            // turned into a failing assertion that includes the current UI description.
            try { await UniTask.WaitUntil(done).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime); }
            catch (TimeoutException) { Assert.Fail("waited for " + what + "\n" + HostUi.Describe()); }
        }

        /// <summary>
        /// Sets the player as internal, without switchboard editing, before the work runs, and
        /// returns whatever the work produces.
        /// </summary>
        static T AsStaff<T>(Func<UniTask<T>> work) =>
            FlowTests.FromTheStart((host, player, _) => host.SetPlayerFlags(player, isInternal: true, canEditSwitchboard: false), work);

        [Fact]
        public void TheDevScoreAwardCelebratesTheLevelUpWithTheNewLevel()
        {
            var (level, shown) = AsStaff(async () =>
            {
                // Opens the dev menu, awards score and confirms the popup.
                await Click("Dev", "► Dream Score", "Award Dream Score", "popup-yes");
                await Until(() => UI.NewUI.LevelUp.LevelUpCelebrationUI.IsShowing, "the celebration");
                // The level is read only after the celebration shows, so it is the level just
                // reached.
                int reached = PlayerManager.Obj.CurrentPlayer.dreamLevel;
                // Waits for the level label to show that exact number.
                await Until(() => HostUi.Describe().Contains($"#level-number \"Level {reached}\""), "the new level");
                // Takes a snapshot of the UI before closing it, so the heading can be checked
                // afterwards.
                var ui = HostUi.Describe();
                await Click("close-button");
                await Until(() => !UI.NewUI.LevelUp.LevelUpCelebrationUI.IsShowing, "the dismissal");
                return (reached, ui);
            });
            Assert.True(level > 1);
            Assert.Contains("Level Up!", shown);
        }

        [Fact]
        public void SeededNotificationsReadEachKindsOwnWordingInTheBellsList()
        {
            var list = AsStaff(async () =>
            {
                await Click("Dev", "► Notifications", "Seed Test Notifications", "Dev");
                var profile = (UI.NewUI.Profile.ProfilePanelUI)ProfileUI.ShowPopup(); // as the menu's Profile opens it
                await Click("bell-hex");
                // Waits for the list and for one of the seeded wordings, so the list has been
                // filled before it is read.
                await Until(() => HostUi.Describe().Contains("#notif-list") && HostUi.Describe().Contains("commented on"), "the list");
                // Keeps only the text after the list marker, so labels elsewhere on screen cannot
                // match.
                var shown = HostUi.Describe().Split("#notif-list")[1];
                profile.ClosePopup();
                return shown;
            });
            Assert.Contains("Label \"liked\"", list);
            Assert.Contains("Label \"commented on\"", list);
            Assert.Contains("Label \"started following you\"", list);
            // No entry may fall back to the generic wording.
            Assert.DoesNotContain("sent you a notification", list);
        }

        [Fact]
        public void StopEndsAVoiceRecordingEarlyAndKeepsTheSample()
        {
            var (recording, stopped) = AsStaff(async () =>
            {
                await Until(() => Singleton<VoiceRecord.VoiceRecordUI>.Obj != null, "the recorder");
                // The callback ignores the result.
                Singleton<VoiceRecord.VoiceRecordUI>.Obj.Open("Ada", _ => { }); // as the inspiration review's Add Voice opens it
                await Click("record-btn");
                await Until(() => HostUi.Describe().Contains("#recording-progress"), "the progress");
                var during = HostUi.Describe();
                await Click("Stop");
                // Waits until the "Recording..." text is gone, which marks the end of the
                // recording.
                await Until(() => !HostUi.Describe().Contains("Recording..."), "the end of the recording");
                return (during, HostUi.Describe());
            });
            Assert.Contains("Recording...", recording);
            Assert.DoesNotContain("#recording-progress", stopped);
            Assert.Contains("Sample too short", stopped); // ended long before the 20 s countdown, with the sample kept
            Assert.Contains("#play-btn", stopped);
        }

        [Fact]
        public void ShowEndingBadgesGivesEachEndingOfThePlayedGameItsBadge()
        {
            var (count, badges, status) = AsStaff(async () =>
            {
                var cover = new Texture2D(64, 64);
                var game = new AIGameDefinition
                {
                    GameId = "game-badges", CoverImage = cover.ToImageData(),
                    Steps = new List<AIStep>
                    {
                        new AIStep { Name = "lamp", Ending = new EndingInfo { EndingTitle = "The Lamp Stays Lit" } },
                        new AIStep { Name = "storm", Ending = new EndingInfo { EndingTitle = "Lost to the Storm" } },
                        new AIStep { Name = "ship", IsFinalStep = true, Ending = new EndingInfo { EndingTitle = "The Ship Comes Home" } },
                    },
                };
                AIGameDefinition.SetCurrentGame(game);
                try
                {
                    await Click("Dev", "► Debug", "► Endings", "Show Ending Badges");
                    // Either text ends the wait, so a failed generation shows up in the assertion
                    // below instead of running out the timeout.
                    await Until(() => HostUi.Describe().Contains("3 endings") || HostUi.Describe().Contains("Generation failed"), "the badges");
                    var shown = HostUi.Describe();
                    UnityEngine.Object.Destroy(GameObject.Find("EndingBadgesDevDialog"));
                    // Counts the ordered endings and the non-null badges at indices 0..2, for
                    // comparison after the work is done.
                    return (EndingUtils.GetOrderedEndings(game).Count, Enumerable.Range(0, 3).Count(i => UISpriteRestyler.Obj.GetEndingBadge(i) != null), shown);
                }
                finally { AIGameDefinition.ClearCurrentGame(); }
            });
            Assert.Contains("3 endings", status);
            // There must be one badge for each ending of the game.
            Assert.Equal(count, badges);
        }
    }
}
