// Stand-in for the game's server: what the LLM answer builder takes from a request's own content rather than its
// instructions. Content is what the request relays someone saying ("the player says '…'") and the values of the
// records it carries (runs of "Key: value" lines, such as an inspiration entry or a game prompt); names are the
// names those records and the listed items give, and the one-word names the relayed words give a person ("my
// neighbour Fergus", "a cat hides …"). The hero is the name a record or line marks as the player ("is_player: True",
// "The player is ada", "ada (… the player …)"). Quoted examples ("e.g. 'kai'", "like 'Player'") are never content.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed partial class SchemaFiller
    {
        static readonly Regex RecordLine = new(@"^\s*(?:-\s*)?([A-Za-z][A-Za-z0-9_]*)\s*:(?:\s+(.*))?$");
        static readonly Regex ExampleLead = new(@"(?:\be\.g\.|\bi\.e\.|\bexamples?\b|\bsuch as\b|\blike\b|\bnot\b|\bNOT\b|\bnever\b|\bcorrect\b|\bwrong\b|\bbad\b|\bgood\b|\brecorded as\b|\binstead of\b)[^.\n;]*$", RegexOptions.IgnoreCase);

        // The request's content: relayed words first, then its records' values of a few words or more.
        List<string> spans;
        int spanCursor;
        string hero;
        // The texts of the hero's own entry (the player's inspiration): they go to no other entry.
        HashSet<string> heroSpans = new();
        List<string> contentNames;
        List<(string Key, string Value)> recordValues;

        /// <summary>Whether the quote at <paramref name="index"/> is given as an example (after "e.g.", "like", "NOT", … on its line).</summary>
        static bool IsExample(string text, int index)
        {
            int start = Math.Max(text.LastIndexOf('\n', Math.Max(0, index - 1)) + 1, index - 120);
            return ExampleLead.IsMatch(text.Substring(start, index - start));
        }

        /// <summary>
        /// The entries of the request's records: runs of two or more "Key: value" lines (identifier keys) holding data, split into
        /// entries at each "- " line or repeated key.
        /// </summary>
        static List<List<(string Key, string Value)>> Records(string text)
        {
            var entries = new List<List<(string Key, string Value)>>();
            var lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int j = i;
                while (j < lines.Length && (RecordLine.IsMatch(lines[j]) || lines[j].Trim() == "-")) j++;
                // A record holds data: some value of it is a single word or number (a glossary of "Key: A sentence." lines is not one).
                if (j - i >= 2 && lines[i..j].Select(l => RecordLine.Match(l)).Any(m => m.Success && m.Groups[2].Value.Trim() is var v && v.Length > 0 && !v.Contains(' ')))
                {
                    List<(string, string)> entry = null;
                    for (int k = i; k < j; k++)
                    {
                        var m = RecordLine.Match(lines[k]);
                        bool dash = lines[k].TrimStart().StartsWith("-");
                        if (entry == null || dash || m.Success && entry.Any(e => e.Item1 == m.Groups[1].Value)) entries.Add(entry = new List<(string, string)>());
                        if (m.Success) entry.Add((m.Groups[1].Value, m.Groups[2].Value.Trim()));
                    }
                }
                i = j;
            }
            return entries;
        }

        void ReadContent()
        {
            var records = Records(request);
            // A latest message with records of its own is read from them: an earlier exchange's records (the voice screen's sample text) are no part of it.
            if (Records(focus) is { Count: > 0 } latest) records = latest;
            recordValues = records.SelectMany(e => e).Where(kv => kv.Value.Length > 0).ToList();
            spans = Quoted(focus).Concat(Quoted(request)).Concat(Below(focus))
                .Concat(recordValues.Where(kv => kv.Value.Split(' ').Length >= 3 && !kv.Value.StartsWith("http") && !Regex.IsMatch(kv.Value, @"^[\d\s/:.,-]+$|^\{|^\["))
                    .Select(kv => kv.Value))
                .Select(s => s.Trim().TrimEnd('.')).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The hero: the name of an entry flagged as the player, or the one a line or listed item says the player is.
            foreach (var entry in records)
                if (entry.Any(kv => Regex.IsMatch(kv.Key, "^is_?player$", RegexOptions.IgnoreCase) && kv.Value.Equals("true", StringComparison.OrdinalIgnoreCase))
                    && entry.FirstOrDefault(kv => Regex.IsMatch(kv.Key, "name$", RegexOptions.IgnoreCase) && kv.Value.Length > 0).Value is string named)
                    hero ??= named;
            var said = Regex.Match(request, @"\bThe player is (?:playing as |called |named )?['""]?([\p{L}][\p{L}\p{N}_]*)['""]?\s*[;.,\n]", RegexOptions.IgnoreCase);
            if (said.Success && !Stop.Contains(said.Groups[1].Value)) hero = said.Groups[1].Value;
            if (Lists(request).SelectMany(l => l.Items).FirstOrDefault(i => Regex.IsMatch(i.Line, $@"^{Regex.Escape(i.Id)}\s*\([^)]*\bthe player\b", RegexOptions.IgnoreCase)).Id is string listed) hero = listed;
            // Other names: of the records' named entries (not places), then those the relayed words give people.
            contentNames = records.SelectMany(e => e).Where(kv => Regex.IsMatch(kv.Key, "(?:^|_|[a-z])(?:name|Name|title|Title)$") && !Regex.IsMatch(kv.Key, "location|room|voice|file|model", RegexOptions.IgnoreCase))
                .Select(kv => kv.Value).Where(v => v.Length is > 1 and <= 40).ToList();
            foreach (var s in spans)
            {
                // An adjective before the relation hides no name ("my cheerful aunt Philippa").
                foreach (Match m in Regex.Matches(s, @"\b(?:named|called)\s+(?<n>\p{Lu}\p{Ll}+)|\b(?i:my|our|his|her|their)\s+(?<r>(?:\p{Ll}+\s+)?\p{Ll}+)\s+(?<n>\p{Lu}\p{Ll}+)\b"))
                    if (!m.Groups["r"].Value.Split(' ').Any(Stop.Contains)) contentNames.Add(m.Groups["n"].Value);
                foreach (Match m in Regex.Matches(s, @"\b(?:a|an|the)\s+(?:\p{Ll}+ing\s+)?(\p{Ll}{3,})\s+(?:has|had|is|was|who|\p{Ll}{2,}(?<!s)s)\s+(?:a|an|the|his|her|its|their|been|just|stolen|hidden|taken|lost)\b"))
                    if (!Stop.Contains(m.Groups[1].Value)) contentNames.Add(Title(m.Groups[1].Value));
            }
            if (hero != null) contentNames.Insert(0, hero);
            heroSpans = records.Where(e => e.Any(kv => kv.Value == hero)).SelectMany(e => e).Select(kv => kv.Value.Trim().TrimEnd('.')).ToHashSet(StringComparer.OrdinalIgnoreCase);
            contentNames = contentNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The enum values less the one the request says to create only for a named person ("If the player hasn't named a character,
        /// don't create a Character entry"), while the content names no one.</summary>
        JArray Unnamed(JArray values) =>
            contentNames.Count > 0 || Regex.Match(request, @"\bhas(?:n't| not) named\b[^.]*?\bdon't create an? (\w+) entry", RegexOptions.IgnoreCase) is not { Success: true } m ? values
                : new JArray(values.Where(v => !string.Equals((string)v, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)));

        readonly HashSet<string> recorded = new(StringComparer.OrdinalIgnoreCase);
        string fillingName;

        /// <summary>The value a record of the request gives under the field's name (or its name less "Name": RoomName takes Room), once each.</summary>
        string Recorded(string field)
        {
            var key = Regex.Replace(field, "Name$", "");
            if (key.Length < 4) return null;
            var value = recordValues.FirstOrDefault(kv => (kv.Key.Equals(field, StringComparison.OrdinalIgnoreCase) || kv.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                && !recorded.Contains(kv.Value)).Value;
            if (value != null) recorded.Add(value);
            return value;
        }

        /// <summary>The things the content speaks of ("the honey jar": honey_jar), less its people and what it says they are ("Vera, an old astronomer"), not yet used in this answer.</summary>
        string NextThing(JArray taken)
        {
            var people = contentNames.Select(AsId).ToHashSet();
            return spans.SelectMany(s => Regex.Matches(s, $@"\b{Det}(?<x>{Thing}(?:\s+\p{{L}}+)?)", RegexOptions.IgnoreCase)
                    .Where(m => !(Regex.Match(s[..m.Index], @"(\p{L}+),\s*$") is { Success: true } who && people.Contains(AsId(who.Groups[1].Value))))
                    .Select(m => ThingId(m.Groups["x"].Value)))
                .FirstOrDefault(t => t != null && !t.Split('_').Any(people.Contains) && !usedNames.Contains(t) && !taken.Any(e => (string)e == t));
        }

        /// <summary>The text an instruction gives "below:" (or "the following:"): its lines up to the next blank line, less lists and records.</summary>
        static IEnumerable<string> Below(string text) =>
            Regex.Matches(text, @"\b(?:below|following):[ \t]*\n\s*((?:[^\n]+\n?)+)").SelectMany(m => m.Groups[1].Value.Split('\n'))
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !RecordLine.IsMatch(l) && !Regex.IsMatch(l, @"^(?:\d+[.)]|[-*•])\s"));

        /// <summary>A plain-text answer: the next span of the content, kept to the word count the instruction asks ("in 2-6 words"); else words of the request.</summary>
        public string Text(int count = 16)
        {
            var span = NextSpan();
            if (span == null) return Sentence(count);
            var limit = Regex.Match(focus, @"\b(?:in |under |at most )?(?:\d+\s*-\s*)?(\d+) words\b(?: or (?:less|fewer))?", RegexOptions.IgnoreCase);
            if (limit.Success && int.Parse(limit.Groups[1].Value) is > 0 and var most && span.Split(' ').Length > most)
                span = string.Join(" ", span.Split(' ').Take(most)).TrimEnd(',', '.') + ".";
            return span;
        }

        /// <summary>The next name of a person the content gives (the hero first) not yet used in this answer.</summary>
        string NextPerson() => contentNames.FirstOrDefault(n => !usedNames.Contains(n) && !reserved.Contains(n));

        /// <summary>The next span of the request's content, as a sentence (one that speaks of whom or what the entry already names, when one does); null when it has none.</summary>
        string NextSpan()
        {
            if (spans.Count == 0) return null;
            var named = filling?.Filled.Properties().Where(p => p.Value.Type == JTokenType.String && Regex.IsMatch(p.Name, "(?:Character|Target|Speaker)$"))
                .Select(p => ((string)p.Value).Replace('_', ' ')).Where(n => n.Length > 2).ToList() ?? new List<string>();
            bool heros = filling?.Filled["Name"] is JValue { Type: JTokenType.String } own && hero != null && AsId((string)own) == AsId(hero);
            var order = Enumerable.Range(0, spans.Count).Select(i => (spanCursor + i) % spans.Count).Where(i => heros || !heroSpans.Contains(spans[i])).ToList();
            if (order.Count == 0) return null;
            int k = order.FirstOrDefault(i => named.Any(n => spans[i].Contains(n, StringComparison.OrdinalIgnoreCase)), order[0]);
            var s = spans[k];
            spanCursor = k + 1;
            return char.ToUpperInvariant(s[0]) + s.Substring(1) + ".";
        }

        /// <summary>A title made from the content: a record's title, else the first thing the content names ("The Beekeeper Hut").</summary>
        string ContentTitle()
        {
            if (recordValues.FirstOrDefault(kv => kv.Key.EndsWith("Title") && kv.Value.Length > 0 && !usedNames.Contains(kv.Value)).Value is string titled) return titled;
            foreach (var s in spans)
                foreach (Match m in Regex.Matches(s, $@"\b{Det}(?<x>\p{{L}}+(?:-\p{{L}}+)*(?:'s)?(?:\s+\p{{L}}+)?)", RegexOptions.IgnoreCase))
                {
                    var parts = m.Groups["x"].Value.Split(' ').TakeWhile(w => !Stop.Contains(w)).ToList();
                    var title = "The " + string.Join(" ", parts.Select(Title));
                    if (parts.Count > 0 && !usedNames.Contains(title)) return title;
                }
            return spans.Count > 0 ? Title(NextWord()) + " " + Title(NextWord()) : null;
        }

        /// <summary>
        /// The names a line of the request gives under a label the field or its description names ("Characters: "bram"",
        /// "Objects and items: …" for "The item to pick up"), less the hero, who is never a target.
        /// </summary>
        List<string> Labelled(string field, string description)
        {
            var about = new[] { Singular(field) }.Concat(Regex.Matches(description ?? "", @"\b(?:character|object|item)s?\b", RegexOptions.IgnoreCase).Take(1).Select(m => Singular(m.Value)))
                .Where(w => w.Length > 3).ToList();
            foreach (Match line in Regex.Matches(request, @"^\s*([A-Z][\p{L} ]{2,40}):\s*((?:""[^""\n]+""\s*,?\s*)+)$", RegexOptions.Multiline))
                if (about.Any(w => Regex.IsMatch(line.Groups[1].Value, $@"\b{Regex.Escape(w)}s?\b", RegexOptions.IgnoreCase)))
                    return Regex.Matches(line.Groups[2].Value, "\"([^\"]+)\"").Select(m => m.Groups[1].Value)
                        .Where(v => !string.Equals(v, hero, StringComparison.OrdinalIgnoreCase)).ToList();
            return null;
        }
    }
}
