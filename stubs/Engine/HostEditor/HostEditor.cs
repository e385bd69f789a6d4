// Stand-in for the editor's part: the host console's `menu <Component> <item>` (a component's [ContextMenu] item, as the
// inspector's context menu runs it) and `call <Type.Method> [args]` (a public static entry point, as an editor menu runs it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static partial class HostEditor
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            HostConsole.Register("menu", args => HostConsole.HoldUntil(Menu(args)),
                "menu <Component> [item]  run a component's [ContextMenu] item (or a public method its inspector button calls), or list its items (the component is created on a new GameObject if none exists)");
            HostConsole.Register("call", args => HostConsole.HoldUntil(Call(args)),
                "call <Type.Method> [args]  run a public static method; its result (and any StringBuilder it fills) is printed");
        }

        /// <summary>Runs a [ContextMenu] item; the task ends when the item's own work (if it returns a task or coroutine) ends.</summary>
        public static async Task Menu(string args)
        {
            var words = Split(args);
            if (words.Count == 0) { HostConsole.Out.WriteLine("usage: menu <Component> <item>"); return; }
            var type = FindType(words[0], t => typeof(Component).IsAssignableFrom(t));
            if (type == null) { HostConsole.Out.WriteLine($"menu: no component type {words[0]}"); return; }
            var items = ContextMenuItems(type).ToList();
            string item = string.Join(" ", words.Skip(1));
            if (item.Length == 0)
            {
                // Listing items here adds the component to a new object when none exists. Unity's
                // inspector lists only the items of a component that is already on the selected
                // object.
                if (Object.FindObjectOfType(type, true) == null)
                {
                    Create(type);
                    HostConsole.Out.WriteLine($"menu: added {type.Name} on a new GameObject");
                }
                foreach (var (name, _) in items) HostConsole.Out.WriteLine($"{type.Name}: {name}");
                return;
            }
            var method = items.FirstOrDefault(i => i.Item1 == item).Item2
                      ?? items.FirstOrDefault(i => string.Equals(i.Item1, item, StringComparison.OrdinalIgnoreCase)).Item2
                      ?? InspectorButton(type, item);
            if (method == null)
            {
                HostConsole.Out.WriteLine($"menu: {type.Name} has no item \"{item}\"; items: {string.Join(", ", items.Select(i => $"\"{i.Item1}\""))}");
                return;
            }

            // The first instance found is used, inactive objects included, not the component
            // selected in the inspector.
            var component = (Component)Object.FindObjectOfType(type, true);
            if (component == null)
            {
                component = Create(type);
                await UniTask.NextFrame();
            }
            HostConsole.Out.WriteLine($"menu {type.Name} \"{item}\"");
            try
            {
                var result = method.Invoke(method.IsStatic ? null : component, null);
                // Unity's inspector drops whatever the method returns. Here a returned enumerator
                // is started as a coroutine on the component, and a returned task is awaited
                // before "done" is printed.
                if (result is IEnumerator routine && component is MonoBehaviour mb)
                {
                    var co = mb.StartCoroutine(routine);
                    await UniTask.WaitUntil(() => co.m_Done);
                }
                else await AwaitResult(result);
                HostConsole.Out.WriteLine($"menu {type.Name} \"{item}\": done");
            }
            catch (Exception e) { Report($"menu {type.Name} \"{item}\"", e); }
        }

        /// <summary>A new root object holding the component, created as the start creates scene objects (references filled, then woken).</summary>
        private static Component Create(Type type) => SceneLoader.CreateRoots(new[] { SceneLoader.Root(type) })[0].GetComponent(type);

        /// <summary>Runs a public static method with the arguments converted to its parameter types.</summary>
        public static async Task Call(string args)
        {
            var words = Split(args);
            int dot = words.Count == 0 ? -1 : words[0].LastIndexOf('.');
            if (dot <= 0) { HostConsole.Out.WriteLine("usage: call <Type.Method> [args]"); return; }
            string typeName = words[0].Substring(0, dot), methodName = words[0].Substring(dot + 1);
            var given = words.Skip(1).ToList();
            var type = FindType(typeName, t => t.GetMethods(BindingFlags.Public | BindingFlags.Static).Any(m => m.Name == methodName));
            if (type == null) { HostConsole.Out.WriteLine($"call: no type {typeName} with a public static {methodName}"); return; }
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == methodName && !m.ContainsGenericParameters)
                .Select(m => (m, taken: m.GetParameters().Count(p => !IsCollector(p.ParameterType)), required: m.GetParameters().Count(p => !IsCollector(p.ParameterType) && !p.HasDefaultValue)))
                .Where(x => x.required <= given.Count && given.Count <= x.taken)
                .OrderBy(x => x.taken - given.Count).Select(x => x.m).FirstOrDefault();
            if (method == null) { HostConsole.Out.WriteLine($"call: {type.Name}.{methodName} takes no {given.Count} argument(s)"); return; }

            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            var builders = new List<StringBuilder>();
            int next = 0;
            for (int i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                if (p.ParameterType == typeof(StringBuilder)) builders.Add((StringBuilder)(values[i] = new StringBuilder()));
                else if (p.ParameterType == typeof(CancellationToken)) values[i] = CancellationToken.None;
                else if (next < given.Count) values[i] = Convert(given[next++], p.ParameterType);
                else values[i] = p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
            }
            string title = $"call {type.Name}.{method.Name}";
            HostConsole.Out.WriteLine(title);
            try
            {
                var result = await AwaitResult(method.Invoke(null, values));
                foreach (var sb in builders) HostConsole.Out.Write(sb.ToString().TrimEnd() + Environment.NewLine);
                if (method.ReturnType != typeof(void) && method.ReturnType != typeof(Task) && method.ReturnType != typeof(UniTask))
                    HostConsole.Out.WriteLine($"{title}: {Show(result)}");
                else HostConsole.Out.WriteLine($"{title}: done");
            }
            catch (Exception e)
            {
                foreach (var sb in builders) HostConsole.Out.Write(sb.ToString().TrimEnd() + Environment.NewLine);
                Report(title, e);
            }
        }

        private static void Report(string title, Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            HostConsole.Out.WriteLine($"{title}: failed: {e.GetType().Name}: {e.Message}");
            Debug.LogException(e);
        }

        private static bool IsCollector(Type t) => t == typeof(StringBuilder) || t == typeof(CancellationToken);

        /// <summary>Awaits a returned Task/UniTask (with or without a value) and gives its value.</summary>
        private static async Task<object> AwaitResult(object result)
        {
            if (result == null) return null;
            var type = result.GetType();
            Task task = result as Task;
            if (task == null && type.Namespace == typeof(UniTask).Namespace && type.Name.StartsWith(nameof(UniTask)))
                task = (Task)type.GetMethod("AsTask", Type.EmptyTypes)?.Invoke(result, null);
            if (task == null) return result;
            await task;
            var t = task.GetType();
            return t.IsGenericType && t.GetProperty("Result") is PropertyInfo r && r.PropertyType.Name != "VoidTaskResult" ? r.GetValue(task) : null;
        }

        private static string Show(object value)
        {
            if (value == null) return "null";
            if (value is string s) return s;
            if (value.GetType().IsPrimitive || value is Enum || value is decimal) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            try { return JsonConvert.SerializeObject(value, Formatting.Indented, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore, MaxDepth = 8 }); }
            catch { return value.ToString(); }
        }

        private static object Convert(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text, true);
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(byte[])) return System.Convert.FromBase64String(text);
            if (t.IsPrimitive || t == typeof(decimal)) return System.Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(text, t);
        }

        /// <summary>Every [ContextMenu] item of the type and its bases (private ones too, as the inspector shows them).</summary>
        private static IEnumerable<(string, MethodInfo)> ContextMenuItems(Type type)
        {
            // Validate functions (validate set) are skipped and never consulted. So an item runs
            // even where the inspector would grey it out.
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    foreach (var a in m.GetCustomAttributes<ContextMenu>())
                        if (!a.validate && m.GetParameters().Length == 0) yield return (a.menuItem, m);
        }

        /// <summary>A public parameterless instance method by name: what a component's custom inspector button calls.</summary>
        private static MethodInfo InspectorButton(Type type, string name) =>
            type.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0 && !m.IsSpecialName && m.DeclaringType != typeof(object)
                                     && typeof(Component).IsAssignableFrom(m.DeclaringType) && m.DeclaringType.Assembly != typeof(Component).Assembly);

        /// <summary>A loaded type by full or plain name; the game's own assembly first.</summary>
        private static Type FindType(string name, Func<Type, bool> fits)
        {
            var entry = Assembly.GetEntryAssembly();
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .OrderBy(a => a == entry ? 0 : a.GetName().Name == "Game" ? 1 : 2);
            foreach (var a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                var hit = types.FirstOrDefault(t => !t.ContainsGenericParameters && (t.FullName == name || t.FullName?.Replace('+', '.') == name) && fits(t))
                       ?? types.FirstOrDefault(t => !t.ContainsGenericParameters && t.Name == name && fits(t));
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Splits a command line into words; double quotes group words.</summary>
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line ?? "")
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(cur.ToString());
                    cur.Clear(); any = false;
                    continue;
                }
                cur.Append(c); any = true;
            }
            if (any) words.Add(cur.ToString());
            return words;
        }
    }
}
