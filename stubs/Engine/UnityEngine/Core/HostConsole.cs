// Stand-in for the player's hands: one command a line from standard input, run between frames on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public static class HostConsole
    {
        private sealed class Command { public Action<string> Run; public string Usage; }

        private static readonly Dictionary<string, Command> s_Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        private static double s_WaitUntil;
        private static bool s_Hooked;
        private const string EndOfInput = "\u0004eof";

        /// <summary>Where command output goes (standard output by default).</summary>
        public static TextWriter Out { get; set; } = Console.Out;

        /// <summary>Lines that are no registered command go here (the debug console takes them); return false when not handled.</summary>
        public static Func<string, bool> Fallback { get; set; }

        static HostConsole()
        {
            Register("wait", Wait, "wait <seconds>  let the game run for a while before the next command");
            Register("quit", _ => Application.Quit(), "quit  end the game");
            Register("key", Key, "key <KeyCode>  press and release a key");
            Register("help", _ => { foreach (var c in s_Commands.Values.Select(c => c.Usage).Where(u => u != null).OrderBy(u => u)) Out.WriteLine(c); }, "help  list the commands");
        }

        /// <summary>Registers a command: <paramref name="handler"/> gets the rest of the line after the command word.</summary>
        public static void Register(string name, Action<string> handler, string usage = null) =>
            s_Commands[name] = new Command { Run = handler, Usage = usage ?? name };

        public static bool IsRegistered(string name) => s_Commands.ContainsKey(name);

        /// <summary>Reads commands from <paramref name="input"/> on a background thread; they run one a frame between frames.
        /// End of input quits (after the commands before it).</summary>
        public static void Attach(TextReader input)
        {
            Hook();
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = input.ReadLine()) != null) s_Lines.Enqueue(line);
                }
                catch (Exception e) { Debug.LogException(e); }
                s_Lines.Enqueue(EndOfInput);
            }) { IsBackground = true, Name = "HostConsole" };
            reader.Start();
        }

        private static System.Threading.Tasks.Task s_Hold;

        /// <summary>The next command waits until <paramref name="work"/> ends (a command's own running job).</summary>
        public static void HoldUntil(System.Threading.Tasks.Task work) => s_Hold = work;

        /// <summary>Queues a command line as if typed (tests, scripts).</summary>
        public static void Enqueue(string line) { Hook(); s_Lines.Enqueue(line); }

        private static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            PlayerLoopRunner.BetweenFrames += Pump;
        }

        private static void Pump()
        {
            if (Time.realtimeSinceStartupAsDouble < s_WaitUntil) return;
            if (s_Hold != null && !s_Hold.IsCompleted) return;
            if (!s_Lines.TryDequeue(out var line)) return;
            if (line == EndOfInput) { Application.Quit(); return; }
            Execute(line);
        }

        /// <summary>Runs one command line now (main thread).</summary>
        public static void Execute(string line)
        {
            line = line?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return;
            int sp = line.IndexOf(' ');
            string name = sp < 0 ? line : line.Substring(0, sp);
            string args = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            if (s_Commands.TryGetValue(name, out var cmd))
            {
                try { cmd.Run(args); }
                catch (Exception e) { Out.WriteLine($"{name}: {e.Message}"); Debug.LogException(e); }
                return;
            }
            if (Fallback != null && Fallback(line)) return;
            Out.WriteLine($"unknown command: {name}");
        }

        private static void Wait(string args)
        {
            if (!double.TryParse(args, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0)
            {
                Out.WriteLine("usage: wait <seconds>");
                return;
            }
            s_WaitUntil = Time.realtimeSinceStartupAsDouble + seconds;
        }

        private static void Key(string args)
        {
            if (!Input.TryParse(args, out var key)) { Out.WriteLine($"unknown key: {args}"); return; }
            Input.PressKey(key);
        }
    }
}
