/*
 * Turns comma-separated keyword text into either a plain list or a case-insensitive map of
 * weights, where an entry may end in :N.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo
{
    public static class KeywordUtils
    {
        /// <summary>
        /// Weights are stripped and entries of one character or less are dropped, e.g. "banana:3,
        /// a, car" gives banana and car; duplicates remain in the list.
        /// </summary>
        public static List<string> ParseKeywordList(string? keywords)
        {
            if (string.IsNullOrWhiteSpace(keywords))
                return new List<string>();

            return keywords
                .Split(',')
                .Select(k => StripWeight(k.Trim()))
                .Where(k => k.Length > 1)
                .ToList();
        }

        /// <summary>
        /// Parse a comma-separated keyword string with weight support (1-5).
        /// Formats: "banana", "banana:3", "banana, car:5"
        /// Returns the keywords (case-insensitive keys) with their weights.
        /// </summary>
        public static Dictionary<string, int> ParseKeywordWeights(string? keywords)
        {
            var weights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(keywords))
                return weights;

            foreach (var entry in keywords.Split(','))
            {
                var trimmed = entry.Trim();
                if (trimmed.Length < 2)
                    continue;

                // Check for weight suffix: "banana:3"
                var colonIdx = trimmed.LastIndexOf(':');
                // Only a colon after the first character followed by an integer counts as a
                // weight; "car:9" is clamped to 5 and "car:0" to 1, while "a:b" is kept whole with
                // weight 1.
                if (colonIdx > 0 && int.TryParse(trimmed.Substring(colonIdx + 1), out var weight))
                {
                    var word = trimmed.Substring(0, colonIdx).Trim();
                    if (word.Length > 1)
                        weights[word] = Math.Clamp(weight, 1, 5);
                }
                else
                {
                    // A later duplicate of a key, in any letter case, overwrites the earlier
                    // weight.
                    weights[trimmed] = 1;
                }
            }

            return weights;
        }

        static string StripWeight(string entry)
        {
            // Strip :N suffix if present
            var colonIdx = entry.LastIndexOf(':');
            if (colonIdx > 0 && int.TryParse(entry.Substring(colonIdx + 1), out _))
                return entry.Substring(0, colonIdx).Trim();
            return entry;
        }
    }
}
