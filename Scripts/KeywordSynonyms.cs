/*
 * Builds a case-insensitive lookup from each listed word to its synonyms, where every row of
 * Groups is a set of interchangeable words. BuildMap walks all rows once, when the class is first
 * used, and the result is stored in Map. Groups must stay declared above Map: static field
 * initializers run in textual order, and BuildMap would otherwise receive null and the type
 * initializer would fail. A word listed in several rows gets the union of those rows. The relation
 * goes only one hop, through a shared row, and never onward through a second row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Small domain-specific synonym table used to broaden keyword matching.
/// Each group lists words that are interchangeable for retrieval purposes (furniture variants,
/// weapon variants, lighting variants, etc.). Lookup is bidirectional: a query containing any
/// member of a group adds all members (plus originals) to the match set.
/// </summary>
internal static class KeywordSynonyms
{
    /// <summary>
    /// Each row is a tuple of words that should be treated as equivalent for matching.
    /// Avoid putting domain-incompatible words in the same row (e.g. don't put "sword" with "wand" —
    /// they're not interchangeable even though both are weapons-ish.)
    /// </summary>
    private static readonly string[][] Groups = new[]
    {
        // === Furniture / seating ===
        new[] { "couch", "sofa", "loveseat", "settee" },
        new[] { "chair", "seat", "stool" },
        new[] { "desk", "table", "workbench" },
        new[] { "cabinet", "cupboard", "wardrobe", "armoire" },
        new[] { "shelf", "bookshelf", "bookcase", "rack" },
        new[] { "bed", "cot", "bunk", "mattress" },
        new[] { "bench", "pew" },
        new[] { "dresser", "bureau", "chest" },
        new[] { "nightstand", "bedside" },
        new[] { "ottoman", "footrest", "footstool" },
        new[] { "throne", "seat" },
        new[] { "counter", "countertop", "bartop" },

        // === Lighting ===
        new[] { "lamp", "light", "lantern" },
        new[] { "torch", "sconce", "brazier" },
        new[] { "chandelier", "candelabra" },
        new[] { "candle", "taper", "candlestick" },
        new[] { "fire", "flame", "blaze" },

        // === Containers / storage ===
        new[] { "chest", "crate", "box", "trunk" },
        new[] { "barrel", "keg", "cask" },
        new[] { "bag", "sack", "pouch", "satchel", "knapsack" },
        new[] { "basket", "hamper" },
        new[] { "pot", "jar", "urn", "vase" },
        new[] { "bottle", "flask", "jug", "carafe", "decanter" },
        new[] { "bucket", "pail" },
        new[] { "bin", "container" },

        // === Tableware ===
        new[] { "cup", "mug", "goblet", "chalice", "tankard" },
        new[] { "plate", "dish", "platter", "saucer" },
        new[] { "bowl", "basin" },
        new[] { "fork", "spoon", "knife", "utensil", "cutlery" },
        new[] { "tray", "platter" },
        new[] { "pitcher", "jug", "ewer" },

        // === Weapons ===
        new[] { "sword", "blade", "saber", "sabre", "rapier", "scimitar" },
        new[] { "dagger", "knife", "dirk", "stiletto" },
        new[] { "axe", "hatchet", "cleaver" },
        new[] { "mace", "flail", "morningstar", "club" },
        new[] { "hammer", "warhammer", "maul" },
        new[] { "spear", "lance", "pike", "javelin", "halberd" },
        new[] { "bow", "longbow", "shortbow", "crossbow" },
        new[] { "arrow", "bolt", "quarrel" },
        new[] { "staff", "rod", "wand", "scepter", "sceptre" },
        new[] { "gun", "pistol", "rifle", "musket", "firearm" },
        new[] { "cannon", "mortar", "artillery" },
        new[] { "whip", "lash", "crop" },

        // === Armor ===
        new[] { "armor", "armour", "mail", "plate" },
        new[] { "shield", "buckler", "pavise" },
        new[] { "helmet", "helm", "headgear" },
        new[] { "gauntlet", "glove", "bracer", "vambrace" },
        new[] { "boots", "greaves", "sabatons" },

        // === Magical items ===
        new[] { "potion", "elixir", "vial", "tonic", "brew" },
        new[] { "scroll", "parchment", "manuscript" },
        new[] { "gem", "jewel", "crystal", "gemstone" },
        new[] { "amulet", "pendant", "necklace", "talisman" },
        new[] { "ring", "band", "signet" },
        new[] { "orb", "sphere", "globe" },
        new[] { "rune", "glyph", "sigil" },
        new[] { "tome", "grimoire", "spellbook" },
        new[] { "wand", "staff", "rod" },
        new[] { "cauldron", "caldron", "kettle" },
        new[] { "charm", "trinket", "token" },

        // === Books / writing ===
        new[] { "book", "tome", "volume" },
        new[] { "letter", "note", "message", "missive" },
        new[] { "map", "chart", "atlas" },
        new[] { "quill", "pen", "inkwell" },
        new[] { "paper", "parchment", "sheet" },

        // === Architecture / walls ===
        new[] { "door", "gate", "entrance", "portal" },
        new[] { "window", "pane", "casement" },
        new[] { "wall", "partition", "barrier" },
        new[] { "pillar", "column", "post" },
        new[] { "arch", "archway", "vault" },
        new[] { "stairs", "staircase", "steps", "stairway" },
        new[] { "ladder", "rungs" },
        new[] { "fence", "railing", "banister", "balustrade" },
        new[] { "bridge", "walkway", "overpass" },
        new[] { "tower", "turret", "spire", "minaret" },

        // === Surfaces ===
        new[] { "roof", "canopy", "awning" },
        new[] { "floor", "ground", "pavement", "tile" },
        new[] { "ceiling", "vault" },
        new[] { "chimney", "smokestack", "flue" },

        // === Art / decor ===
        new[] { "picture", "painting", "portrait", "artwork" },
        new[] { "statue", "sculpture", "figurine", "bust" },
        new[] { "mirror", "looking" },
        new[] { "tapestry", "banner", "flag", "pennant" },
        new[] { "rug", "carpet", "mat", "runner" },
        new[] { "curtain", "drape", "blind" },
        new[] { "clock", "timepiece", "hourglass", "sundial" },
        new[] { "vase", "urn", "planter" },
        new[] { "trophy", "award", "prize" },
        new[] { "frame", "border" },
        new[] { "wreath", "garland" },

        // === Nature / terrain ===
        new[] { "rock", "stone", "boulder", "pebble" },
        new[] { "tree", "trunk", "timber" },
        new[] { "plant", "shrub", "bush", "hedge" },
        new[] { "flower", "bloom", "blossom", "petal" },
        new[] { "vine", "ivy", "creeper", "tendril" },
        new[] { "moss", "lichen", "algae" },
        new[] { "grass", "turf", "lawn" },
        new[] { "mushroom", "fungus", "toadstool" },
        new[] { "leaf", "frond", "foliage" },
        new[] { "log", "stump", "driftwood" },
        new[] { "water", "pool", "pond", "lake" },
        new[] { "river", "stream", "creek", "brook" },
        new[] { "waterfall", "cascade", "falls" },
        new[] { "cave", "cavern", "grotto" },
        new[] { "cliff", "crag", "bluff", "precipice" },
        new[] { "mountain", "peak", "summit" },
        new[] { "sand", "dune", "desert" },
        new[] { "snow", "ice", "frost", "glacier" },
        new[] { "mud", "dirt", "soil", "earth" },
        new[] { "swamp", "marsh", "bog", "wetland" },
        new[] { "coral", "reef" },

        // === Creatures ===
        new[] { "male", "man", "masculine" },
        new[] { "female", "woman", "feminine" },
        new[] { "horse", "steed", "mare", "stallion" },
        new[] { "dog", "hound", "canine", "mutt" },
        new[] { "cat", "feline", "kitten" },
        new[] { "bird", "fowl", "avian" },
        new[] { "fish", "trout", "salmon" },
        new[] { "snake", "serpent", "viper" },
        new[] { "spider", "arachnid" },
        new[] { "rat", "mouse", "rodent" },
        new[] { "wolf", "hound", "lupine" },
        new[] { "bear", "grizzly" },
        new[] { "dragon", "drake", "wyrm", "wyvern" },
        new[] { "skeleton", "bones", "undead" },
        new[] { "ghost", "specter", "spectre", "phantom", "wraith" },
        new[] { "zombie", "undead", "ghoul" },
        new[] { "goblin", "gremlin", "imp" },
        new[] { "troll", "ogre", "brute" },
        new[] { "demon", "devil", "fiend" },
        new[] { "fairy", "faerie", "pixie", "sprite" },
        new[] { "elf", "elven" },
        new[] { "dwarf", "dwarven" },
        new[] { "orc", "orcish" },
        new[] { "giant", "titan", "colossus" },
        new[] { "golem", "construct", "automaton" },

        // === Clothing ===
        new[] { "hat", "cap", "hood", "headwear" },
        new[] { "crown", "tiara", "diadem", "circlet" },
        new[] { "cloak", "cape", "mantle", "robe" },
        new[] { "belt", "sash", "girdle" },
        new[] { "boots", "shoes", "sandals", "footwear" },
        new[] { "gloves", "mittens", "gauntlets" },
        new[] { "mask", "visor", "faceplate" },
        new[] { "glasses", "spectacles", "goggles", "monocle" },
        new[] { "scarf", "shawl", "wrap" },
        new[] { "tunic", "shirt", "blouse", "jerkin" },
        new[] { "pants", "trousers", "breeches", "leggings" },
        new[] { "skirt", "kilt" },
        new[] { "dress", "gown" },
        new[] { "vest", "waistcoat" },
        new[] { "jacket", "coat", "overcoat" },

        // === Tools ===
        new[] { "shovel", "spade" },
        new[] { "pickaxe", "pick", "mattock" },
        new[] { "saw", "hacksaw" },
        new[] { "wrench", "spanner" },
        new[] { "anvil", "forge" },
        new[] { "bellows", "blower" },
        new[] { "needle", "pin" },
        new[] { "rope", "cord", "twine", "string" },
        new[] { "chain", "shackle", "manacle" },
        new[] { "key", "lockpick" },
        new[] { "lock", "padlock", "latch", "bolt" },
        new[] { "compass", "navigator" },
        new[] { "telescope", "spyglass" },
        new[] { "hammer", "mallet", "gavel" },
        new[] { "broom", "mop", "sweeper" },

        // === Musical instruments / sound ===
        new[] { "drum", "tambourine", "bongo" },
        new[] { "flute", "pipe", "fife", "recorder" },
        new[] { "harp", "lyre", "lute" },
        new[] { "guitar", "banjo", "ukulele" },
        new[] { "violin", "fiddle", "cello" },
        new[] { "horn", "trumpet", "bugle" },
        new[] { "bell", "chime", "gong" },
        new[] { "piano", "keys", "keyboard" },
        new[] { "organ", "harpsichord" },
        new[] { "synth", "synthesizer", "electronic" },

        // === Music mood / genre ===
        new[] { "epic", "dramatic", "cinematic", "orchestral" },
        new[] { "tense", "suspenseful", "thriller", "ominous" },
        new[] { "eerie", "creepy", "spooky", "haunting" },
        new[] { "cheerful", "upbeat", "joyful", "happy" },
        new[] { "melancholic", "sad", "somber", "mournful" },
        new[] { "ambient", "atmospheric", "ethereal", "dreamy" },
        new[] { "heroic", "triumphant", "adventurous", "bold" },
        new[] { "mysterious", "enigmatic", "mystical" },
        new[] { "romantic", "tender", "gentle", "sentimental" },
        new[] { "dark", "brooding", "sinister", "foreboding" },
        new[] { "whimsical", "playful", "lighthearted" },
        new[] { "intense", "aggressive", "fierce" },
        new[] { "serene", "calm", "peaceful", "tranquil" },
        new[] { "noir", "jazz", "smoky" },
        new[] { "fantasy", "magical", "enchanted", "fairy" },
        new[] { "horror", "dread", "macabre", "gothic" },
        new[] { "western", "frontier", "cowboy" },
        new[] { "tribal", "primal", "ritualistic" },

        // === Food ===
        new[] { "bread", "loaf", "baguette", "roll" },
        new[] { "meat", "steak", "roast", "ham" },
        new[] { "cheese", "wedge" },
        new[] { "fruit", "apple", "pear", "berry" },
        new[] { "pie", "pastry", "tart" },
        new[] { "cake", "cupcake", "muffin" },
        new[] { "wine", "mead", "ale", "beer", "brew" },
        new[] { "food", "provisions", "rations" },
        new[] { "fish", "seafood" },

        // === Materials ===
        new[] { "cloth", "fabric", "textile", "linen" },
        new[] { "leather", "hide", "pelt", "suede" },
        new[] { "wood", "timber", "plank", "lumber" },
        new[] { "metal", "iron", "steel" },
        new[] { "gold", "golden", "gilded", "gilt" },
        new[] { "silver", "silvery" },
        new[] { "bronze", "brass", "copper" },
        new[] { "marble", "granite", "alabaster" },
        new[] { "glass", "crystal", "translucent" },
        new[] { "bone", "ivory", "tusk" },
        new[] { "ceramic", "porcelain", "pottery", "clay" },
        new[] { "silk", "satin", "velvet" },
        new[] { "wool", "fur", "fleece" },
        new[] { "rubber", "latex" },
        new[] { "brick", "masonry" },
        new[] { "concrete", "cement" },

        // === Color / texture qualities ===
        new[] { "rust", "rusted", "corroded", "oxidized" },
        new[] { "ancient", "antique", "archaic" },
        new[] { "medieval", "gothic", "feudal" },
        new[] { "ornate", "elaborate", "decorative", "embellished" },
        new[] { "rustic", "weathered", "worn", "aged" },
        new[] { "modern", "contemporary", "sleek" },
        new[] { "futuristic", "sci-fi", "cyberpunk", "neon" },
        new[] { "steampunk", "clockwork", "mechanical" },
        new[] { "elegant", "refined", "sophisticated" },
        new[] { "crude", "rough", "primitive" },
        new[] { "royal", "regal", "majestic", "imperial" },
        new[] { "sacred", "holy", "divine", "blessed" },
        new[] { "cursed", "haunted", "sinister", "ominous" },
        new[] { "enchanted", "magical", "mystical", "arcane" },
        new[] { "broken", "shattered", "cracked", "damaged" },
        new[] { "abandoned", "derelict", "ruined", "dilapidated" },

        // === Transportation ===
        new[] { "cart", "wagon", "carriage", "chariot" },
        new[] { "ship", "boat", "vessel", "galleon" },
        new[] { "car", "automobile", "vehicle" },
        new[] { "train", "locomotive", "railcar" },
        new[] { "aircraft", "plane", "airplane" },
        new[] { "bicycle", "bike", "cycle" },
        new[] { "sled", "sleigh", "toboggan" },
        new[] { "raft", "canoe", "kayak" },

        // === Decoration / signage ===
        new[] { "sign", "signpost", "placard", "notice" },
        new[] { "flag", "banner", "standard", "pennant" },
        new[] { "coin", "token", "medallion" },

        // === Bones / remains ===
        new[] { "skull", "cranium" },
        new[] { "coffin", "casket", "sarcophagus" },
        new[] { "cage", "cell", "prison" },
        new[] { "web", "cobweb" },
        new[] { "bone", "skeleton", "remains" },

        // === Weather effects ===
        new[] { "smoke", "mist", "fog", "haze", "vapor" },
        new[] { "cloud", "cumulus", "nimbus" },

        // === Site features ===
        new[] { "gravestone", "tombstone", "headstone" },
        new[] { "altar", "shrine", "pedestal" },
        new[] { "fountain", "wellspring" },
        new[] { "well", "cistern" },

        // === Misc world features ===
        new[] { "trap", "snare", "tripwire" },
        new[] { "lever", "switch", "handle", "crank" },
        new[] { "gear", "cog", "sprocket", "wheel" },
        new[] { "pipe", "tube", "conduit", "duct" },
        new[] { "crystal", "prism", "shard" },
    };

    /// <summary>
    /// Flattened lookup: each lowercased word maps to the set of all other words it's a synonym for.
    /// </summary>
    public static readonly Dictionary<string, List<string>> Map = BuildMap(Groups);

    /// <summary>
    /// Turns the rows into a word-to-peers dictionary in a single pass. For every word in every
    /// row, it finds or creates that word's list, then appends each other member of the row that is
    /// not already present. Work grows with the square of the row length times the current list
    /// length, because of the linear Contains check. That stays small for rows of a handful of
    /// words. The input is enumerated once, so any IEnumerable of rows works. A null row throws
    /// when the inner foreach iterates it.
    /// </summary>
    private static Dictionary<string, List<string>> BuildMap(IEnumerable<string[]> groups)
    {
        // The OrdinalIgnoreCase comparer makes lookups ignore case, so Map["Sofa"] and Map["SOFA"]
        // both reach the entry for "sofa". A key keeps the spelling of the first row that
        // introduced it, and every word in the table is written in lowercase.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Rows are visited in declaration order. A word's peers therefore appear in the order of
        // the first row that names the word, followed by additions from later rows. For "chest",
        // the dresser row comes before the container row, giving dresser, bureau, crate, box,
        // trunk.
        foreach (var group in groups)
        {
            // Every member of the row becomes a key, whatever its position in the row. A one-word
            // row would give its word an empty list, but no row in the table has fewer than two
            // words.
            foreach (var word in group)
            {
                // An existing list means the word was already seen in an earlier row, and reusing
                // that list merges the two rows. "seat" is in both the chair row and the throne
                // row, so it ends with chair, stool, throne. "throne" only gets seat, and "chair"
                // only gets seat and stool.
                if (!result.TryGetValue(word, out var peers))
                {
                    // The new list is registered before it is filled. The dictionary holds this
                    // same List instance, so the additions below land in the map without a second
                    // store.
                    peers = new List<string>();
                    // The indexer would replace an existing key, but this branch runs only when
                    // TryGetValue found no entry, so nothing earlier is overwritten.
                    result[word] = peers;
                }
                // The inner loop runs over the same row again and pairs the current word with
                // every member. This is what makes each row symmetric: if a row puts A beside B,
                // then A lists B and B lists A.
                foreach (var other in group)
                {
                    // There are two checks here. A word never lists itself, compared without
                    // regard to case. A peer already added through an earlier row is not added
                    // twice. "wand" first gets staff, rod, scepter and sceptre from the staff row.
                    // The later wand row offers staff and rod again, Contains rejects them, and
                    // the list stays at four.
                    if (!string.Equals(word, other, StringComparison.OrdinalIgnoreCase) &&
                        !peers.Contains(other, StringComparer.OrdinalIgnoreCase))
                    {
                        // Peers are stored with the spelling used in the row being read; no
                        // normalization is applied.
                        peers.Add(other);
                    }
                }
            }
        }
        // The finished map is one hop deep. "hound" sits in both the dog row and the wolf row, so
        // it maps to dog, canine, mutt, wolf and lupine. "dog" maps only to hound, canine and
        // mutt, and never reaches "wolf". A word outside every row has no key at all: the indexer
        // throws KeyNotFoundException for it, and TryGetValue returns false.
        return result;
    }
}
