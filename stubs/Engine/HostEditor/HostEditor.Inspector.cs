// Stand-in for the editor's inspector: the host console's `set <Component> <field> <value> [<field> <value> ...]` sets a
// component's serialized fields (creating the component on a new GameObject if none exists, before its Start runs).
// Object fields take a scene object by name, an image file (Texture2D), a model file (.glb, imported as a prefab), or a
// Resources path; lists take their items separated by commas.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static partial class HostEditor
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void InstallInspector() =>
            HostConsole.Register("set", Set,
                "set <Component> <field> <value> [<field> <value> ...]  set a component's inspector fields (scene object name, image/.glb file or Resources path for object fields; commas for lists)");

        /// <summary>Sets inspector fields of the component (the first of its type in the scene, else a new one).</summary>
        public static void Set(string args)
        {
            var words = Split(args);
            if (words.Count < 3 || words.Count % 2 == 0) { HostConsole.Out.WriteLine("usage: set <Component> <field> <value> [<field> <value> ...]"); return; }
            var type = FindType(words[0], t => typeof(Component).IsAssignableFrom(t));
            if (type == null) { HostConsole.Out.WriteLine($"set: no component type {words[0]}"); return; }
            var fields = SerializedReferences.SerializedFields(type).ToList();
            var pairs = new List<(FieldInfo, object)>();
            for (int i = 1; i < words.Count; i += 2)
            {
                var field = fields.FirstOrDefault(f => f.Name == words[i]) ?? fields.FirstOrDefault(f => string.Equals(f.Name, words[i], StringComparison.OrdinalIgnoreCase));
                if (field == null) { HostConsole.Out.WriteLine($"set: {type.Name} has no field {words[i]}; fields: {string.Join(", ", fields.Select(f => f.Name))}"); return; }
                try { pairs.Add((field, Value(words[i + 1], field.FieldType))); }
                catch (Exception e) { HostConsole.Out.WriteLine($"set: {type.Name}.{field.Name}: {e.Message}"); return; }
            }
            var component = (Component)Object.FindObjectOfType(type, true) ?? Create(type);
            foreach (var (field, value) in pairs)
            {
                field.SetValue(component, value);
                HostConsole.Out.WriteLine($"set {type.Name}.{field.Name} = {Describe(value)}");
            }
        }

        private static object Value(string text, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) return Asset(text, type);
            var item = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (item == null || text.TrimStart().StartsWith("[")) return Convert(text, type);
            var items = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(w => Value(w, item)).ToList();
            if (type.IsArray) { var a = Array.CreateInstance(item, items.Count); for (int i = 0; i < a.Length; i++) a.SetValue(items[i], i); return a; }
            var list = (IList)Activator.CreateInstance(type);
            foreach (var v in items) list.Add(v);
            return list;
        }

        /// <summary>An object reference as the inspector takes it: a scene object, a project file, or a Resources asset.</summary>
        private static Object Asset(string text, Type type)
        {
            if (text == "none" || text == "null") return null;
            var found = GameObject.Find(text);
            if (found != null)
            {
                if (type.IsAssignableFrom(typeof(GameObject))) return found;
                if (typeof(Component).IsAssignableFrom(type) && found.GetComponent(type) is Component c) return c;
            }
            if (File.Exists(text))
            {
                string ext = Path.GetExtension(text).ToLowerInvariant();
                if (typeof(Texture).IsAssignableFrom(type) && (ext == ".png" || ext == ".jpg" || ext == ".jpeg"))
                {
                    var tex = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(text) };
                    if (tex.LoadImage(File.ReadAllBytes(text))) return tex;
                    throw new InvalidDataException($"{text} is not a readable image");
                }
                if (type.IsAssignableFrom(typeof(GameObject)) && (ext == ".glb" || ext == ".gltf")) return Model(text);
            }
            return Resources.Load(text, type) ?? throw new ArgumentException($"no scene object, file or Resources asset \"{text}\" of type {type.Name}");
        }

        /// <summary>A model file imported as the editor imports it: an inactive prefab object holding the model's scene.</summary>
        private static GameObject Model(string file)
        {
            var import = new GLTFast.GltfImport();
            if (!import.LoadGltfBinary(File.ReadAllBytes(file), new Uri(Path.GetFullPath(file))).GetAwaiter().GetResult())
                throw new InvalidDataException($"{file} is not a readable model");
            var prefab = new GameObject(Path.GetFileNameWithoutExtension(file));
            prefab.SetActive(false);
            import.InstantiateMainScene(prefab.transform);
            return prefab;
        }

        private static string Describe(object value) => value switch
        {
            null => "none",
            Object o => $"{o.name} ({o.GetType().Name})",
            string s => s,
            IEnumerable e => "[" + string.Join(", ", e.Cast<object>().Select(Describe)) + "]",
            _ => Show(value),
        };
    }
}
