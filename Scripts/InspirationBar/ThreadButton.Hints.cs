using System.Collections.Generic;
using System.Linq;
using AILib;
using EnumUtils = PelnoRo.EnumUtils;

namespace InspirationBar
{
    /// <summary>
    /// Generates progress hints based on missing or weak inspiration categories.
    /// Provides actionable suggestions to guide users toward play readiness.
    /// </summary>
    public static class InspirationHintGenerator
    {
        /// <summary>
        /// Generates hints for improving inspiration toward play.
        /// Returns hints ordered by priority (missing categories first, then weak ones).
        /// </summary>
        public static List<string> Generate(Inspiration inspiration, float currentScore)
        {
            // The returned order is missing categories, then weak ones, then pictures, then at
            // most one encouragement line.
            List<string> hints = new List<string>();

            // Handle empty state
            if (!inspiration.Any())
            {
                // With no inspiration at all, only this hint is returned and the score is ignored.
                hints.Add("💡 Share your first idea to begin!");
                return hints;
            }

            // Missing categories (0% progress) - highest priority
            AddMissingCategoryHints(inspiration, hints);

            // Low categories (1-29% progress) - medium priority
            AddLowCategoryHints(inspiration, hints);

            // Image hints
            AddImageHints(inspiration, hints);

            // Encouragement based on score level
            AddEncouragementHint(currentScore, hints);

            return hints;
        }

        /// <summary>
        /// Generates hints for categories with 0% progress.
        /// </summary>
        private static void AddMissingCategoryHints(Inspiration inspiration, List<string> hints)
        {
            foreach (InspirationCategory category in EnumUtils.Entries<InspirationCategory>())
            {
                // Written as not greater than zero so that negative progress also counts as
                // missing.
                if (!(inspiration.Progress(category) > 0f))
                {
                    // Categories without a line here return null and add no missing-category hint.
                    string hint = category switch
                    {
                        InspirationCategory.Character => "👤 Tell me about a character you'd like to meet!",
                        InspirationCategory.Relationship => "💕 What connections between characters intrigue you?",
                        InspirationCategory.Goal => "🎯 What goals or challenges sound exciting?",
                        InspirationCategory.Location => "🏰 Describe a place you'd love to explore!",
                        _ => null
                    };

                    if (hint != null)
                    {
                        hints.Add(hint);
                    }
                }
            }
        }

        /// <summary>
        /// Generates hints for categories with progress between 1% and 29%.
        /// </summary>
        private static void AddLowCategoryHints(Inspiration inspiration, List<string> hints)
        {
            foreach (InspirationCategory category in EnumUtils.Entries<InspirationCategory>())
            {
                float progress = inspiration.Progress(category);
                // Progress is compared on a 0 to 100 scale: values above 0 and below 30 count as
                // weak, so 29.9 qualifies and 30 does not.
                if (progress > 0 && progress < 30)
                {
                    // The plural is built by lowercasing the enum name and adding "s", for example
                    // Character becomes "characters".
                    hints.Add($"📝 Tell me more about {category.ToString().ToLower()}s to strengthen your story!");
                }
            }
        }

        /// <summary>
        /// Generates hints related to images.
        /// </summary>
        private static void AddImageHints(Inspiration inspiration, List<string> hints)
        {
            // With no images at all, one general picture hint is added instead of the
            // per-character ones.
            if (!inspiration.InspirationImages.Any())
            {
                hints.Add("📷 Add a picture to bring your vision to life!");
            }
            else
            {
                // At most two character picture hints are added, however many characters lack a
                // picture.
                var missingImages = inspiration
                    .CharacterVisualNamesWithoutPictures()
                    .Take(2);

                foreach (string name in missingImages)
                {
                    hints.Add($"📸 Share a picture of {name}!");
                }
            }
        }

        /// <summary>
        /// Adds an encouragement hint based on score, or a fallback when no other hints exist.
        /// </summary>
        private static void AddEncouragementHint(float score, List<string> hints)
        {
            // Checked from the highest threshold down, so a score of 320 gets only the 300 line.
            if (score >= 300f)
            {
                hints.Add("🔥 Your vision is ablaze with potential!");
            }
            else if (score >= 170f)
            {
                hints.Add("⭐ Rich inspiration! Add more for an epic experience!");
            }
            else if (score >= 80f)
            {
                hints.Add("✨ Looking good! More details = more magic!");
            }
            else if (hints.Count == 0)
            {
                // The fallback line appears only when the score is below 80 and no earlier hint
                // was added.
                hints.Add("💭 Keep sharing your ideas!");
            }
        }
    }
}
