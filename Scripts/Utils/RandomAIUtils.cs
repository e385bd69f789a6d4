/*
 * Builds a random, multi-line inspiration prompt for a story-generating model by sampling from
 * fixed string pools. GenerateInspirationSeeds draws a count for each category, takes distinct
 * entries through PickRandom, and pairs nouns with adjectives through GenerateSeeds for characters
 * and locations. The result always lists universes, characters, relationships, objectives and
 * locations in that order, and may end with a tonal direction and a wild card. One Random instance
 * is created per call and passed to every helper, and the pools are only read, so concurrent calls
 * share no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
    public static class RandomAIUtils
    {
        // ──────────────────────────────────────────────
        // UNIVERSE / IP / AESTHETIC
        // Note: no single movie drives generation — these just serve as
        // random inspiration the model can remix into something original.
        // ──────────────────────────────────────────────
        static readonly string[] Universes = new[]
        {
            "Star Wars", "The Matrix", "Lord of the Rings", "Harry Potter", "Blade Runner",
            "Indiana Jones", "James Bond", "The Godfather", "Jurassic Park", "Back to the Future",
            "Alien", "Pirates of the Caribbean", "The Witcher", "Game of Thrones", "Sherlock Holmes",
            "Batman", "John Wick", "Mission Impossible", "The Twilight Zone", "Ghostbusters",
            "Men in Black", "Terminator", "Mad Max", "Dune", "Treasure Island",
            "The Expanse", "Peaky Blinders", "Breaking Bad", "Stranger Things", "Westworld",
            "Narnia", "The Mandalorian", "Guardians of the Galaxy", "Firefly", "Avatar",
            "Hunger Games", "The Shining", "Inception", "Kill Bill", "Ocean's Eleven",
            "The Prestige", "Gladiator", "Cowboy Bebop", "Akira", "Studio Ghibli",
            "Miyazaki", "The Wire", "Twin Peaks", "Monty Python", "Hitchhiker's Guide",
            "Discworld", "The Princess Bride", "Labyrinth", "Willy Wonka", "Clue",
            "The Grand Budapest Hotel", "Knives Out", "Beetlejuice", "Pan's Labyrinth", "Dark Crystal",
            "NeverEnding Story", "Coraline", "Spirited Away", "Howl's Moving Castle", "Midsommar",
            "The Truman Show", "Groundhog Day", "Everything Everywhere All At Once", "Jumanji", "The Mummy",
            "National Treasure", "Zorro", "Robin Hood", "Sleepy Hollow", "Nightmare Before Christmas",
            "Addams Family", "Scooby-Doo", "Castlevania", "Dark Souls", "Bioshock",
            "Dishonored", "Portal", "Monkey Island", "Myst", "Outer Wilds",
            "Subnautica", "Hades", "Disco Elysium"
        };

        // ──────────────────────────────────────────────
        // CHARACTERS
        // ──────────────────────────────────────────────
        static readonly string[] CharacterRoles = new[]
        {
            "bounty hunter", "starship captain", "private detective", "mob boss", "smuggler",
            "spy", "archaeologist", "retired soldier", "bar owner", "hacker",
            "street doctor", "con artist", "ship captain", "journalist", "mechanic",
            "saloon keeper", "chef", "boxer", "pilot", "thief",
            "diplomat", "sheriff", "professor", "assassin", "lawyer",
            "musician", "fortune teller", "gambler", "arms dealer", "monk",
            "lighthouse keeper", "librarian", "merchant", "innkeeper", "captain",
            "surgeon", "engineer", "bartender", "detective", "pharmacist",
            "ship's mate", "warden", "curator", "magistrate", "fence",
            "bodyguard", "informant", "field medic", "negotiator", "scout",
            "dockworker", "clerk", "ranger", "foreman"
        };

        /// <summary>
        /// Traits are paired with roles by position after both are shuffled, so a generated
        /// character reads like "jaded pilot"; at most four traits are drawn per call, well within
        /// this pool.
        /// </summary>
        static readonly string[] CharacterTraits = new[]
        {
            "grizzled", "charming", "washed-up", "rookie", "infamous", "undercover", "retired", "wanted",
            "disgraced", "decorated", "smooth-talking", "tough", "cynical", "idealistic", "mysterious",
            "paranoid", "fearless", "jaded", "resourceful", "ruthless", "cunning", "loyal",
            "ambitious", "street-smart", "eccentric", "silver-tongued", "soft-spoken", "hot-headed", "melancholic",
            "flamboyant", "stoic", "haunted", "bumbling", "sardonic", "sharp-witted", "cautious",
            "brash", "quiet", "world-weary", "determined", "nervous"
        };

        // ──────────────────────────────────────────────
        // RELATIONSHIPS
        // ──────────────────────────────────────────────
        static readonly string[] RelationshipTypes = new[]
        {
            "rivalry", "partnership", "betrayal", "old friendship", "family feud",
            "romance", "debt", "blackmail", "mentorship", "ex-partners",
            "alliance", "cover identity", "witness protection", "double cross", "blood oath",
            "business deal gone wrong", "childhood promise", "war buddies", "arranged marriage", "informant",
            "hostage situation", "crew loyalty", "apprentice rebellion", "inherited vendetta", "secret affair",
            "professional rivalry", "reluctant alliance", "broken trust", "unfinished business", "shared secret"
        };

        // ──────────────────────────────────────────────
        // OBJECTIVES
        // ──────────────────────────────────────────────
        static readonly string[] ObjectiveTypes = new[]
        {
            "heist", "stakeout", "hostage negotiation", "smuggling run", "murder investigation",
            "escape plan", "undercover operation", "treasure hunt", "arms deal", "rescue mission",
            "trial defense", "prison break", "political assassination", "drug bust", "art theft",
            "blackmail scheme", "coup", "sabotage mission", "treasure auction", "manhunt",
            "robbery", "interrogation", "survival", "negotiation", "revenge plot",
            "peace summit", "expedition into the unknown", "extraction", "cover-up", "trade deal",
            "evidence gathering", "defection", "protection detail", "infiltration", "investigation",
            "power struggle", "succession crisis"
        };

        // ──────────────────────────────────────────────
        // LOCATIONS
        // ──────────────────────────────────────────────
        static readonly string[] LocationTypes = new[]
        {
            "dive bar", "speakeasy", "space station cantina", "casino", "pawn shop", "diner",
            "warehouse", "train car", "hotel lobby", "interrogation room", "antique shop",
            "jazz club", "underground fight ring", "library", "penthouse suite", "ship cabin",
            "war room", "saloon", "noodle shop", "police precinct", "church",
            "courtroom", "backstage dressing room", "submarine", "bunker", "botanical garden",
            "clock tower", "bathhouse", "lighthouse", "cabin", "tavern",
            "office", "workshop", "apothecary", "observatory", "market stall",
            "manor parlor", "command bridge", "laboratory", "throne room", "smuggler's den",
            "auction house", "tea house", "guard post", "study"
        };

        /// <summary>
        /// Flavors play the same adjective role for LocationTypes, giving results such as
        /// "fog-shrouded observatory" or, when the adjective roll skips, a bare "observatory".
        /// </summary>
        static readonly string[] LocationFlavors = new[]
        {
            "smoky", "neon-lit", "rain-soaked", "dusty", "run-down", "luxurious", "cramped",
            "dimly lit", "bustling", "abandoned", "hidden", "seedy", "opulent", "gritty",
            "retro", "high-tech", "makeshift", "cozy", "overgrown", "frozen", "sun-bleached",
            "fog-shrouded", "candlelit", "crumbling", "wind-battered", "moss-covered", "cluttered",
            "well-worn"
        };
            
        // ──────────────────────────────────────────────
        // TONAL TWISTS
        // Push the generated story in an unexpected emotional direction
        // ──────────────────────────────────────────────
        static readonly string[] TonalTwists = new[]
        {
            "Give it an unexpected comedic streak - dry humor and witty banter between characters.",
            "Make it emotionally resonant. There should be a moment that hits hard.",
            "Give it a cozy undercurrent - even if the stakes are high, the world should feel inviting.",
            "Make it darkly funny. The kind of story where you laugh, then feel guilty about it.",
            "Go full pulp - larger-than-life characters, dramatic reveals, cliffhanger energy.",
            "Give it a ticking clock. Everything should feel urgent, like the fuse is already lit.",
            "Lean into style and atmosphere - make the setting and vibe really pop.",
            "Make it feel like a stage play - intimate, dialogue-heavy, every word counts.",
            "Give it a documentary-style authenticity, like this world has real history and culture.",
            "Make it a love letter to a bygone era - nostalgic, warm, but aware of what was lost.",
            "Keep the tone grounded and serious - real consequences, real emotions, no safety nets.",
            "Give it a slow-burn tension that builds throughout, with an explosive payoff.",
        };

        // ──────────────────────────────────────────────
        // WILDCARDS
        // Structural prompts that shift the kind of story
        // ──────────────────────────────────────────────
        static readonly string[] Wildcards = new[]
        {
            "One character has a secret that would change everything if revealed.",
            "There's an object everyone wants but nobody truly understands.",
            "The real objective isn't what anyone thinks it is.",
            "Something that seems decorative or mundane is actually the key to everything.",
            "There's a competition happening that the main conflict orbits around.",
            "A feast, party, or celebration is the backdrop to the real action.",
            "Someone in the room is not who they claim to be.",
            "Two characters have a shared history that neither wants to talk about.",
            "There's a deadline nobody can extend, and it's almost up.",
            "An old promise is about to come due, and someone can't keep it.",
        };

        // ──────────────────────────────────────────────
        // GENERATE
        // ──────────────────────────────────────────────
        public static string GenerateInspirationSeeds(int seedsPerCategory = 3)
        {
            // The generator is created fresh without an explicit seed, so results cannot be
            // reproduced from the argument; the same instance is threaded through every helper so
            // all picks come from one sequence.
            var rng = new Random();

            // Random.Next excludes its upper bound, so this yields one to three universes.
            int universeCount = rng.Next(1, 4);
            var universes = PickRandom(rng, Universes, universeCount);

            // Two to four characters, each of which gets its own adjective roll in GenerateSeeds.
            int characterCount = rng.Next(2, 5);
            var characters = GenerateSeeds(rng, CharacterRoles, CharacterTraits, characterCount);

            // Relationships have no adjective pool, so GenerateSeeds returns two or three plain
            // entries; objectives below give one to three and locations two or three.
            var relationships = GenerateSeeds(rng, RelationshipTypes, null, rng.Next(2, 4));
            var objectives = GenerateSeeds(rng, ObjectiveTypes, null, rng.Next(1, 4));
            var locations = GenerateSeeds(rng, LocationTypes, LocationFlavors, rng.Next(2, 4));

            // Each category is joined with commas on its own dash-prefixed line, e.g. "-
            // Objectives: heist, stakeout", after the universe line and the caveat line.
            string seeds =
                $"Draw inspiration from the tone/world of: {string.Join(", ", universes)}\n" +
                $"(Don't copy these exactly - use them as a vibe/starting point and make it your own original story)\n" +
                $"- Characters: {string.Join(", ", characters)}\n" +
                $"- Relationships: {string.Join(", ", relationships)}\n" +
                $"- Objectives: {string.Join(", ", objectives)}\n" +
                $"- Locations: {string.Join(", ", locations)}";

            // ~40% chance of a tonal twist
            if (rng.Next(5) < 2)
            {
                // rng.Next(5) returns 0 to 4 and only 0 and 1 pass the check above, giving the
                // 2-in-5 chance; the twist follows a blank line so it reads as a separate section.
                seeds += $"\n\nTonal direction: {PickRandom(rng, TonalTwists, 1).First()}";
            }

            // ~20% chance of a wildcard prompt
            if (rng.Next(5) == 0)
            {
                // This roll is independent of the tonal one, so both appear together in about 8%
                // of calls (2/5 × 1/5); the wild card follows a single newline, directly under
                // whichever line came last.
                seeds += $"\nWild card: {PickRandom(rng, Wildcards, 1).First()}";
            }

            // Nothing is cached, so each call returns a freshly sampled prompt.
            return seeds;
        }

        /// <summary>
        /// Picks count distinct nouns and, when an adjective pool is given, the same number of
        /// distinct adjectives to pair with them by index.
        /// </summary>
        static List<string> GenerateSeeds(Random rng, string[] nouns, string[] adjectives, int count)
        {
            var selectedNouns = PickRandom(rng, nouns, count);

            // A null pool marks categories that take no adjective; the nouns come back in their
            // shuffled order.
            if (adjectives == null)
                return selectedNouns;

            // The adjective pool must hold at least count entries, because each noun position
            // indexes into this list; since the adjectives are distinct, no two seeds in one call
            // share one.
            var selectedAdjectives = PickRandom(rng, adjectives, count);

            // Each noun rolls rng.Next(3) as ToList enumerates, and a 0 keeps it bare. With nouns
            // smuggler and chef, adjectives stoic and brash, and rolls 0 then 2, the result is
            // "smuggler" and "brash chef", and "stoic" is discarded.
            return selectedNouns
                .Select((noun, i) =>
                    // ~33% chance of no adjective - keeps things natural
                    rng.Next(3) == 0 ? noun : $"{selectedAdjectives[i]} {noun}")
                .ToList();
        }

        /// <summary>
        /// Shuffles by giving each element a random sort key and keeps the first count, so results
        /// are distinct as long as the pool has no repeated strings.
        /// </summary>
        static List<string> PickRandom(Random rng, string[] pool, int count)
        {
            // OrderBy computes each key once per element, so the order is a consistent
            // permutation; a count above the pool length returns the whole pool and zero returns
            // an empty list.
            return pool.OrderBy(_ => rng.Next()).Take(count).ToList();
        }
    }
}
