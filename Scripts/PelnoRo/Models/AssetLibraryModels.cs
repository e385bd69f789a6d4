using System;
using System.Collections.Generic;

namespace PelnoRo.Models
{
    /// <summary>One asset of the shared asset library's catalog for an asset type.</summary>
    [Serializable]
    public class AssetCatalogEntry
    {
        public string AssetPath { get; set; }
        public string AssetName { get; set; }
        public string Genre { get; set; }
        public List<string> Keywords { get; set; } = new List<string>();
    }

    /// <summary>A keyword search of the shared asset library.</summary>
    [Serializable]
    public class AssetKeywordSearchRequest
    {
        public List<string> Keywords { get; set; }
        public Dictionary<string, float> KeywordWeights { get; set; }
        public string AssetType { get; set; }
        public Dictionary<string, float> GenreWeights { get; set; }
        public string Name { get; set; }
        public int Limit { get; set; } = 1;
        public List<string> ExcludePaths { get; set; }
        public bool RequireGenerationValidated { get; set; }
        public string Gender { get; set; }
    }

    /// <summary>One hit of a keyword search, best first.</summary>
    [Serializable]
    public class AssetSearchResult
    {
        public string AssetPath { get; set; }
        public string Genre { get; set; }
        public float Score { get; set; }
        public string AssetName { get; set; }
        public string AssetGenre { get; set; }
        public float GenreWeight { get; set; }
        public List<string> AssetKeywords { get; set; }
        public List<string> MatchedKeywords { get; set; }
        public int MatchCount { get; set; }
        public float WeightedScore { get; set; }
        /// <summary>How the hit matched (e.g. "Exact", "Partial"), as the library reports it.</summary>
        public string MatchTier { get; set; }
        /// <summary>How many assets of the type were considered.</summary>
        public int TotalCandidates { get; set; }
        /// <summary>The request's keywords the asset did not match.</summary>
        public List<string> UnmatchedKeywords { get; set; }
        /// <summary>Whether the asset's generation was checked as correct.</summary>
        public bool GenerationIsValidated { get; set; }
    }
}
