/*
 * Drives the companion's game-proposal screen and its inspiration scoring, checking what the
 * player sees and what the proposal hands back. The proposal tests install uniform tier pricing
 * and build only the proposal and credit-shortfall documents. They open those documents on a fixed
 * idea, click, then read the labels and the accepted prompt before clearing pricing and destroying
 * the roots. The inspiration tests call the scoring and level types directly. A separate
 * end-to-end test starts the backend, signs in and loads the whole main scene, then types and
 * clicks through the companion until the proposal shows its cost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using InspirationBar;
using PelnoRo.Models;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The companion screens: the game proposal with its quality tiers and credit cost, and the inspiration levels.</summary>
    public class CompanionUiTests : IClassFixture<UiTests.SignedIn>
    {
        /// <summary>
        /// Nothing is kept from the shared signed-in fixture; these tests only need it to have run
        /// first.
        /// </summary>
        public CompanionUiTests(UiTests.SignedIn signedIn) { }

        /// <summary>
        /// A new prompt on every call, so a tier the proposal writes onto one test's idea cannot
        /// carry into another test.
        /// </summary>
        static GamePrompt Idea() => new GamePrompt
        {
            GameTitle = "The Lighthouse Keeper", GameSummary = "Keep the lamp lit through the storm.", GameFictionGenre = FictionGenre.Mystery,
            GameVisualStyle = "Moody", Objective = "Find who cut the lamp wire.", Room = "The lamp room.",
            Characters = new List<AILib.GameCharacter> { new() { Name = "Ida", ShortDescription = "Keeper", IsPlayer = true }, new() { Name = "Bram", ShortDescription = "Sailor" } },
        };

        /// <summary>
        /// Group separators and no decimals under the invariant culture, so 12345 gives "12,345"
        /// whatever the machine's locale, which lets the assertions compare directly with the
        /// screen's labels.
        /// </summary>
        internal static string Credits(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Prices every category at <paramref name="perCategory"/> credits times the tier's rank (Lite 1 … Ultra 5).</summary>
        static PricingOverrides Pricing(int perCategory)
        {
            var p = new PricingOverrides { VipDiscountFraction = 0.2f };
            // Select's index gives each tier rank i+1 in AllTiers order, so with perCategory 1
            // every category costs 1 in the first tier and 5 in the fifth; tiers and categories
            // are keyed by their ToString names.
            foreach (var (tier, rank) in GenerationTierConfig.AllTiers.Select((t, i) => (t, i + 1)))
                p.Cells[tier.ToString()] = GenerationTierConfig.AllCategories.ToDictionary(c => c.ToString(), c => new PricingOverrides.PricingCell { Credits = perCategory * rank });
            return p;
        }

        /// <summary>Opens the proposal for an idea under the given prices, runs the player's clicks, and reads back what it shows.</summary>
        static (string title, Dictionary<GenerationQuality, string> tiers, string balance, string cost, GamePrompt accepted, bool shortfall) Propose(int perCategory, string pick = null) =>
            OnLoop(async () =>
            {
                // Pricing is static shared state, so it is set before the documents exist, for the
                // proposal to read, and reset to null at the end of the run.
                GenerationTierConfig.ActivePricing = Pricing(perCategory);
                // roots[0] is the proposal, whose root is read below; the shortfall document is
                // built too, so that a cost above the balance has a screen to open.
                var roots = SceneLoader.CreateRoots(new[] { UiScene.Document(nameof(GameProposalUI), typeof(GameProposalUI)), UiScene.Document("InsufficientCreditsUI", typeof(InsufficientCreditsUI)) });
                // One yield lets the new documents initialise before their Obj instances are used.
                await UniTask.Yield();
                GamePrompt idea = Idea(), accepted = null;
                // The accept callback stores the idea itself, so accepted stays null unless the
                // proposal goes through to creation; whatever tier the proposal sets then shows on
                // that same object.
                GameProposalUI.Obj.Open(idea, () => accepted = idea, null);
                // Gives the proposal time to fill its labels before anything is clicked or read.
                await UniTask.Delay(200);
                // ClickElement reports success with text starting "clicked"; asserting it makes a
                // missing or hidden element fail here instead of surfacing as a wrong cost later.
                if (pick != null) Assert.StartsWith("clicked", HostUi.ClickElement(pick));
                var root = roots[0].GetComponent<UIDocument>().rootVisualElement;
                // Read after the optional pick and before accept, so accept-cost shows the picked
                // tier; each tier's price is the label with class gp-tier-cost-value inside that
                // tier's named element.
                var shown = (root.Q<Label>("game-title").text,
                    GenerationTierConfig.AllTiers.ToDictionary(q => q, q => root.Q(GenerationTierConfig.GetTierElementName(q)).Q<Label>(null, "gp-tier-cost-value").text),
                    root.Q<Label>("credits-available").text, root.Q<Label>("accept-cost").text);
                // Accept is always clicked: with enough credits the callback fires, otherwise the
                // shortfall screen opens and the callback does not.
                Assert.StartsWith("clicked", HostUi.ClickElement("accept-btn"));
                await UniTask.Yield();
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                GenerationTierConfig.ActivePricing = null;
                return (shown.Item1, shown.Item2, shown.Item3, shown.Item4, accepted, InsufficientCreditsUI.Obj.IsOpen);
            });

        [Fact]
        public void TheProposalShowsEachTiersCostAndCreatesTheGameAtThePickedTier()
        {
            // At 1 credit per category even the top tier stays within the signed-in player's
            // balance, which the false shortfall below confirms.
            var (title, tiers, balance, cost, accepted, shortfall) = Propose(1, "tier-high");
            var pricing = Pricing(1);
            Assert.Equal("The Lighthouse Keeper", title);
            foreach (var q in GenerationTierConfig.AllTiers)
                Assert.Equal($"{Credits(pricing.ComputeTotal(GenerationTierConfig.CreateUniform(q)))} Credits", tiers[q]);
            // The balance is read before accept, so it must equal the player's credits unchanged.
            Assert.Equal(Credits(Singleton<PlayerManager>.Obj.CurrentPlayer.availableCredits), balance);
            Assert.Equal(Credits(pricing.ComputeTotal(GenerationTierConfig.CreateUniform(GenerationQuality.High))), cost);
            Assert.Equal(GenerationQuality.High, accepted?.QualityTier);
            Assert.False(shortfall);
        }

        [Fact]
        public void ACostAboveTheBalanceOpensTheCreditShortfallInsteadOfCreating()
        {
            // At 1000 per category times the tier's rank, the tier left selected costs more than
            // the balance, so accept must open the shortfall screen.
            var (_, _, _, _, accepted, shortfall) = Propose(1000);
            Assert.Null(accepted);
            Assert.True(shortfall);
        }

        [Fact]
        public void TheVipOnlyTierCannotBePickedByAPlayerWithoutVip()
        {
            var (_, _, _, cost, accepted, _) = Propose(1, "tier-ultra");
            // Clicking ultra without VIP leaves Medium selected, so both the shown cost and the
            // created game's tier are Medium's.
            Assert.Equal(Credits(Pricing(1).ComputeTotal(GenerationTierConfig.CreateUniform(GenerationQuality.Medium))), cost);
            Assert.Equal(GenerationQuality.Medium, accepted?.QualityTier);
        }

        [Fact]
        public void ACharacterToldAgainMergesByNameUpToFullProgressAndASecondCategoryRaisesTheScore()
        {
            var inspiration = new Inspiration();
            // Entries are added as "tom" and then "Tom": the single merged entry shows that names
            // match regardless of case, 70 + 50 = 120 is capped at 100, and the two texts are
            // joined with a newline in the order added.
            inspiration.AddInspiration(new InspirationEntry { Category = InspirationCategory.Character, CharacterName = "tom", Inspiration = "Keeps the lamp", Progress = 70 });
            inspiration.AddInspiration(new InspirationEntry { Category = InspirationCategory.Character, CharacterName = "Tom", Inspiration = "My grandfather", Progress = 50 });
            var tom = Assert.Single(inspiration.InspirationEntries);
            Assert.Equal(100, tom.Progress);
            Assert.Equal("Keeps the lamp\nMy grandfather", tom.Inspiration);
            // One character entry at full progress reaches level index 2.
            Assert.Equal(2, inspiration.Score.LevelIndex);
            inspiration.AddInspiration(new InspirationEntry { Category = InspirationCategory.Location, LocationName = "lamp_room", Progress = 50 });
            // Progress adds up to 100 + 50 = 150, scaled by the multiplier for two categories and
            // compared to three decimal places.
            Assert.Equal(150 * InspirationScore.GetCategoryMultiplier(2), inspiration.Score.TotalScore, 3);
            Assert.Equal(3, inspiration.Score.LevelIndex);
        }

        [Fact]
        public void InspirationLevelsRiseWithTheScoreAndLightTheButtonBrighter()
        {
            var levels = InspirationLevelSystem.Levels;
            // Each level starts at its MinScore inclusive: exactly levels[1].MinScore is level 1
            // and 0.01 below it is still level 0.
            Assert.Equal(0, InspirationLevelSystem.GetLevelIndex(0f));
            Assert.Equal(1, InspirationLevelSystem.GetLevelIndex(levels[1].MinScore));
            Assert.Equal(0, InspirationLevelSystem.GetLevelIndex(levels[1].MinScore - 0.01f));
            // A score far above every threshold clamps to the last level.
            Assert.Equal(levels.Count - 1, InspirationLevelSystem.GetLevelIndex(100000f));
            // Button states are compared by their underlying ints, so no level may show a dimmer
            // button than the one before it.
            for (int i = 1; i < levels.Count; i++)
                Assert.True((int)levels[i].ButtonState >= (int)levels[i - 1].ButtonState);
            Assert.Equal(AnimatedButtonController.ButtonState.Maximum, levels[^1].ButtonState);
        }
    }

    /// <summary>The companion job from the start: sign in, the intro, typed ideas to Forge until Generate shows, then the game proposal.</summary>
    public class CompanionJobTests
    {
        [Fact]
        public void AfterSignInTheCompanionTakesATypedIdeaAndProposesAGame()
        {
            // The host is stopped in the outer finally, even when the loop below throws or times
            // out.
            var host = StartBackend();
            HostServicesInstaller.Install();
            PelnoRo.CoreServices.UI = null;
            const string idea = "A mystery in a lighthouse during a storm";
            // Tried every tenth frame: a look over the whole main scene's UI is costly, and one each frame slowed a loaded machine's frames,
            // and with them the companion's game-time entrances, to ~14 a second.
            static UniTask Do(Func<string> act) => UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && act() is var r && (r.StartsWith("clicked") || r.StartsWith("typed"))).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
            try
            {
                var (script, title, cost) = OnLoop(async () =>
                {
                    // Signs in interactively on a throwaway provider and destroys it before the
                    // scene loads, so the main scene starts after a sign-in has already happened.
                    var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                    await earlier.InitializeAsync();
                    Assert.True(await earlier.InteractiveLoginAsync());
                    UnityEngine.Object.Destroy(earlier);
                    await UniTask.Yield();
                    bool ready = false;
                    Action onReady = () => ready = true;
                    // Subscribed before the scene is created, so a ready event raised while the
                    // roots are built is not missed.
                    AIManager.AiReady.Handlers += onReady;
                    var roots = SceneLoader.CreateRoots(Program.MainScene);
                    try
                    {
                        await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                        await Do(() => HostUi.ClickElement("playbutton"));
                        // Typed lines count as game ideas only once the speech UI has the
                        // GameGeneration feature.
                        await UniTask.WaitUntil(() => PlayerSpeechUI.Obj.Features.HasFlag(PlayerSpeechFeatures.GameGeneration)).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                        foreach (var said in new[] { idea, "My grandfather Tom keeps the lamp burning" })
                        {
                            await Do(() => HostUi.TypeInto("inputField", said));
                            await Do(() => HostUi.ClickElement("sendButton"));
                            // Waits for each sent line to appear in the companion's script before
                            // sending the next, so the two sends never overlap.
                            await UniTask.WaitUntil(() => CompanionManager.Obj.CompanionData.GetScript()?.Contains(said) == true).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                        }
                        await Do(() => HostUi.ClickElement("generateButton"));
                        await Do(() => HostUi.TypeInto("popup-input", "Ida"));
                        await Do(() => HostUi.ClickElement("popup-no"));
                        await Do(() => HostUi.ClickElement("continue-btn"));
                        await UniTask.WaitUntil(() => GameProposalUI.Obj.isActiveAndEnabled).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                        var root = GameProposalUI.Obj.GetComponent<UIDocument>().rootVisualElement;
                        // Read inside the try, before the finally tears the scene down.
                        return (CompanionManager.Obj.CompanionData.GetScript(), root.Q<Label>("game-title").text, root.Q<Label>("accept-cost").text);
                    }
                    finally
                    {
                        AIManager.AiReady.Handlers -= onReady;
                        // Null-conditional because the companion may never have been created if
                        // startup timed out.
                        CompanionManager.Obj?.Tools?.DisposeToolRegistrations();
                        await TakeDown(roots);
                        // Teardown and a further wait of a few seconds come before floating text
                        // is cleared.
                        await UniTask.Delay(3000);
                        FloatingText.DestroyAll();
                    }
                }, 180);
                // The script records the player's lines with a "Player: " prefix.
                Assert.Contains("Player: " + idea, script);
                Assert.Contains("Inspiration Added", script);
                Assert.False(string.IsNullOrEmpty(title));
                // No pricing override is set here and no tier is picked, so the cost shown must
                // equal the configured Medium total.
                Assert.Equal(CompanionUiTests.Credits(GenerationTierConfig.ComputeTotalCredits(GenerationQuality.Medium)), cost);
            }
            finally { host.StopAsync().GetAwaiter().GetResult(); }
        }
    }
}
