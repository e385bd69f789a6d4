// Stand-in for the game's server: the LLM answer builder's lengths. A length the schema gives no range for (a field in
// metres, or one named for a width, height, depth or length) is the size of what it measures: a room, a person or a
// thing, at the scale such things have, shaped by the words the element's own listed item and chosen kinds use of it
// ("A small bedside table.", "A tall bookcase.", "hanging on a wall", "lying flat on the floor"). Sizes the instruction
// states for named axes ("approximately (0.90, 1.80, 0.40) meters (X, Y, Z)") are taken as given.
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed partial class SchemaFiller
    {
        // The object being filled (its values so far and its properties' schemas), for the words of its chosen kinds.
        (JObject Filled, JObject Properties)? filling;

        /// <summary>The length the field measures, in metres; null when the field is not a length.</summary>
        double? Length(JObject s, string name)
        {
            var about = Words(name) + " " + ((string)s["description"] ?? "").ToLowerInvariant();
            var axis = Regex.Match(about, @"\b(width|wide|height|tall|depth|deep|length|long|thickness)\b");
            if (!axis.Success && !Regex.IsMatch(about, @"\b(?:met(?:er|re)s?)\b")) return null;
            bool vertical = axis.Value is "height" or "tall";
            if (Regex.IsMatch(about, @"\b(?:room|hall|chamber)\b")) return vertical ? 3.5 : 8;
            if (Regex.IsMatch(about, @"\b(?:character|person|people|human|figure|creature)\b")) return vertical ? 1.7 : 0.5;
            var own = ElementWords();
            double size = 0.9;
            if (Regex.IsMatch(own, @"\b(?:small|little|tiny|miniature|handheld)\b")) size *= 0.4;
            if (Regex.IsMatch(own, @"\b(?:large|big|grand|huge)\b")) size *= 1.8;
            if (vertical && Regex.IsMatch(own, @"\btall\b")) size *= 2;
            if (vertical && Regex.IsMatch(own, @"\blow\b")) size *= 0.5;
            if (vertical && Regex.IsMatch(own, @"\bflat\b")) size *= 0.05;
            if (axis.Value is "depth" or "deep" or "thickness" && Regex.IsMatch(own, @"\bwall\b")) size *= 0.1;
            return Math.Round(size, 2);
        }

        /// <summary>
        /// The enum value whose own description ("'OnWall' (Hangs on a wall.)", less its examples in parentheses) best matches
        /// the descriptions of the kinds its listed item named ("A WallPainting object": "A painting hanging on a wall."): the
        /// most shared word stems for its length.
        /// </summary>
        JToken Suited(JArray values, string description)
        {
            if (description == null || filling == null) return null;
            var own = Stems(ElementWords(false));
            if (own.Count == 0) return null;
            return values.Where(v => v.Type == JTokenType.String)
                .Select(v => (v, said: Stems(Regex.Replace(Regex.Match(description, $@"'{Regex.Escape((string)v)}' \(((?:[^()]|\([^()]*\))*)\)").Groups[1].Value, @"\([^()]*\)", ""))))
                .Where(x => x.said.Count > 0).Select(x => (x.v, score: (double)x.said.Count(own.Contains) / x.said.Count))
                .Where(x => x.score > 0).OrderByDescending(x => x.score).Select(x => x.v.DeepClone()).FirstOrDefault();
        }

        static HashSet<string> Stems(string text) => ContentWords(text).Select(w => w[..4]).ToHashSet();

        /// <summary>
        /// The words of the element being filled: its listed item, and the descriptions of the kinds chosen for it (only
        /// those its listed item names, without the item); a furnishing's or a carried thing's words when it is one.
        /// </summary>
        string ElementWords(bool withItem = true)
        {
            var text = withItem ? boundItem?.Line ?? "" : "";
            // A thing an earlier answer listed among the furnishings stands in the room; one listed only among the items is carried by hand.
            if (boundItem is { } listed && Regex.IsMatch(request, $@"""\w*Furnishings\w*""\s*:\s*\[[^\]]*""{Regex.Escape(listed.Id)}"""))
                text += "\nA piece of furniture standing on the floor.";
            else if (boundItem is { } carried && Regex.IsMatch(request, $@"""\w*Items\w*""\s*:\s*\[[^\]]*""{Regex.Escape(carried.Id)}"""))
                text += "\nA small object, a prop or tool carried by hand; it lies on top of another object.";
            if (filling is var (filled, props))
                foreach (var p in filled.Properties().Where(p => p.Value.Type == JTokenType.String && props[p.Name]?["enum"] != null
                             && (withItem || boundItem is { } item && Regex.IsMatch(item.Line, $@"\b{Regex.Escape((string)p.Value)}\b"))))
                {
                    var value = (string)p.Value;
                    var said = Regex.Match((string)props[p.Name]["description"] ?? "", $@"'{Regex.Escape(value)}' \(((?:[^()]|\([^()]*\))*)\)");
                    text += "\n" + value + " " + said.Groups[1].Value;
                }
            return Words(text);
        }

        static string Words(string text) => Regex.Replace(text ?? "", "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();

        /// <summary>A value the instruction states for the field as one of named axes: "(0.90, 1.80, 0.40) meters (X, Y, Z)".</summary>
        double? Stated(string name)
        {
            const string number = @"-?\d+(?:\.\d+)?";
            foreach (Match m in Regex.Matches(focus, $@"\(\s*({number}(?:\s*,\s*{number})+)\s*\)[^()\n]{{0,40}}?\(\s*(\w+(?:\s*,\s*\w+)+)\s*\)"))
            {
                var values = m.Groups[1].Value.Split(',');
                var labels = m.Groups[2].Value.Split(',').Select(l => l.Trim()).ToList();
                int i = labels.FindIndex(l => string.Equals(l, name, StringComparison.OrdinalIgnoreCase));
                if (values.Length == labels.Count && i >= 0) return double.Parse(values[i], CultureInfo.InvariantCulture);
            }
            return null;
        }
    }
}
