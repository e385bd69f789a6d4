// Stand-in for the game's server: the LLM answer builder. Fills a JSON schema (or a tool's parameters) from the
// request itself: every property by type, enum values picked, array bounds kept, strings made of the request's
// own words and quoted names.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed class SchemaFiller
    {
        static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
        {
            "the","a","an","and","or","of","to","in","on","for","with","is","are","be","was","were","it","this","that","as","at","by",
            "from","you","your","we","our","they","their","he","she","his","her","its","not","no","do","does","if","then","else","must",
            "should","will","can","may","each","every","all","any","some","into","than","only","also","json","schema","return","returns",
            "object","array","string","number","integer","boolean","null","true","false","type","property","properties","field","fields",
            "use","using","following","given","please","make","sure","one","two","per","these","those","there","here","which","what","when",
        };

        readonly List<string> words;
        readonly List<string> names, ids;
        readonly JObject root;
        int cursor;

        public SchemaFiller(string requestText, JObject rootSchema = null)
        {
            requestText ??= "";
            root = rootSchema;
            // Quoted strings of the request: values under id-like keys are what id fields refer to; other short values are names.
            names = new List<string>();
            ids = new List<string>();
            string lastKey = null;
            foreach (Match m in Regex.Matches(requestText, "\"((?:[^\"\\\\\\n]|\\\\.){1,80})\""))
            {
                var value = m.Groups[1].Value.Trim();
                int next = m.Index + m.Length;
                while (next < requestText.Length && char.IsWhiteSpace(requestText[next])) next++;
                if (next < requestText.Length && requestText[next] == ':') { lastKey = value; continue; }
                bool idKey = lastKey != null && Regex.IsMatch(lastKey, "(Id|ID|_id|^id)$");
                if (idKey) ids.Add(value);
                else if (value.Length is > 1 and <= 40 && !value.Contains('{') && !value.Contains(':')) names.Add(value);
                lastKey = null;
            }
            foreach (Match m in Regex.Matches(requestText, "\\b\\w*(?:Id|ID)\\s*[:=]\\s*([A-Za-z0-9_\\-]{1,64})\\b")) ids.Add(m.Groups[1].Value);
            names = names.Distinct().ToList();
            ids = ids.Distinct().ToList();
            words = Regex.Matches(requestText, @"\p{L}[\p{L}']{2,}").Select(m => m.Value.ToLowerInvariant())
                .Where(w => !Stop.Contains(w)).Distinct().ToList();
            if (words.Count == 0) words.AddRange(new[] { "quiet", "story", "place" });
        }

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

        public JToken Fill(JToken schema, string name = "value", int depth = 0)
        {
            if (schema is not JObject s || depth > 12) return JValue.CreateNull();
            if (s["$ref"] is JValue r) return Fill(Resolve((string)r), name, depth + 1);
            if (s["const"] is JToken c) return c.DeepClone();
            if (s["enum"] is JArray e && e.Count > 0) return PickEnum(e, name);
            foreach (var key in new[] { "anyOf", "oneOf" })
                if (s[key] is JArray options && options.Count > 0)
                    return Fill(options.FirstOrDefault(o => TypeOf(o as JObject) != "null") ?? options[0], name, depth + 1);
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
                    if (s["properties"] is JObject props)
                        foreach (var p in props.Properties()) obj[p.Name] = Fill(p.Value, p.Name, depth + 1);
                    foreach (var req in (s["required"] as JArray ?? new JArray()).Select(x => (string)x))
                        if (!obj.ContainsKey(req)) obj[req] = Sentence(2);
                    return obj;
                case "array":
                    int min = s.Value<int?>("minItems") ?? 0, max = s.Value<int?>("maxItems") ?? int.MaxValue;
                    int n = Math.Min(Math.Max(min, Math.Min(2, max)), max);
                    var arr = new JArray();
                    var itemSchema = s["items"] is JArray tuple ? null : s["items"];
                    for (int i = 0; i < n; i++)
                        arr.Add(Fill(itemSchema ?? (s["items"] as JArray)?.ElementAtOrDefault(i) ?? new JObject { ["type"] = "string" }, Singular(name), depth + 1));
                    if (s.Value<bool?>("uniqueItems") == true) arr = new JArray(arr.GroupBy(x => x.ToString()).Select(g => g.First()));
                    return arr;
                case "integer":
                    return (long)Clamp(s, s.Value<double?>("minimum") ?? (s.Value<double?>("exclusiveMinimum") + 1) ?? Math.Min(1, s.Value<double?>("maximum") ?? 1));
                case "number":
                    return Clamp(s, s.Value<double?>("minimum") is double lo && s.Value<double?>("maximum") is double hi ? (lo + hi) / 2 : s.Value<double?>("minimum") ?? 0.5);
                case "boolean":
                    return words.Count % 2 == 0 ^ (name.Length % 2 == 0);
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
                bool nameLike = idLike || lower.EndsWith("name") || lower.EndsWith("title") || lower is "target" or "character" or "object" or "speaker";
                if (idLike && ids.Count > 0) value = ids[cursor++ % ids.Count];
                else if (nameLike && names.Count > 0) value = names[cursor++ % names.Count];
                else if (nameLike) value = Title(NextWord()) + (lower.EndsWith("id") ? "_" + NextWord() : " " + Title(NextWord()));
                else if (lower.Contains("description") || lower.Contains("text") || lower.Contains("summary") || lower.Contains("prompt")
                         || lower.Contains("dialog") || lower.Contains("line") || lower.Contains("message") || lower.Contains("story") || lower.Contains("content"))
                    value = Sentence(10);
                else value = Title(NextWord()) + " " + NextWord();
            }
            int minLen = s.Value<int?>("minLength") ?? 0, maxLen = s.Value<int?>("maxLength") ?? int.MaxValue;
            while (value.Length < minLen) value += " " + NextWord();
            if (value.Length > maxLen) value = value.Substring(0, maxLen);
            return value;
        }

        /// <summary>An enum value the request mentions, else one chosen by the property name.</summary>
        JToken PickEnum(JArray values, string name)
        {
            foreach (var v in values)
                if (v.Type == JTokenType.String && words.Contains(((string)v).ToLowerInvariant())) return v.DeepClone();
            int h = 0;
            foreach (var ch in name + words.Count) h = h * 31 + ch;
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
