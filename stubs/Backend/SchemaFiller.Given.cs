// Stand-in for the game's server: the LLM answer builder follows values the latest instruction gives a field by name
// ("color 'blue'", "set status to 'approved'", "Target='player'", "number 42", "80 strength").
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed partial class SchemaFiller
    {
        /// <summary>The value the instruction gives the field, in the field's type; null when it gives none.</summary>
        JToken Given(JObject s, string name)
        {
            if (focus.Length == 0 || name == null || name.Length < 3) return null;
            var type = TypeOf(s);
            if (type is not ("string" or "integer" or "number" or "boolean")) return null;
            var field = string.Join(@"[ _]?", Regex.Split(name, "(?<=[a-z])(?=[A-Z])|_").Where(w => w.Length > 0).Select(Regex.Escape));
            const string value = @"(?:(?<!\p{L})'(?<v>[^'\n]{1,60})'(?!\p{L})|""(?<v>[^""\n]{1,60})""|(?<v>-?\d+(?:\.\d+)?)(?!\w|\.\d))";
            var m = Regex.Match(focus, $@"\b{field}\b\s*(?:=|:|\bis\b|\bto\b|\bof\b|\bas\b)?\s*{value}", RegexOptions.IgnoreCase);
            if (!m.Success && type is "integer" or "number") m = Regex.Match(focus, $@"(?<v>-?\d+(?:\.\d+)?)\s+{field}\b", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            if (type == "string" && !m.Value.EndsWith('\'') && !m.Value.EndsWith('"')) return null;
            var text = m.Groups["v"].Value.Trim();
            if (s["enum"] is JArray options)
                return options.FirstOrDefault(o => string.Equals((string)o, text, StringComparison.OrdinalIgnoreCase))?.DeepClone();
            switch (type)
            {
                case "integer": return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null;
                case "number": return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
                case "boolean": return bool.TryParse(text, out var b) ? b : null;
                default:
                    usedNames.Add(text);
                    return text;
            }
        }
    }
}
