using System;
using System.Collections.Generic;
using PelnoRo.Models;

namespace AILib
{
    /// <summary>
    /// When and by whom a game was generated, and with which quality settings.
    /// </summary>
    public class GameGenerationInfo
    {
        public DateTime GeneratedAt;
        public string GeneratedBy;
        public GenerationQuality QualityTier;
        /// <summary>Per-category quality overrides (category name to quality name); null when uniform.</summary>
        public Dictionary<string, string> CategoryOverrides;
    }
}
