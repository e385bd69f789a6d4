// Stand-in for IMGUI on the host: the player loop runs OnGUI once a frame (one pass stands for Unity's layout and repaint
// events); the buttons and labels drawn there are what `ui` lists for that script, and `click` presses a button, which
// the script's next OnGUI sees as its Button call returning true.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class ImGuiSource
    {
        private sealed class Drawn { public string Kind; public string Text; }

        private static readonly Dictionary<Behaviour, List<Drawn>> s_Shown = new Dictionary<Behaviour, List<Drawn>>();
        private static List<Drawn> s_Drawing;
        private static readonly HashSet<(Behaviour, string)> s_Pressed = new HashSet<(Behaviour, string)>();
        private static Behaviour s_Current;

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => HostUi.Sources.Add(Roots);

        /// <summary>Runs one script's OnGUI and keeps what it drew as its shown surface.</summary>
        internal static void Run(Behaviour script, Action onGui)
        {
            s_Current = script;
            s_Drawing = new List<Drawn>();
            try { onGui(); }
            finally
            {
                if (s_Drawing.Count > 0) s_Shown[script] = s_Drawing;
                else s_Shown.Remove(script);
                s_Drawing = null;
                s_Current = null;
            }
        }

        /// <summary>Drops surfaces of scripts that no longer draw (destroyed or disabled).</summary>
        internal static void Prune(Func<Behaviour, bool> alive)
        {
            foreach (var b in s_Shown.Keys.Where(b => !alive(b)).ToList()) s_Shown.Remove(b);
        }

        /// <summary>GUI.Button/GUILayout.Button: true once after the host clicked this button of the script drawing now.</summary>
        public static bool Button(string text)
        {
            if (s_Current == null) return false;
            s_Drawing?.Add(new Drawn { Kind = "Button", Text = text });
            return s_Pressed.Remove((s_Current, text));
        }

        public static void Label(string text)
        {
            if (s_Current != null && !string.IsNullOrEmpty(text)) s_Drawing?.Add(new Drawn { Kind = "Label", Text = text });
        }

        private static IEnumerable<HostUiRoot> Roots() =>
            s_Shown.Where(kv => kv.Key != null && kv.Key.isActiveAndEnabled).Select(kv => new HostUiRoot
            {
                Title = "OnGUI " + kv.Key.GetType().Name,
                Order = 10000,
                Node = new Surface(kv.Key, kv.Value),
            }).ToList();

        private sealed class Surface : HostUiNode
        {
            private readonly Behaviour script;
            private readonly List<Drawn> drawn;
            public Surface(Behaviour script, List<Drawn> drawn) { this.script = script; this.drawn = drawn; }
            public override string Kind => "OnGUI";
            public override string Name => script.GetType().Name;
            public override string Text => null;
            public override bool Enabled => true;
            public override IEnumerable<HostUiNode> Children => drawn.Select(d => (HostUiNode)new Control(script, d));
        }

        private sealed class Control : HostUiNode
        {
            private readonly Behaviour script;
            private readonly Drawn drawn;
            public Control(Behaviour script, Drawn drawn) { this.script = script; this.drawn = drawn; }
            public override string Kind => drawn.Kind;
            public override string Name => null;
            public override string Text => drawn.Text;
            public override bool Enabled => GUI.enabled;
            public override IEnumerable<HostUiNode> Children => Enumerable.Empty<HostUiNode>();
            public override bool Clickable => drawn.Kind == "Button";
            public override void Click() { if (Clickable) s_Pressed.Add((script, drawn.Text)); }
        }
    }
}
