/*
 * Turns a lifetime Dream Score into a Dream Level from 1 to 100 and supplies each level's title,
 * credit reward, tier name and badge prompt. XpToNextLevel gives each level's band width.
 * CumulativeXpForLevel and LevelFromScore both add those widths up from level 1, so they agree on
 * every boundary, and LevelBand and LevelFillPct place a score inside the current band for a
 * progress bar. The per-level tables hold 100 entries indexed by level minus 1, and each lookup
 * clamps the level into 1..MaxLevel first. DiminishedPoints separately shrinks per-occurrence
 * award values as the occurrence count grows.
 */
using PelnoRo.Models;

namespace PelnoRo.Models
{
    /// <summary>
    /// Dream Level / Title / Cognitive Credit table, 1-100, 10 tiers of 10 levels each
    /// (Dreamling -> Dreamlet -> Daydrifter -> ... -> Pelnoror Eternal).
    /// `XpToNextLevel` is what drives `LevelFromScore`.
    /// </summary>
    public static class DreamLevelConfig
    {
        /// <summary>Terminal level -- "Pelnoror Eternal".</summary>
        public const int MaxLevel = 100;

        /// <summary>
        /// Pairs a level's display title with the Cognitive Credits for entering that level.
        /// Because the struct is readonly, an entry's fields cannot be reassigned after
        /// construction.
        /// </summary>
        public readonly struct LevelInfo
        {
            /// <summary>
            /// Display title for one level, read by TitleForLevel at index level - 1.
            /// </summary>
            public readonly string Title;
            /// <summary>
            /// Credits for entering this level. Level 1's entry is never added by
            /// CreditsForLevelRange, because clamping pulls fromLevel up to at least 1 and the sum
            /// starts at fromLevel + 1.
            /// </summary>
            public readonly int CreditReward;

            public LevelInfo(string title, int creditReward)
            {
                Title = title;
                CreditReward = creditReward;
            }
        }

        // Index = level - 1.
        public static readonly LevelInfo[] LevelInfos = new[]
        {
            // 1-10: Dreamling (Sleepwalker Tier)
            new LevelInfo("Dreamling",            0),
            new LevelInfo("Dreamlet",             50),
            new LevelInfo("Daydrifter",           50),
            new LevelInfo("Wisp Whisperer",       50),
            new LevelInfo("Spark Seeker",         50),
            new LevelInfo("Dawn Walker",          50),
            new LevelInfo("Twilight Tracer",      50),
            new LevelInfo("Cloudling",            50),
            new LevelInfo("Reverie Roamer",       50),
            new LevelInfo("Pillow Pioneer",       50),
            // 11-20: Dreaming Wanderer (Spark Tier)
            new LevelInfo("Lucid Novice",         100),
            new LevelInfo("Imagineer",            100),
            new LevelInfo("Story Spinner",        100),
            new LevelInfo("Vision Vagrant",       100),
            new LevelInfo("Nimbus Nomad",         100),
            new LevelInfo("Slumber Scout",        100),
            new LevelInfo("Hazy Herald",          100),
            new LevelInfo("Dawn Drifter",         100),
            new LevelInfo("Astral Apprentice",    100),
            new LevelInfo("Dream Cadet",          100),
            // 21-30: Dreamweaver Initiate (Wanderer Tier)
            new LevelInfo("Dream Wayfarer",       150),
            new LevelInfo("Reverie Ranger",       150),
            new LevelInfo("Vision Voyager",       150),
            new LevelInfo("Starlit Explorer",     150),
            new LevelInfo("Mythscape Wanderer",   150),
            new LevelInfo("Lantern Bearer",       150),
            new LevelInfo("Astral Trekker",       150),
            new LevelInfo("Dreamtide Sailor",     150),
            new LevelInfo("Skyborn Drifter",      150),
            new LevelInfo("Dawnseeker",           150),
            // 31-40: Architect of Whimsy (Crafter Tier)
            new LevelInfo("Tale Weaver",          200),
            new LevelInfo("Dream Smith",          200),
            new LevelInfo("Vision Builder",       200),
            new LevelInfo("Story Carpenter",      200),
            new LevelInfo("Reverie Architect",    200),
            new LevelInfo("Dream Crafter",        200),
            new LevelInfo("Mythscape Mason",      200),
            new LevelInfo("Starlight Sculptor",   200),
            new LevelInfo("Cloud Cartographer",   200),
            new LevelInfo("Dream Forger",         200),
            // 41-50: Lucid Master (Scholar Tier)
            new LevelInfo("Lore Keeper",          250),
            new LevelInfo("Dream Scholar",        250),
            new LevelInfo("Mythscape Sage",       250),
            new LevelInfo("Dream Loremaster",     250),
            new LevelInfo("Vision Philosopher",   250),
            new LevelInfo("Reverie Theorist",     250),
            new LevelInfo("Dream Mentor",         250),
            new LevelInfo("Story Sage",           250),
            new LevelInfo("Visionary Scholar",    250),
            new LevelInfo("Dream Master",         250),
            // 51-60: Dreamweaver Mage (Mage Tier)
            new LevelInfo("Dream Conjurer",       300),
            new LevelInfo("Reverie Sorcerer",     300),
            new LevelInfo("Vision Enchanter",     300),
            new LevelInfo("Mythwright",           300),
            new LevelInfo("Dreamcaster",          300),
            new LevelInfo("Storm Summoner",       300),
            new LevelInfo("Spirit Caller",        300),
            new LevelInfo("Dreamspeaker",         300),
            new LevelInfo("Reverie Mage",         300),
            new LevelInfo("Dream Magus",          300),
            // 61-70: Mythscape Architect (Architect Tier)
            new LevelInfo("Dream Architect",      350),
            new LevelInfo("Vision Engineer",      350),
            new LevelInfo("Mythscape Designer",   350),
            new LevelInfo("Worldwright",          350),
            new LevelInfo("Reverie Director",     350),
            new LevelInfo("Dream Orchestrator",   350),
            new LevelInfo("Vision Cartographer",  350),
            new LevelInfo("Tapestry Weaver",      350),
            new LevelInfo("Dream Composer",       350),
            new LevelInfo("Mythscape Maestro",    350),
            // 71-80: Dream Champion (Champion Tier)
            new LevelInfo("Dream Champion",       400),
            new LevelInfo("Vision Vanguard",      400),
            new LevelInfo("Reverie Paragon",      400),
            new LevelInfo("Mythscape Hero",       400),
            new LevelInfo("Dream Sovereign",      400),
            new LevelInfo("Storyborne Knight",    400),
            new LevelInfo("Visionary Captain",    400),
            new LevelInfo("Dream Marshal",        400),
            new LevelInfo("Reverie Regent",       400),
            new LevelInfo("Dream Monarch",        400),
            // 81-90: Mythic Creator (Mythic Tier)
            new LevelInfo("Mythbringer",          450),
            new LevelInfo("Dream Legend",         450),
            new LevelInfo("Vision Oracle",        450),
            new LevelInfo("Reverie Prophet",      450),
            new LevelInfo("Mythscape Demigod",    450),
            new LevelInfo("Dream Mythkeeper",     450),
            new LevelInfo("Visionary Titan",      450),
            new LevelInfo("Story Eternal",        450),
            new LevelInfo("Dream Ascendant",      450),
            new LevelInfo("Reverie Immortal",     450),
            // 91-100: Cognitive Forger (Cosmic Tier)
            new LevelInfo("Dream Cosmic",         500),
            new LevelInfo("Astral Sovereign",     500),
            new LevelInfo("Eternal Visionary",    500),
            new LevelInfo("Cosmic Storyweaver",   500),
            new LevelInfo("Dream Constellation",  500),
            new LevelInfo("Mythscape Celestial",  500),
            new LevelInfo("Reverie Infinite",     500),
            new LevelInfo("Dream Empyrean",       500),
            new LevelInfo("Dream Transcendent",   500),
            new LevelInfo("Pelnoror Eternal",  500),
        };

        // 10 tiers, each spanning 10 consecutive levels (1-10 Sleepwalker ... 91-100 Cosmic).
        public static readonly string[] TierNames = new[]
        {
            "Sleepwalker", "Spark", "Wanderer", "Crafter", "Scholar",
            "Mage", "Architect", "Champion", "Mythic", "Cosmic",
        };

        // One image-prompt description per level.
        public static readonly string[] BadgeSymbolPrompts = new[]
        {
            "A small floating wisp of pale blue smoke shaped like a dreaming face.",
            "A tiny curled cloud with a single eye gently closed.",
            "A delicate dandelion seed adrift on a moonlit breeze.",
            "A pale wisp tendril coiled into a question mark, glowing softly.",
            "A small spark of starlight nestled in a soft cloud.",
            "A simple sunrise crest with one ray reaching upward.",
            "A small footprint glowing on a path of twilight mist.",
            "A round soft cloud with two tiny stars for eyes.",
            "A swirl of dream-mist coiled like a sleeping cat.",
            "A simple pillow with a tiny crescent moon resting on it.",
            "An open eye with a starburst pupil, lashes like rays.",
            "A small lightbulb shaped like a moon, filaments forming a tiny landscape.",
            "A spool of golden thread unwinding into a curling story line.",
            "A wanderer's lantern with a small twinkling star inside.",
            "A drifting cloud-ship with a tiny sail made of starlight.",
            "A folded paper telescope pointing at a single star.",
            "A herald's horn breathing out a stream of glowing letters.",
            "A sunrise behind a single silhouetted traveler with a staff.",
            "A small apprentice's wand crossed with a feather pen.",
            "A simple round shield with a crescent moon emblem.",
            "A weathered compass with a star at its north point.",
            "A ranger's bow drawn against a backdrop of constellations.",
            "A small sailing ship cresting a wave made of clouds.",
            "A starlit map fragment held by a hooded hand.",
            "A wandering staff with a glowing crystal lashed to the top.",
            "A bright lantern raised high, casting beams in three directions.",
            "Two crossed walking sticks beneath a circle of stars.",
            "A small longboat with a moon-shaped sail crossing a dreamtide.",
            "A pair of feathered wings spread over a tiny floating island.",
            "A sunburst rising over a winding dream-road.",
            "A loom with a tapestry of stars half-woven across it.",
            "A small anvil with a glowing crescent moon resting on it, sparks of starlight rising from a hammer-strike.",
            "A T-square and compass crossed over a blueprint of a floating tower.",
            "A carpenter's plane curling shavings of golden moonlight.",
            "A scroll of architectural plans rolled open with a glowing tower sketched on it.",
            "A pair of crossed crafting tools wreathed in dream-flame.",
            "A trowel and brick set into a small archway of starlight.",
            "A sculptor's chisel striking a chunk of solid starlight.",
            "A quill drawing a cartographer's spiral over a cloud continent.",
            "A grand hammer raised over a glowing pelnoro.",
            "An open tome with a single rune glowing on the page.",
            "A stack of books with a small candle and a crescent moon above.",
            "A scroll wrapped around a sage's staff with a glowing eye on top.",
            "A great tome bound in starlight with chains of silver runes.",
            "A pair of spectacles framing two tiny constellations.",
            "An open book emitting a swirling diagram of orbits and runes.",
            "A pointing hand over an open page, releasing a small dream-spark.",
            "A laurel wreath circling an open book with a glowing key inside.",
            "An owl perched atop a tower of books beneath a starry sky.",
            "A grand tome floating between two glowing runic spheres.",
            "A hand cradling a swirling sphere of violet dream-energy.",
            "A wand crossed with a wisp of conjured starlight smoke.",
            "An enchanter's pentacle of stars with a single eye in the center.",
            "A mythwright's rune-stone glowing with three carved sigils.",
            "Two cupped hands releasing a flock of glowing dream-moths.",
            "A storm cloud cupped in a circle of runes, lightning curling inside.",
            "A spirit-mask exhaling a stream of glowing souls.",
            "A speaking mouth releasing a ribbon of starlight letters.",
            "A wizard's hat pierced by a constellation, stars trailing.",
            "A magus's staff topped with a glowing crescent of pure dreamfire.",
            "A floating geometric blueprint of a dream-citadel viewed from above.",
            "A great gear interlocked with a star, both turning.",
            "A constellation-grid overlaid on a flowing landscape silhouette.",
            "A globe held in two hands, continents made of dream-clouds.",
            "A director's baton trailing a ribbon of swirling story scenes.",
            "An orchestral conductor's silhouette with constellations as the audience.",
            "A great unfurled map with a glowing dream-compass at its center.",
            "A loom weaving a complete tapestry of an entire dream-world.",
            "A conductor's wand drawing musical notes that bloom into stars.",
            "A maestro's silhouette with a glowing dream-realm orbiting like notes.",
            "A great helm with a crescent crest and two laurel branches.",
            "A vanguard's banner planted on a peak of starlight.",
            "A paragon's chalice overflowing with liquid dreamlight.",
            "A heroic figure raising a glowing sword toward a constellation.",
            "A sovereign's circlet of stars resting on a velvet cloud.",
            "A knight's gauntlet gripping a glowing dream-sword by the blade.",
            "A captain's hat with feathered wings and a star at the brim.",
            "A marshal's baton crossed with a banner of constellations.",
            "A regent's scepter topped with a glowing dream-orb.",
            "A monarch's crown made of interwoven crescent moons and stars.",
            "A great serpent coiled around a glowing dream-egg.",
            "A roaring lion's silhouette made entirely of constellations.",
            "An oracle's veiled face with a third eye blazing with starlight.",
            "A prophet's hand raised, releasing a flock of phoenix-feathers.",
            "A demigod's silhouette with sun and moon in each hand.",
            "A keeper's chalice holding the swirling souls of a hundred dreams.",
            "A titanic hand reaching out of a nebula, fingers tipped with stars.",
            "An infinite scroll unfurling into space, written in living light.",
            "An ascendant figure rising through a halo of golden rings.",
            "An immortal phoenix with wings spread, eyes closed in eternal slumber.",
            "A swirling galaxy contained in a crystal sphere.",
            "A throne of stars floating in a violet nebula.",
            "An all-seeing eye at the center of a cosmic mandala.",
            "A celestial loom weaving an entire universe of stars.",
            "A great constellation forming the silhouette of a dreaming face.",
            "A celestial being with six wings of star-fire and a crown of suns.",
            "An infinity symbol formed by two intertwining nebulae.",
            "A radiant cosmic gate opening onto endless layered dreams.",
            "A transcendent silhouette dissolving into pure starlight.",
            "A supernova crown atop a silhouette of the Dreamer themselves, the cosmos itself flowing through them.",
        };

        public const int InspirationScoreCap = 500;

        /// <summary>
        /// Base (1-occurrence) Dream Score for each of these, before the diminishing-
        /// returns reduction below.
        /// </summary>
        public const int PointsPerUniquePlayer = 15;
        /// <summary>
        /// Example through DiminishedPoints: the 150th comment exceeds 25 and 100, so 10 &gt;&gt; 2
        /// gives 2 points.
        /// </summary>
        public const int PointsPerComment = 10;
        /// <summary>
        /// Example: the 30th like exceeds only the 25 threshold, so 5 &gt;&gt; 1 gives 2 points.
        /// From the 401st like on, 5 &gt;&gt; 3 is 0 and the floor of 1 applies.
        /// </summary>
        public const int PointsPerLike = 5;

        /// <summary>
        /// Halves `baseValue` once for every threshold (25, 100, 400, ...) that
        /// `occurrence` exceeds, never dropping below 1.
        /// </summary>
        public static int DiminishedPoints(int baseValue, int occurrence)
        {
            // Counts how many thresholds the occurrence has passed; each one halves the result
            // once.
            int halvings = 0;
            // Thresholds grow fourfold (25, 100, 400, 1600, ...) and the test is strict.
            // Occurrence 25 therefore keeps the full value, while occurrence 26 is halved.
            for (int threshold = 25; occurrence > threshold; threshold *= 4)
            {
                halvings++;
            }
            // Each right shift halves and rounds down, e.g. 15 with two halvings gives 3 rather
            // than 3.75. Max keeps at least 1 point, so even a baseValue of 0 returns 1.
            return System.Math.Max(1, baseValue >> halvings);
        }

        /// <summary>
        /// XP required to advance from `level` to `level + 1` (50 * level + level^2);
        /// 0 at the terminal level.
        /// </summary>
        public static int XpToNextLevel(int level)
        {
            // Returning 0 from MaxLevel up means no band width exists past the cap. LevelBand and
            // LevelFillPct check for the cap themselves before using a width.
            if (level >= MaxLevel)
            {
                return 0;
            }
            // Levels below 1 are priced as level 1, so XpToNextLevel(0) is 51 rather than 0.
            if (level < 1) level = 1;
            // Band widths grow quadratically: level 1 needs 51, level 10 needs 600 and level 99
            // needs 14,751. The largest value stays well inside int.
            return 50 * level + level * level;
        }

        /// <summary>Lifetime Dream Score accumulated to reach `level` from level 1 -- the sum of every prior level's XpToNextLevel.</summary>
        public static long CumulativeXpForLevel(int level)
        {
            // LevelFromScore returns 1 for any score of 0 or less, so level 1's band starts at 0.
            // Levels below 1 are treated the same way.
            if (level <= 1)
            {
                return 0L;
            }
            // Clamping makes any level above 100 cost the same as level 100, which is 575,850 in
            // total.
            if (level > MaxLevel) level = MaxLevel;
            long total = 0L;
            // Sums the widths of levels 1 through level - 1, e.g. level 3 starts at 51 + 104 =
            // 155. The loop runs once per level, so a call takes up to 99 additions.
            for (int L = 1; L < level; L++)
            {
                total += XpToNextLevel(L);
            }
            return total;
        }

        /// <summary>The level a lifetime `dreamScore` has reached.</summary>
        public static int LevelFromScore(long dreamScore)
        {
            // Zero and negative scores both land on level 1 without entering the loop.
            if (dreamScore <= 0L)
            {
                return 1;
            }
            // Running total of the score needed to leave level L, i.e. CumulativeXpForLevel(L +
            // 1). It is built up one band at a time rather than re-summed for each level.
            long threshold = 0L;
            for (int L = 1; L < MaxLevel; L++)
            {
                threshold += XpToNextLevel(L);
                // A score equal to a boundary already counts as the next level: 50 gives 1, 51
                // gives 2, 154 gives 2 and 155 gives 3.
                if (dreamScore < threshold)
                {
                    return L;
                }
            }
            // Reached only when the score is at least 575,850, the sum of all 99 bands, so the
            // result never exceeds MaxLevel.
            return MaxLevel;
        }

        public static string TitleForLevel(int level)
        {
            // ClampLevel keeps the index in 0..99, so a level of 0 reads the first title and any
            // level above 100 reads the last.
            return LevelInfos[ClampLevel(level) - 1].Title;
        }

        /// <summary>
        /// Flat per-level Cognitive Credit grant, looked up off `LevelInfos`'s own
        /// ramp (0 / 50 / 100 / 150 / 200 / 250 / 300 / 350 / 400 / 450 / 500 by tier)
        /// for the level being entered.
        /// </summary>
        public static int CreditsForLevel(int level)
        {
            // Clamped first, so a level below 1 returns level 1's 0 and a level above 100 returns
            // level 100's 500.
            var i = ClampLevel(level) - 1;
            // Example: level 11 opens the second block of ten and returns 100.
            return LevelInfos[i].CreditReward;
        }

        /// <summary>
        /// Total Cognitive Credits granted for jumping from `fromLevel` to `toLevel`
        /// (exclusive of `fromLevel` itself, inclusive of `toLevel`) -- sums the
        /// CreditsForLevel ramp over that range, so one level-up and a multi-level jump
        /// land on the exact same payout as long as they cross the same boundaries.
        /// </summary>
        public static int CreditsForLevelRange(int fromLevel, int toLevel)
        {
            // Checked before clamping, so a reversed or equal pair returns 0 even when both ends
            // are out of range. A pair like (95, 130) is clamped to (95, 100) and pays levels 96
            // through 100.
            if (toLevel <= fromLevel)
            {
                return 0;
            }
            fromLevel = ClampLevel(fromLevel);
            toLevel = ClampLevel(toLevel);
            int total = 0;
            // Starts one past fromLevel so the level already held is not paid again. Example: 9 to
            // 12 adds levels 10, 11 and 12, giving 50 + 100 + 100 = 250. That equals 9 to 10 (50)
            // plus 10 to 12 (200).
            for (int L = fromLevel + 1; L <= toLevel; L++)
            {
                total += LevelInfos[L - 1].CreditReward;
            }
            return total;
        }

        /// <summary>
        /// Pins a level into 1..MaxLevel so that level - 1 is always a valid index into the
        /// 100-entry tables.
        /// </summary>
        private static int ClampLevel(int level)
        {
            return level < 1 ? 1 : (level > MaxLevel ? MaxLevel : level);
        }

        /// <summary>Maps a 1-based level to its 10-level tier's display name -- a simple /10.</summary>
        public static string TierNameForLevel(int level)
        {
            // Clamped inline the same way as ClampLevel, so out-of-range levels map to the first
            // or last tier instead of indexing outside TierNames.
            if (level < 1) level = 1;
            if (level > MaxLevel) level = MaxLevel;
            // Integer division groups levels in tens: level 10 gives index 0 (Sleepwalker), 11
            // gives 1 (Spark) and 100 gives 9 (Cosmic).
            return TierNames[(level - 1) / 10];
        }

        /// <summary>
        /// The BadgeSymbolPrompts line for a 1-based level (0-indexed, 0-99 for levels 1-100).
        /// </summary>
        public static string BadgeSymbolForLevel(int level)
        {
            // Same clamp as the other lookups, keeping level - 1 within 0..99 of
            // BadgeSymbolPrompts.
            if (level < 1) level = 1;
            if (level > MaxLevel) level = MaxLevel;
            return BadgeSymbolPrompts[level - 1];
        }

        /// <summary>
        /// Progress *within the current level band*: (points earned since this level was
        /// first reached, total points this level's own band spans to reach the next
        /// level). Takes the level explicitly instead of inferring it from `dreamScore`.
        /// </summary>
        public static (long progressInto, int bandSpan) LevelBand(long dreamScore, int level)
        {
            // At the cap there is no next band, so a full band is reported rather than a progress
            // against a width of 0.
            if (level >= MaxLevel)
            {
                // XpToNextLevel(100) would be 0. The 99-to-100 width of 14,751 is used instead so
                // the pair describes a full, non-empty bar.
                int fullBandSpan = XpToNextLevel(99); // 99->100, the widest band
                return (fullBandSpan, fullBandSpan);
            }
            long levelStart = CumulativeXpForLevel(level); // total score this level's own band starts at
            int bandSpan = XpToNextLevel(level);
            // The level is not rederived from dreamScore, so a score outside this level's band is
            // clamped into 0..bandSpan below rather than rejected. Example: score 100 at level 2
            // starts at 51 with span 104, giving (49, 104), while score 300 at level 2 gives (104,
            // 104).
            long progressInto = dreamScore - levelStart;
            if (progressInto < 0) progressInto = 0;
            if (progressInto > bandSpan) progressInto = bandSpan;
            return (progressInto, bandSpan);
        }

        /// <summary>
        /// Fill fraction (0..1) of the *current level's own band* (band start = the score
        /// threshold that reaches this level; band end = the next level's own threshold).
        /// </summary>
        public static float LevelFillPct(long dreamScore, int level)
        {
            // Returns a full bar at the cap directly; LevelBand would give 14,751 / 14,751 there
            // anyway.
            if (level >= MaxLevel)
            {
                return 1f;
            }
            // Example: score 100 at level 2 gives 49 / 104, about 0.47.
            var (progressInto, bandSpan) = LevelBand(dreamScore, level);
            // Guards the division against a band span of 0.
            if (bandSpan <= 0) return 0f;
            // Casting to float before dividing keeps the fraction; integer division would truncate
            // 49 / 104 to 0.
            return (float)progressInto / bandSpan;
        }

    }
}
