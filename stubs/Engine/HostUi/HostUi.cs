// Stand-in for the player's eyes and hands on the UI: the host console's `ui` (print what is shown), `click <name|text>`
// and `type <name> <text>` commands, over every UI source (UI Toolkit panels here; uGUI canvases add theirs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>One shown UI element as the host console sees it.</summary>
    public abstract class HostUiNode
    {
        /// <summary>Element kind shown in the listing (Button, Label, TextField, …).</summary>
        public abstract string Kind { get; }
        public abstract string Name { get; }
        /// <summary>Text the player reads on it (label, button caption, field value), or null.</summary>
        public abstract string Text { get; }
        public abstract bool Enabled { get; }
        public abstract IEnumerable<HostUiNode> Children { get; }
        /// <summary>True for things a click acts on (buttons, toggles, elements with click handlers).</summary>
        public virtual bool Clickable => false;
        /// <summary>True for text inputs.</summary>
        public virtual bool Typeable => false;
        /// <summary>A dropdown's choices (what `type` picks from), or null.</summary>
        public virtual IReadOnlyList<string> Choices => null;
        /// <summary>Worth a line in the listing even without a name or text (controls).</summary>
        public virtual bool IsControl => Clickable || Typeable;
        public virtual void Click() { }
        /// <summary>Fills the field and submits it as pressing Enter does.</summary>
        public virtual void Type(string text) { }
    }

    /// <summary>A top-level UI surface: a UI Toolkit panel or a uGUI canvas.</summary>
    public sealed class HostUiRoot
    {
        public string Title;
        public float Order;
        public HostUiNode Node;
    }

    public static class HostUi
    {
        /// <summary>Sources of shown UI surfaces; each UI stand-in adds one.</summary>
        public static readonly List<Func<IEnumerable<HostUiRoot>>> Sources = new List<Func<IEnumerable<HostUiRoot>>>();

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            Sources.Add(UiToolkitSource.Roots);
            HostConsole.Register("ui", _ => HostConsole.Out.Write(Describe()), "ui  print the shown UI: panels, element names, kinds and texts");
            HostConsole.Register("click", Click, "click <name|text>  click the shown element with that name or text; a scene object (`ui` lists them under [scene]) is clicked with the mouse at its spot on screen");
            HostConsole.Register("type", Type, "type <name> <text>  fill the shown text field with that name (or label) and submit; on a dropdown, pick the choice with that text");
        }

        public static IEnumerable<HostUiRoot> Roots() =>
            Sources.SelectMany(s =>
            {
                try { return s().ToList(); }
                catch (Exception e) { Debug.LogException(e); return new List<HostUiRoot>(); }
            }).OrderByDescending(r => r.Order);

        /// <summary>The shown UI as text: one block per surface, topmost first.</summary>
        public static string Describe()
        {
            var sb = new StringBuilder();
            foreach (var root in Roots())
            {
                var lines = new List<string>();
                Walk(root.Node, 1, lines);
                if (lines.Count == 0) continue;
                sb.AppendLine($"[{root.Title}]");
                foreach (var l in lines) sb.AppendLine(l);
            }
            if (sb.Length == 0) sb.AppendLine("(no UI shown)");
            return sb.ToString();
        }

        private static void Walk(HostUiNode node, int depth, List<string> lines)
        {
            bool print = !string.IsNullOrEmpty(node.Name) || !string.IsNullOrEmpty(node.Text) || node.IsControl;
            if (print)
            {
                var line = new StringBuilder(new string(' ', depth * 2)).Append(node.Kind);
                if (!string.IsNullOrEmpty(node.Name)) line.Append(" #").Append(node.Name);
                if (!string.IsNullOrEmpty(node.Text)) line.Append(" \"").Append(OneLine(node.Text)).Append('"');
                if (node.Choices is { Count: > 0 } choices) line.Append(" choices: ").Append(ChoiceList(choices));
                if (!node.Enabled) line.Append(" (disabled)");
                lines.Add(line.ToString());
            }
            foreach (var c in node.Children) Walk(c, print ? depth + 1 : depth, lines);
        }

        /// <summary>A dropdown's choices on one short line: each cut to a few words, at most a dozen.</summary>
        private static string ChoiceList(IReadOnlyList<string> choices)
        {
            const int most = 12, width = 40;
            var shown = choices.Take(most).Select(c => OneLine(c ?? "")).Select(c => c.Length > width ? c.Substring(0, width - 3) + "..." : c);
            return "[" + string.Join(" | ", shown) + (choices.Count > most ? $" | +{choices.Count - most} more" : "") + "]";
        }

        private static string OneLine(string s)
        {
            s = s.Replace("\r", "").Replace("\n", "\\n");
            return s.Length > 160 ? s.Substring(0, 157) + "..." : s;
        }

        /// <summary>Shown nodes matching <paramref name="match"/>, each with its ancestors (nearest first), topmost surface first.</summary>
        private static IEnumerable<(HostUiNode node, List<HostUiNode> ancestors)> All(Func<HostUiNode, bool> match)
        {
            foreach (var root in Roots())
            {
                var found = new List<(HostUiNode, List<HostUiNode>)>();
                void Walk(HostUiNode n, List<HostUiNode> path)
                {
                    if (match(n)) found.Add((n, Enumerable.Reverse(path).ToList()));
                    path.Add(n);
                    foreach (var c in n.Children) Walk(c, path);
                    path.RemoveAt(path.Count - 1);
                }
                Walk(root.Node, new List<HostUiNode>());
                foreach (var f in found) yield return f;
            }
        }

        private static List<HostUiNode> Descendants(HostUiNode n)
        {
            var list = new List<HostUiNode>();
            foreach (var c in n.Children) { list.Add(c); list.AddRange(Descendants(c)); }
            return list;
        }

        /// <summary>
        /// What a click on <paramref name="node"/> acts on: the node itself when it takes clicks, else the nearest ancestor
        /// that does, else the only clickable thing inside the nearest ancestor that has exactly one (a card's button).
        /// </summary>
        private static HostUiNode ClickTarget(HostUiNode node, List<HostUiNode> ancestors)
        {
            if (node.Clickable) return node;
            foreach (var a in ancestors)
            {
                if (a.Clickable) return a;
                var inner = Descendants(a).Where(d => d.Clickable).ToList();
                if (inner.Count == 1) return inner[0];
                if (inner.Count > 1) break;
            }
            return node;
        }

        /// <summary>
        /// The element a `click`/`type` means: exact name, then exact text (case-insensitive), then text containing the
        /// words; among matches the clickable (or typeable) ones first, topmost surface first.
        /// </summary>
        public static HostUiNode Find(string what, bool forTyping)
        {
            if (string.IsNullOrWhiteSpace(what)) return null;
            what = what.Trim();
            bool Wanted(HostUiNode n) => forTyping ? n.Typeable : n.Clickable;
            var tiers = new Func<HostUiNode, bool>[]
            {
                n => n.Name == what,
                n => string.Equals(n.Name, what, StringComparison.OrdinalIgnoreCase),
                n => string.Equals(n.Text?.Trim(), what, StringComparison.OrdinalIgnoreCase),
                n => n.Text != null && n.Text.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0,
            };
            foreach (var tier in tiers)
            {
                var matches = All(tier).ToList();
                if (matches.Count == 0) continue;
                if (forTyping) return matches.Select(m => m.node).FirstOrDefault(Wanted) ?? matches[0].node;
                var direct = matches.FirstOrDefault(m => Wanted(m.node));
                var chosen = direct.node != null ? direct : matches[0];
                return ClickTarget(chosen.node, chosen.ancestors);
            }
            return null;
        }

        /// <summary>Clicks the element as the player would; returns what happened (for the console).</summary>
        public static string ClickElement(string what)
        {
            var node = Find(what, false);
            if (node == null) return $"click: nothing shown matches '{what}'";
            if (!node.Enabled) return $"click: {node.Kind} '{node.Name ?? node.Text}' is disabled";
            node.Click();
            return $"clicked {node.Kind}{(string.IsNullOrEmpty(node.Name) ? "" : " #" + node.Name)}{(string.IsNullOrEmpty(node.Text) ? "" : " \"" + OneLine(node.Text) + "\"")}";
        }

        /// <summary>Types into the field named <paramref name="what"/> and submits; returns what happened.</summary>
        public static string TypeInto(string what, string text)
        {
            var node = Find(what, true);
            if (node == null || !node.Typeable) return $"type: no text field shown matches '{what}'";
            if (!node.Enabled) return $"type: field '{what}' is disabled";
            node.Type(text ?? string.Empty);
            return $"typed into {node.Kind}{(string.IsNullOrEmpty(node.Name) ? "" : " #" + node.Name)}";
        }

        private static void Click(string args) => HostConsole.Out.WriteLine(ClickElement(args));

        private static void Type(string args)
        {
            var a = args.Trim();
            if (a.Length == 0) { HostConsole.Out.WriteLine("usage: type <name> <text>"); return; }
            string name, text;
            if (a.StartsWith("\""))
            {
                int end = a.IndexOf('"', 1);
                name = end > 0 ? a.Substring(1, end - 1) : a.Substring(1);
                text = end > 0 ? a.Substring(end + 1).TrimStart() : string.Empty;
            }
            else
            {
                int sp = a.IndexOf(' ');
                name = sp < 0 ? a : a.Substring(0, sp);
                text = sp < 0 ? string.Empty : a.Substring(sp + 1);
            }
            HostConsole.Out.WriteLine(TypeInto(name, text));
        }
    }
}
