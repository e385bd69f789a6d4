using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>From the program as it starts: the Windowed toggle in Settings, dev mode unlocked by four mute toggles in play, and
    /// the Hint button offered to a stuck player.</summary>
    public class SettingsAndHintTests
    {
        static async UniTask Shown(string what, int seconds = 30)
        {
            try { await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains(what)).Timeout(TimeSpan.FromSeconds(seconds), DelayType.Realtime); }
            catch (TimeoutException) { Assert.Fail($"waited for {what} in:\n{HostUi.Describe()}"); }
        }

        /// <summary>Playing's part of the main scene with the navigation bar and its mute toggles (the bar waits for the companion).
        /// In the whole main scene, built after frame 0, the screens that hide themselves at frame 0 stay up and hide the bar.</summary>
        static readonly SceneRoot[] Scene = PlayTests.PlayScene.Concat(new[] { GameScene.Companion(), UiScene.Navigation() }).ToArray();

        [Fact]
        public void SettingsShowsWindowedUnderTheVolumesAndItsToggleSetsTheScreensMode()
        {
            var (settings, fullScreen, saved) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
            {
                await Shown("#playbutton");
                HostUi.ClickElement("playbutton");
                await UniTask.WaitUntil(() => CompanionManager.Obj.CompanionInit.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                // A press first closes what lies over the companion, as in FlowTests.
                for (int i = 0; i < 3 && !EscapeMenuUI.Obj.isOpen; i++)
                {
                    HostConsole.Execute("key Escape");
                    await UniTask.WaitUntil(() => EscapeMenuUI.Obj.isOpen).TimeoutWithoutException(TimeSpan.FromSeconds(10), DelayType.Realtime);
                }
                HostUi.ClickElement("Settings");
                await Shown("\"Windowed\"");
                var settings = HostUi.Describe();
                Assert.StartsWith("clicked Toggle", HostUi.ClickElement("Windowed"));
                var result = (settings, Screen.fullScreen, PlayerPrefs.GetInt("DisplayWindowed", 0));
                HostUi.ClickElement("Windowed");
                return result;
            });
            Assert.True(settings.IndexOf("\"Windowed\"") > settings.IndexOf("\"Voice\""), settings);
            Assert.False(fullScreen);
            Assert.Equal(1, saved);
        }

        [Fact]
        public void WithDevModeOffFourMuteTogglesInPlayBringTheDevButtonAndF2()
        {
            try
            {
                var (before, unlocked, menu) = FlowTests.FromTheStart((_, _, _) =>
                {
                    File.WriteAllText(Path.Combine(Application.persistentDataPath, "game_config.json"), "{\"DevMode\":false}");
                    GameConfig.Obj = null;
                }, async () =>
                {
                    GameFlow.ChangeMode(GameModeType.LOADED);
                    await Shown("\"Mute Music\"");
                    HostConsole.Execute("key F2");
                    await UniTask.DelayFrame(10);
                    var before = HostUi.Describe();
                    for (int i = 0; i < 4; i++)
                    {
                        Assert.StartsWith("clicked Toggle", HostUi.ClickElement("Mute Music"));
                        await UniTask.DelayFrame(2);
                    }
                    await Shown("#ToggleDevMenuButton", 5);
                    var unlocked = HostUi.Describe();
                    HostConsole.Execute("key F2");
                    await Shown("Dev Menu", 5);
                    GameFlow.ChangeMode(GameModeType.LOADING);
                    return (before, unlocked, HostUi.Describe());
                }, Scene);
                Assert.DoesNotContain("#ToggleDevMenuButton", before);
                Assert.DoesNotContain("Dev Menu", before);
                Assert.Contains("Dev Mode Unlocked", unlocked);
                Assert.Contains("Dev Menu", menu);
            }
            finally
            {
                // The file is taken away with the config, so that no later test that keeps this data folder loads Dev Mode off.
                File.Delete(Path.Combine(Application.persistentDataPath, "game_config.json"));
                GameConfig.Obj = null;
            }
        }

        [Fact]
        public void AStuckPlayerIsOfferedTheHintButtonWhosePressSpeaksALevelOneHint()
        {
            var queued = new List<string>();
            Application.LogCallback onLog = (message, _, _) => { if (message.Contains("Queuing hint")) queued.Add(message); };
            Application.logMessageReceived += onLog;
            try
            {
                var (examined, pressed) = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    await PlayTests.GenerateAndStart();
                    var player = RoomManager.Obj.Player.name;
                    int verbs = 0;
                    Action<AIVerb> onVerb = _ => verbs++;
                    GameFlow.VerbPerformedEvent += onVerb;
                    int examined = 0;
                    // No hint comes in the first 30 s of game time (HintController's cooldown counts from 0).
                    await UniTask.WaitUntil(() => Time.time > 30).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime);
                    // The player examines themself (no step's verb) until HintController, counting, offers the Hint button.
                    while (HostUi.Find("HintButton", false) == null)
                    {
                        Assert.True(examined++ < 5, "no Hint button after 5 examines");
                        await InteractTests.Click(player, () => HostUi.Describe().Contains("Button #Examine \"Examine\""));
                        await InteractTests.Click("Examine", () => InteractionUI.Current == null);
                        // One press was seen to examine twice (two Examine requests in one frame), so the count follows the verbs performed.
                        await UniTask.WaitUntil(() => verbs >= examined).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                        examined = verbs;
                        await UniTask.DelayFrame(2);
                    }
                    GameFlow.VerbPerformedEvent -= onVerb;
                    Assert.Empty(queued);
                    HostConsole.Execute("click HintButton");
                    await Shown("Hint Activated", 5);
                    var pressed = HostUi.Describe();
                    await UniTask.WaitUntil(() => queued.Count > 0 && !GameManager.Obj.HintManager.HintInProgress).Timeout(TimeSpan.FromSeconds(90), DelayType.Realtime);
                    return (examined, pressed);
                }, PlayTests.PlayScene.Concat(new[] { GameScene.Interaction(), GameScene.Inventory() }).ToArray(), 480);
                Assert.InRange(examined, 3, 5);
                Assert.DoesNotContain("#HintButton", pressed);
                Assert.Contains("HINT LEVEL: Subtle", Assert.Single(queued));
            }
            finally { Application.logMessageReceived -= onLog; }
        }
    }
}
