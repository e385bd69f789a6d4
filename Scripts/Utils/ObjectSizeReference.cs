/*
 * Holds width, depth and height ranges in meters for furniture and household categories, keyed by
 * lower-case names with underscores. Lookups normalize the caller's category the same way and fall
 * back to a wide default range for unknown or empty names. The table can be rendered as one text
 * block listing every category, used to check measured dimensions against a tolerance-widened
 * range, or reduced to a midpoint size. Throughout, width maps to the x axis, height to y and
 * depth to z.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Utils
{
    /// <summary>
    /// Reference utility to provide guidelines for reasonable real-world object sizes
    /// Used to help catch invalid dimensions in AI generated objects
    /// </summary>
    public static class ObjectSizeReference
    {
        // Size ranges for common objects (in meters)
        // Format is (minWidth, maxWidth, minDepth, maxDepth, minHeight, maxHeight)
        private static readonly Dictionary<string, SizeRange> _sizeRanges = new Dictionary<string, SizeRange>
        {
            // Furniture
            { "chair", new SizeRange(0.45f, 0.55f, 0.45f, 0.55f, 0.8f, 1.2f) },
            { "armchair", new SizeRange(0.7f, 0.9f, 0.7f, 0.9f, 0.85f, 1.1f) },
            { "sofa", new SizeRange(1.5f, 2.5f, 0.7f, 0.9f, 0.8f, 1.0f) },
            { "stool", new SizeRange(0.3f, 0.5f, 0.3f, 0.5f, 0.4f, 0.8f) },
            { "bench", new SizeRange(1.0f, 2.0f, 0.3f, 0.5f, 0.4f, 0.5f) },
            { "table", new SizeRange(1.2f, 2.0f, 0.6f, 1.0f, 0.7f, 0.8f) },
            { "desk", new SizeRange(1.0f, 1.6f, 0.5f, 0.8f, 0.7f, 0.8f) },
            { "coffee_table", new SizeRange(0.8f, 1.4f, 0.4f, 0.8f, 0.35f, 0.5f) },
            { "side_table", new SizeRange(0.3f, 0.6f, 0.3f, 0.6f, 0.5f, 0.8f) },
            { "dining_table", new SizeRange(1.4f, 2.4f, 0.8f, 1.2f, 0.7f, 0.8f) },
            { "bookshelf", new SizeRange(0.6f, 1.2f, 0.2f, 0.4f, 1.5f, 2.4f) },
            { "wardrobe", new SizeRange(1.0f, 2.0f, 0.5f, 0.7f, 1.8f, 2.4f) },
            { "dresser", new SizeRange(1.0f, 1.6f, 0.4f, 0.6f, 0.7f, 1.2f) },
            { "cabinet", new SizeRange(0.6f, 1.2f, 0.3f, 0.5f, 0.7f, 2.0f) },
            { "chest", new SizeRange(0.6f, 1.2f, 0.4f, 0.6f, 0.4f, 0.6f) },
            
            // Beds
            { "bed", new SizeRange(1.9f, 2.1f, 1.0f, 2.0f, 0.4f, 0.7f) },
            { "single_bed", new SizeRange(1.9f, 2.0f, 0.9f, 1.0f, 0.4f, 0.6f) },
            { "double_bed", new SizeRange(1.9f, 2.0f, 1.35f, 1.5f, 0.4f, 0.6f) },
            { "king_bed", new SizeRange(2.0f, 2.1f, 1.8f, 2.0f, 0.5f, 0.7f) },
            
            // Electronics
            { "tv", new SizeRange(0.8f, 1.8f, 0.05f, 0.15f, 0.45f, 1.0f) },
            { "monitor", new SizeRange(0.4f, 0.8f, 0.05f, 0.15f, 0.3f, 0.5f) },
            { "laptop", new SizeRange(0.3f, 0.4f, 0.2f, 0.3f, 0.02f, 0.03f) },
            { "speaker", new SizeRange(0.15f, 0.4f, 0.15f, 0.4f, 0.2f, 1.2f) },
            { "refrigerator", new SizeRange(0.55f, 0.7f, 0.55f, 0.7f, 1.6f, 2.0f) },
            { "stove", new SizeRange(0.5f, 0.7f, 0.5f, 0.7f, 0.85f, 0.95f) },
            { "microwave", new SizeRange(0.45f, 0.6f, 0.35f, 0.45f, 0.25f, 0.35f) },
            { "dishwasher", new SizeRange(0.55f, 0.65f, 0.55f, 0.65f, 0.8f, 0.9f) },
            
            // Bathroom
            { "toilet", new SizeRange(0.35f, 0.45f, 0.6f, 0.8f, 0.7f, 0.8f) },
            { "sink", new SizeRange(0.4f, 0.8f, 0.35f, 0.5f, 0.15f, 0.25f) },
            { "bathtub", new SizeRange(1.4f, 1.8f, 0.7f, 0.8f, 0.5f, 0.6f) },
            { "shower", new SizeRange(0.8f, 1.2f, 0.8f, 1.2f, 2.0f, 2.2f) },
            
            // Decorative
            { "mirror", new SizeRange(0.3f, 1.2f, 0.02f, 0.05f, 0.4f, 1.8f) },
            { "painting", new SizeRange(0.2f, 1.5f, 0.02f, 0.05f, 0.2f, 1.2f) },
            { "vase", new SizeRange(0.1f, 0.3f, 0.1f, 0.3f, 0.15f, 0.6f) },
            { "plant", new SizeRange(0.2f, 0.5f, 0.2f, 0.5f, 0.3f, 2.0f) },
            { "lamp", new SizeRange(0.2f, 0.4f, 0.2f, 0.4f, 0.3f, 1.8f) },
            
            // Papers and documents
            { "document", new SizeRange(0.21f, 0.3f, 0.001f, 0.003f, 0.28f, 0.42f) },
            { "blueprint", new SizeRange(0.42f, 0.84f, 0.001f, 0.005f, 0.59f, 1.19f) },
            { "picture", new SizeRange(0.1f, 0.3f, 0.001f, 0.003f, 0.13f, 0.4f) },
            { "magazine", new SizeRange(0.2f, 0.22f, 0.002f, 0.005f, 0.26f, 0.3f) },
            
            // Doors and windows
            { "door", new SizeRange(0.7f, 0.9f, 0.03f, 0.05f, 2.0f, 2.1f) },
            { "window", new SizeRange(0.6f, 2.0f, 0.1f, 0.15f, 0.8f, 1.8f) },
            { "curtain", new SizeRange(0.6f, 3.0f, 0.05f, 0.1f, 1.5f, 2.7f) },
            
            // Rooms and floors
            { "rug", new SizeRange(1.0f, 4.0f, 1.0f, 3.0f, 0.01f, 0.03f) }
        };
        
        /// <summary>
        /// Get the recommended size range for an object category
        /// </summary>
        public static SizeRange GetSizeRange(string category)
        {
            // Null or empty input gets the default range (0.1–5 m wide and deep, 0.1–3 m high)
            // instead of failing the lookup.
            if (string.IsNullOrEmpty(category)) return SizeRange.Default;
            
            // Normalize the category name
            string normalized = category.ToLowerInvariant().Replace(" ", "_");
            
            // Look for direct match
            if (_sizeRanges.TryGetValue(normalized, out SizeRange range))
                return range;
            
            // Unknown categories also land here, so the returned value alone cannot tell a real
            // match from the fallback; IsWithinRange repeats the key check for that reason.
            return SizeRange.Default;
        }
        
        /// <summary>
        /// Generate a reference text with all size guidelines
        /// </summary>
        public static string GetSizeGuidelinesText()
        {
            // Builds the text line by line and joins the lines with "\n" at the end.
            List<string> lines = new List<string>();
            
            lines.Add("ObjectSizeGuidelines: [");
            
            // One output line is produced per table entry, so adding a category to the dictionary
            // adds it here with no other change.
            foreach (var entry in _sizeRanges)
            {
                // Reverses the normalization done in GetSizeRange, so "coffee_table" appears as
                // "coffee table".
                string category = entry.Key.Replace("_", " ");
                SizeRange range = entry.Value;
                
                // Doubled braces are literal braces inside the interpolated string, and each bound
                // is printed with two decimals, so the chair entry reads width "0.45-0.55", depth
                // "0.45-0.55", height "0.80-1.20".
                lines.Add($"  {{ \"category\": \"{category}\", \"typical_size_m\": {{ \"width\": \"{range.MinWidth:0.00}-{range.MaxWidth:0.00}\", \"depth\": \"{range.MinDepth:0.00}-{range.MaxDepth:0.00}\", \"height\": \"{range.MinHeight:0.00}-{range.MaxHeight:0.00}\" }} }}");
            }
            
            lines.Add("]");
            
            return string.Join("\n", lines);
        }
        
        /// <summary>
        /// Check if object dimensions are within reasonable range for their category
        /// </summary>
        public static bool IsWithinRange(string category, Vector3 dimensions, float tolerance = 1.5f)
        {
            // Minimums are divided by the tolerance and maximums multiplied by it. For a chair
            // with the default 1.5, width may be 0.30–0.825 and height about 0.53–1.8, so a 2.0 m
            // tall chair fails. A tolerance of 1 checks the table ranges exactly, and unknown
            // categories always pass.
            SizeRange range = GetSizeRange(category);
            
            // If we're unsure about the category, allow a wide range
            if (string.IsNullOrEmpty(category) || !_sizeRanges.ContainsKey(category.ToLowerInvariant().Replace(" ", "_")))
                return true;
            
            // Check if dimensions are within tolerance of the expected range
            return dimensions.x >= range.MinWidth / tolerance && dimensions.x <= range.MaxWidth * tolerance &&
                   dimensions.z >= range.MinDepth / tolerance && dimensions.z <= range.MaxDepth * tolerance &&
                   dimensions.y >= range.MinHeight / tolerance && dimensions.y <= range.MaxHeight * tolerance;
        }
        
        /// <summary>
        /// Get typical size for a category
        /// </summary>
        public static Vector3 GetTypicalSize(string category)
        {
            // Unknown or empty categories resolve to the default range here, giving a midpoint of
            // (2.55, 1.55, 2.55).
            SizeRange range = GetSizeRange(category);
            
            // Each component is the midpoint of its range, ordered x = width, y = height, z =
            // depth. A chair gives (0.5, 1.0, 0.5).
            return new Vector3(
                (range.MinWidth + range.MaxWidth) * 0.5f,
                (range.MinHeight + range.MaxHeight) * 0.5f,
                (range.MinDepth + range.MaxDepth) * 0.5f
            );
        }
    }

    /// <summary>
    /// Represents the typical size range of an object category
    /// </summary>
    public struct SizeRange
    {
        /// <summary>
        /// Each dimension has a min/max pair in meters, and nothing here checks that the minimum is
        /// below the maximum.
        /// </summary>
        public float MinWidth;
        public float MaxWidth;
        public float MinDepth;
        public float MaxDepth;
        public float MinHeight;
        public float MaxHeight;
        
        /// <summary>
        /// The arguments run width, depth, height, which differs from the width, height, depth
        /// order of the Vector3 values the other methods build or read.
        /// </summary>
        public SizeRange(float minWidth, float maxWidth, float minDepth, float maxDepth, float minHeight, float maxHeight)
        {
            MinWidth = minWidth;
            MaxWidth = maxWidth;
            MinDepth = minDepth;
            MaxDepth = maxDepth;
            MinHeight = minHeight;
            MaxHeight = maxHeight;
        }
        
        /// <summary>
        /// Used by GetSizeRange whenever a category is empty or missing from the table.
        /// </summary>
        public static readonly SizeRange Default = new SizeRange(0.1f, 5f, 0.1f, 5f, 0.1f, 3f);
    }
}
