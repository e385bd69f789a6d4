/*
 * Tests for the pricing of generation tiers, the routing of the media provider switchboard,
 * dream-score awards and the labels of catalog prices. Pricing builds a small price table with
 * only two tiers filled in. Each test sets static GenerationTierConfig state or subscribes to its
 * events, and then checks the results of the library calls against numbers worked out from that
 * table.
 */
using System.Collections.Generic;
using PelnoRo;
using PelnoRo.Models;
using Xunit;

namespace Game.Tests
{
    public class PricingAndScoreTests
    {
        /// <summary>
        /// Only Lite and Medium rows are filled: 1 credit per category at Lite and 10 at Medium. A
        /// tier with no row, such as Ultra, is left out.
        /// </summary>
        private static PricingOverrides Pricing(float vip = 0.2f)
        {
            var p = new PricingOverrides { VipDiscountFraction = vip };
            foreach (var tier in new[] { GenerationQuality.Lite, GenerationQuality.Medium })
            {
                var row = new Dictionary<string, PricingOverrides.PricingCell>();
                foreach (var cat in GenerationTierConfig.AllCategories)
                    row[cat.ToString()] = new PricingOverrides.PricingCell { Credits = tier == GenerationQuality.Lite ? 1 : 10 };
                p.Cells[tier.ToString()] = row;
            }
            return p;
        }

        [Fact]
        public void Proposal_cost_sums_each_category_at_its_tier_and_vip_discounts_it()
        {
            // ActivePricing is static, so every later pricing call in this process uses this
            // table.
            GenerationTierConfig.ActivePricing = Pricing();
            int categories = GenerationTierConfig.AllCategories.Length;
            Assert.Equal(10 * categories, GenerationTierConfig.ComputeTotalCredits(GenerationQuality.Medium));

            var mixed = GenerationTierConfig.CreateUniform(GenerationQuality.Medium);
            mixed[DisplayCategory.Voice] = GenerationQuality.Lite;
            // With every category at Medium but Voice at Lite, the cost is 10 for each of the
            // other categories and 1 for Voice. With 6 categories that would be 51.
            Assert.Equal(10 * (categories - 1) + 1, GenerationTierConfig.ComputeTotalCredits(mixed));
            // A VIP fraction of 0.2 on 60 credits leaves 60 × 0.8 = 48.
            Assert.Equal(48, GenerationTierConfig.ApplyVipDiscount(60, isVip: true));
            Assert.Equal(60, GenerationTierConfig.ApplyVipDiscount(60, isVip: false));
            // Ultra has no row in the table, and its cost comes out as 0.
            Assert.Equal(0, GenerationTierConfig.GetCreditCost(GenerationQuality.Ultra, DisplayCategory.Voice));
            Assert.Equal("tier-lite", GenerationTierConfig.GetTierElementName(GenerationQuality.Lite));
        }

        [Fact]
        public void Mixed_selection_applies_the_lowest_tier_to_the_switchboard_and_reports_overrides()
        {
            var selections = GenerationTierConfig.CreateUniform(GenerationQuality.High);
            selections[DisplayCategory.Object] = GenerationQuality.Standard;
            bool changed = false;
            void OnChanged() => changed = true;
            GenerationTierConfig.QualityTierChanged += OnChanged;
            // The handler is removed in finally, so the static event does not keep it.
            try { GenerationTierConfig.ApplyToSwitchboard(selections); }
            finally { GenerationTierConfig.QualityTierChanged -= OnChanged; }

            // The switchboard gets the lowest tier chosen, here Standard from the one category set
            // to it.
            Assert.Equal(GenerationQuality.Standard, SwitchboardConfigExtensions.ActiveQualityLevel);
            Assert.True(changed);
            var overrides = GenerationTierConfig.GetCategoryOverrides(selections, GenerationQuality.High);
            // Only categories that differ from the base tier are reported, keyed and valued by
            // their names. A uniform selection gives null.
            Assert.Equal(new Dictionary<string, string> { ["Object"] = "Standard" }, overrides);
            Assert.Null(GenerationTierConfig.GetCategoryOverrides(GenerationTierConfig.CreateUniform(GenerationQuality.High), GenerationQuality.High));
        }

        [Fact]
        public void Switchboard_route_falls_back_to_the_nearest_lower_tier()
        {
            var config = new SwitchboardConfig();
            config.Routes["CoverImage"] = new Dictionary<string, List<string>>
            {
                ["Lite"] = new List<string> { "Fal:FluxSchnell" },
                ["High"] = new List<string> { "OpenAI:gpt-image-1", "Fal:FluxDev" },
            };
            // Routes exist only for Lite and High. Medium falls back to Lite's list and Ultra to
            // High's, and Draft is expected to get Lite's list too.
            Assert.Equal(new[] { "Fal:FluxSchnell" }, config.GetProviders(MediaCategory.CoverImage, GenerationQuality.Medium));
            Assert.Equal(2, config.GetProviders(MediaCategory.CoverImage, GenerationQuality.Ultra).Count);
            Assert.Equal(new[] { "Fal:FluxSchnell" }, config.GetProviders(MediaCategory.CoverImage, GenerationQuality.Draft));
            // A category with no route gets an empty list, not an exception.
            Assert.Empty(config.GetProviders(MediaCategory.Video, GenerationQuality.High));

            var roundTrip = SwitchboardConfigExtensions.FromJson(config.ToJson());
            // The JSON round trip keeps the providers' order, with the first provider still first.
            Assert.Equal("OpenAI:gpt-image-1", roundTrip.GetProviders(MediaCategory.CoverImage, GenerationQuality.High)[0]);
        }

        [Fact]
        public void Dream_score_award_raises_the_level_and_queues_one_level_up()
        {
            var player = new Player { dreamScore = 0, dreamLevel = 1 };
            // Starting from 0 points at level 1, an award of 155 returns true, reaches level 3 and
            // records 1 as the level the pending level-up starts from.
            Assert.True(DreamScoreAwarder.Award(player, 155, new DreamScoreEntry { groupKey = "game-1" }));
            Assert.Equal(3, player.dreamLevel);
            Assert.Equal(1, player.pendingLevelUpFrom);

            // A second award in the same group returns false and leaves the pending level-up from
            // 1. It merges into the single entry, giving 155 + 200 = 355 points.
            Assert.False(DreamScoreAwarder.Award(player, 200, new DreamScoreEntry { groupKey = "game-1" }));
            Assert.Equal(1, player.pendingLevelUpFrom);
            Assert.Single(player.recentScoreEntries);
            Assert.Equal(355, player.recentScoreEntries[0].points);
            // Negative points with no entry are refused.
            Assert.False(DreamScoreAwarder.Award(player, -5, null));
        }

        [Fact]
        public void Catalog_prices_format_per_unit()
        {
            // An input cost of 0.000015 per unit, times a million, gives the "$15/1M in" label.
            Assert.Equal("$15/1M in", PricingFormat.Label(new PricingEntry { ModelType = "LLM", InputCost = 0.000015m, DisplayCostOverride = -1m }));
            Assert.Equal("free", PricingFormat.Label(new PricingEntry { ModelType = "Image", OutputCost = 0m, OutputUnit = "img_jpeg", DisplayCostOverride = -1m }));
            // The TTS display cost is expected to be 0.05, a thousand times the per-character
            // 0.00005, checked to four decimal places.
            Assert.Equal(0.05f, PricingFormat.DisplayCost(new PricingEntry { ModelType = "TTS", OutputUnit = "characters", OutputCost = 0.00005m, DisplayCostOverride = -1m }), 4);
        }
    }
}
