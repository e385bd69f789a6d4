using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models
{
    /// <summary>
    /// The server's credit pricing bundle: one credit cell per (quality tier, display category),
    /// keyed by the enum names, plus the VIP discount.
    /// </summary>
    [Serializable]
    public class PricingOverrides
    {
        [Serializable]
        public class PricingCell
        {
            public int Credits { get; set; }
        }

        /// <summary>Tier name → display category name → credit cell.</summary>
        public Dictionary<string, Dictionary<string, PricingCell>> Cells { get; set; } = new Dictionary<string, Dictionary<string, PricingCell>>();

        /// <summary>VIP discount as a fraction, e.g. 0.2 for 20 %.</summary>
        public float VipDiscountFraction { get; set; }

        public int GetCredits(GenerationQuality tier, DisplayCategory cat)
            => Cells != null && Cells.TryGetValue(tier.ToString(), out var byCat) && byCat != null
               && byCat.TryGetValue(cat.ToString(), out var cell) && cell != null ? cell.Credits : 0;

        /// <summary>
        /// Total credits for a per-category selection: each category is charged at the tier chosen for it,
        /// so a category set below the others is credited down to its own tier's price.
        /// </summary>
        public int ComputeTotal(Dictionary<DisplayCategory, GenerationQuality> selections)
            => selections?.Sum(kvp => GetCredits(kvp.Value, kvp.Key)) ?? 0;
    }
}
