using System;
using System.Collections.Generic;

namespace PelnoRo.Models
{
    /// <summary>
    /// A pool of credits granted to players, split into tiers.
    /// </summary>
    [Serializable]
    public class CreditPool
    {
        /// <summary>
        /// Both the id and the platform default to the "default" pool. Other platforms need their
        /// own id.
        /// </summary>
        public string id = "credit-pool:default";
        public string platform = "default";

        public bool isActive;                   // Master switch — no grants while false.
        /// <summary>
        /// Running totals across all tiers.
        /// </summary>
        public int totalGranted;
        public int playersGranted;

        /// <summary>
        /// Tiers are presumably consumed in list order.
        /// </summary>
        public List<CreditPoolTier> tiers = new List<CreditPoolTier>();
        public string depletedMessage = "";     // Shown when the pool is exhausted.

        public DateTime updatedAtUtc = DateTime.UtcNow; // Set on every write.
    }

    /// <summary>
    /// One tier of a credit pool.
    /// </summary>
    [Serializable]
    public class CreditPoolTier
    {
        /// <summary>
        /// A tier is exhausted when grantsIssued reaches maxGrants.
        /// </summary>
        public int maxGrants;
        public int perPlayerGrant;              // Credits granted per player from this tier
        public int grantsIssued;                // Server-owned progress
        public string tierName = "";
        public string popupMessage = "";
    }
}
