// Stand-in for the game's server: the LLM answer builder. Fills a JSON schema (or a tool's parameters) from the
// request itself: every property by type, enum values picked, array bounds kept, strings made of the request's
// own words and quoted names. The latest instruction is followed where it is plain: the items it lists, the count
// it asks for, totals to split, flags to set, and fields to leave empty.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed partial class SchemaFiller
    {
        static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
        {
            "the","a","an","and","or","of","to","in","on","for","with","is","are","be","was","were","it","this","that","as","at","by",
            "from","you","your","we","our","they","their","he","she","his","her","its","not","no","do","does","if","then","else","must",
            "should","will","can","may","each","every","all","any","some","into","than","only","also","json","schema","return","returns",
            "object","array","string","number","integer","boolean","null","true","false","type","property","properties","field","fields",
            "use","using","following","given","please","make","sure","one","two","per","these","those","there","here","which","what","when",
            "has","had","have","where","who","whose","before","after","near","under","behind","above","over","while","until","me","my","must","just","so",
        };

        readonly List<string> words, requestWords;
        readonly List<string> names, ids;
        readonly JObject root;
        readonly string request;
        int cursor;

        // The latest instruction: the items it lists (an id and its whole line), and its text.
        readonly string focus;
        Dictionary<string, string> itemKinds;
        readonly List<(string Id, string Line)> items = new();
        readonly List<(string Heading, List<(string Id, string Line)> Items)> lists;
        readonly HashSet<string> usedNames = new(StringComparer.OrdinalIgnoreCase);
        // While an array is filled one element per listed item, those ids are kept for their own elements.
        readonly HashSet<string> reserved = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> enumTurns = new();
        int nameCursor;

        public SchemaFiller(string requestText, JObject rootSchema = null, string focusText = null)
        {
            request = requestText ??= "";
            root = rootSchema;
            focus = focusText ?? "";
            lists = Lists(focus);
            items = lists.LastOrDefault().Items ?? new List<(string Id, string Line)>();
            // Quoted strings of the request: values under id-like keys are what id fields refer to; other short values are names.
            names = new List<string>();
            ids = new List<string>();
            string lastKey = null;
            // Each quoted string is read whole (a long one too), so the text between two quoted names is never taken as one.
            foreach (Match m in Regex.Matches(requestText, "\"((?:[^\"\\\\\\n]|\\\\.)*)\""))
            {
                var value = m.Groups[1].Value.Trim();
                if (value.Length > 80 || !Regex.IsMatch(value, @"\p{L}|\d")) { lastKey = null; continue; }
                int next = m.Index + m.Length;
                while (next < requestText.Length && char.IsWhiteSpace(requestText[next])) next++;
                if (next < requestText.Length && requestText[next] == ':') { lastKey = value; continue; }
                bool idKey = lastKey != null && Regex.IsMatch(lastKey, "(Id|ID|_id|^id)$");
                if (idKey) ids.Add(value);
                // A value under a key that names no one (a hint, an emotion) is no name.
                else if (IsExample(requestText, m.Index) || lastKey != null && !Regex.IsMatch(lastKey, "(?:name|title|character|speaker|target|item|object)s?$", RegexOptions.IgnoreCase)) { }
                else if (value.Length is > 1 and <= 40 && !value.Contains('{') && !value.Contains(':')) names.Add(value);
                lastKey = null;
            }
            foreach (Match m in Regex.Matches(requestText, "\\b\\w*(?:Id|ID)\\s*[:=]\\s*([A-Za-z0-9_\\-]{1,64})\\b")) ids.Add(m.Groups[1].Value);
            // Names the instruction itself gives come first: its lists (the last one first), then its quoted values.
            ReadContent();
            var focusQuoted = Regex.Matches(focus, "\"([^\"\\n]*)\"|(?<!\\p{L})'([^'\\n]{2,40})'(?!\\p{L})").Where(m => !IsExample(focus, m.Index)).Select(m => (m.Groups[1].Success ? m.Groups[1] : m.Groups[2]).Value.Trim())
                .Where(v => v.Length is >= 2 and <= 40 && Regex.IsMatch(v, @"\p{L}") && !v.Contains('{') && !v.Contains(':'));
            names = items.Select(i => i.Id)
                .Concat(Enumerable.Reverse(lists).SelectMany(l => l.Items).Select(i => i.Id))
                .Concat(focusQuoted).Concat(contentNames).Concat(names).Distinct().ToList();
            ids = ids.Distinct().ToList();
            // What the instruction relays someone saying comes first, then the instruction, then the rest of the request.
            requestWords = Regex.Matches(string.Join(" ", Quoted(focus)) + "\n" + focus + "\n" + requestText, @"\p{L}[\p{L}']{2,}").Select(m => m.Value.ToLowerInvariant())
                .Where(w => !Stop.Contains(w)).Distinct().ToList();
            if (requestWords.Count == 0) requestWords.AddRange(new[] { "quiet", "story", "place" });
            // Strings are made of the request's content (relayed words, its records, the names it lists), else of all its words.
            words = Regex.Matches(string.Join("\n", spans.Concat(contentNames).Concat(items.Select(i => i.Line))), @"\p{L}[\p{L}']{2,}")
                .Select(m => m.Value.ToLowerInvariant()).Where(w => !Stop.Contains(w)).Distinct().ToList();
            if (words.Count < 3) words = requestWords;
        }

        /// <summary>The spans of the text that relay what someone says ("… says '…'"): quoted after a verb of saying, a few words long
        /// (a sentence's colon, "about this: …", is part of it; a key's or a time's is not).</summary>
        public static List<string> Quoted(string text) =>
            Regex.Matches(text ?? "", "\\b(?:say|says|said|ask|asks|asked|write|writes|wrote|type|types|typed|tell|tells|told)\\b[,:]?\\s*(?:'((?:[^'\\n]|(?<=\\p{L})'(?=\\p{L})){8,})'(?!\\p{L})|\"([^\"\\n]{8,})\")", RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .Where(q => q.Contains(' ') && !q.Contains('{') && !Regex.IsMatch(q, @":\S")).ToList();

        /// <summary>The distinct words of the text that carry content (four letters or more, not a common word).</summary>
        public static IEnumerable<string> ContentWords(string text) =>
            Regex.Matches(text ?? "", @"\p{L}{4,}").Select(m => m.Value.ToLowerInvariant()).Where(w => !Stop.Contains(w)).Distinct();

        /// <summary>All readable text of an LLM request body (prompts, messages, instructions), skipping images and schemas.</summary>
        public static string TextOf(JToken body)
        {
            var parts = new List<string>();
            void Walk(JToken t, string key)
            {
                switch (t)
                {
                    case JObject o:
                        foreach (var p in o.Properties())
                            if (p.Name is not ("schema" or "parameters" or "input_schema" or "responseSchema" or "responseJsonSchema" or "response_format"
                                or "tools" or "inlineData" or "inline_data" or "image_url" or "functionDeclarations" or "context" or "Item2"))
                                Walk(p.Value, p.Name);
                        break;
                    case JArray a:
                        foreach (var i in a) Walk(i, key);
                        break;
                    case JValue v when v.Type == JTokenType.String:
                        var s = (string)v;
                        if (key is "text" or "content" or "prompt" or "input" or "instructions" or "system" or "query" or "style_prompt" or "lyrics" or "negative_prompt" or null
                            && !s.StartsWith("data:") && s.Length < 200_000)
                            parts.Add(s);
                        break;
                }
            }
            Walk(body, null);
            return string.Join("\n", parts);
        }

        /// <summary>Short plain-text answer made from the request's leading words.</summary>
        public string Sentence(int count = 12)
        {
            var picked = Enumerable.Range(0, Math.Min(count, Math.Max(3, words.Count - 1))).Select(_ => NextWord()).ToList();
            var s = string.Join(" ", picked);
            return char.ToUpperInvariant(s[0]) + s.Substring(1) + ".";
        }

        string NextWord() => words[cursor++ % words.Count];

        static string Title(string w) => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1);

        // The listed item the element being filled stands for (set while filling an array bound to the items).
        (string Id, string Line)? boundItem;

        public JToken Fill(JToken schema, string name = "value", int depth = 0)
        {
            if (schema is not JObject s || depth > 12) return JValue.CreateNull();
            if (s["$ref"] is JValue r) return Fill(Resolve((string)r), name, depth + 1);
            if (s["const"] is JToken c) return c.DeepClone();
            if (s["enum"] is JArray named && Named(named) is JToken listed) return listed;
            if (Given(s, name) is JToken given) return given;
            if (s["enum"] is JArray e && e.Count > 0) return Suited(Allowed(Unnamed(e), (string)s["description"]), (string)s["description"]) ?? PickEnum(Allowed(Unnamed(e), (string)s["description"]), name);
            foreach (var key in new[] { "anyOf", "oneOf" })
                if (s[key] is JArray options && options.Count > 0)
                {
                    var outerAct = acting;
                    var filled = Fill(PickOption(options), name, depth + 1);
                    acting = outerAct;
                    return filled;
                }
            if (s["allOf"] is JArray all && all.Count > 0)
            {
                var merged = new JObject();
                foreach (var part in all.OfType<JObject>()) merged.Merge(part.Type == JTokenType.Object && part["$ref"] != null ? Resolve((string)part["$ref"]) : part);
                merged.Remove("allOf");
                foreach (var p in s.Properties().Where(p => p.Name != "allOf")) merged[p.Name] = p.Value;
                return Fill(merged, name, depth + 1);
            }
            switch (TypeOf(s))
            {
                case "object":
                    var obj = new JObject();
                    var outerObject = filling;
                    var outerItem = boundItem;
                    var outerName = fillingName;
                    fillingName = name;
                    if (depth <= 1 && boundItem == null && OfKind(name)?.FirstOrDefault(i => Kind(i.Id).Contains(Singular(name).ToLowerInvariant())) is { Id: not null } own) boundItem = own;
                    if (s["properties"] is JObject props)
                    {
                        filling = (obj, props);
                        foreach (var p in props.Properties())
                            obj[p.Name] = Received(p.Value as JObject) ?? (LeftEmpty(p.Value as JObject, obj) is JToken empty ? empty : Fill(p.Value, p.Name, depth + 1));
                    }
                    filling = outerObject;
                    boundItem = outerItem;
                    fillingName = outerName;
                    foreach (var req in (s["required"] as JArray ?? new JArray()).Select(x => (string)x))
                        if (!obj.ContainsKey(req)) obj[req] = Sentence(2);
                    return obj;
                case "array":
                    int min = s.Value<int?>("minItems") ?? 0, max = s.Value<int?>("maxItems") ?? int.MaxValue;
                    // Arrays at the top of the answer follow the instruction: one element per listed item when it asks
                    // for entries, else the count it names for that array ("4-7 beats", "at least 4 ... beats").
                    bool top = depth <= 1;
                    int? asked = top ? AskedCount(name) : null;
                    var boundList = top && asked == null ? OfKind(name) ?? ListBoundTo(name) : null;
                    bool bind = boundList != null;
                    int n = Math.Min(Math.Max(min, asked ?? (bind ? boundList.Count : Math.Min(2, max))), max);
                    // "zero or one item is typical": none.
                    if (Regex.IsMatch((string)s["description"] ?? "", @"\bzero or (?:at most )?one\b", RegexOptions.IgnoreCase)) n = min;
                    var itemSchema = s["items"] is JArray tuple ? null : s["items"];
                    if (TypeOf(itemSchema as JObject) == "string" && (itemSchema as JObject)?["enum"] == null && ListFor(name) is { Count: > 0 } introduced)
                    {
                        foreach (var id in introduced) usedNames.Add(id);
                        return new JArray(introduced.Take(Math.Max(1, Math.Min(max, introduced.Count))));
                    }
                    var arr = new JArray();
                    bool idStrings = TypeOf(itemSchema as JObject) == "string" && ((string)s["description"] ?? "").Contains("underscores");
                    var outer = boundItem;
                    if (bind) foreach (var item in boundList) reserved.Add(item.Id);
                    for (int i = 0; i < n; i++)
                    {
                        if (bind) (boundItem, acted) = (boundList[i], null);
                        if (idStrings && !bind && NextThing(arr) is string thing)
                        {
                            usedNames.Add(thing);
                            arr.Add(thing);
                            continue;
                        }
                        var element = Fill(itemSchema ?? (s["items"] as JArray)?.ElementAtOrDefault(i) ?? new JObject { ["type"] = "string" }, Singular(name), depth + 1);
                        arr.Add(idStrings && element.Type == JTokenType.String ? AsId((string)element) : element);
                    }
                    boundItem = outer;
                    if (bind) reserved.Clear();
                    if (idStrings && SpokenThings(s).Where(t => !arr.Any(e => (string)e == t)).ToList() is { Count: > 0 } spoken)
                    {
                        arr = new JArray(spoken.Concat(arr.Select(e => (string)e)).Take(Math.Max(max, spoken.Count)));
                        usedNames.UnionWith(spoken);
                    }
                    if (s.Value<bool?>("uniqueItems") == true) arr = new JArray(arr.GroupBy(x => x.ToString()).Select(g => g.First()));
                    SplitTotals(arr);
                    OnlyOne(arr, itemSchema as JObject);
                    return arr;
                case "integer":
                    return (long)Clamp(s, s.Value<double?>("minimum") ?? (s.Value<double?>("exclusiveMinimum") + 1) ?? Math.Min(1, s.Value<double?>("maximum") ?? 1));
                case "number":
                    if (Stated(name) is double stated) return Clamp(s, stated);
                    var range = Regex.Match((string)s["description"] ?? "", @"\b(?:from )?(-?\d+(?:\.\d+)?)\s*(?:-|to)\s*(-?\d+(?:\.\d+)?)\b");
                    double? low = s.Value<double?>("minimum") ?? (range.Success ? double.Parse(range.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : null),
                        high = s.Value<double?>("maximum") ?? (range.Success ? double.Parse(range.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : null);
                    return Clamp(s, low is double lo && high is double hi && hi > lo ? (lo + hi) / 2 : low ?? Length(s, name) ?? 0.5);
                case "boolean":
                    return Flag(name);
                case "null":
                    return JValue.CreateNull();
                default:
                    return FillString(s, name);
            }
        }

        static double Clamp(JObject s, double v)
        {
            if (s.Value<double?>("maximum") is double max) v = Math.Min(v, max);
            if (s.Value<double?>("exclusiveMaximum") is double xmax && v >= xmax) v = xmax - 1;
            if (s.Value<double?>("minimum") is double min) v = Math.Max(v, min);
            return v;
        }

        JToken FillString(JObject s, string name)
        {
            var format = (string)s["format"];
            string value = format switch
            {
                "date-time" => DateTime.UtcNow.ToString("o"),
                "date" => DateTime.UtcNow.ToString("yyyy-MM-dd"),
                "uuid" => Guid.NewGuid().ToString(),
                "uri" or "url" => "http://127.0.0.1/" + NextWord(),
                "email" => NextWord() + "@localhost",
                _ => null,
            };
            if (value == null)
            {
                var lower = name.ToLowerInvariant();
                bool idLike = lower.EndsWith("id") || lower.EndsWith("ids") || lower.EndsWith("ref");
                bool nameLike = idLike || lower.EndsWith("name") || lower.EndsWith("title") || lower.EndsWith("target") || lower.EndsWith("character")
                                || lower.EndsWith("object") || lower is "speaker" or "item";
                bool asId = (string)s["description"] is string d && (d.Contains("underscores") || d.Contains(" ID"));
                // A new entry's own unique identifier is made from what it is about, not taken from the request's names.
                bool fresh = idLike && Regex.IsMatch((string)s["description"] ?? "", @"\bunique\b", RegexOptions.IgnoreCase);
                if (nameLike && ActingName(s, name) is string acted) value = acted;
                // Another name of an entry whose Name is set is that name as shown ("copper_smoker": "Copper Smoker").
                else if (lower.EndsWith("name") && lower != "name" && filling?.Filled["Name"] is JValue { Type: JTokenType.String } own && ((string)own).Length > 0)
                    value = string.Join(" ", ((string)own).Split('_', ' ').Select(Title));
                else if (nameLike && boundItem is { } bound && !usedNames.Contains(bound.Id)) value = bound.Id;
                // The player's own entry is the hero the request names.
                else if (lower == "name" && hero != null && fillingName?.Contains("Player") == true && !usedNames.Contains(hero)) value = hero;
                else if (Recorded(name) is string recorded) value = recorded;
                else if (lower.EndsWith("title") && ContentTitle() is string title) value = title;
                else if (fresh) value = NextWord() + " " + NextWord();
                else if (nameLike && lower != "name" && Labelled(name, (string)s["description"]) is { Count: > 0 } labelled)
                    value = labelled.FirstOrDefault(l => !usedNames.Contains(l)) ?? labelled[0];
                else if (idLike && ids.Count > 0) value = ids[cursor++ % ids.Count];
                // A "Name" names a new entry: one of the listed items not yet used, else new words. Other name-like
                // fields refer to something the request names.
                else if (lower == "name") value = items.Select(i => i.Id).FirstOrDefault(i => !usedNames.Contains(i) && !reserved.Contains(i))
                                               ?? (fillingName?.Contains("Character") == true ? NextPerson() : null);
                else if (nameLike) value = NextName();
                if (nameLike)
                {
                    if (value != null) usedNames.Add(value);
                    // A name the field says to give only once the player has named someone is left empty while no one is named.
                    else value = Regex.IsMatch((string)s["description"] ?? "", @"\bhas(?:n't| not) named\b", RegexOptions.IgnoreCase) ? "" : Title(NextWord()) + " " + Title(NextWord());
                    // An id field is written in its own form (lowercase, underscores).
                    if (asId || lower.EndsWith("id")) value = AsId(value);
                }
                else if (lower.Contains("description") || lower.Contains("text") || lower.Contains("summary") || lower.Contains("prompt")
                         || lower.Contains("dialog") || lower.Contains("line") || lower.Contains("message") || lower.Contains("story") || lower.Contains("content")
                         || Regex.IsMatch((string)s["description"] ?? "", @"\b(?:sentences?|detailed|describ\w*)\b", RegexOptions.IgnoreCase))
                    value = NextSpan() ?? Sentence(10);
                else value = Title(NextWord()) + " " + NextWord();
            }
            if (WordLimit(name) is int limit && value.Split(' ').Length >= limit)
                value = string.Join(" ", value.Split(' ').Take(Math.Max(1, limit - 1)));
            int minLen = s.Value<int?>("minLength") ?? 0, maxLen = s.Value<int?>("maxLength") ?? int.MaxValue;
            while (value.Length < minLen) value += " " + NextWord();
            if (value.Length > maxLen) value = value.Substring(0, maxLen);
            return value;
        }

        static string AsId(string value) => Regex.Replace(value.Trim().ToLowerInvariant(), @"[^\p{L}\p{N}]+", "_").Trim('_');

        /// <summary>A name from the request not yet used in this answer (listed items first); null when all are used.</summary>
        string NextName()
        {
            for (int k = 0; k < names.Count; k++)
            {
                var candidate = names[(nameCursor + k) % names.Count];
                if (usedNames.Contains(candidate) || reserved.Contains(candidate)) continue;
                nameCursor = (nameCursor + k + 1) % names.Count;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// The lines of the instruction's last list (numbered, bulleted, or plain short lines under a line ending in ':'):
        /// each item's id is its text before any "(", ":" or " - ".
        /// </summary>
        static List<(string Heading, List<(string Id, string Line)> Items)> Lists(string text)
        {
            var blocks = new List<(string Heading, List<(string Id, string Line)> Items)>();
            List<(string, string)> current = null;
            bool underHeading = false;
            string previous = "", earlier = "";
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.TrimEnd();
                // A line that continues an item's open bracket belongs to that item.
                if (current is { Count: > 0 } open && open[^1].Item2.Count(c => c == '[') > open[^1].Item2.Count(c => c == ']'))
                {
                    open[^1] = (open[^1].Item1, open[^1].Item2 + " " + line.Trim());
                    continue;
                }
                var m = Regex.Match(line, @"^\s*(?:\d+[.)]|[-*•])\s+(.+)$");
                string body = m.Success ? m.Groups[1].Value
                    : underHeading && line.Trim().Length > 0 && line.Trim().Split(' ').Length <= 4 && !line.Contains(':') ? line.Trim() : null;
                if (body != null)
                {
                    var id = Regex.Split(body, @"\s*(?:\(|:| - | — )")[0].Trim().Trim('"', '\'');
                    if (id.Length is > 0 and <= 40 && id.Split(' ').Length <= 4 && Regex.IsMatch(id, @"\p{L}"))
                    {
                        // A list under a key of a record ("score: … new_bonuses: - …") is that record's value, not a list of items.
                        if (current == null && Regex.IsMatch(previous, @"^\s*[A-Za-z]\w*:$") && RecordLine.IsMatch(earlier)) continue;
                        if (current == null) blocks.Add((previous, current = new List<(string, string)>()));
                        current.Add((id, body));
                        continue;
                    }
                }
                current = null;
                underHeading = line.TrimEnd().EndsWith(":");
                (earlier, previous) = (previous, line);
            }
            return blocks;
        }

        /// <summary>The ids of a list the instruction introduces by naming the field ("use these exact IDs in CharactersInScene:").</summary>
        List<string> ListFor(string field) =>
            field.Length > 3 ? lists.LastOrDefault(l => l.Heading.Contains(field, StringComparison.OrdinalIgnoreCase)).Items?.Select(i => i.Id).ToList() : null;

        /// <summary>
        /// The listed items an array is filled from, one element each: the last list when the instruction asks for one
        /// entry per item ("Create N entries"), else the last list introduced as the array's elements ("these options:").
        /// </summary>
        List<(string Id, string Line)> ListBoundTo(string arrayName)
        {
            if (items.Count > 0 && EntriesAsked() == items.Count) return items;
            var word = Regex.Replace(arrayName ?? "", "(?<=[a-z])(?=[A-Z])", " ").Split(' ').Last();
            if (word.Length <= 3) return null;
            var list = lists.LastOrDefault(l => Regex.IsMatch(l.Heading ?? "", $@"\b{Regex.Escape(word)}\b", RegexOptions.IgnoreCase)).Items;
            return list is { Count: > 0 } ? list : null;
        }

        /// <summary>What the request's lists say of a listed item besides its id ("ada (the player)", "bram (AIVisualCharacter)"); when the
        /// request marks the hero, no other item is of the player's kind, whatever its lines say of the player.</summary>
        string Kind(string id) => (itemKinds ??= Lists(request).SelectMany(l => l.Items).GroupBy(i => i.Id)
            .ToDictionary(g => g.Key, g => string.Concat(g.Select(i => i.Line.Replace(i.Id, ""))).ToLowerInvariant()))
            .GetValueOrDefault(id, "") is var kind && hero != null && AsId(id) != AsId(hero) ? Regex.Replace(kind, @"\bplayer\b", "") : kind;

        /// <summary>
        /// The listed items a field of the object being filled stands for, when the request's lists give them kinds that the
        /// object's fields name (Player: "ada (the player)"; Characters: "bram (AIVisualCharacter)"): the unused items of
        /// this field's kind or of no field's kind. Null when no listed item has such a kind.
        /// </summary>
        List<(string Id, string Line)> OfKind(string field)
        {
            if (filling is not { } parent || items.Count == 0) return null;
            var fields = parent.Properties.Properties().Select(p => Singular(p.Name).ToLowerInvariant()).Where(f => f.Length > 3).ToList();
            if (!items.Any(i => fields.Any(Kind(i.Id).Contains))) return null;
            return items.Where(i => !usedNames.Contains(i.Id) && (Kind(i.Id).Contains(Singular(field).ToLowerInvariant()) || !fields.Any(Kind(i.Id).Contains))).ToList();
        }

        /// <summary>A word limit the instruction sets for a field on the line that names it ("ChoicePrompt ... Keep it under 8 words").</summary>
        int? WordLimit(string field)
        {
            if (field.Length < 4) return null;
            foreach (var line in focus.Split('\n'))
                if (line.Contains(field, StringComparison.Ordinal) && Regex.Match(line, @"under (\d+) words", RegexOptions.IgnoreCase) is { Success: true } m)
                    return int.Parse(m.Groups[1].Value);
            return null;
        }

        /// <summary>"Create N entries": the instruction asks for one entry per listed item.</summary>
        int? EntriesAsked()
        {
            var m = Regex.Match(focus, @"\bCreate (\d+) entries", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : null;
        }

        /// <summary>The count the instruction names for an array: "4-7 beats", "at least 4 PlayerAction beats", "N entries".</summary>
        int? AskedCount(string arrayName)
        {
            if (EntriesAsked() is int entries && entries != items.Count) return entries;
            // A list that is the whole answer takes the count the instruction insists on ("Need exactly 5 endings").
            if (arrayName == "items" && Regex.Matches(focus, @"\bexactly (\d+)\b", RegexOptions.IgnoreCase) is { Count: > 0 } exact
                && int.Parse(exact[^1].Groups[1].Value) is > 0 and <= 20 and var exactly)
                return exactly;
            var word = Regex.Replace(arrayName ?? "", "(?<=[a-z])(?=[A-Z])", " ").Split(' ').Last().ToLowerInvariant();
            if (word.Length < 3) return null;
            var counts = Regex.Matches(focus, $@"\b(?:at least\s+)?(\d+)(?:\s*-\s*\d+)?\s+(?:[A-Za-z]+\s+){{0,3}}?{Regex.Escape(word)}\b", RegexOptions.IgnoreCase)
                .Select(m => int.TryParse(m.Groups[1].Value, out var n) ? n : 0).Where(n => n is > 0 and <= 20).ToList();
            // An array of people casts each person the content names, up to the most the instruction allows ("at least 2 characters …, and at most 4").
            if (counts.Count > 0 && word.StartsWith("character") && Regex.Match(focus, $@"\b{Regex.Escape(word)}\b[^.\n]*?\b(?:at most|never more than|no more than|max(?:imum)?|up to)\s+(\d+)", RegexOptions.IgnoreCase) is { Success: true } most)
                return Math.Clamp(contentNames.Count, counts.Max(), Math.Max(counts.Max(), int.Parse(most.Groups[1].Value)));
            return counts.Count > 0 ? counts.Max() : null;
        }

        /// <summary>
        /// A field the instruction (or the field's own description) says to leave empty, or one that only applies when a
        /// flag filled earlier in the same object has the other value ("only if IsEnding is false"). Null: fill it.
        /// </summary>
        JToken LeftEmpty(JObject property, JObject filledSoFar)
        {
            var description = (string)property?["description"] ?? "";
            var type = TypeOf(property);
            var only = Regex.Match(description, @"only if (\w+) is (true|false)", RegexOptions.IgnoreCase);
            bool skip = only.Success && filledSoFar[only.Groups[1].Value] is JValue flag && flag.Type == JTokenType.Boolean
                        && (bool)flag != (only.Groups[2].Value.ToLowerInvariant() == "true");
            // An optional field the description says to leave empty, blank or null is left so.
            if (!skip && type is "array" or "string" && Regex.IsMatch(description, @"\bleave (?:it |this )?(?:empty|blank|null)\b", RegexOptions.IgnoreCase)) skip = true;
            if (!skip || property?["enum"] != null) return null;
            return type switch
            {
                "array" => new JArray(),
                "string" => Regex.IsMatch(description, @"\bleave (?:it |this )?null\b", RegexOptions.IgnoreCase) ? JValue.CreateNull() : "",
                "object" => JValue.CreateNull(),
                _ => null,
            };
        }

        /// <summary>
        /// A flag the instruction sets ("set IsEnding=true"), else true when the listed item the element stands for
        /// mentions it (an item "mira (the player)" for IsPlayer), else false.
        /// </summary>
        bool Flag(string name)
        {
            var set = Regex.Matches(focus, $@"\b{Regex.Escape(name)}\s*[=:]\s*(true|false)\b", RegexOptions.IgnoreCase);
            if (set.Count > 0) return set[^1].Groups[1].Value.ToLowerInvariant() == "true";
            // The player's flag is set on the hero's entry.
            if (hero != null && name.Contains("Player") && filling?.Filled.Properties().FirstOrDefault(p => p.Name.EndsWith("Name") && p.Value.Type == JTokenType.String) is { } named)
                return AsId((string)named.Value) == AsId(hero);
            if (boundItem is { } item)
            {
                var parts = Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant().Split(' ')
                    .Where(w => w.Length > 2 && w is not ("has" or "can")).ToList();
                return parts.Count > 0 && parts.All(w => item.Line.Contains(w, StringComparison.OrdinalIgnoreCase));
            }
            return false;
        }

        /// <summary>
        /// Integer fields of the array's elements that the instruction gives a total for ("EndingBudget (minimum 1, they
        /// must sum to 5)", "Distribute those 3 endings ... via EndingBudget") are split across the elements, each at least 1.
        /// </summary>
        void SplitTotals(JArray arr)
        {
            var elements = arr.OfType<JObject>().ToList();
            if (elements.Count == 0) return;
            foreach (var field in elements[0].Properties().Where(p => p.Value.Type == JTokenType.Integer).Select(p => p.Name).ToList())
            {
                var f = Regex.Escape(field);
                var m = Regex.Match(focus, $@"\b{f}\b[^.]{{0,80}}?sum to (\d+)", RegexOptions.IgnoreCase);
                if (!m.Success) m = Regex.Match(focus, $@"(\d+)\s+\w+[^.]{{0,60}}?\bvia {f}\b", RegexOptions.IgnoreCase);
                if (!m.Success || !int.TryParse(m.Groups[1].Value, out var total) || total < elements.Count) continue;
                for (int i = 0; i < elements.Count; i++)
                    elements[i][field] = total / elements.Count + (i < total % elements.Count ? 1 : 0);
            }
        }

        /// <summary>
        /// A flag of the array's elements that its description says only one element has ("Only one character can be the
        /// player", "the one character the player plays") is true on exactly one: the first that set it, else the first.
        /// </summary>
        void OnlyOne(JArray arr, JObject itemSchema)
        {
            if (itemSchema?["$ref"] is JValue r) itemSchema = Resolve((string)r);
            var elements = arr.OfType<JObject>().ToList();
            if (elements.Count == 0 || itemSchema?["properties"] is not JObject props) return;
            foreach (var p in props.Properties().Where(p => TypeOf(p.Value as JObject) == "boolean"
                         && Regex.IsMatch((string)p.Value["description"] ?? "", @"\b(?:only|exactly|the) one\b", RegexOptions.IgnoreCase)))
            {
                var first = elements.FirstOrDefault(e => e[p.Name]?.Type == JTokenType.Boolean && (bool)e[p.Name]) ?? elements[0];
                foreach (var e in elements) e[p.Name] = e == first;
            }
        }

        /// <summary>
        /// The variant of a choice the element's listed item names ("AIVisualCharacter"), else the one whose kind's last word
        /// it uses ("A Counter object": AIVisualObject), else the first non-null one.
        /// </summary>
        JToken PickOption(JArray options)
        {
            if (boundItem is { } item)
            {
                var kinds = options.OfType<JObject>().Select(o => (o, kind: o["properties"]?["kind"]))
                    .Select(x => (x.o, value: (string)(x.kind?["const"] ?? (x.kind?["enum"] as JArray)?.FirstOrDefault()))).Where(x => x.value != null).ToList();
                foreach (var (o, value) in kinds)
                    if (Regex.IsMatch(item.Line, $@"\b{Regex.Escape(value)}\b")) return o;
                foreach (var (o, value) in kinds)
                    if (Regex.IsMatch(item.Line, $@"\b{Regex.Escape(Words(value).Split(' ').Last())}\b", RegexOptions.IgnoreCase)) return o;
                if (ActingOption(kinds) is JObject acts) return acts;
            }
            return options.FirstOrDefault(o => TypeOf(o as JObject) != "null") ?? options[0];
        }

        /// <summary>The enum values whose description does not say never to generate them or that they mean "not set".</summary>
        static JArray Allowed(JArray values, string description)
        {
            if (description == null) return values;
            var kept = new JArray(values.Where(v => !Regex.IsMatch(description, $@"'{Regex.Escape((string)v ?? "")}' \([^)]*(?:Never generate|Not set\.)", RegexOptions.IgnoreCase)));
            return kept.Count > 0 ? kept : values;
        }

        /// <summary>The enum value the element's listed item names as written ("A Counter object"); null when it names none.</summary>
        JToken Named(JArray values) =>
            boundItem is { } item && values.FirstOrDefault(v => v.Type == JTokenType.String && ((string)v).Length > 3
                && Regex.IsMatch(item.Line, $@"\b{Regex.Escape((string)v)}\b")) is JToken named ? named.DeepClone() : null;

        /// <summary>An enum value the request mentions, else one chosen by the property name.</summary>
        JToken PickEnum(JArray values, string name)
        {
            var mentioned = values.Where(v => v.Type == JTokenType.String && requestWords.Contains(((string)v).ToLowerInvariant())).ToList();
            // Among many choices, the same field takes the next mentioned value each time, so a list varies.
            if (mentioned.Count > 0)
            {
                int k = values.Count > 3 ? enumTurns.TryGetValue(name, out var t) ? t : 0 : 0;
                enumTurns[name] = k + 1;
                return mentioned[k % mentioned.Count].DeepClone();
            }
            int h = 0;
            foreach (var ch in name + requestWords.Count) h = h * 31 + ch;
            return values[Math.Abs(h % values.Count)].DeepClone();
        }

        static string TypeOf(JObject s)
        {
            if (s == null) return null;
            var t = s["type"];
            string type = t is JArray a ? a.Select(x => (string)x).FirstOrDefault(x => x != "null") ?? "null" : (string)t;
            type = type?.ToLowerInvariant();
            if (type != null) return type;
            if (s["properties"] != null) return "object";
            if (s["items"] != null) return "array";
            return "string";
        }

        JObject Resolve(string reference)
        {
            if (root == null || reference == null || !reference.StartsWith("#/")) return new JObject { ["type"] = "string" };
            JToken node = root;
            foreach (var part in reference.Substring(2).Split('/')) node = node?[part.Replace("~1", "/").Replace("~0", "~")];
            return node as JObject ?? new JObject { ["type"] = "string" };
        }

        static string Singular(string name) => name.EndsWith("ies") ? name[..^3] + "y" : name.EndsWith("s") && name.Length > 1 ? name[..^1] : name;
    }
}
