using System;
using System.IO;
using System.Linq;

namespace AILib.Splats {
	/// <summary>
	/// Human-named world folders keyed by world id, so cache lookups are stable across
	/// regenerations that reuse a display name.
	/// </summary>
	internal static class SplatWorldFolders {

		//<SplatCacheRoot>/<HumanName>/ with the world id recorded inside (.worldid). When the
		//same display name regenerates to a different world, the folder gets an id suffix so
		//it never clobbers the previously cached world.
		public static string Prepare(SplatWorldInfo info, string promptText) {
			var name = HumanName(info, promptText);
			var worldFolder = Path.Combine(PathLocations.SplatCacheRoot, name);
			var marker = SplatWorldPaths.WorldIdMarker(worldFolder);

			// A folder with no marker or a different id belongs to another world, so the suffixed
			// folder is used instead.
			if (Directory.Exists(worldFolder) && (!File.Exists(marker) || File.ReadAllText(marker).Trim() != info.WorldId)) {
				// The suffixed folder is not checked again, so two worlds sharing a name and the
				// first 8 id characters share it.
				worldFolder = Path.Combine(PathLocations.SplatCacheRoot, name + " (" + ShortId(info.WorldId) + ")");
			}

			Directory.CreateDirectory(worldFolder);
			// Written every time so a reused or new folder always records the current world id.
			File.WriteAllText(SplatWorldPaths.WorldIdMarker(worldFolder), info.WorldId);
			return worldFolder;
		}

		public static string HumanName(SplatWorldInfo info, string promptText)
			=> Sanitize(new[] { info.DisplayName, promptText, info.Caption, info.WorldId }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)));

		public static string Sanitize(string raw) {
			var invalid = Path.GetInvalidFileNameChars();
			var cleaned = new string((raw ?? "").Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
			// Collapses runs of whitespace into single spaces.
			cleaned = string.Join(" ", cleaned.Split(new[] { ' ', '\t', '\n', '\r' }).Where(w => w.Length > 0));
			// Example: a 60-character name is cut to 48, then trailing spaces are removed.
			if (cleaned.Length > 48) cleaned = cleaned.Substring(0, 48).TrimEnd();
			// Empty or all-invalid input falls back to "Splat".
			return string.IsNullOrEmpty(cleaned) ? "Splat" : cleaned;
		}

		public static string ShortId(string worldId)
			=> string.IsNullOrEmpty(worldId) ? "id" : worldId.Substring(0, Math.Min(8, worldId.Length));
	}
}
