// Stand-in for UnityEngine.Resources: assets read from the repository's Resources/ folder (GAME_RESOURCES_DIR or found upward from the app).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>Turns a file under Resources/ into an asset. Every non-abstract implementation in the engine stand-in is used.</summary>
    public interface IResourceLoader
    {
        /// <summary>True when files with this extension (lower case, with dot) can give an asset of the requested type.</summary>
        bool CanLoad(string extension, Type requested);
        Object Load(string file, Type requested);
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    public static class Resources
    {
        private static string s_Root;
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();
        private static List<IResourceLoader> s_Loaders;

        /// <summary>The Resources folder: GAME_RESOURCES_DIR, else the first `Resources` folder found walking up from the app's base directory.</summary>
        public static string RootPath
        {
            get
            {
                if (s_Root != null) return s_Root;
                var env = Environment.GetEnvironmentVariable("GAME_RESOURCES_DIR");
                if (!string.IsNullOrEmpty(env)) return s_Root = Path.GetFullPath(env);
                for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                {
                    var candidate = Path.Combine(d.FullName, "Resources");
                    if (Directory.Exists(candidate) && File.Exists(Path.Combine(d.FullName, "Game.sln"))) return s_Root = candidate;
                }
                for (var d = new DirectoryInfo(Directory.GetCurrentDirectory()); d != null; d = d.Parent)
                {
                    var candidate = Path.Combine(d.FullName, "Resources");
                    if (Directory.Exists(candidate)) return s_Root = candidate;
                }
                return s_Root = Path.GetFullPath("Resources");
            }
            set { s_Root = value; lock (s_Cache) s_Cache.Clear(); }
        }

        private static List<IResourceLoader> Loaders
        {
            get
            {
                if (s_Loaders != null) return s_Loaders;
                var list = typeof(Resources).Assembly.GetTypes()
                    .Where(t => typeof(IResourceLoader).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t != typeof(BuiltinLoader))
                    .Select(t => (IResourceLoader)Activator.CreateInstance(t, true)).ToList();
                list.Add(new BuiltinLoader());
                return s_Loaders = list;
            }
        }

        private static IEnumerable<string> Candidates(string path)
        {
            if (string.IsNullOrEmpty(path)) yield break;
            var full = Path.Combine(RootPath, path.Replace('\\', '/').TrimStart('/'));
            var dir = Path.GetDirectoryName(full);
            var name = Path.GetFileName(full);
            if (!Directory.Exists(dir)) yield break;
            foreach (var f in Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                var fn = Path.GetFileName(f);
                // Unity finds nothing for a path that includes the file extension. Here such a
                // name matches that exact file, and a file like name.extra.json also matches the
                // bare name.
                if (fn == name && Path.HasExtension(name)) yield return f;
                else if (Path.GetFileNameWithoutExtension(fn) == name) yield return f;
                else if (fn.StartsWith(name + ".", StringComparison.Ordinal) && fn.EndsWith(".json", StringComparison.Ordinal)) yield return f;
            }
        }

        private static Object LoadFile(string file, Type type)
        {
            // The cache key is the file plus the requested type, so loading one file as two
            // different types gives two separate objects. Unity returns the one loaded asset.
            var key = (file, type);
            lock (s_Cache) if (s_Cache.TryGetValue(key, out var cached) && cached != null) return cached;
            string ext = Path.GetExtension(file).ToLowerInvariant();
            foreach (var loader in Loaders)
            {
                if (!loader.CanLoad(ext, type)) continue;
                Object asset;
                try { asset = loader.Load(file, type); }
                catch (Exception e) { Debug.LogException(e); continue; }
                if (asset == null || !type.IsInstanceOfType(asset)) continue;
                if (string.IsNullOrEmpty(asset.name)) asset.name = Path.GetFileNameWithoutExtension(file).Split('.')[0];
                lock (s_Cache) s_Cache[key] = asset;
                return asset;
            }
            return null;
        }

        public static Object Load(string path) => Load(path, typeof(Object));
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (var f in Candidates(path))
            {
                var a = LoadFile(f, systemTypeInstance);
                if (a != null) return a;
            }
            return null;
        }

        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).Cast<T>().ToArray();
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var dir = Path.Combine(RootPath, (path ?? "").Replace('\\', '/').TrimStart('/'));
            var files = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                : Candidates(path);
            return files.Select(f => LoadFile(f, systemTypeInstance)).Where(a => a != null).Distinct().ToArray();
        }

        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The load runs at once and the request is already done when returned. Unity's request
            // starts unfinished and completes later.
            var r = new ResourceRequest { m_Asset = Load(path, type) };
            r.SetDone();
            return r;
        }

        /// <summary>Finds an asset of the type by file name anywhere under Resources/ (used to fill serialized references).</summary>
        public static Object FindByName(string name, Type type)
        {
            if (!Directory.Exists(RootPath)) return null;
            foreach (var f in Directory.EnumerateFiles(RootPath, name + ".*", SearchOption.AllDirectories).OrderBy(f => f.Length))
            {
                var a = LoadFile(f, type);
                if (a != null) return a;
            }
            return null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var live = Object.AllLive(type, true, true).ToList();
            lock (s_Cache) live.AddRange(s_Cache.Values.Where(o => o != null && type.IsInstanceOfType(o)));
            return live.Distinct().ToArray();
        }

        public static void UnloadAsset(Object assetToUnload)
        {
            lock (s_Cache) foreach (var k in s_Cache.Where(kv => ReferenceEquals(kv.Value, assetToUnload)).Select(kv => kv.Key).ToList()) s_Cache.Remove(k);
        }
        public static AsyncOperation UnloadUnusedAssets()
        {
            // Unloads nothing here and returns an operation that is already done. Unity frees
            // assets that are no longer referenced.
            var op = new AsyncOperation();
            op.SetDone();
            return op;
        }
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);
        public static Object GetBuiltinResource(Type type, string path)
        {
            // Returns a fresh, empty instance named after the path, or null for abstract types.
            // Unity returns the engine's actual built-in asset.
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            if (type.IsAbstract) return null;
            try { var o = (Object)Activator.CreateInstance(type, true); o.name = Path.GetFileNameWithoutExtension(path); return o; }
            catch (Exception) { return null; }
        }

        private sealed class BuiltinLoader : IResourceLoader
        {
            private static readonly HashSet<string> TextExt = new HashSet<string>
            { ".txt", ".json", ".bytes", ".xml", ".csv", ".tsv", ".html", ".htm", ".yaml", ".yml", ".md", ".fnt", ".uxml", ".uss", ".tss" };
            private static readonly HashSet<string> ImageExt = new HashSet<string> { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".exr", ".bmp" };

            public bool CanLoad(string ext, Type t) =>
                (TextExt.Contains(ext) && t.IsAssignableFrom(typeof(TextAsset)))
                || (ImageExt.Contains(ext) && (t.IsAssignableFrom(typeof(Texture2D))))
                || (ext == ".json" && (typeof(ScriptableObject).IsAssignableFrom(t) || t == typeof(GameObject)));

            public Object Load(string file, Type t)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".json" && typeof(ScriptableObject).IsAssignableFrom(t) && t != typeof(ScriptableObject))
                {
                    var so = ScriptableObject.CreateUninitialized(t);
                    JsonConvert.PopulateObject(File.ReadAllText(file), so, JsonUtility.Settings);
                    ScriptableObject.Awaken(so);
                    return so;
                }
                if (ext == ".json" && t == typeof(GameObject)) return Prefabs.FromJson(File.ReadAllText(file), Path.GetFileNameWithoutExtension(file).Split('.')[0]);
                if (ImageExt.Contains(ext) && t.IsAssignableFrom(typeof(Texture2D))) return Texture2D.Placeholder(file);
                if (TextExt.Contains(ext)) return new TextAsset(File.ReadAllBytes(file));
                return null;
            }
        }
    }
}
