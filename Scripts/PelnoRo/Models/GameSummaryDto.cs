/*
 * Serializable summary of a game: identity, description, cover and definition paths, creator,
 * update time and five decimal cost figures.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class GameSummaryDto
    {
        public string id { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public string description { get; set; }
        public string coverImagePath { get; set; }
        public string creatingUserId { get; set; } = string.Empty;
        /// <summary>
        /// totalCostUsd is a stored value of its own. No member here computes it from the other
        /// four costs.
        /// </summary>
        public decimal totalCostUsd { get; set; }
        public decimal generationCostUsd { get; set; }
        public decimal postGenCostUsd { get; set; }
        public decimal playthroughCostUsd { get; set; }
        public decimal cancelledCostUsd { get; set; }
        public string gameDefinitionPath { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so it is DateTime.MinValue until assigned.
        /// </summary>
        public DateTime updatedAt { get; set; }
    }
}
