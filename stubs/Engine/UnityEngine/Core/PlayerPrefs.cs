// Stand-in for UnityEngine.PlayerPrefs: typed key/value pairs kept in playerprefs.json in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the pairs in memory, reads them from playerprefs.json on first use and again whenever
    /// the data folder's path changes, and writes them only through Save, via a temporary file that
    /// replaces the old one.
    /// </summary>
    public class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// This lock lets any thread call these methods, whereas Unity throws when PlayerPrefs is
        /// used off the main thread.
        /// </summary>
        private static readonly object s_Gate = new object();
        private static Dictionary<string, JToken> s_Values;
        private static string s_LoadedFrom;
        private static bool s_Dirty;

        private static string FilePath => Path.Combine(Application.DataRoot, "playerprefs.json");

        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (s_Values != null && s_LoadedFrom == FilePath) return s_Values;
                s_LoadedFrom = FilePath;
                s_Values = new Dictionary<string, JToken>();
                if (File.Exists(s_LoadedFrom))
                {
                    try
                    {
                        var o = JObject.Parse(File.ReadAllText(s_LoadedFrom));
                        foreach (var p in o.Properties()) s_Values[p.Name] = p.Value;
                    }
                    catch (Exception e) { Debug.LogWarning($"PlayerPrefs file unreadable, starting empty: {e.Message}"); }
                }
                return s_Values;
            }
        }

        private static void Set(string key, JToken value) { lock (s_Gate) { Values[key] = value; s_Dirty = true; } }
        private static JToken Get(string key) { lock (s_Gate) return Values.TryGetValue(key, out var v) ? v : null; }

        public static void SetInt(string key, int value) => Set(key, new JValue(value));
        public static void SetFloat(string key, float value) => Set(key, new JValue((double)value));
        public static void SetString(string key, string value) => Set(key, new JValue(value ?? ""));
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key) is JValue v && v.Type == JTokenType.Integer ? v.Value<int>() : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key) is JValue v && v.Type == JTokenType.Float ? v.Value<float>() : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Get(key) is JValue v && v.Type == JTokenType.String ? v.Value<string>() : defaultValue;
        public static bool HasKey(string key) => Get(key) != null;
        public static void DeleteKey(string key) { lock (s_Gate) { if (Values.Remove(key)) s_Dirty = true; } }
        public static void DeleteAll() { lock (s_Gate) { Values.Clear(); s_Dirty = true; } }

        public static void Save()
        {
            lock (s_Gate)
            {
                if (!s_Dirty || s_Values == null) return;
                var o = new JObject();
                foreach (var kv in s_Values) o[kv.Key] = kv.Value;
                var tmp = s_LoadedFrom + ".tmp";
                File.WriteAllText(tmp, o.ToString(Formatting.Indented));
                File.Move(tmp, s_LoadedFrom, true);
                s_Dirty = false;
            }
        }
    }
}
