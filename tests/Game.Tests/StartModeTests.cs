/*
 * Checks that the start modes in game_config.json lead from the main scene to a saved game,
 * driving whole runs through FlowTests.FromTheStart. The first test generates and saves a game in
 * one run. It then starts a second run that copies the first run's SavedGames and GenerationCache
 * folders into its own data path, writes a PlayLast config, and follows the title screen into the
 * loaded room. The second test writes a LoadGameId config and expects the intro cover, whose play
 * button still reaches the forge intro. Each test clears GameConfig.Obj in finally, so a later
 * test never starts with this test's cached config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    /// <summary>The start modes of game_config.json that load a saved game (GlobalControl.StartFlow), from the main scene.</summary>
    public class StartModeTests
    {
        /// <summary>Waits for <paramref name="done"/> while the player answers each 3D object's cost question with Yes.</summary>
        static UniTask Until(Func<bool> done, int seconds = 300) => UniTask.WaitUntil(() =>
        {
            // The description is read only on every tenth frame; whenever it shows the Generate 3D
            // Object prompt, popup-yes is clicked so a generation waiting on that question can go
            // on.
            if (Time.frameCount % 10 == 0 && HostUi.Describe().Contains("Generate 3D Object")) HostUi.ClickElement("popup-yes");
            // done is checked on every frame, not just the tenth, so the wait ends on the first
            // frame it holds; past the timeout the wait throws and fails the test.
            return done();
        }).Timeout(TimeSpan.FromSeconds(seconds), DelayType.Realtime);

        /// <summary>
        /// Writes the config file into the current run's persistent data path and drops the cached
        /// GameConfig.Obj, so the earlier object is not reused.
        /// </summary>
        static void WriteConfig(string json)
        {
            File.WriteAllText(Path.Combine(Application.persistentDataPath, "game_config.json"), json);
            // Without this reset a config loaded by an earlier test or run would stay in effect.
            GameConfig.Obj = null;
        }

        [Fact]
        public void PlayLastPlaysTheSavedGameThroughItsTitleToItsRoom()
        {
            // Holds the first run's data path; the second run's setup copies from it into its own
            // persistentDataPath.
            string earlier = null;
            try
            {
                var saved = FlowTests.FromTheStart((_, _, _) => { }, async () =>
                {
                    // The play button is looked for only on every tenth frame, for 30 seconds at
                    // most.
                    await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    HostUi.ClickElement("playbutton");
                    // The prompt is set only once CompanionInit reports initialized, and
                    // GameIdeaConfirmed is started with Forget so Until below can keep answering
                    // cost popups while it runs.
                    await UniTask.WaitUntil(() => CompanionManager.Obj.CompanionInit.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    CompanionManager.Obj.CompanionData.GamePrompt = new GamePrompt
                    {
                        GameTitle = "The Lighthouse Keeper", GameVisualStyle = "painterly", Room = "A lighthouse keeper's study", Objective = "Relight the lamp",
                        GameDescription = "Ada must relight the lighthouse lamp before the storm ship reaches the rocks.",
                        Characters = new List<AILib.GameCharacter> { new AILib.GameCharacter { Name = "Ada", IsPlayer = true }, new AILib.GameCharacter { Name = "Bram" } },
                    };
                    CompanionManager.Obj.GameIdeaConfirmed().Forget();
                    earlier = Application.persistentDataPath;
                    // The game counts as saved once a SavedGames folder exists and the title's
                    // StartButton is active again; the whole run may take 400 seconds because it
                    // includes generation.
                    await Until(() => Time.frameCount % 10 == 0 && Directory.Exists(Path.Combine(earlier, "SavedGames")) && TitleUI.Obj.StartButton.gameObject.activeInHierarchy);
                    // The generated game's id is later compared with the id the PlayLast run
                    // loads.
                    return AIGameDefinition.CurrentGameId;
                }, seconds: 400);

                var (title, played, mode, room) = FlowTests.FromTheStart((_, _, _) =>
                {
                    // This device's saved games and their generated assets, as the earlier run left them.
                    foreach (var file in new[] { "SavedGames", "GenerationCache" }.SelectMany(d => Directory.GetFiles(Path.Combine(earlier, d), "*", SearchOption.AllDirectories)))
                    {
                        // GetRelativePath keeps the folder layout: earlier/SavedGames/a/b is
                        // copied to persistentDataPath/SavedGames/a/b.
                        var to = Path.Combine(Application.persistentDataPath, Path.GetRelativePath(earlier, file));
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        // File.Copy without overwrite throws if the target already exists, so the
                        // two runs' paths must differ.
                        File.Copy(file, to);
                    }
                    // The config is written during setup, before the start flow reads it.
                    WriteConfig("{\"Mode\":\"PlayLast\"}");
                }, async () =>
                {
                    // Only the side effect of reading Hooks.Value matters; the value is discarded.
                    _ = PlayTests.Hooks.Value;
                    await Until(() => TitleUI.Obj.StartButton.gameObject.activeInHierarchy, 120);
                    // The description is taken before the click, to prove the title screen showed
                    // its start button.
                    var title = HostUi.Describe();
                    // ClickElement's reply starts with "clicked" when the element was found and
                    // clicked.
                    Assert.StartsWith("clicked", HostUi.ClickElement("StartButton"));
                    // The load is finished once the mode is LOADED and the opening has completed.
                    await Until(() => GameFlow.CurrentMode == GameModeType.LOADED && GameManager.OpeningComplete.Initialized, 120);
                    return (title, AIGameDefinition.CurrentGameId, GameFlow.CurrentMode, HostUi.Describe());
                }, seconds: 300);

                Assert.Contains("#StartButton", title);
                Assert.Equal(saved, played);
                Assert.Equal(GameModeType.LOADED, mode);
                // An Object #bram entry shows that a character from the saved prompt was restored
                // into the room.
                Assert.Contains("Object #bram", room);
            }
            finally { GameConfig.Obj = null; }
        }

        [Fact]
        public void AWrongLoadGameIdComesBackToTheCompanionWhosePlayButtonReachesForge()
        {
            try
            {
                // No saved game is copied into this run, so the LoadGameId in the config has
                // nothing to load.
                var (cover, forge) = FlowTests.FromTheStart((_, _, _) => WriteConfig("{\"LoadGameId\":\"game-QX0000\"}"), async () =>
                {
                    await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.Describe().Contains("#playbutton")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    var cover = HostUi.Describe();
                    Assert.StartsWith("clicked", HostUi.ClickElement("playbutton"));
                    // Waits until the forge intro reports done after the play button was clicked.
                    await UniTask.WaitUntil(() => CompanionManager.Obj.ForgeIntroDone.Initialized).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    return (cover, HostUi.Describe());
                });
                Assert.Contains("[canvas IntroCoverController]", cover);
                // The forge's description no longer has the cover, so the play button moved past
                // it.
                Assert.DoesNotContain("IntroCoverController", forge);
            }
            finally { GameConfig.Obj = null; }
        }
    }
}
