/*
 * Serves image, video, music, sound-effect, mesh and splat requests by finding ready-made assets
 * in a keyword-searchable library instead of generating them. Each request first checks whether a
 * file already exists at the requested asset path. If not, it builds weighted keywords from AI
 * keywords, prompts, categories and names, expands synonyms, and asks the backend for the
 * best-scoring asset of that media type that has not been used yet, biased by genre weights that
 * an LLM resolves once per session. The matched file is downloaded, optionally copied under the
 * requested save path with its metadata and concept image, recorded as used so later searches of
 * that type skip it, and logged with its match details. Call ResetUsedAssets at the start of a
 * session to clear the used paths and the cached genre weights.
 */
using AILib;
using PelnoRo;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Implements six generator interfaces with library lookups instead of generation. Every field is
/// static, so all instances share the used-asset lists and the session genre caches.
/// </summary>
public class AssetLibraryProvider : IImageGenerator, IVideoGenerator, IMusicGenerator, ISfxGenerator, AILib.IMeshGenerator, ISplatGenerator
{
    // Stop words — filter out from extracted keywords.
    private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "from", "that", "this", "which", "about",
        "its", "it", "into", "through", "during", "before", "after", "above",
        "below", "between", "under", "over", "also", "very", "just", "than",
        "then", "when", "where", "what", "there", "here", "will", "been",
        "being", "have", "each", "make", "like", "long", "look", "many",
        "some", "without", "within", "using", "while", "upon", "along",
        "across", "off", "out", "but", "not", "nor", "yet", "any", "all",
        "all", "few", "more", "most", "such", "who", "whom", "whose", "how",
        "why", "your", "you", "their", "them", "they", "are", "was", "were",
        "had", "has", "did", "does", "done", "may", "can", "should", "would",
        "could", "must", "might", "shall",
        "creates", "create", "creating", "designed", "design", "featuring",
        "features", "feature", "provides", "provide", "provides",
        "evokes", "evoke", "evoking", "suggests", "suggest", "suggesting",
        "brings", "bring", "bringing", "gives", "give", "giving",
        "makes", "making", "adding", "added", "feels", "feel", "feeling",
        "keeps", "keep", "fits", "fitting", "setting", "sets",
        "complementing", "complements", "enhances", "enhance", "enhancing",
        "maintains", "maintain", "captures", "capture", "capturing",
        "conveys", "convey", "conveying", "sense", "overall", "slight",
        "perfect", "perfectly", "occasional", "slightly", "somewhat",
        "rather", "quite", "truly", "really", "completely", "entirely",
        "fully", "barely", "primarily", "mainly", "particularly",
        "especially", "extremely", "incredibly", "highly", "discernible",
        "appropriate", "suitable", "ideal", "inspired", "notes", "way",
        "style", "type", "kind", "form", "level", "touch", "hint", "bit",
        "elements", "element", "quality", "audio", "background", "music",
        "sound", "track", "song", "piece",
    };

    /// <summary>
    /// Per-type list of asset paths already returned during the current generation session.
    /// Key: assetType, Value: list of used asset paths.
    /// All asset types share the same uniqueness enforcement — once returned,
    /// the asset is excluded from all future searches for that type.
    /// Call ResetUsedAssets() at the start of a session to clear the list.
    /// </summary>
    private static readonly DualLocal<Dictionary<string, List<string>>> _usedAssetPaths = new DualLocal<Dictionary<string, List<string>>>();

    /// <summary>Per-session genre weights resolved from the game's FictionGenre. Cleared with ResetUsedAssets().</summary>
    private static readonly DualLocal<Dictionary<string, float>> _genreWeightsBacking = new DualLocal<Dictionary<string, float>>();
    /// <summary>
    /// Holds the sort score of each genre kept by ResolveGenreWeights, which is its weight times
    /// log2 of one plus its asset count. It is read only to order the genre list shown in search
    /// logs.
    /// </summary>
    private static readonly DualLocal<Dictionary<string, float>> _genreSortScoresBacking = new DualLocal<Dictionary<string, float>>();

    /// <summary>
    /// Null here means weights have not been resolved this session, which is what makes
    /// ResolveGenreWeights run the LLM lookup again. Any dictionary, even an empty one, counts as
    /// resolved.
    /// </summary>
    private static Dictionary<string, float> _sessionGenreWeights
    {
        get => _genreWeightsBacking.Value;
        set => _genreWeightsBacking.Value = value;
    }

    private static Dictionary<string, float> _sessionGenreSortScores
    {
        get => _genreSortScoresBacking.Value;
        set => _genreSortScoresBacking.Value = value;
    }

    // Lock used for all reads and writes on UsedAssetPaths.
    private static readonly object UsedAssetLock = new object();

    /// <summary>
    /// Created on first access, so callers never see null. ResetUsedAssets clears the existing
    /// dictionary in place rather than replacing it.
    /// </summary>
    private static Dictionary<string, List<string>> UsedAssetPaths
        => _usedAssetPaths.Value ??= new Dictionary<string, List<string>>();

    /// <summary>Resets the per-type used-asset cache and genre weights.</summary>
    public static void ResetUsedAssets()
    {
        UsedAssetPaths.Clear();
        // Setting both genre caches to null forces the next search to resolve genre weights again,
        // for example after the current game or its genre changes.
        _sessionGenreWeights = null;
        _sessionGenreSortScores = null;
    }

    /// <summary>
    /// Appends the path to the list for its asset type under the shared lock, creating the list on
    /// first use. A list is used, not a set, so duplicates are not filtered.
    /// </summary>
    private static void RecordUsedAsset(string assetType, string assetPath)
    {
        lock (UsedAssetLock)
        {
            if (!UsedAssetPaths.TryGetValue(assetType, out var list))
                UsedAssetPaths[assetType] = list = new List<string>();
            list.Add(assetPath);
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so the caller can hand it to async backend calls while
    /// other tasks keep recording. Null, not an empty list, means nothing of this type has been
    /// used yet.
    /// </summary>
    private static List<string> GetUsedAssets(string assetType)
    {
        lock (UsedAssetLock)
        {
            return UsedAssetPaths.TryGetValue(assetType, out var list) && list.Count > 0
                ? list.ToList()   // snapshot copy outside the concern of iteration
                : null;
        }
    }

    /// <summary>
    /// The LLM reply in ResolveGenreWeights is read into this shape: a list of genre names, each
    /// with a weight.
    /// </summary>
    [Serializable]
    private class GenreWeightEntry
    {
        public string Genre;
        public float Weight;
    }

    [Serializable]
    private class GenreWeightResponse
    {
        public List<GenreWeightEntry> Genres;
    }

    /// <summary>
    /// Caps how many genres survive ResolveGenreWeights after sorting by score, so at most ten
    /// genres bias each search.
    /// </summary>
    private const int GenreDisplayLimit = 10;

    /// <summary>Parses "GenreName:AssetCount, GenreName2:AssetCount2" into a dictionary.</summary>
    private static Dictionary<string, int> ParseGenreCatalog(string catalog)
    {
        // Genre keys compare without regard to case, so LLM-returned names in a different case
        // still find their asset counts.
        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in catalog.Split(','))
        {
            var parts = entry.Trim().Split(':');
            // Entries without exactly one colon, or with a non-numeric count, are skipped, and a
            // repeated genre keeps its last count. For example, "Fantasy:120, Sci-Fi:x" yields
            // only Fantasy → 120.
            if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var count))
                dict[parts[0].Trim()] = count;
        }
        return dict;
    }

    /// <summary>
    /// Scales the LLM weight by log2(1 + assetCount), so better-stocked genres rank higher with
    /// diminishing returns. For example, weight 0.8 with 255 assets gives 0.8 × 8 = 6.4, while
    /// weight 1.0 with 15 assets gives 4.0. A genre with zero assets always scores 0.
    /// </summary>
    private static float GenreSortScore(float weight, int assetCount) =>
        weight * MathF.Log(1 + assetCount, 2);

    /// <summary>
    /// Resolves genre weights for the current game's genre via LLM against the asset library's
    /// genre catalog, cached for the session.
    /// </summary>
    public static async Task<Dictionary<string, float>> ResolveGenreWeights()
    {
        // Any cached result is returned without another LLM call until ResetUsedAssets clears it,
        // including an empty dictionary stored by an earlier early exit.
        if (_sessionGenreWeights != null)
            return _sessionGenreWeights;

        // A missing current game or prompt short-circuits the ?. chain to null, which takes the
        // blank-genre branch below.
        var genre = AIGameDefinition.CurrentGame?.Prompt?.GameFictionGenre.DisplayName();
        if (string.IsNullOrWhiteSpace(genre))
        {
            // Caches an empty dictionary rather than null, so a game without a genre does not
            // repeat this lookup on every search.
            _sessionGenreWeights = new Dictionary<string, float>();
            return _sessionGenreWeights;
        }

        var genreCatalog  = await CoreServices.File.GetGenreCatalogAsync();
        // Without a genre catalog there is nothing to rate. The empty result is cached for the
        // same reason as above.
        if (string.IsNullOrWhiteSpace(genreCatalog))
        {
            _sessionGenreWeights = new Dictionary<string, float>();
            return _sessionGenreWeights;
        }

        var catalogCounts = ParseGenreCatalog(genreCatalog);

        // The same catalog text that was just parsed for counts is handed to the LLM verbatim, so
        // the genre names it returns can be matched back to their asset counts.
        var prompt = $"The game's genre is \"{genre}\". Below is a list of asset library genres with their asset counts:\n{genreCatalog}\n\nRate how well each genre's visual style and aesthetic matches the game genre on a scale of 0 to 1. An exact or near-exact match should be 1.0, a closely related genre 0.5-0.9, a loosely related genre 0.1-0.4, and unrelated genres 0. Return only the top {50} most relevant genres. Omit everything else.";

        var result = await LLMDefault.Instance.Get<GenreWeightResponse>(prompt, "Genre Weight Resolution");
        // A null reply or genre list becomes an empty list. Entries with zero or negative weight,
        // or a blank name, are dropped before scoring.
        var entries = (result?.Genres ?? new List<GenreWeightEntry>())
            .Where(e => e.Weight > 0 && !string.IsNullOrWhiteSpace(e.Genre))
            .Select(e =>
            {
                // Clamping keeps out-of-range LLM weights within 0 to 1 before they enter both the
                // score and the stored weight.
                var w = Math.Clamp(e.Weight, 0f, 1f);
                // A genre name missing from the catalog leaves assetCount at 0, which makes its
                // sort score 0. It therefore sorts last and is likely to be cut by the ten-genre
                // limit.
                catalogCounts.TryGetValue(e.Genre, out var assetCount);
                return (Genre: e.Genre, Weight: w, AssetCount: assetCount, SortScore: GenreSortScore(w, assetCount));
            })
            .OrderByDescending(e => e.SortScore)
            .Take(GenreDisplayLimit)
            .ToList();

        // Lookups into the resulting weights ignore case. A genre that appears twice in the reply
        // keeps the values of whichever entry comes later in score order.
        var weights = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var sortScores = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entries)
        {
            weights[e.Genre] = e.Weight;
            sortScores[e.Genre] = e.SortScore;
        }

        // Logs the kept genres with weight, asset count and score only when at least one survived
        // the filters.
        if (entries.Count > 0)
        {
            var listed = entries.Select(e => $"  {e.Genre}: weight={e.Weight:F1}, assets={e.AssetCount}, score={e.SortScore:F1}");
            CoreServices.Logger.Log($"[AssetLibrary] Genre weights for \"{genre}\" (top {entries.Count}):\n{string.Join("\n", listed)}");
        }

        // Both caches are set together. An empty LLM answer caches an empty weights dictionary,
        // and no further lookup is tried this session.
        _sessionGenreWeights = weights;
        _sessionGenreSortScores = sortScores;
        return _sessionGenreWeights;
    }

    /// <summary>
    /// Characters treated as word boundaries by ExtractKeywords. Hyphens, underscores and
    /// apostrophes are included, so "stone-wall" and "stone_wall" both split into "stone" and
    /// "wall".
    /// </summary>
    private static readonly char[] KeywordSplitters = new[] { ' ', ',', '.', '!', '?', ';', ':', '-', '_', '\'', '"' };

    // Split camelCase / PascalCase identifiers at uppercase boundaries so that
    // "ThoughtfulFreedomFreed" yields ["Thoughtful","Freedom","Freed"] instead of one token.
    private static readonly Regex CamelCasePattern = new Regex(@"(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", RegexOptions.Compiled);

    /// <summary>
    /// Splits a token at each lower-to-upper boundary, and before the last capital of an uppercase
    /// run that is followed by a lowercase letter. For example, "HTMLParser" becomes "HTML" and
    /// "Parser", and "DarkForest" becomes "Dark" and "Forest".
    /// </summary>
    private static IEnumerable<string> SplitCamelCase(string text)
        => CamelCasePattern.Split(text);

    /// <summary>
    /// Maps every word of each group to all the other words of that group. A word that appears in
    /// several groups gathers synonyms from each one. For example, { "lamp", "light", "lantern" }
    /// gives lamp → [light, lantern] and light → [lamp, lantern].
    /// </summary>
    private static Dictionary<string, List<string>> BuildSynonymMap(IEnumerable<string[]> groups)
    {
        var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            foreach (var word in group)
            {
                if (!map.TryGetValue(word, out var synonyms))
                    map[word] = synonyms = new List<string>();
                foreach (var other in group)
                {
                    if (!string.Equals(word, other, StringComparison.OrdinalIgnoreCase))
                        synonyms.Add(other);
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Built once when the type is initialised, and lookups ignore case. The audio groups let
    /// descriptive prompt words such as "somber" also search for "moody", "wistful" and
    /// "melancholic".
    /// </summary>
    private static readonly Dictionary<string, List<string>> Synonyms = BuildSynonymMap(new string[][]
    {
        new[] { "couch", "sofa" },
        new[] { "lamp", "light", "lantern" },
        new[] { "desk", "table" },
        new[] { "cabinet", "cupboard" },
        new[] { "rug", "carpet", "mat" },
        new[] { "sword", "blade" },
        new[] { "shield", "buckler" },
        new[] { "potion", "elixir", "vial" },
        new[] { "chest", "crate", "box" },
        new[] { "door", "gate", "entrance" },
        new[] { "rock", "stone", "boulder" },
        new[] { "plant", "shrub", "bush" },
        new[] { "picture", "painting", "portrait" },
        new[] { "armor", "armour" },
        new[] { "axe", "hatchet" },
        new[] { "bookshelf", "bookcase" },
        new[] { "cup", "mug", "goblet", "chalice" },
        new[] { "bag", "sack", "pouch" },
        new[] { "stairs", "staircase", "steps" },
        new[] { "pillar", "column" },
        new[] { "torch", "sconce" },
        new[] { "bed", "cot", "bunk" },
        new[] { "mirror", "glass" },
        new[] { "cloth", "fabric", "textile" },
        new[] { "gem", "jewel", "crystal" },
        // Audio synonyms — match audio asset filenames to descriptive prompt terms
        new[] { "trumpet", "saxophone", "brass", "horn" },
        new[] { "jazz", "lounge", "swing" },
        new[] { "melancholic", "somber", "wistful", "moody" },
        new[] { "calm", "chill", "mellow", "tranquil" },
        new[] { "orchestral", "symphonic" },
        new[] { "synth", "electronic" },
    });

    /// <summary>
    /// DetectGender compares whole keywords against these sets, so only these exact words, in any
    /// case, count as gender signals.
    /// </summary>
    private static readonly HashSet<string> MaleGenderTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "male", "man", "boy", "masculine",
    };

    private static readonly HashSet<string> FemaleGenderTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "female", "woman", "girl", "feminine",
    };

    /// <summary>
    /// In SynthesizeMusic, only prompt words found in this set are passed as identity keywords,
    /// which gives them weight 10, while the rest of the prompt is weighted as plain descriptors.
    /// </summary>
    private static readonly HashSet<string> MusicIdentityTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        // Instruments / ensembles
        "jazz", "rock", "funk", "noir", "orchestral", "electronic", "acoustic", "classical",
        "lounge", "swing", "techno", "house", "trance", "synthwave", "ambient", "folk",
        "country", "pop", "blues", "metal", "reggae", "disco",
        "piano", "guitar", "trumpet", "saxophone", "violin", "strings",
        "brass", "drums", "bass", "synth", "flute", "cello", "organ", "harp", "horn", "percussion",
    };

    /// <summary>
    /// Checks identity keywords first, then AI keywords, and the first pool that mentions exactly
    /// one gender decides. A pool naming both genders or neither passes to the next pool, and a
    /// null result means no gender filter. For example, identity ["woman", "knight"] returns
    /// "Female" even if the AI keywords contain "man".
    /// </summary>
    private static string DetectGender(IEnumerable<string> identityKeywords, IEnumerable<string> aiKeywords)
    {
        foreach (var pool in new[] { identityKeywords, aiKeywords })
        {
            if (pool == null) continue;
            bool hasMale = false, hasFemale = false;
            foreach (var kw in pool)
            {
                if (MaleGenderTokens.Contains(kw)) hasMale = true;
                if (FemaleGenderTokens.Contains(kw)) hasFemale = true;
            }
            // XOR is true only when exactly one of the two gender flags was set, so a pool with
            // mixed signals is treated as undecided.
            if (hasMale ^ hasFemale)
                return hasMale ? "Male" : "Female";
        }
        return null;
    }

    /// <summary>
    /// Returns up to 20 distinct lowercase words of at least three characters, with stop words
    /// removed. Null or blank text gives an empty list. The stop-word check runs before
    /// lowercasing, but the set ignores case, so "The" is still removed.
    /// </summary>
    public static List<string> ExtractKeywords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new List<string>();

        // The camelCase split runs after the punctuation split, so "DarkForest, old" yields
        // "dark", "forest", "old". Distinct runs before Take(20), so repeated words do not use up
        // slots.
        return text.Split(KeywordSplitters, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(SplitCamelCase)
            .Where(w => w.Length > 2 && !StopWords.Contains(w))
            .Select(w => w.ToLowerInvariant())
            .Distinct()
            .Take(20)
            .ToList();
    }

    /// <summary>
    /// Synonyms are collected first and added afterwards, because changing the set while
    /// enumerating it would throw. Expansion goes one level only: synonyms of added synonyms are
    /// not followed.
    /// </summary>
    private static void ExpandSynonyms(HashSet<string> keywords)
    {
        var additions = new List<string>();
        foreach (var kw in keywords)
        {
            if (Synonyms.TryGetValue(kw, out var syns))
                additions.AddRange(syns);
        }
        foreach (var s in additions)
            keywords.Add(s);
    }

    /// <summary>Builds a synonym-expanded keyword list from AI keywords and supplemental text sources.</summary>
    public static List<string> BuildKeywords(
        IEnumerable<string> aiKeywords,
        string prompt,
        string category,
        string assetName = null,
        string genre = null,
        string characterType = null)
    {
        // The set ignores case, so a word that arrives from several sources is kept only once.
        var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tier 1: AI-generated specific keywords from visual analysis (highest quality)
        if (aiKeywords != null)
        {
            foreach (var raw in aiKeywords)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var kw = raw.ToLowerInvariant().Trim();
                // Drops words under three characters, which matches the length rule that
                // ExtractKeywords applies to the other sources.
                if (kw.Length < 3) continue;
                bool hasSpaces = kw.Contains(' ');
                // Multi-word AI keywords bypass the stop-word check and are kept whole, then their
                // individual words are also added. For example, "oak table" adds "oak table",
                // "oak" and "table".
                if (hasSpaces || !StopWords.Contains(kw))
                {
                    keywords.Add(kw);
                    if (hasSpaces)
                        foreach (var part in ExtractKeywords(kw))
                            keywords.Add(part);
                }
            }
        }

        // Tier 2: Supplemental sources (original prompt/category/name/genre/type).
        foreach (var kw in ExtractKeywords(prompt))        keywords.Add(kw);
        // A null or blank source adds nothing here, because ExtractKeywords returns an empty list
        // for it.
        foreach (var kw in ExtractKeywords(category))      keywords.Add(kw);
        foreach (var kw in ExtractKeywords(assetName))     keywords.Add(kw);
        foreach (var kw in ExtractKeywords(genre))         keywords.Add(kw);
        foreach (var kw in ExtractKeywords(characterType)) keywords.Add(kw);

        // Synonym expansion for all tiers
        ExpandSynonyms(keywords);

        // Caps the total at 40 keywords after synonym expansion. Which keywords survive depends on
        // the set's enumeration order.
        return keywords.Take(40).ToList();
    }

    /// <summary>Tier-ordered keywords for identity, sub-asset, and tag matching.</summary>
    public static (List<string> Keywords, Dictionary<string, float> Weights) BuildSearchKeywords(
        IEnumerable<string> aiKeywords,
        string prompt,
        string category,
        string characterType = null,
        string assetName = null,
        Dictionary<string, int> llmWeights = null,
        IEnumerable<string> identityKeywords = null)
    {
        // kw gathers every word from every tier, while weights keeps, for each word, the highest
        // tier multiplier times its LLM weight. For example, "chair" as an identity term (10) with
        // LLM weight 2 scores 20, and a later descriptor hit worth 3 does not lower it.
        var kw = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var weights = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        // Tier 1: LLM-identified identity/object nouns (highest signal from text description)
        if (identityKeywords != null)
            AddWeighted(kw, weights, identityKeywords.Where(k => k?.Length > 1).Select(k => k.ToLowerInvariant()), 10f, llmWeights);

        // Tier 2: Visual vision keywords (AI image analysis)
        if (aiKeywords != null)
            AddWeighted(kw, weights, aiKeywords.Where(k => k?.Length > 1).Select(k => k.ToLowerInvariant()), 3f, llmWeights);

        // Tier 3: Descriptive language from prompt context
        AddWeighted(kw, weights, ExtractKeywords(category),       6f, llmWeights);
        // Category words weigh 6, above the prompt, character type and asset name at 3 each.
        // Identity terms carry 10 and visual AI keywords 3.
        AddWeighted(kw, weights, ExtractKeywords(prompt),         3f, llmWeights);
        AddWeighted(kw, weights, ExtractKeywords(characterType),  3f, llmWeights);
        AddWeighted(kw, weights, ExtractKeywords(assetName),      3f, llmWeights);

        var synKeywords = new List<string>();
        // Synonyms are looked up for every word gathered so far, identity terms included, before
        // the synonym tier is added.
        foreach (var keyword in kw)
        {
            if (Synonyms.TryGetValue(keyword, out var syns))
                synKeywords.AddRange(syns);
        }

        // Synonyms get multiplier 1.5, but AddWeighted keeps the maximum, so a synonym that
        // already appeared in a higher tier keeps its higher weight.
        AddWeighted(kw, weights, synKeywords, 1.5f, llmWeights);

        // Only the returned keyword list is capped at 40. The weights dictionary may still hold
        // entries for words that were cut from the list.
        return (kw.Take(40).ToList(), weights);
    }

    /// <summary>
    /// Names the tier multipliers. BuildSearchKeywords passes the same values as literals: 10, 3,
    /// 6, 3, 3, 3 and 1.5.
    /// </summary>
    private static class SourceWeight
    {
        public const float Identity    = 10f;
        public const float Category    = 6f;
        public const float Descriptor  = 3f;
        public const float Synonym     = 1.5f;
    }

    /// <summary>
    /// Adds each word to the keyword set and sets its weight to sourceMultiplier × LLM weight,
    /// keeping whichever value is larger if the word already has a weight.
    /// </summary>
    private static void AddWeighted(HashSet<string> kw,
        Dictionary<string, float> weights,
        IEnumerable<string> source,
        float sourceMultiplier,
        Dictionary<string, int> llmWeights)
    {
        foreach (var word in source)
        {
            kw.Add(word);
            // Words missing from llmWeights count as 1, so the tier multiplier alone sets their
            // weight. An LLM weight of 0 on a new word stores weight 0.
            int llmW = llmWeights != null && llmWeights.TryGetValue(word, out var w) ? w : 1;
            float combined = sourceMultiplier * llmW;
            if (!weights.TryGetValue(word, out var existing) || combined > existing)
                weights[word] = combined;
        }
    }

    /// <summary>
    /// Lists matched keywords first, then the rest alphabetically. Each keyword is wrapped in
    /// rich-text colour tags, with an optional weight suffix to one decimal. A null list gives
    /// "none", and so does an empty one through the length check below.
    /// </summary>
    private static string FormatKeywordList(IEnumerable<string> keywords, HashSet<string> matchedSet, Dictionary<string, float> weights = null)
    {
        if (keywords == null)
            return "none";
        // White for matched, dark gray for unmatched, light gray for weight suffix
        var formatted = keywords
            .OrderBy(kw => matchedSet.Contains(kw) ? 0 : 1)
            .ThenBy(kw => kw, StringComparer.OrdinalIgnoreCase)
            .Select(kw =>
            {
                string w = weights != null && weights.TryGetValue(kw, out var wVal)
                    ? $"<color=#AAAAAA>({wVal:F1})</color>" : "";
                return matchedSet.Contains(kw)
                    ? $"<color=#4ECDC4>{kw}</color>{w}"
                    : $"<color=#666666>{kw}</color>{w}";
            });
        var joined = string.Join(", ", formatted);
        return joined.Length > 0 ? joined : "none";
    }

    /// <summary>
    /// Keeps the caller's order and colours every keyword as matched. An empty list yields "none".
    /// </summary>
    private static string FormatMatchedKeywords(IEnumerable<string> matchedKeywords, Dictionary<string, float> weights = null)
    {
        var formatted = matchedKeywords.Select(kw =>
        {
            string w = weights != null && weights.TryGetValue(kw, out var wVal)
                ? $"<color=#AAAAAA>({wVal:F1})</color>" : "";
            return $"<color=#4ECDC4>{kw}</color>{w}";
        });
        var joined = string.Join(", ", formatted);
        return joined.Length > 0 ? joined : "none";
    }

    /// <summary>
    /// Records the path as used before loading, so even when the download fails the asset is
    /// excluded from later searches of this media type. Returns null when the load yields no bytes.
    /// </summary>
    private static async Task<(byte[] bytes, string localPath, PelnoRo.Models.AssetMetadata metadata)?> DownloadMatchedAsset(
        string mediaType, string matchedPath, string savePath)
    {
        RecordUsedAsset(mediaType, matchedPath);
        var (bytes, metadata) = await Backend.DreamFile.Load(matchedPath);
        if (bytes == null || bytes.Length == 0)
            return null;
        // When no distinct save path is given, the returned local path is the library path under
        // the generation cache, and this method writes nothing itself.
        var localPath = Path.Combine(PathLocations.GenerationCacheRoot, matchedPath);

        // When the caller asks for a different path, the bytes are written to the local cache and
        // to blob storage under savePath. Later requests for savePath then hit the cache checks at
        // the top of the public methods.
        if (!string.IsNullOrEmpty(savePath) && savePath != matchedPath)
        {
            localPath = Path.Combine(PathLocations.GenerationCacheRoot, savePath);
            FileUtils.WriteAllBytesWithDirectory(localPath, bytes);
            await Backend.DreamFile.SaveDirectlyToBlob(bytes, savePath);

            // Copy companion JSON so the saved asset carries its metadata
            if (metadata != null)
            {
                // The metadata object is serialised again as JSON rather than copied file to file.
                // It is stored beside the asset, both locally and in blob storage as savePath +
                // ".json".
                var metaJson = Newtonsoft.Json.JsonConvert.SerializeObject(metadata);
                var metaBytes = System.Text.Encoding.UTF8.GetBytes(metaJson);
                FileUtils.WriteAllBytesWithDirectory(Backend.DreamFile.MetadataPath(localPath), metaBytes);
                await Backend.DreamFile.SaveDirectlyToBlob(metaBytes, savePath + ".json");
            }

            // Mirror the concept image saved during generation
            await MirrorConceptImage(metadata, localPath, savePath);
        }

        return (bytes, localPath, metadata);
    }

    /// <summary>
    /// Downloads the concept image that was saved alongside a generated mesh
    /// and saves it alongside the downloaded (possibly renamed) asset copy.
    /// </summary>
    private static async Task MirrorConceptImage(PelnoRo.Models.AssetMetadata metadata, string localMeshPath, string meshSavePath)
    {
        // Skips the mirror when there is no metadata or its image path is null or unset.
        if (metadata?.imagePath == null || !TextUtils.IsSet(metadata.imagePath))
            return;

        // Any failure here is logged as a warning and swallowed, so a missing concept image never
        // fails the surrounding asset download.
        try
        {
            var (imgBytes, _) = await Backend.DreamFile.Load(metadata.imagePath);
            if (imgBytes == null || imgBytes.Length == 0)
                return;

            // Derive extension from the concept image (e.g. .png)
            var imgExt = Path.GetExtension(metadata.imagePath);
            // The image takes the mesh path with the image's extension. For example, mesh
            // "props/chair.glb" with concept "concepts/x.png" becomes "props/chair.png", both
            // locally and in blob storage.
            var localImgPath = Path.ChangeExtension(localMeshPath, imgExt);
            FileUtils.WriteAllBytesWithDirectory(localImgPath, imgBytes);
            await Backend.DreamFile.SaveDirectlyToBlob(imgBytes, Path.ChangeExtension(meshSavePath, imgExt));
        }
        catch (Exception ex)
        {
            PelnoRo.CoreServices.Logger.LogWarning($"[AssetLibraryProvider] Failed to mirror concept image, log: {ex.Message}");
        }
    }

    /// <summary>LLM-ranked selection from the background music catalog.</summary>
    private static async Task<(byte[] bytes, string localPath)?> TryLlmBgmPick(
        string description,
        string mediaType,
        string savePath)
    {
        // The stopwatch times the whole picker call plus downloads for the log. Used BGM paths are
        // passed to the picker along with the description.
        var sw = Stopwatch.StartNew();
        AIDebugLogger.LogRequest($"AssetLibrary:{mediaType}",
            new JObject { ["text"] = $"LLM catalog pick | description: {description}",
                          ["mediaType"] = mediaType }.ToString());
        var pick = await BgmLibraryPicker.PickTracks(description, GetUsedAssets(mediaType));
        // A null pick sends SynthesizeMusic on to its keyword search.
        if (pick == null)
            return null;

        var (ranked, reason) = pick.Value;

        // Tries the ranked tracks in order until one downloads. Each attempt records its track as
        // used through DownloadMatchedAsset, so failed tracks are also excluded later. Returns
        // null only if every track fails.
        foreach (var r in ranked)
        {
            var downloaded = await DownloadMatchedAsset(mediaType, r.AssetPath, savePath);
            if (downloaded != null)
            {
                var (bytes, localPath, _) = downloaded.Value;
                // The log shows the track that downloaded along with the picker's whole ranking
                // and reason, so a fallback below the top pick is visible.
                var selection = $"<color=white>Picked:</color> <color=#FFD700>\"{r.AssetName}\"</color> @ <color=#AAAAAA>{r.AssetPath}</color>"
                    + $"\n  <color=#88CC88>Tier:</color> LlmCatalogPick | <color=#88CC88>Genre:</color> {r.Genre} | {bytes.Length / 1024}KB"
                    + $"\n  <color=#88CC88>Reason:</color> {reason}"
                    + $"\n  <color=#88CC88>Ranking:</color> {string.Join(" > ", ranked.Select(r => r.AssetName))}"
                    + $"\n  <color=#88CC88>Timing:</color> {sw.ElapsedMilliseconds}ms";
                var logPayload = new JObject
                {
                    ["result"]      = "hit",
                    ["matchTier"]   = "LlmCatalogPick",
                    ["assetPath"]   = r.AssetPath,
                    ["assetName"]   = r.AssetName,
                    ["reason"]      = reason,
                    ["ranking"]     = new JArray(ranked.Select(r => r.AssetName))
                };
                AIDebugLogger.LogResponse($"AssetLibrary:{mediaType}", selection, logPayload,
                    timingSeconds: sw.ElapsedMilliseconds / 1000f);
                return (bytes, localPath);
            }
        }

        return null;
    }

    /// <summary>
    /// Runs one backend keyword search for the single best unused asset of the media type,
    /// downloads it and logs a colour-formatted summary. Null is returned for an empty keyword
    /// list, for results without any asset path, or for a failed download. Callers treat all three
    /// as a miss.
    /// </summary>
    private static async Task<(byte[] bytes, string localPath, PelnoRo.Models.AssetMetadata metadata, string matchLog)?> SearchAndDownload(
        List<string> keywords,
        string mediaType,
        string savePath = null,
        string name = null,
        Dictionary<string, float> keywordWeights = null,
        bool requireGenerationValidated = false,
        string gender = null)
    {
        if (keywords.Count == 0)
            return null;

        var sw = Stopwatch.StartNew();

        // On the first search of a session this may call the LLM. Later searches reuse the cached
        // weights.
        var genreWeights = await ResolveGenreWeights();
        // Genres are listed by sort score, highest first. When scores are missing, the
        // null-conditional lookups make every score null, and the genres keep no particular order.
        var genreDisplay = genreWeights.Count > 0
            ? $"genres({genreWeights.Count}): {string.Join(", ", genreWeights.OrderByDescending(kv => _sessionGenreSortScores?.GetValueOrDefault(kv.Key)).Select(kv => $"{kv.Key}:{kv.Value:F1}(s{_sessionGenreSortScores?.GetValueOrDefault(kv.Key):F1})"))} | "
            : "";
        var kwList = keywordWeights?.Count > 0
            ? string.Join(", ", keywords.Select(k => keywordWeights.TryGetValue(k, out var w) ? $"{k}({w:F1})" : k))
            : string.Join(", ", keywords);
        var nameLabel = !string.IsNullOrWhiteSpace(name)
            ? $"\"{name}\" "
            : "";
        var genderLabel = TextUtils.IsSet(gender) ? $"gender: {gender} | " : "";
        var prompt = $"{nameLabel}type: {mediaType} | {genderLabel}{genreDisplay}keywords: [{kwList}]";

        AIDebugLogger.LogRequest($"AssetLibrary:{mediaType}",
            new JObject { ["text"] = prompt, ["name"] = name, ["mediaType"] = mediaType,
                          ["gender"] = gender, ["keywords"] = new JArray(keywords) }.ToString());

        var usedAssets = GetUsedAssets(mediaType);
        // Asks for one result and passes the used paths, genre weights, name, keyword weights,
        // validation flag and gender, so the filtering and scoring happen in the backend call.
        var results = await Backend.DreamFile.LoadAssetByKeywords(keywords, mediaType, 1, usedAssets, genreWeights, name, keywordWeights, requireGenerationValidated, gender);
        var searchMs = sw.ElapsedMilliseconds;

        // A null or empty result list, or one whose entries all lack an asset path, counts as a
        // miss.
        if (results?.Any(r => !string.IsNullOrEmpty(r.AssetPath)) != true)
        {
            // TotalCandidates comes from the first result when there is one and shows how many
            // assets were searched. Otherwise it is 0.
            var candidates = results?.FirstOrDefault()?.TotalCandidates ?? 0;
            var genreInfo = genreWeights.Count > 0
                ? $"\n  <color=#88CC88>Genre weights ({genreWeights.Count}):</color> {string.Join(", ", genreWeights.Take(5).Select(kv => $"{kv.Key}:{kv.Value:F1}"))}"
                : "";
            var logOp = $"<color=#FF6B6B>No match found</color> (searched {candidates} {mediaType}s)" +
                        $"\n  <color=#88CC88>Keywords:</color> <color=#4ECDC4>[{kwList}]</color>{genreInfo}" +
                        $"\n  <color=#88CC88>Timing:</color> {searchMs}ms";
            AIDebugLogger.LogResponse($"AssetLibrary:{mediaType}",
                logOp,
                new JObject { ["result"] = "miss", ["candidates"] = candidates, ["keywords"] = new JArray(keywords) },
                timingSeconds: searchMs / 1000f);
            return null;
        }

        // The first result is taken as the match.
        var matchedPath = results[0].AssetPath;
        var downloaded = await DownloadMatchedAsset(mediaType, matchedPath, savePath);
        // The stopwatch runs continuously, so download time is derived as downloadMs − searchMs.
        var downloadMs = sw.ElapsedMilliseconds;

        if (downloaded == null)
        {
            var failLog = $"<color=#FF6B6B>Download failed</color> for matched {mediaType}: {results[0].AssetName} @ {matchedPath}" +
                             $"\n  <color=#88CC88>Timing:</color> search {searchMs}ms | download {downloadMs - searchMs}ms";
            AIDebugLogger.LogResponse($"AssetLibrary:{mediaType}", failLog,
                new JObject { ["result"] = "download_failed", ["assetPath"] = matchedPath, ["assetName"] = results[0].AssetName },
                timingSeconds: downloadMs / 1000f);
            return null;
        }

        var (bytesResult, localPathResult, metadataResult) = downloaded.Value;
        var matched = results[0];
        // Both sets ignore case, so highlighting treats "Chair" and "chair" as the same keyword.
        var matchedSet = new HashSet<string>(matched.MatchedKeywords ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var matchedSet2 = new HashSet<string>(matched.MatchedKeywords ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var queryList = FormatKeywordList(keywords, matchedSet, keywordWeights);
        var assetList = FormatKeywordList(matched.AssetKeywords, matchedSet2);
        var matchedList = FormatMatchedKeywords(matched.MatchedKeywords ?? new List<string>(), keywordWeights);
        // Score is printed as a whole-number percentage, for example 0.756 gives "76".
        var scoreStr = (matched.Score * 100).ToString("F0");
        // The weighted score appears only when it is positive. Otherwise the log shows only the
        // percentage and the hit count.
        var weightStr = matched.WeightedScore > 0 ? $", weighted: {matched.WeightedScore:F1}" : "";
        var tier = TextUtils.IsSet(matched.MatchTier) ? matched.MatchTier : "Unknown";
        var rawOp = new JObject
        {
            ["result"]           = "hit",
            ["assetPath"]        = matchedPath,
            ["assetName"]        = matched.AssetName,
            ["queryName"]        = name,
            ["sizeKB"]           = bytesResult.Length / 1024,
            ["matchCount"]       = matched.MatchCount,
            ["score"]            = matched.Score,
            ["matchTier"]        = tier,
            ["totalCandidates"]  = matched.TotalCandidates,
            ["assetGenre"]       = matched.AssetGenre ?? "",
            ["genreWeight"]      = matched.GenreWeight,
            ["searchKeywords"]   = new JArray(keywords),
            ["assetKeywords"]    = new JArray(matched.AssetKeywords ?? new List<string>()),
            ["matchedKeywords"]  = new JArray(matched.MatchedKeywords ?? new List<string>())
        };
        var assetGenre = TextUtils.IsSet(matched.AssetGenre) ? matched.AssetGenre : "none";
        var genreWeightStr = matched.GenreWeight > 0
            ? $"<color=#4ECDC4>{matched.GenreWeight:F1}</color>" : "<color=#666666>0</color>";
        var nameStr = !string.IsNullOrWhiteSpace(name)
            ? $"<color=#AAAAAA>\"{name}\"</color> → " : "";
        var logOp1 = $"{nameStr}<color=white>Matched:</color> <color=#FFD700>\"{matched.AssetName}\"</color> @ <color=#AAAAAA>{matchedPath}</color>"
                     + $"\n  <color=#88CC88>Tier:</color> {tier} | <color=#88CC88>Score:</color> {scoreStr}% match, {matched.MatchCount} hits{weightStr} (searched {matched.TotalCandidates} {mediaType}s), {bytesResult.Length / 1024}KB"
                     + $"\n  <color=#88CC88>Genre:</color> asset: {assetGenre} (weight: {genreWeightStr})"
                     + $"\n  <color=#88CC88>Matched keywords:</color> [{matchedList}]"
                     + $"\n  <color=#88CC88>Search keywords:</color> [{queryList}]"
                     + $"\n  <color=#88CC88>Asset keywords:</color>  [{assetList}]"
                     + $"\n  <color=#88CC88>Timing:</color> search {searchMs}ms | download {downloadMs - searchMs}ms";
        AIDebugLogger.LogResponse($"AssetLibrary:{mediaType}", logOp1, rawOp,
            timingSeconds: downloadMs / 1000f);

        // The formatted match log is returned with the download so callers can keep it.
        return (bytesResult, localPathResult, metadataResult, logOp1);
    }

    /// <summary>
    /// Sets SourceMetadata on the result when the result is non-null, and completes at once.
    /// </summary>
    private static Task PopulateSourceMetadata(AILib.ModelGenerationResult result, PelnoRo.Models.AssetMetadata metadata, string matchLog = null)
    {
        if (result != null)
            result.SourceMetadata = metadata;
        return Task.CompletedTask;
    }

    private static async Task<AILib.ModelGenerationResult> SearchAndLoadMesh(
        string category,
        string assetName,
        Action<float, string> progress,
        string savePath,
        bool isCharacter,
        string description = null,
        string mediaType = null,
        IEnumerable<string> aiKeywords = null,
        Dictionary<string, int> llmWeights = null,
        IEnumerable<string> identityKeywords = null)
    {
        // If savePath exists in the asset cache, skip the library search entirely and load directly.
        if (TextUtils.IsSet(savePath))
        {
            // An existing file at savePath short-circuits the library search, so the same
            // requested path yields the same mesh on later runs.
            var (cached, cachedMeta) = await Backend.DreamFile.Load(savePath);
            if (cached != null && cached.Length > 0)
            {
                var cachedLocalPath = Path.Combine(PathLocations.GenerationCacheRoot, savePath);
                // If the cached file fails to import, control falls through to a full library
                // search instead of returning a failure.
                var cachedGo = await CoreServices.MeshLoader.LoadAsync(category, assetName, null, cachedLocalPath, isCharacter);
                if (cachedGo != null)
                {
                    progress?.Invoke(1f, $"Done ({assetName})");
                    // The cached result is marked rigged for characters and flagged as coming from
                    // the library.
                    return new AILib.ModelGenerationResult(cachedGo, cachedLocalPath)
                    {
                        MeshBytes         = cached,
                        SourceMetadata    = cachedMeta,
                        AlreadyRigged     = isCharacter,
                        FromAssetLibrary  = true,
                    };
                }
            }
        }

        var sw = Stopwatch.StartNew();
        var meshType = isCharacter ? "Character Mesh" : "Object Mesh";
        progress?.Invoke(0.1f, $"Searching asset library ({assetName})");

        // A null media type becomes "Character" or "Other", and that media type selects which part
        // of the library is searched.
        if (mediaType == null)
            mediaType = isCharacter ? "Character" : "Other";

        // Window requests require generation-validated matches. No other mesh type sets that flag
        // here.
        var isWindow = string.Equals(mediaType, "Window", StringComparison.OrdinalIgnoreCase);
        var (keywords, keywordWeights) = BuildSearchKeywords(aiKeywords, description, category, assetName: assetName, llmWeights: llmWeights, identityKeywords: identityKeywords);
        // Only characters get a gender filter. Its value comes from DetectGender, which may still
        // return null.
        var gender = isCharacter ? DetectGender(identityKeywords, aiKeywords) : null;
        var downloaded = await SearchAndDownload(keywords: keywords, mediaType: mediaType,
            savePath: savePath, name: assetName, keywordWeights: keywordWeights, requireGenerationValidated: isWindow, gender: gender);

        if (downloaded == null)
        {
            var reason = $"No library {meshType} matched for '{assetName}' (category '{category}', type '{mediaType}')";
            return AILib.ModelGenerationResult.Failed(reason);
        }

        var (bytes, localPath, sourceMetadata, matchLog) = downloaded.Value;
        var searchMs = sw.ElapsedMilliseconds;

        progress?.Invoke(0.8f, $"Importing mesh ({assetName})");
        var go = await CoreServices.MeshLoader.LoadAsync(category, assetName, null, localPath, isCharacter);
        var importMs = sw.ElapsedMilliseconds - searchMs;

        // A null import counts as a failure only when the loader can load meshes. Otherwise the
        // path continues and returns the raw bytes so the mesh can be loaded elsewhere.
        if (go == null && CoreServices.MeshLoader.SupportsLoading)
        {
            var err = CoreServices.MeshLoader.LastError ?? "unknown reason";
            var logMsg = $"<color=#FF6B6B>Import failed</color> for {category}/{assetName}: {err}" +
                         $"\n  <color=#88CC88>Asset:</color> {localPath} ({bytes.Length / 1024}KB)" +
                         $"\n  <color=#88CC88>Timing:</color> search {searchMs}ms | import {importMs}ms";
            AIDebugLogger.LogResponse($"AssetLibrary:{meshType}", logMsg,
                new JObject { ["result"] = "import_failed", ["path"] = localPath, ["sizeKB"] = bytes.Length / 1024, ["error"] = err },
                timingSeconds: sw.ElapsedMilliseconds / 1000f);

            return AILib.ModelGenerationResult.Failed($"GLB import failed for '{assetName}' ({bytes.Length / 1024}KB @ {localPath}): {err}");
        }

        await PopulateSourceMetadata(new AILib.ModelGenerationResult(go, localPath) { MeshBytes = bytes, SourceMetadata = sourceMetadata }, sourceMetadata, matchLog);

        // Return null bytes when we have a local import.
        var returnedBytes = go == null ? bytes : null;

        // Reaching here with no object means the loader cannot load meshes, so the bytes are
        // handed back and the log records it as a bytes-only result.
        if (go == null)
        {
            var logMsg2 = $"<color=#88CC88>Asset bytes returned</color> (no local import) for {category}/{assetName}: {localPath} ({bytes.Length / 1024}KB)";
            AIDebugLogger.LogResponse($"AssetLibrary:{meshType}", logMsg2,
                new JObject { ["result"] = "bytes_only", ["path"] = localPath, ["sizeKB"] = bytes.Length / 1024 },
                timingSeconds: sw.ElapsedMilliseconds / 1000f);
        }

        progress?.Invoke(1f, $"Done ({assetName})");
        // MeshBytes is null whenever a local import succeeded, and holds the downloaded bytes only
        // when no object could be created.
        return new AILib.ModelGenerationResult(go, localPath) { MeshBytes = returnedBytes, SourceMetadata = sourceMetadata, FromAssetLibrary = true };
    }

    /// <summary>
    /// Image requests here are matched by text alone, so no input images are accepted.
    /// </summary>
    int IImageGenerator.MaxInputImages => 0;

    /// <summary>
    /// Looks up a sound effect by the prompt's plain keywords after checking the cache at
    /// assetPath. The second tuple item is null in every return, and a miss returns (null, null).
    /// </summary>
    public async Task<(PelnoRo.AudioData audioData, byte[] rawData)> GenerateSoundEffect(
        string prompt = null, double? duration = null, string assetPath = null, string mediaType = null)
    {
        if (TextUtils.IsSet(assetPath))
        {
            var (cached, _) = await Backend.DreamFile.Load(assetPath);
            if (cached != null && cached.Length > 0)
            {
                var cachedData = await LoadAudioDataFromFile(
                    Path.Combine(PathLocations.GenerationCacheRoot, assetPath), cached);
                if (cachedData != null)
                    return (cachedData, null);
            }
        }

        mediaType ??= "Sound Effect";

        // Uses unweighted keywords from the prompt, so the backend receives no keyword weights for
        // sound effects.
        var keywords   = ExtractKeywords(prompt);
        var downloaded = await SearchAndDownload(keywords, mediaType, assetPath);
        if (downloaded == null)
            return (null, null);

        var (bytes, localPath, _, _) = downloaded.Value;
        var data     = await LoadAudioDataFromFile(localPath, bytes);

        return data != null
            ? (data, null)
            : (null, null);
    }

    /// <summary>
    /// Tries three sources in order: the cache at assetPath, an LLM ranking of the catalog for
    /// background music with a prompt, then a weighted keyword search. A miss at every step returns
    /// (null, null).
    /// </summary>
    public async Task<(PelnoRo.AudioData audioData, byte[] rawData)> SynthesizeMusic(
        bool forceInstrumental = true,
        string lyrics = null,
        string prompt = null,
        string assetPath = null,
        double? duration = null,
        string mediaType = null)
    {
        if (TextUtils.IsSet(assetPath))
        {
            var (cached, _) = await Backend.DreamFile.Load(assetPath);
            if (cached != null && cached.Length > 0)
            {
                var cachedData = await LoadAudioDataFromFile(
                    Path.Combine(PathLocations.GenerationCacheRoot, assetPath), cached);
                if (cachedData != null)
                    return (cachedData, null);
            }
        }

        mediaType ??= "Background Music";
        // The LLM catalog pick and the generation-validated filter both apply only when the media
        // type is "Background Music", compared without regard to case.
        var isBgmLibrary = string.Equals(mediaType, "Background Music", StringComparison.OrdinalIgnoreCase);

        // BGM library: LLM ranks the actual catalog.
        if (isBgmLibrary && TextUtils.IsSet(prompt))
        {
            var llmDownloaded = await TryLlmBgmPick(prompt, mediaType, assetPath);
            if (llmDownloaded != null)
            {
                var (bytes, localPath) = llmDownloaded.Value;
                var data = await LoadAudioDataFromFile(localPath, bytes);
                if (data != null)
                    return (data, null);
            }
        }

        // Music prompt words that name a style or instrument become identity keywords with weight
        // 10. For example, "a slow jazz piano tune" promotes "jazz" and "piano", while "slow" and
        // "tune" stay at descriptor weight 3.
        var descriptiveForSearch = ExtractKeywords(prompt)
            .Where(k => MusicIdentityTerms.Contains(k))
            .ToList();

        var (keywords, keywordWeights) = BuildSearchKeywords(null, prompt, null, identityKeywords: descriptiveForSearch);
        var voicedDownloaded = await SearchAndDownload(keywords: keywords, mediaType: mediaType,
            savePath: assetPath, keywordWeights: keywordWeights, requireGenerationValidated: isBgmLibrary);
        if (voicedDownloaded == null)
            return (null, null);

        var (voicedBytes, voicedLocalPath, _, _) = voicedDownloaded.Value;
        var voicedData   = await LoadAudioDataFromFile(voicedLocalPath, voicedBytes);

        return voicedData != null
            ? (voicedData, null)
            : (null, null);
    }

    /// <summary>
    /// Searches for a splat without downloading anything, so it records the used path itself and
    /// returns only the asset's directory inside the library.
    /// </summary>
    public async Task<SplatResult> GenerateSplat(
        string description,
        IReadOnlyList<string> keywords = null,
        string mediaType = null)
    {
        // Default to the "Splats" library directory when no media type is provided.
        mediaType ??= "Splats";

        var (searchKeywords, keywordWeights) = BuildSearchKeywords(keywords, description, null);
        var usedAssets = GetUsedAssets(mediaType);
        // The positional arguments request one result, no genre weights, no name,
        // generation-validated assets only, and no gender filter.
        var results = await Backend.DreamFile.LoadAssetByKeywords(
            searchKeywords, mediaType, 1, usedAssets, null, null, keywordWeights, true, null);

        var result = results?.FirstOrDefault(r => !string.IsNullOrEmpty(r.AssetPath));
        if (result == null)
            return SplatResult.Fail($"No splat library match for: {description}");

        // Recording is needed here because no DownloadMatchedAsset call does it for splats.
        RecordUsedAsset(mediaType, result.AssetPath);

        // LocalPath is the asset "directory" path in the library (forward-slash relative path).
        var localPath = (Path.GetDirectoryName(result.AssetPath) ?? result.AssetPath).Replace('\\', '/');
        // For example, a match at "Splats/castle/scene.ply" yields "Splats/castle". Backslashes
        // are replaced so the path always uses forward slashes.
        return SplatResult.Ok(localPath);
    }

    public async Task<List<GeneratedImage>> GenerateImages(
        List<PelnoRo.ImageData> inputImages,
        string rootFolder,
        string foldername,
        int maxInputResolution = 512,
        bool forceGenerate = false,
        OutputData? outputData = null,
        bool ignoreSimilarCache = false,
        string prompt = null,
        string assetName = null,
        string assetPath = null,
        string mediaType = null,
        AILogType logType = AILogType.General)
    {
        // forceGenerate skips only the cache check. The library search below still runs.
        if (!forceGenerate && TextUtils.IsSet(assetPath))
        {
            var (cached, _) = await Backend.DreamFile.Load(assetPath);
            if (cached != null && cached.Length > 0)
            {
                // The image object is created at 2×2, then LoadImage fills it from the cached
                // encoded bytes.
                var img = new PelnoRo.ImageData(2, 2);
                img.LoadImage(cached);
                var cachedPath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
                return new List<GeneratedImage>
                {
                    new GeneratedImage { Texture = img, Path = cachedPath, ImageBytes = null, FromAssetDB = true }
                };
            }
        }

        mediaType ??= "Image";

        // The asset name feeds the keywords. The search name falls back to the prompt when
        // assetName is null.
        var (keywords, keywordWeights) = BuildSearchKeywords(null, prompt, null, assetName: assetName);
        var downloaded = await SearchAndDownload(keywords: keywords, mediaType: mediaType,
            savePath: assetPath, name: assetName ?? prompt, keywordWeights: keywordWeights);
        // A miss returns null rather than an empty list.
        if (downloaded == null)
            return null;

        var (bytes, localPath, _, _) = downloaded.Value;
        var imageData = new PelnoRo.ImageData(2, 2);
        imageData.LoadImage(bytes);

        return new List<GeneratedImage>
        {
            new GeneratedImage { Texture = imageData, Path = localPath, ImageBytes = null, FromAssetDB = true }
        };
    }

    /// <summary>
    /// Delegates to GenerateImages, passing null input images and the same prompt, name and path.
    /// </summary>
    public Task<List<GeneratedImage>> GenerateImagesWithPrompts(
        List<ImageWithPrompt> imagesWithPrompts,
        string rootFolder,
        string foldername,
        int maxInputResolution = 512,
        bool forceGenerate = false,
        OutputData? outputData = null,
        bool ignoreSimilarCache = false,
        string prompt = null,
        string assetName = null,
        string assetPath = null,
        string mediaType = null,
        AILogType logType = AILogType.General)
        => GenerateImages(null, rootFolder, foldername, maxInputResolution, forceGenerate, outputData, ignoreSimilarCache, prompt, assetName, assetPath, mediaType, logType);

    /// <summary>
    /// Returns the raw video bytes from the cache at assetPath or from a keyword search. A miss
    /// returns null.
    /// </summary>
    public async Task<byte[]> GenerateVideo(PelnoRo.ImageData image, string prompt = null, string assetPath = null, string mediaType = null)
    {
        if (TextUtils.IsSet(assetPath))
        {
            var (cached, _) = await Backend.DreamFile.Load(assetPath);
            if (cached != null && cached.Length > 0)
                return cached;
        }

        mediaType ??= "Cutscene Video";

        var keywords   = ExtractKeywords(prompt);
        var downloaded = await SearchAndDownload(keywords, mediaType, assetPath);
        return downloaded?.bytes;
    }

    /// <summary>
    /// Only the options' prompt and asset path reach GenerateVideo.
    /// </summary>
    public Task<byte[]> GenerateVideoAdvanced(
        PelnoRo.ImageData firstFrame,
        PelnoRo.ImageData lastFrame,
        VideoGenerationOptions options,
        string mediaType = null)
        => GenerateVideo(firstFrame, options.Prompt, options.AssetPath, mediaType);

    /// <summary>
    /// Searches as a non-character mesh. assetType substitutes for mediaType when mediaType is
    /// null, and assetPath is used both for the cache check and as the save path.
    /// </summary>
    public async Task<AILib.ModelGenerationResult> ImageToGameObject(PelnoRo.ImageData image, Action<float, string> progress, AILib.GenerationFlags flags, string category = null,
        string assetName = null, string assetPath = null, string description = null, string assetType = null, IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null, IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
        => await SearchAndLoadMesh(category, assetName, progress, savePath: assetPath, isCharacter: false, description: description, mediaType: mediaType ?? assetType, aiKeywords: keywords, llmWeights: keywordWeights, identityKeywords: identityKeywords);

    public async Task<AILib.ModelGenerationResult> ImagesToGameObject(IReadOnlyList<PelnoRo.ImageData> images, Action<float, string> progress, AILib.GenerationFlags flags, string category = null,
        string assetName = null, string assetPath = null, string description = null, string assetType = null, IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null, IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default)
        => await SearchAndLoadMesh(category, assetName, progress, savePath: assetPath, isCharacter: false, description: description, mediaType: mediaType ?? assetType, aiKeywords: keywords, llmWeights: keywordWeights, identityKeywords: identityKeywords);

    /// <summary>
    /// The prompt fills in a null category or name. A null savePath means no cache check and no
    /// renamed copy.
    /// </summary>
    public async Task<AILib.ModelGenerationResult> TextToGameObject(string prompt, string category, string name, Action<float, string> progress, AILib.GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
        => await SearchAndLoadMesh(category ?? prompt, name ?? prompt, progress, savePath: null, isCharacter: false, description: prompt, mediaType: mediaType);

    public async Task<AILib.ModelGenerationResult> TextToCharacter(string prompt, string category, string name, Action<float, string> progress, AILib.GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
        => await SearchAndLoadMesh(category ?? prompt, name ?? prompt, progress, savePath: null, isCharacter: true, description: prompt, mediaType: mediaType);

    async Task<AILib.ModelGenerationResult> AILib.IMeshGenerator.ImageToCharacter(PelnoRo.ImageData image, Action<float, string> progress, AILib.GenerationFlags flags, string category,
        string assetName, string assetPath, string description, string assetType, IEnumerable<string> keywords, string mediaType, Dictionary<string, int> keywordWeights, IEnumerable<string> identityKeywords, IReadOnlyDictionary<string, string> providerSettings, CancellationToken ct)
    {
        // Searches as a character, so the keywords also feed gender detection, then marks any
        // non-null result as rigged, including a failed one.
        var result = await SearchAndLoadMesh(
            category, assetName, progress,
            savePath:        assetPath,
            isCharacter:     true,
            description:     description,
            mediaType:       mediaType ?? assetType,
            aiKeywords:      keywords,
            llmWeights:      keywordWeights,
            identityKeywords: identityKeywords);
        // Asset library character meshes are treated as already rigged.
        if (result != null)
            result.AlreadyRigged = true;
        return result;
    }

    /// <summary>
    /// Reports no existing asset for any category and name.
    /// </summary>
    bool AILib.IMeshGenerator.AlreadyExists(string category, string name)
        => false;

    /// <summary>
    /// Meshes are found by keywords, so no input image is needed.
    /// </summary>
    bool AILib.IMeshGenerator.RequiresInputImage => false;

    bool AILib.IMeshGenerator.RequiresCleaning => false;

    /// <summary>
    /// The work is synchronous and wrapped in a completed task. A null decode is logged as a
    /// warning and returned as null, which callers report as a miss.
    /// </summary>
    private static Task<AudioData> LoadAudioDataFromFile(string localPath, byte[] bytes)
    {
        // Determine audio type from file extension or magic bytes
        var audioType = DetectAudioType(localPath, bytes);
        var data      = AudioData.FromBytes(bytes, audioType, localPath);
        if (data == null)
            CoreServices.Logger.LogWarning($"[AssetLibrary] AudioData.FromBytes returned null for '{localPath}' (type={audioType})");
        return Task.FromResult(data);
    }

    private static string DetectAudioType(string path, byte[] bytes)
    {
        // Content signatures are checked first, so a file whose extension does not match its data
        // is still typed by its data. The MP3 test accepts an ID3 tag or a frame-sync byte pair.
        if (bytes.Length >= 4)
        {
            // WAV magic: RIFF
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46)
                return "wav";
            // OGG magic: OggS
            if (bytes[0] == 0x4F && bytes[1] == 0x67 && bytes[2] == 0x67 && bytes[3] == 0x53)
                return "ogg";
            // MP3 magic: ID3 tag or frame sync
            if ((bytes[0] == 0x49 && bytes[1] == 0x44 && bytes[2] == 0x33) ||
                (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0))
                return "mpeg";
        }

        // Falls back to the extension when no signature matches, and anything other than .mp3 or
        // .ogg is treated as "wav".
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".mp3") return "mpeg";
        if (ext == ".ogg") return "ogg";
        return "wav";
    }
}
