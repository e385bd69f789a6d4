// Stand-in for IngameDebugConsole's DebugLogConsole: the registry of [ConsoleMethod] commands found in the loaded
// assemblies, and the parser that runs a typed command line ("name arg1 \"arg two\"").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace IngameDebugConsole
{
    public class ConsoleMethodInfo
    {
        public readonly MethodInfo method;
        public readonly Type[] parameterTypes;
        public readonly object instance;
        public readonly string command;
        public readonly string signature;
        public readonly string[] parameters;

        public ConsoleMethodInfo(MethodInfo method, Type[] parameterTypes, object instance, string command, string signature, string[] parameters)
        {
            this.method = method;
            this.parameterTypes = parameterTypes;
            this.instance = instance;
            this.command = command;
            this.signature = signature;
            this.parameters = parameters;
        }
    }

    public static partial class DebugLogConsole
    {
        private static readonly List<ConsoleMethodInfo> methods = new List<ConsoleMethodInfo>();
        private static bool scanned;

        /// <summary>
        /// Only these six types can be parsed. The real console also parses enums, vectors, colours
        /// and GameObjects, so commands taking such parameters are refused here.
        /// </summary>
        private static readonly Dictionary<Type, Func<string, (bool, object)>> parsers = new Dictionary<Type, Func<string, (bool, object)>>
        {
            [typeof(string)] = s => (true, s),
            [typeof(bool)] = s => bool.TryParse(s, out var v) ? (true, v) : s == "1" ? (true, true) : s == "0" ? (true, false) : (false, null),
            [typeof(int)] = s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (true, v) : (false, null),
            [typeof(long)] = s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (true, v) : (false, null),
            [typeof(float)] = s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (true, v) : (false, null),
            [typeof(double)] = s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (true, v) : (false, null),
        };

        /// <summary>Every registered command (the assemblies are scanned on first use).</summary>
        public static IReadOnlyList<ConsoleMethodInfo> Methods { get { EnsureScanned(); return methods; } }

        /// <summary>
        /// No built-in commands are registered, unlike the real console, which adds commands such
        /// as help and sysinfo.
        /// </summary>
        private static void EnsureScanned()
        {
            if (scanned) return;
            scanned = true;
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = assembly.GetName().Name ?? "";
                if (name.StartsWith("System") || name.StartsWith("Microsoft") || name.StartsWith("mscorlib") || name.StartsWith("netstandard") || name.StartsWith("xunit")) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        foreach (var attribute in method.GetCustomAttributes<ConsoleMethodAttribute>(false))
                            AddCommand(attribute.Command, attribute.Description, method, null, attribute.ParameterNames);
            }
        }

        public static void AddCommand(string command, string description, MethodInfo method, object instance = null, params string[] parameterNames)
        {
            if (string.IsNullOrEmpty(command) || command.Any(char.IsWhiteSpace))
            {
                Debug.LogError("Command name can't be empty or contain whitespace: " + command);
                return;
            }
            var parameterTypes = method.GetParameters().Select(p => p.ParameterType).ToArray();
            if (parameterTypes.Any(t => !parsers.ContainsKey(t)))
            {
                Debug.LogError($"Command '{command}' has a parameter of a type the console can't parse");
                return;
            }
            var signature = new StringBuilder(command);
            for (int i = 0; i < parameterTypes.Length; i++)
            {
                var pname = parameterNames != null && i < parameterNames.Length && !string.IsNullOrEmpty(parameterNames[i]) ? parameterNames[i] : method.GetParameters()[i].Name;
                signature.Append(' ').Append(pname).Append('(').Append(parameterTypes[i].Name).Append(')');
            }
            if (!string.IsNullOrEmpty(description)) signature.Append(": ").Append(description);
            methods.RemoveAll(m => m.command == command && m.parameterTypes.Length == parameterTypes.Length);
            methods.Add(new ConsoleMethodInfo(method, parameterTypes, instance, command, signature.ToString(), parameterNames));
        }

        public static void RemoveCommand(string command) { EnsureScanned(); methods.RemoveAll(m => m.command == command); }

        /// <summary>True when a command of that name is registered.</summary>
        public static bool HasCommand(string command) => Methods.Any(m => string.Equals(m.command, command, StringComparison.OrdinalIgnoreCase));

        /// <summary>Runs a command line. Returns false when no command has that name.</summary>
        public static bool ExecuteCommand(string command)
        {
            if (command == null) return false;
            var args = SplitArguments(command.Trim());
            if (args.Count == 0) return false;
            var matches = Methods.Where(m => string.Equals(m.command, args[0], StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 0) return false;

            var method = matches.FirstOrDefault(m => m.parameterTypes.Length == args.Count - 1);
            if (method == null)
            {
                Debug.LogWarning($"Parameter count mismatch: '{args[0]}' takes " + string.Join(" or ", matches.Select(m => m.parameterTypes.Length)) + $" argument(s), {args.Count - 1} given");
                foreach (var m in matches) Debug.Log("    - " + m.signature);
                return true;
            }

            var values = new object[method.parameterTypes.Length];
            for (int i = 0; i < values.Length; i++)
            {
                var (ok, value) = parsers[method.parameterTypes[i]](args[i + 1]);
                if (!ok)
                {
                    Debug.LogError($"Couldn't parse '{args[i + 1]}' as {method.parameterTypes[i].Name}");
                    return true;
                }
                values[i] = value;
            }

            object result;
            try { result = method.method.Invoke(method.instance, values); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return true; }
            if (method.method.ReturnType != typeof(void) && result != null) Debug.Log("Returned: " + result);
            return true;
        }

        private static List<string> SplitArguments(string line)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) { args.Add(current.ToString()); current.Clear(); any = false; }
                    continue;
                }
                current.Append(c);
                any = true;
            }
            if (any) args.Add(current.ToString());
            return args;
        }
    }
}
