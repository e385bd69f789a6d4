/*
 * Serializable record describing one AI call: the feature and task, game, device, provider,
 * created asset and cost phase. Only taskName starts non-null, as an empty string.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class AICallContext
    {
        public FeatureIds featureId { get; set; }
        public string taskName { get; set; } = string.Empty;
        public TaskType taskType { get; set; }
        public string gameId { get; set; }
        public string deviceType { get; set; }
        public string deviceName { get; set; }
        public string createdAssetId { get; set; }
        public string providerName { get; set; }
        public CostPhase costPhase { get; set; }
    }
}
