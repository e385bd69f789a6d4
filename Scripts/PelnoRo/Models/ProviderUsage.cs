using System;

namespace PelnoRo.Models
{
    // Per-provider usage rollup
    [Serializable]
    public class ProviderUsageBlock
    {
        /// <summary>
        /// Decimal keeps fractional token counts and cost sums exact across many additions,
        /// avoiding float rounding drift.
        /// </summary>
        public decimal InputUnits { get; set; } // tokens, or image count for image models
        public decimal OutputUnits { get; set; } // tokens, or 0 for image models
        public decimal CachedUnits { get; set; } // cached tokens, or 0 for image models
        public decimal TotalCostUsd { get; set; }
        public int QueryCount { get; set; }
    }

    /// <summary>
    /// One row per provider and model pair, with usage split into three phases. The blocks are
    /// initialised non-null so callers can add to them without checks.
    /// </summary>
    [Serializable]
    public class ProviderCostBreakdownRow
    {
        public string SwitchboardProvider { get; set; } = string.Empty;
        public string ModelType { get; set; } = string.Empty;
        public ProviderUsageBlock Generation { get; set; } = new();
        public ProviderUsageBlock PostGeneration { get; set; } = new();
        public ProviderUsageBlock Playthrough { get; set; } = new();
    }
}
