using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AILib.Splats;
using Cysharp.Threading.Tasks;
using PelnoRo.Shared;
using UnityEngine;

namespace Splats.Internal
{
    /// <summary>
    /// Turns a Marble world into a folder under <see cref="PathLocations.SplatCacheRoot"/>,
    /// e.g. <c>SplatCache/Sunlit Marble Ballroom</c>, marked with the world's id so the
    /// same world finds its folder again.
    /// </summary>
    internal static class SplatWorldFolders
    {
        /// <summary>A world that already has a folder (found by its .worldid marker)
        /// keeps it; otherwise a name is generated and a folder prepared.</summary>
        public static async UniTask<string> PrepareAsync(SplatWorldInfo info, string promptText)
        {
            // Worlds with an id are looked up by their .worldid marker first, so a stored world
            // never gets renamed or a second folder.
            if (TryExistingFolder(info.WorldId, out var existing))
                return existing;
            return Finalize(await GenerateNameAsync(info, promptText), info);
        }

        /// <summary>Same, but without the LLM call — just sanitizes the name we already have.</summary>
        public static string Prepare(SplatWorldInfo info, string promptText) => Finalize(HumanName(info, promptText), info);

        /// <summary>
        /// Picks the final folder path for <paramref name="name"/> and stamps it with the id:
        /// the bare folder when the name is free, but when a *different* world already has
        /// this name folder, <c>SplatCache/Name (abc12345)</c> instead — so the two stay
        /// distinct.
        /// </summary>
        private static string Finalize(string name, SplatWorldInfo info)
        {
            var folder = Path.Combine(PathLocations.SplatCacheRoot, name);
            var marker = SplatWorldPaths.WorldIdMarker(folder);
            // A folder with no marker, or one whose marker holds another id, belongs to someone
            // else, so the id suffix is added rather than reusing it.
            if (Directory.Exists(folder) && (!File.Exists(marker) || File.ReadAllText(marker).Trim() != info.WorldId))
                folder = Path.Combine(PathLocations.SplatCacheRoot, $"{name} ({ShortId(info.WorldId)})");
            Directory.CreateDirectory(folder);
            // Rewritten every time, so the marker always matches the folder this method returns.
            File.WriteAllText(SplatWorldPaths.WorldIdMarker(folder), info.WorldId);
            return folder;
        }

        private static bool TryExistingFolder(string worldId, out string folder)
        {
            folder = null;
            // An empty id never matches, since markers of unnamed worlds would all collide on it.
            return !string.IsNullOrEmpty(worldId) && FolderByWorldId().TryGetValue(worldId, out folder);
        }

        private static async UniTask<string> GenerateNameAsync(SplatWorldInfo info, string promptText)
        {
            if (!string.IsNullOrWhiteSpace(info.DisplayName))
                return Sanitize(info.DisplayName);
            // Prompt text wins over the caption; whichever is first non-blank is what the model
            // names and the fallback if it fails.
            var source = new[] { promptText, info.Caption }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            if (string.IsNullOrWhiteSpace(source))
                return Sanitize(info.WorldId);
            try
            {
                // Any failure in the model call, including a thrown exception, falls through to
                // the sanitized source text.
                var llm = LLMDefault.Instance ?? (ILLM)new GeminiClient("gemini-3.1-flash-lite");
                var res = await llm.Get<SplatName>(NameQuery(source), "Splat Name");
                if (!string.IsNullOrWhiteSpace(res?.Name))
                    return Sanitize(res.Name);
            }
            catch { }
            return Sanitize(source);
        }

        /// <summary>The LLM's schema for the format: a single human-readable name, nothing else.</summary>
        private class SplatName
        {
            [Description("A concise 2-4 word Title Case name for the scene, no punctuation or quotes.")]
            public string Name;
        }

        private static string NameQuery(string source) =>
            "Give a short, evocative folder name for this 3D environment scene: 2 to 4 words, " +
            "Title Case, no punctuation or quotes, naming the place and mood " +
            "(e.g. \"Sunlit Marble Ballroom\", \"Deep Space Nebula\").\n\n" +
            $"Scene: {source}";

        /// <summary>Best human-readable label we can do without an LLM: name, prompt, caption, then id.</summary>
        public static string HumanName(SplatWorldInfo info, string promptText)
            => Sanitize(new[] { info.DisplayName, promptText, info.Caption, info.WorldId }
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)));

        /// <summary>
        /// Safe as a folder *and* as a file-name prefix: invalid chars (incl. path
        /// separators) become spaces, whitespace collapses, and length is capped.
        /// </summary>
        public static string Sanitize(string raw)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Path separators are among the invalid characters, so a name can never reach outside
            // the cache root.
            var clean = new string(raw.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
            // Splitting and joining on non-empty words collapses runs of whitespace and trims both
            // ends.
            clean = string.Join(" ", clean.Split(new[] { ' ', '\t', '\n', '\r' }).Where(w => w.Length > 0));
            if (clean.Length > 48)
                clean = clean.Substring(0, 48).TrimEnd();
            // An all-invalid or blank input yields "Splat", which Finalize then disambiguates by
            // id if taken.
            return string.IsNullOrEmpty(clean) ? "Splat" : clean;
        }

        /// <summary>Short tag for filenames, e.g. ONDGC_gDwdnlgfh0vs8Cc → ONDGC_gD.</summary>
        public static string ShortId(string worldId)
            => !string.IsNullOrEmpty(worldId) ? worldId.Substring(0, Mathf.Min(8, worldId.Length)) : "id";

        /// <summary>worldId (from each SplatCache folder's .worldid marker) → that folder's path.</summary>
        public static Dictionary<string, string> FolderByWorldId()
        {
            var map = new Dictionary<string, string>();
            if (!Directory.Exists(PathLocations.SplatCacheRoot)) return map;
            foreach (var dir in Directory.GetDirectories(PathLocations.SplatCacheRoot))
            {
                var marker = SplatWorldPaths.WorldIdMarker(dir);
                // If two folders hold the same id, the last one enumerated wins.
                if (File.Exists(marker)) map[File.ReadAllText(marker).Trim()] = dir;
            }
            return map;
        }
    }
}
