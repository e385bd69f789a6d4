using System;
using System.Collections.Generic;
using System.Linq;
using PelnoRo;
using PelnoRo.Models;

/// <summary>
/// Credits-based generation tier configuration.
/// Each tier has a fixed credit cost per media category.
/// The player can mix tiers per category at cutscene time.
/// </summary>
public static partial class GenerationTierConfig
{
    // ─── Pricing (data-driven, server source of truth) ──────────────

    /// <summary>
    /// Active pricing bundle. Loaded from SD.settingsPrice on the game-ready
    /// prefetch. Drives all credit-cost lookups in this file. Do not hardcode
    /// numbers here — they must come from the server.
    /// </summary>
    private static readonly DualLocal<PricingOverrides> _activePricing = new DualLocal<PricingOverrides>();
    /// <summary>
    /// Null until assigned; every cost lookup below then yields 0 rather than failing.
    /// </summary>
    public static PricingOverrides ActivePricing
    {
        get => _activePricing.Value;
        set => _activePricing.Value = value;
    }

    /// <summary>
    /// VIP discount as a fraction (e.g. 0.20f for 20 %), read from the active
    /// pricing bundle. Returns 0 until the bundle is loaded — call sites that
    /// need accurate VIP math before then should pre-fetch settings via
    /// PricingPrefetch.EnsureLoadedBeforeProposal (called at the top of
    /// GameUIRoomConcept.FinalizeProposalCore and ProposeFromCurrentFields).
    /// </summary>
    public static float VipDiscountFraction => ActivePricing?.VipDiscountFraction ?? 0f;

    /// <summary>
    /// Apply the active VIP discount to an LLM-unit credit cost. Uses the
    /// server-driven discount percentage. Returns the original cost when not
    /// VIP or when ActivePricing hasn't loaded yet.
    /// </summary>
    public static int ApplyVipDiscount(int baseCost, bool isVip)
        => VipConstants.ApplyDiscount(baseCost, isVip, VipDiscountFraction);

    // ─── Tier lock / hide queries ───────────────────────────────────

    private static readonly HashSet<GenerationQuality> UnlockedTiers;
    private static readonly HashSet<GenerationQuality> HiddenTiers;

    /// <summary>
    /// A tier absent from UnlockedTiers counts as locked, so new enum values start locked.
    /// </summary>
    public static bool IsTierLocked(GenerationQuality tier) => !UnlockedTiers.Contains(tier);
    public static bool IsTierHidden(GenerationQuality tier) => HiddenTiers.Contains(tier);

    // ─── UI / display (state-only; rendering lives in Unity layer) ─

    private static readonly Dictionary<DisplayCategory, MediaCategory[]> CategoryMapping;
    private static readonly Dictionary<DisplayCategory, string> Labels;
    private static readonly Dictionary<GenerationQuality, string> TierLabels;
    private static readonly Dictionary<GenerationQuality, string> TierDescriptions;

    public static readonly DisplayCategory[] AllCategories;
    public static readonly GenerationQuality[] AllTiers;

    public static string GetLabel(DisplayCategory cat) => Labels[cat];
    public static string GetTierLabel(GenerationQuality tier) => TierLabels[tier];
    /// <summary>
    /// Example: a tier label "Pro" gives element name "tier-pro"; throws KeyNotFoundException for a
    /// tier without a label.
    /// </summary>
    public static string GetTierElementName(GenerationQuality tier) => $"tier-{TierLabels[tier].ToLower()}";
    public static string GetTierDescription(GenerationQuality tier) => TierDescriptions[tier];

    /// <summary>Which old enum categories map to this display category.</summary>
    public static MediaCategory[] GetMediaCategories(DisplayCategory cat)
        => CategoryMapping[cat];

    // ─── Per-category credit cost (state-only lookup against pricing bundle) ─

    /// <summary>Credit cost for one (tier, category) cell, read from the active pricing bundle.</summary>
    public static int GetCreditCost(GenerationQuality tier, DisplayCategory cat)
    {
        // Each missing level (no bundle, no tier row, no category cell) returns 0, so a 0 cost can
        // mean either free or not priced.
        var cells = ActivePricing?.Cells;
        if (cells == null) return 0;
        // Keys are enum names from ToString, so renaming an enum member breaks the match with
        // server data.
        if (!cells.TryGetValue(tier.ToString(), out var byCat)) return 0;
        if (!byCat.TryGetValue(cat.ToString(), out var cell)) return 0;
        return cell.Credits;
    }

    // ─── Computed total cost ────────────────────────────────────────

    /// <summary>
    /// Compute the total credit cost for a set of per-category tier selections,
    /// ordering-independently (same value for any display order in a loading
    /// bar), using the active pricing bundle's base-only reference formula:
    ///   total = SUM(base_c(primaryTier) * assetCount_c)  -  deduction
    /// where deduction = SUM(base_c(primaryTier) * mediaCount_c
    ///                      - base_c(perMediaTier or primaryTier) * mediaCount_c)
    /// i.e. each overridden primary category is credited with any per-media
    /// child whose tier is 'lower' (per TierRank), netted so nothing is
    /// double-counted. A child at or above its parent is NOT credited
    /// (the "lower than parent" rule, chosen with the team). Mirrors the
    /// backend LlmPricingService.ComputeGenerationCost reference formula
    /// (unified ProductCategory; assetCount==mediaCount for this surface).
    /// </summary>
    public static int ComputeTotalCredits(Dictionary<DisplayCategory, GenerationQuality> selections)
        => ActivePricing?.ComputeTotal(selections) ?? 0;

    /// <summary>
    /// Compute total for a uniform selection (all categories same tier).
    /// </summary>
    public static int ComputeTotalCredits(GenerationQuality uniformTier)
        => ComputeTotalCredits(CreateUniform(uniformTier));

    /// <summary>Total credit cost for a category selection. Dictionary overload.</summary>
    public static int GetTotalPrice(Dictionary<DisplayCategory, GenerationQuality> selections)
        => ComputeTotalCredits(selections);

    /// <summary>Check if all categories use the same tier.</summary>
    public static bool IsUniform(Dictionary<DisplayCategory, GenerationQuality> selections, out GenerationQuality tier)
    {
        // First() throws InvalidOperationException on an empty selection dictionary.
        var first = selections.Values.First();
        tier = first;
        return selections.Values.All(t => t == first);
    }

    /// <summary>Create uniform selections (all categories same tier).</summary>
    public static Dictionary<DisplayCategory, GenerationQuality> CreateUniform(GenerationQuality tier)
        => AllCategories.ToDictionary(c => c, _ => tier);

    // ─── Quality tier state ─────────────────────────────────────────

    /// <summary>
    /// Per-category tier selections last applied via <see cref="ApplyToSwitchboard"/>.
    /// Used by the loading UI to compute the credit cost of the current release
    /// from the pricing bundle.
    /// </summary>
    private static readonly DualLocal<Dictionary<DisplayCategory, GenerationQuality>> _lastAppliedSelections
        = new DualLocal<Dictionary<DisplayCategory, GenerationQuality>>();
    public static Dictionary<DisplayCategory, GenerationQuality> LastAppliedSelections
    {
        get => _lastAppliedSelections.Value;
        private set => _lastAppliedSelections.Value = value;
    }

    public static event Action QualityTierChanged;

    /// <summary>
    /// Push display selections into SwitchboardConfig.
    /// Called at Continue time (CutsceneModeUI) — NOT on player click.
    ///
    /// Sets the GenerationQuality level via SwitchboardConfig so GetMediaTier()
    /// (the ONLY function getters should use) returns the correct value.
    /// </summary>
    public static void ApplyToSwitchboard(Dictionary<DisplayCategory, GenerationQuality> selections)
    {
        // Copied so later edits to the caller's dictionary do not change the recorded selections
        // used for pricing.
        LastAppliedSelections = new Dictionary<DisplayCategory, GenerationQuality>(selections);
        // Single GenerationQuality level for the Switchboard: uniform selections apply that tier;
        // mixed selections apply the LOWEST selected tier so the screen can never request a visual
        // above what the player paid for.
        GenerationQuality level = IsUniform(selections, out var uniform) ? uniform : selections.Values.Min();
        var previous = SwitchboardConfigExtensions.ActiveQualityLevel;
        SwitchboardConfigExtensions.ActiveQualityLevel = level;
        // Fires only on an actual level change, so reapplying the same level raises no event even
        // if per-category selections differ.
        if (level != previous) QualityTierChanged?.Invoke();
    }

    /// <summary>
    /// Get which categories deviate from a base tier, as overrides.
    /// Canonical implementation for the styling panel. Sole source of truth.
    /// </summary>
    public static Dictionary<string, string> GetCategoryOverrides(
        Dictionary<DisplayCategory, GenerationQuality> selections,
        GenerationQuality baseTier)
    {
        var result = selections
            .Where(kvp => kvp.Value != baseTier)
            .ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.ToString());
        // Null, not an empty dictionary, signals no overrides; callers must null-check.
        return result.Count > 0 ? result : null;
    }

    /// <summary>
    /// Which media representation is used for Cutscene-category media (events, scene captions,
    /// proposals). Scenes ignore this (each scene generates at its own tier).
    /// Driven by the active quality level:
    ///   Ultra  ⇔ active level == Unlimited   → AI video
    ///   Images ⇔ any other level             → AI images
    /// </summary>
    public static MediaGenerationMode ActiveCutsceneMediaMode =>
        SwitchboardConfigExtensions.ActiveQualityLevel != GenerationQuality.Unlimited
            ? MediaGenerationMode.Images
            : MediaGenerationMode.Ultra;
}
