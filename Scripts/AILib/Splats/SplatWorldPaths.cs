using System.IO;

namespace AILib.Splats {
	/// <summary>
	/// Standard world-folder layout: files keyed off the folder name.
	/// </summary>
	public static class SplatWorldPaths {

		//<hero>.spz; variant suffixes ("500k", "full_res") appended only for downloaded variants
		public static string Spz(string worldFolder, string variantSuffix = "")
			=> Path.Combine(worldFolder, Path.GetFileName(worldFolder) + variantSuffix + ".spz");

		/// <summary>
		/// Fixed names here must match those EnsureWorldCachedAsync fetches.
		/// </summary>
		public static string Collider(string worldFolder) => Path.Combine(worldFolder, "collider.glb");
		public static string Pano(string worldFolder) => Path.Combine(worldFolder, "pano.png");
		public static string Thumbnail(string worldFolder) => Path.Combine(worldFolder, "thumbnail.png");
		public static string Info(string worldFolder) => Path.Combine(worldFolder, "world.json");
		public static string Prompt(string worldFolder) => Path.Combine(worldFolder, "prompt.txt");
		public static string WorldIdMarker(string worldFolder) => Path.Combine(worldFolder, ".worldid");
	}
}
