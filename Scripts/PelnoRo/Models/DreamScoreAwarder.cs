using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models
{
    /// <summary>
    /// The single place for awarding Dream Score (which drives Dream Level).
    /// Every award path should call this rather than mutating dreamScore directly.
    /// </summary>
    public static class DreamScoreAwarder
    {
        /// <summary>
        /// The history keeps at most this many entries. Older entries are dropped by `updatedUtc`,
        /// not by when they were inserted.
        /// </summary>
        private const int MaxRecentEntries = 50;

        /// <summary>
        /// Grants `amount` points from `source` to `player`, recomputes dreamLevel, and --
        /// if this grant crossed at least one level threshold and no earlier unacknowledged
        /// boundary is already waiting (pendingLevelUpFrom == 0) -- flags
        /// pendingLevelUpFrom to the user's pre-award level.
        /// Returns true if a level-up episode was newly queued.
        /// </summary>
        public static bool Award(Player player, int amount, DreamScoreEntry source)
        {
            // Zero, negative and null-player awards change nothing, so score never decreases
            // through this path.
            if (player == null || amount <= 0) return false;

            // The old level is read from the stored field, not from the score. A stored value of 0
            // or less counts as 1, so a fresh player is never reported as jumping from level 0.
            int oldLevel = player.dreamLevel < 1 ? 1 : player.dreamLevel;
            player.dreamScore += amount;
            int newLevel = DreamLevelConfig.LevelFromScore(player.dreamScore);
            player.dreamLevel = newLevel;

            // History is recorded before the level-up decision, but it does not depend on that
            // decision. A null source still awards the score.
            RecordSource(player, amount, source);

            // Only one level-up episode is queued at a time. Later grants while one is pending
            // still raise dreamLevel but leave pendingLevelUpFrom at the earliest unacknowledged
            // level, so a multi-level climb is reported as a single episode.
            if (newLevel > oldLevel && player.pendingLevelUpFrom <= 0)
            {
                player.pendingLevelUpFrom = oldLevel;
                return true;
            }
            return false;
        }

        // Coalesces into an existing entry with a matching groupKey rather than adding
        // a new entry, capped at the 50 most recently *updated* entries.
        private static void RecordSource(Player player, int amount, DreamScoreEntry source)
        {
            if (source == null) return;
            player.recentScoreEntries ??= new List<DreamScoreEntry>();

            // Matching uses `==` on groupKey, so two sources with the same key, including both
            // null, are merged into one entry.
            var existing = player.recentScoreEntries.FirstOrDefault(e => e.groupKey == source.groupKey);
            if (existing != null)
            {
                existing.points += amount;
                existing.count++;
                existing.updatedUtc = source.updatedUtc; // re-sorts this game to the top of the list, intentionally
            }
            else
            {
                // The caller's object is stored itself, and its points and count are overwritten.
                // Reusing the same instance for a later award will mutate the stored entry.
                source.points = amount;
                source.count = 1;
                player.recentScoreEntries.Add(source);
            }

            // The trim rebuilds the list sorted newest first by `updatedUtc`. Insertion order is
            // lost only when the count goes over 50.
            if (player.recentScoreEntries.Count > MaxRecentEntries)
            {
                player.recentScoreEntries = player.recentScoreEntries
                    .OrderByDescending(e => e.updatedUtc)
                    .Take(MaxRecentEntries)
                    .ToList();
            }
        }
    }
}
