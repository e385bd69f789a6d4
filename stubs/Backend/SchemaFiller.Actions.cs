// Stand-in for the game's server: the LLM answer builder's actions. What the request speaks of the player taking
// ("find the brass key", "picks up a lantern") and of using on something ("use the key on the sea chest", "open the
// sea chest with it", "fit the cog on the millstone") is what a model would build on: the taken things lead a list of carriable items, the things
// they are used on a list of furnishings, and a listed step whose kind is chosen takes these actions in the order the
// request speaks of them (a Pick Up step on the thing, then a Use step of it on the other), each once in the
// conversation and only on things the request lists.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal sealed partial class SchemaFiller
    {
        const string Det = @"(?:the|a|an|his|her|their|its|my|your)\s+";
        const string Thing = @"\p{L}+(?:\s+\p{L}+)?";
        static readonly Regex Taking = new($@"\b(?:find|finds|found|take|takes|took|pick(?:s|ed)? up|grab(?:s|bed)?|collect(?:s|ed)?|retrieves?|fetch(?:es)?|recovers?|(?:win|get|bring)s?\s+back)\s+{Det}(?<x>{Thing})", RegexOptions.IgnoreCase);
        static readonly Regex UsingOn = new($@"\b(?:use[sd]?|using|fit(?:s|ted)?|put(?:s|ting)?|plac(?:e[sd]?|ing))\s+{Det}(?<x>{Thing})\s+(?:on|in|onto|into)\s+{Det}(?<y>{Thing})|\b(?<verb>\p{{L}}+)\s+{Det}(?<y>{Thing})\s+with\s+(?:{Det}(?<x>{Thing})|(?<it>it))\b"
            + $@"|\b(?<verb>\p{{L}}+)\s+(?:{Det}(?<x>{Thing})\s+(?:into|onto|inside)|(?<it>it)\s+(?:into|onto|inside|in|on|to))\s+{Det}(?<y>{Thing}(?:\s+\p{{L}}+)?)", RegexOptions.IgnoreCase);
        static readonly HashSet<string> Generic = new(StringComparer.OrdinalIgnoreCase) { "object", "objects", "item", "items", "thing", "things", "something", "one", "way", "clue", "clues", "player", "story" };

        List<(bool Use, string X, string Y)> actions;
        int actionTurn;
        // The action the step variant being filled carries out: its item-like fields name X, its other names Y.
        (bool Use, string X, string Y)? acting;
        // The action the listed element being filled carries out (for what it says the player receives).
        (bool Use, string X, string Y)? acted;

        /// <summary>The take and use actions the request speaks of, in its order, as ids ("brass_key").</summary>
        List<(bool Use, string X, string Y)> Actions()
        {
            if (actions != null) return actions;
            actions = new();
            string lastTaken = null;
            foreach (Match m in Regex.Matches(request, $"{Taking}|{UsingOn}", RegexOptions.IgnoreCase))
            {
                var taken = Taking.Match(m.Value);
                if (taken.Success && taken.Index == 0 && ThingId(taken.Groups["x"].Value) is string x)
                {
                    actions.Add((false, lastTaken = x, x));
                    continue;
                }
                var used = UsingOn.Match(m.Value);
                // "is a fishmonger with a red beard" says what someone is, not what is done.
                if (!used.Success || Taking.IsMatch(used.Groups["verb"].Value + " the x") || Regex.IsMatch(used.Groups["verb"].Value, "^(?:is|are|was|were|be|been|has|have|had)$", RegexOptions.IgnoreCase)) continue;
                string item = used.Groups["it"].Success ? lastTaken : ThingId(used.Groups["x"].Value), on = ThingId(used.Groups["y"].Value);
                // A taken thing named again by its last word ("find the silver cogwheel … fit the cogwheel") is that thing.
                item = actions.Select(a => a.X).LastOrDefault(x => item != null && x.EndsWith("_" + item)) ?? item;
                if (item != null && on != null && item != on) actions.Add((true, item, on));
            }
            return actions = actions.Distinct().ToList();
        }

        /// <summary>A thing's id from its words (the first word only when the second is a common or describing word); null for a word that names no particular thing.</summary>
        static string ThingId(string phrase)
        {
            var parts = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            int cut = parts.FindIndex(1, w => Stop.Contains(w) || Regex.IsMatch(w, "(?:ed|ing|ly)$"));
            if (cut > 0) parts.RemoveRange(cut, parts.Count - cut);
            if (parts.Count > 2) parts = parts.Skip(parts.Count - 2).ToList();
            return parts.Count == 0 || Stop.Contains(parts[0]) || Generic.Contains(parts[^1]) ? null : AsId(string.Join(" ", parts));
        }

        /// <summary>The things an id list begins with: the taken things in a list of carriable items, the things they are used on in a list of furnishings.</summary>
        IEnumerable<string> SpokenThings(JObject arraySchema)
        {
            var description = (string)arraySchema["description"] ?? "";
            if (Regex.IsMatch(description, @"\bcarriable\b", RegexOptions.IgnoreCase)) return Actions().Select(a => a.X).Distinct();
            if (Regex.IsMatch(description, @"\bfurnishings\b", RegexOptions.IgnoreCase)) return Actions().Where(a => a.Use).Select(a => a.Y).Distinct();
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The variant of a listed step's kind that carries out the request's next action: a Pick Up of a taken thing, a
        /// Use of it on another; only on things the request lists, and not one an earlier answer of the conversation gave.
        /// </summary>
        JObject ActingOption(List<(JObject Option, string Kind)> kinds)
        {
            var listed = names.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var list = Actions();
            for (; actionTurn < list.Count; actionTurn++)
            {
                var action = list[actionTurn];
                var option = kinds.FirstOrDefault(k => Regex.IsMatch(Words(k.Kind), action.Use ? @"\buse\b" : @"\b(?:pick|take)\b")).Option;
                string kind = kinds.FirstOrDefault(k => k.Option == option).Kind;
                if (option == null || !listed.Contains(action.X) || !listed.Contains(action.Y)) continue;
                if (Regex.IsMatch(request, $@"""kind""\s*:\s*""{Regex.Escape(kind)}""[^{{}}]*""{Regex.Escape(action.Y)}""")) continue;
                acting = acted = action;
                actionTurn++;
                return option;
            }
            return null;
        }

        /// <summary>What the element that takes a thing says the player receives: that thing.</summary>
        JToken Received(JObject property) =>
            acted is { Use: false } a && TypeOf(property) == "array" && Regex.IsMatch((string)property?["description"] ?? "", @"\breceives?\b", RegexOptions.IgnoreCase)
                ? new JArray(a.X) : null;

        /// <summary>The id the acting step variant gives a name-like field: the item for a field about an item, else what it acts on.</summary>
        string ActingName(JObject s, string name) =>
            acting is { } a ? Regex.IsMatch(name + " " + (string)s["description"], @"\bitem\b|Item\b") ? a.X : a.Y : null;
    }
}
