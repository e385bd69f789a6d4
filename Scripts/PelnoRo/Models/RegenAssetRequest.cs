using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class RegenAssetRequest
    {
        /// <summary>Display category of the slot being regenerated.</summary>
        public DisplayCategory Category;
        /// <summary>Quality tier to regenerate.</summary>
        public GenerationQuality Tier;
    }
}
