/*
 * Serializable view of a shared game: title, cover, description, public flag, creator details,
 * costs, quality tier, like, comment and play counts, and an acknowledgement flag.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class SharedGameDto
    {
        public string gameId { get; set; } = string.Empty;
        public string title { get; set; } = string.Empty;
        public string coverImageUrl { get; set; }
        /// <summary>
        /// Has no initializer, so it is DateTime.MinValue until assigned.
        /// </summary>
        public DateTime createdAt { get; set; }
        public string description { get; set; }
        public bool isPublic { get; set; }
        public string createdBy { get; set; }
        public string creatorId { get; set; }
        public int creatorDreamLevel { get; set; } = 1;
        /// <summary>
        /// The same five decimal costs as GameSummaryDto. totalCostUsd is stored, not computed from
        /// the other four.
        /// </summary>
        public decimal totalCostUsd { get; set; }
        public decimal generationCostUsd { get; set; }
        public decimal postGenCostUsd { get; set; }
        public decimal playthroughCostUsd { get; set; }
        public decimal cancelledCostUsd { get; set; }
        public string qualityTier { get; set; }
        public int likeCount { get; set; }
        public int commentCount { get; set; }
        public int playCount { get; set; }
        public bool playerAcknowledged { get; set; }
    }
}
