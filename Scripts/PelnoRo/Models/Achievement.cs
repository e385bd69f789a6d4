/*
 * Holds the fixed table of achievement tiers and answers which of them a Player's counters meet.
 * Each definition ties one Player counter, chosen by its stat, to a threshold and a Dream Score
 * reward. The table is indexed once into an ordinal id dictionary for Get. ReadStat maps a stat to
 * the matching Player field, IsSatisfied compares that value with the threshold using >=, and
 * NewlyUnlocked also drops ids already in the player's unlocked list. None of these methods write
 * to Player, so nothing here records an unlock or pays dreamScoreReward.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelnoRo.Models
{
    /// <summary>
    /// A single point on an achievement's bar. `stat` names which Player counter this
    /// tier is measured against; `threshold` is the value that counter must reach to unlock.
    /// </summary>
    [Serializable]
    public class AchievementDefinition
    {
        // Stable internal id -- this is what's matched against
        // Player.unlockedAchievements, not the display title.
        public string id;
        // The achievement's Steam API name, kept separate from `id`.
        public string steamApiName;
        /// <summary>
        /// Display text only; lookup and matching read id, never title or description.
        /// </summary>
        public string title;
        public string description;
        /// <summary>
        /// Selects which Player counter ReadStat reads for this tier. A stat value with no case in
        /// ReadStat reads as 0, so such a tier is met only if its threshold is 0 or less.
        /// </summary>
        public AchievementStat stat;
        /// <summary>
        /// Compared with &gt;= against the counter, so a tier unlocks on the exact value: create_5
        /// is met once gamesCreated reaches 5, not 6.
        /// </summary>
        public int threshold;
        // Dream Score granted when this unlocks.
        public int dreamScoreReward;
        /// <summary>
        /// Icon slot for this tier. In the table below the values are not consecutive, so an icon
        /// cannot be derived from a definition's position in All.
        /// </summary>
        public int iconIndex;

        /// <summary>
        /// Arguments are assigned in order with no checks. stat is followed by three int parameters
        /// (threshold, reward, icon), so swapping two of them in a table row still compiles.
        /// </summary>
        public AchievementDefinition(
            string id, string steamApiName, string title, string description,
            AchievementStat stat, int threshold, int dreamScoreReward, int iconIndex)
        {
            this.id = id;
            this.steamApiName = steamApiName;
            this.title = title;
            this.description = description;
            this.stat = stat;
            this.threshold = threshold;
            this.dreamScoreReward = dreamScoreReward;
            this.iconIndex = iconIndex;
        }
    }

    /// <summary>
    /// The full achievement table -- a static data set, same pattern as DreamLevelConfig.
    /// One ascending ladder per stat.
    /// </summary>
    public static class AchievementCatalog
    {
        /// <summary>
        /// Entries are grouped by stat with thresholds rising inside each group. SatisfiedIds and
        /// NewlyUnlocked keep this order, so a lower tier of a ladder is always yielded before a
        /// higher one.
        /// </summary>
        public static readonly IReadOnlyList<AchievementDefinition> All =
            new AchievementDefinition[]
            {
                // ===== GamesCreated (6 tiers) =====
                new AchievementDefinition("create_1",   "ACH_CREATE_1",   "First Dream",       "Create your first game.",        AchievementStat.GamesCreated,         1,   50,  0),
                new AchievementDefinition("create_5",   "ACH_CREATE_5",   "Dream Weaver",      "Create 5 games.",                AchievementStat.GamesCreated,         5,   100, 1),
                new AchievementDefinition("create_10",  "ACH_CREATE_10",  "Prolific Dreamer",  "Create 10 games.",               AchievementStat.GamesCreated,         10,  150, 2),
                new AchievementDefinition("create_25",  "ACH_CREATE_25",  "World Builder",     "Create 25 games.",               AchievementStat.GamesCreated,         25,  250, 3),
                new AchievementDefinition("create_50",  "ACH_CREATE_50",  "Dream Architect",   "Create 50 games.",               AchievementStat.GamesCreated,         50,  400, 4),
                new AchievementDefinition("create_100", "ACH_CREATE_100", "Master Dreamer",    "Create 100 games.",              AchievementStat.GamesCreated,         100, 750, 5),

                // ===== DistinctEndings (5 tiers) =====
                new AchievementDefinition("ending_1",   "ACH_ENDING_1",   "The End?",          "Reach your first ending.",       AchievementStat.DistinctEndings,      1,   75,  6),
                new AchievementDefinition("ending_5",   "ACH_ENDING_5",   "Path Finder",       "Earn 5 distinct endings.",       AchievementStat.DistinctEndings,      5,   150, 7),
                new AchievementDefinition("ending_10",  "ACH_ENDING_10",  "Story Seeker",      "Earn 10 distinct endings.",      AchievementStat.DistinctEndings,      10,  250, 8),
                new AchievementDefinition("ending_25",  "ACH_ENDING_25",  "Ending Collector",  "Earn 25 distinct endings.",      AchievementStat.DistinctEndings,      25,  500, 9),
                new AchievementDefinition("ending_50",  "ACH_ENDING_50",  "Completionist",     "Earn 50 distinct endings.",      AchievementStat.DistinctEndings,      50,  1000,10),

                // ===== GamesCompleted (3 tiers) =====
                new AchievementDefinition("finish_1",   "ACH_FINISH_1",   "Curtain Call",      "Finish a game.",                 AchievementStat.GamesCompleted,       1,   50,  12),
                new AchievementDefinition("finish_10",  "ACH_FINISH_10",  "Encore",            "Finish 10 games.",               AchievementStat.GamesCompleted,       10,  200, 13),
                new AchievementDefinition("finish_50",  "ACH_FINISH_50",  "Standing Ovation",  "Finish 50 games.",               AchievementStat.GamesCompleted,       50,  600, 14),

                // ===== DreamLevel (5 tiers) =====
                new AchievementDefinition("level_5",    "ACH_LEVEL_5",    "Spark",             "Reach Dream Level 5.",           AchievementStat.DreamLevel,           5,   100, 15),
                new AchievementDefinition("level_10",   "ACH_LEVEL_10",   "Lucid",             "Reach Dream Level 10.",          AchievementStat.DreamLevel,           10,  200, 16),
                new AchievementDefinition("level_25",   "ACH_LEVEL_25",   "Wayfarer",          "Reach Dream Level 25.",          AchievementStat.DreamLevel,           25,  400, 17),
                new AchievementDefinition("level_50",   "ACH_LEVEL_50",   "Dream Master",      "Reach Dream Level 50.",          AchievementStat.DreamLevel,           50,  800, 18),
                new AchievementDefinition("level_100",  "ACH_LEVEL_100",  "Pelnoror Eternal","Reach Dream Level 100.",        AchievementStat.DreamLevel,           100, 2000,19),

                // ===== UniqueGamesPlayed (3 tiers) =====
                new AchievementDefinition("play_1",     "ACH_PLAY_1",     "First Steps",       "Play someone else's game.",      AchievementStat.UniqueGamesPlayed,    1,   50,  21),
                new AchievementDefinition("play_5",     "ACH_PLAY_5",     "Wanderer",          "Play 5 different games.",        AchievementStat.UniqueGamesPlayed,    5,   100, 22),
                new AchievementDefinition("play_25",    "ACH_PLAY_25",    "Dream Explorer",    "Play 25 different games.",       AchievementStat.UniqueGamesPlayed,    25,  300, 23),

                // ===== LikesReceived (3 tiers) =====
                new AchievementDefinition("likes_1",    "ACH_LIKES_1",    "First Fan",         "Receive your first like.",       AchievementStat.LikesReceived,        1,   75,  24),
                new AchievementDefinition("likes_10",   "ACH_LIKES_10",   "Crowd Pleaser",     "Receive 10 likes.",              AchievementStat.LikesReceived,        10,  200, 25),
                new AchievementDefinition("likes_100",  "ACH_LIKES_100",  "Beloved",           "Receive 100 likes.",            AchievementStat.LikesReceived,        100, 750, 26),

                // ===== CommentsReceived (1 tier) =====
                new AchievementDefinition("comment_1",  "ACH_COMMENT_1",  "Conversation Starter","Receive your first comment.",   AchievementStat.CommentsReceived,     1,   100, 27),

                // ===== UniquePlayersAttracted (1 tier) =====
                new AchievementDefinition("audience_10","ACH_AUDIENCE_10","Captivating",       "Attract 10 unique players to your games.",AchievementStat.UniquePlayersAttracted,10,300,28),
            };

        /// <summary>
        /// Built once, on first use of the class. ToDictionary throws on a duplicate id, so two
        /// definitions sharing an id make the whole catalog fail to initialize. Ordinal comparison
        /// means ids must match case exactly.
        /// </summary>
        private static readonly Dictionary<string, AchievementDefinition> ById = All.ToDictionary(d => d.id, StringComparer.Ordinal);

        /// <summary>
        /// The null check comes first because Dictionary.TryGetValue throws on a null key. A null
        /// id and an unknown id both yield null, so callers must check the result.
        /// </summary>
        public static AchievementDefinition Get(string id)
            => id != null && ById.TryGetValue(id, out var d) ? d : null;

        /// <summary>Reads the counter a given achievement's stat points at directly off Player.</summary>
        public static long ReadStat(Player p, AchievementStat stat) => stat switch
        {
            AchievementStat.GamesCreated         => p.gamesCreated,
            AchievementStat.DistinctEndings      => p.endingCount,
            AchievementStat.GamesCompleted       => p.gamesCompleted,
            AchievementStat.DreamLevel           => p.dreamLevel,
            AchievementStat.UniqueGamesPlayed    => p.uniqueGamesPlayed,
            AchievementStat.LikesReceived        => p.likesReceived,
            AchievementStat.CommentsReceived     => p.commentsReceived,
            AchievementStat.UniquePlayersAttracted => p.uniquePlayersAttracted,
            _                                    => 0,
        };

        /// <summary>True if `p`'s current counters already satisfy this achievement's threshold.</summary>
        public static bool IsSatisfied(Player p, AchievementDefinition def)
            => ReadStat(p, def.stat) >= def.threshold;

        /// <summary>
        /// Ids of every achievement `p`'s current counters already satisfy, whether or
        /// not the Ids are actually listed in `p.unlockedAchievements` -- lets callers
        /// compute progress without requiring a write-back.
        /// </summary>
        public static IEnumerable<string> SatisfiedIds(Player p)
            => All.Where(d => IsSatisfied(p, d)).Select(d => d.id);

        /// <summary>All definitions `p` now satisfies but hasn't been granted yet.</summary>
        public static IEnumerable<AchievementDefinition> NewlyUnlocked(Player p)
        {
            // Snapshot of the ids the player already holds, taken when NewlyUnlocked is called.
            // Ids are matched ordinally, like ById, so an id stored with different casing does not
            // count as held.
            var have = new HashSet<string>(p.unlockedAchievements.Select(u => u.id), StringComparer.Ordinal);
            // Where is deferred: the counters are read only when the result is enumerated, while
            // the held-id set stays as captured above. Example: gamesCreated 7 with only create_1
            // held yields create_5 alone, because create_10 fails at 7 < 10.
            return All.Where(d => !have.Contains(d.id) && IsSatisfied(p, d));
        }
    }
}
