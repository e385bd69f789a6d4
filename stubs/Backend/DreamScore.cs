// Stand-in for the game's server: DreamScore, Dream Levels and achievements, by the rules of the shared models
// (PelnoRo.Models: DreamScoreAwarder, DreamLevelConfig, AchievementCatalog). Every player change settles here:
// newly met achievements unlock and pay their score, the level follows the score, level-ups pay credits.
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class DreamScore
    {
        // DreamScoreCategory values.
        public const int Likes = 0, Comments = 1, Players = 2, Creations = 3, Endings = 4, Achievements = 5;
        public const int PointsPerLike = 5, PointsPerComment = 10, PointsPerUniquePlayer = 15;
        const int MaxLevel = 100, MaxEntries = 50;

        static readonly (string id, string stat, int threshold, int reward)[] Catalog =
        {
            ("create_1", "gamesCreated", 1, 50), ("create_5", "gamesCreated", 5, 100), ("create_10", "gamesCreated", 10, 150),
            ("create_25", "gamesCreated", 25, 250), ("create_50", "gamesCreated", 50, 400), ("create_100", "gamesCreated", 100, 750),
            ("ending_1", "endingCount", 1, 75), ("ending_5", "endingCount", 5, 150), ("ending_10", "endingCount", 10, 250),
            ("ending_25", "endingCount", 25, 500), ("ending_50", "endingCount", 50, 1000),
            ("finish_1", "gamesCompleted", 1, 50), ("finish_10", "gamesCompleted", 10, 200), ("finish_50", "gamesCompleted", 50, 600),
            ("level_5", "dreamLevel", 5, 100), ("level_10", "dreamLevel", 10, 200), ("level_25", "dreamLevel", 25, 400),
            ("level_50", "dreamLevel", 50, 800), ("level_100", "dreamLevel", 100, 2000),
            ("play_1", "uniqueGamesPlayed", 1, 50), ("play_5", "uniqueGamesPlayed", 5, 100), ("play_25", "uniqueGamesPlayed", 25, 300),
            ("likes_1", "likesReceived", 1, 75), ("likes_10", "likesReceived", 10, 200), ("likes_100", "likesReceived", 100, 750),
            ("comment_1", "commentsReceived", 1, 100), ("audience_10", "uniquePlayersAttracted", 10, 300),
        };

        static int XpToNextLevel(int level) => level >= MaxLevel ? 0 : 50 * Math.Max(1, level) + Math.Max(1, level) * Math.Max(1, level);

        public static int LevelFromScore(long score)
        {
            long threshold = 0;
            for (int l = 1; l < MaxLevel; l++)
            {
                threshold += XpToNextLevel(l);
                if (score < threshold) return l;
            }
            return MaxLevel;
        }

        static int CreditsForLevel(int level) => level <= 1 ? 0 : 50 * ((Math.Min(level, MaxLevel) - 1) / 10 + 1);

        /// <summary>Points for the n-th occurrence from one source: halved at 25, 100, 400, 1600 occurrences, at least 1.</summary>
        public static int Diminished(int baseValue, int occurrence)
        {
            int halvings = 0;
            for (int t = 25; occurrence > t; t *= 4) halvings++;
            return Math.Max(1, baseValue >> halvings);
        }

        /// <summary>Awards points (diminished by how often this source paid before) to a player's ledger.</summary>
        public static JObject Award(State state, string playerId, int category, int basePoints, string groupKey, string gameId, string gameName, string description) =>
            state.UpdatePlayer(playerId, p => AddPoints(p, category, basePoints, groupKey, gameId, gameName, description, diminish: true));

        static void AddPoints(JObject p, int category, int points, string groupKey, string gameId, string gameName, string description, bool diminish)
        {
            var entries = (JArray)p["recentScoreEntries"];
            var e = entries.FirstOrDefault(x => (string)x["groupKey"] == groupKey) as JObject;
            if (diminish) points = Diminished(points, (e?.Value<int?>("count") ?? 0) + 1);
            if (points <= 0) return;
            if (e == null)
            {
                e = new JObject
                {
                    ["category"] = category, ["points"] = 0, ["iconIndex"] = category, ["iconCount"] = 1, ["groupKey"] = groupKey,
                    ["gameId"] = gameId ?? "", ["gameName"] = gameName ?? "", ["count"] = 0, ["description"] = description ?? "", ["iconPath"] = "",
                };
                entries.Add(e);
            }
            e["points"] = (int)e["points"] + points;
            e["count"] = (int)e["count"] + 1;
            e["updatedUtc"] = DateTime.UtcNow;
            if (entries.Count > MaxEntries)
                p["recentScoreEntries"] = new JArray(entries.OrderByDescending(x => (DateTime)x["updatedUtc"]).Take(MaxEntries));
            p["dreamScore"] = (long)p["dreamScore"] + points;
        }

        /// <summary>Unlocks met achievements (paying their score), then moves the level to the score and pays level-up credits.</summary>
        public static void Settle(JObject p)
        {
            if (p["recentScoreEntries"] is not JArray) return;
            for (int pass = 0; pass < 10; pass++)
            {
                var have = ((JArray)p["unlockedAchievements"]).Select(u => (string)u["id"]).ToHashSet();
                var met = Catalog.Where(a => !have.Contains(a.id) && (p.Value<long?>(a.stat) ?? 0) >= a.threshold).ToList();
                foreach (var a in met)
                {
                    ((JArray)p["unlockedAchievements"]).Add(new JObject { ["id"] = a.id, ["unlockedUtc"] = DateTime.UtcNow });
                    AddPoints(p, Achievements, a.reward, "achievement:" + a.id, null, null, "Achievement " + a.id, diminish: false);
                }
                int oldLevel = Math.Max(1, (int)p["dreamLevel"]), newLevel = LevelFromScore((long)p["dreamScore"]);
                if (newLevel > oldLevel)
                {
                    int credits = Enumerable.Range(oldLevel + 1, newLevel - oldLevel).Sum(CreditsForLevel);
                    p["dreamLevel"] = newLevel;
                    p["availableCredits"] = (int)p["availableCredits"] + credits;
                    if ((int)p["pendingLevelUpFrom"] <= 0) p["pendingLevelUpFrom"] = oldLevel;
                    p["pendingLevelUpCredits"] = (int)p["pendingLevelUpCredits"] + credits;
                }
                if (met.Count == 0) return;
            }
        }

        /// <summary>Unlocks the first catalog achievement the player lacks (developer tool).</summary>
        public static void UnlockNext(JObject p)
        {
            var have = ((JArray)p["unlockedAchievements"]).Select(u => (string)u["id"]).ToHashSet();
            var next = Catalog.FirstOrDefault(a => !have.Contains(a.id));
            if (next.id == null) return;
            ((JArray)p["unlockedAchievements"]).Add(new JObject { ["id"] = next.id, ["unlockedUtc"] = DateTime.UtcNow });
            AddPoints(p, Achievements, next.reward, "achievement:" + next.id, null, null, "Achievement " + next.id, diminish: false);
        }
    }
}
