using System;
using System.IO;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Newtonsoft.Json;
using UnityEngine;

namespace AIClientTester
{
	/// <summary>
	/// Resolves and loads the on-disk assets a GlbCleaner test case points at, so tests run
	/// both locally and in the cloud off the same inputs: given the GLB, read its cleaning
	/// metadata, convert it to an <see cref="AIVisualObject"/>, and load its concept image.
	/// Inputs stay on disk -- a test points at the GLB under
	/// Temp/ClientDebug/&lt;label&gt;/&lt;concept&gt;/&lt;geometry&gt;/ with sidecar metadata + image
	/// beside it. Project test infrastructure, not the shipped client: plain System.IO and Newtonsoft.
	/// </summary>
	public static class CleanerTesterAssets
	{
		/// <summary>
		/// Resolved on-disk paths for one asset, derived from its GLB path
		/// (by convention these sit beside the GLB).
		/// </summary>
		public class Paths
		{
			public string GlbPath { get; }
			public string SidecarJson { get; }
			public string BaseJson { get; }
			public string ConceptJpg { get; }

			public Paths(string glbPath)
			{
				GlbPath = glbPath;
				// The sidecar keeps the full file name, e.g. "chair.glb" gives "chair.glb.json",
				// while BaseJson gives "chair.json".
				SidecarJson = glbPath + ".json";
				// GetDirectoryName returns null for a root path; an empty directory makes the
				// derived paths relative.
				string dir = Path.GetDirectoryName(glbPath) ?? "";
				string baseName = Path.GetFileNameWithoutExtension(glbPath);
				BaseJson = Path.Combine(dir, baseName + ".json");
				ConceptJpg = Path.Combine(dir, baseName + ".jpg");
			}
		}

		public static Paths PathsFromGlb(string glbPath) => new Paths(glbPath);

		/// <summary>
		/// Prefers the per-glb sidecar <c>&lt;glb&gt;.json</c> over the base
		/// <c>&lt;geometry&gt;.json</c>, then falls back to a minimal default so dev-loop tests
		/// still build an <see cref="AIVisualObject"/> when no metadata was downloaded.
		/// </summary>
		public static CleanerTestMetadata LoadMetadataOrDefault(Paths paths)
		{
			// If the sidecar is absent, the base JSON is tried; if neither exists, the default is
			// built.
			string sidecarPath = File.Exists(paths.SidecarJson) ? paths.SidecarJson : paths.BaseJson;
			if (File.Exists(sidecarPath))
			{
				// A parse failure is logged and falls through to the default. If the file holds
				// the JSON literal null, null is returned.
				try { return JsonConvert.DeserializeObject<CleanerTestMetadata>(File.ReadAllText(sidecarPath)); }
				catch (Exception e)
				{
					Debug.LogWarning($"[CleanerTesterAssets] Failed to parse {Path.GetFileName(sidecarPath)}: {e.Message}");
				}
			}
			// AssetType "Other" matches the last fallback in GetObjectType.
			return new CleanerTestMetadata { AssetName = Path.GetFileNameWithoutExtension(paths.GlbPath), AssetType = "Other" };
		}

		/// <summary>Parses an object type case-insensitively, falling back to UNKNOWN.</summary>
		public static ObjectType ParseObjectType(string typeString) =>
			TextUtils.IsSet(typeString) && Enum.TryParse(typeString, true, out ObjectType objectType)
				? objectType
				: ObjectType.Unknown;

		/// <summary>Builds the ObjectCleaner visual input from cleaned metadata using the canonical AIVisualObject fields.</summary>
		public static AIVisualObject BuildVisual(CleanerTestMetadata metadata) => new AIVisualObject
		{
			Name = metadata.GetName(),
			Description = metadata.GetDescription(),
			ObjectType = ParseObjectType(metadata.GetObjectType()),
			Size = metadata.GetOriginalSizeArray() ?? new float[] { 1f, 1f, 1f },
			ObjectMounting = metadata.GetMounting() ?? default
		};

		/// <summary>
		/// Local path first, then fallback to cloud path <c>&lt;metadata.ImagePath&gt;</c>
		/// for runs that download only the glb + sidecar.
		/// </summary>
		public static async Task<Texture2D> ResolveConceptImageAsync(Paths paths, CleanerTestMetadata metadata)
		{
			if (File.Exists(paths.ConceptJpg)) return ImageProcessingUtils.LoadTextureFromPath(paths.ConceptJpg);
			string ip = metadata?.ImagePath;
			if (string.IsNullOrEmpty(ip)) return null;
			// Only reached when no local image exists and metadata names a cloud path; null or
			// empty bytes mean not found.
			var (bytes, _) = await PelnoRo.CoreServices.File.DownloadAssetAsync(ip);
			if (bytes == null || bytes.Length == 0)
			{
				Debug.LogWarning($"[CleanerTesterAssets] Concept image not found in cloud: {ip}");
				return null;
			}
			// The 2x2 size is a placeholder; LoadImage resizes it to the decoded image.
			var tex = new Texture2D(2, 2);
			// On a decode failure the created texture is not destroyed before null is returned.
			return tex.LoadImage(bytes) ? tex : null;
		}
	}

	/// <summary>Asset metadata shape for JSON deserialization.</summary>
	[Serializable]
	public class CleanerTestMetadata
	{
		// --- Primary fields ---
		[JsonProperty("assetName")] public string AssetName;
		[JsonProperty("assetDescription")] public string AssetDescription;
		[JsonProperty("assetType")] public string AssetType;
		[JsonProperty("category")] public string Category;
		[JsonProperty("imagePath")] public string ImagePath;

		// --- Fallback fields ---
		[JsonProperty("Name")] public string Name;
		[JsonProperty("Description")] public string Description;
		[JsonProperty("VisualDescription")] public string VisualDescription;
		[JsonProperty("ObjectType")] public string ObjectType;

		// --- Geometry / Size ---
		[JsonProperty("SizeX")] public float? SizeX;
		[JsonProperty("SizeY")] public float? SizeY;
		[JsonProperty("SizeZ")] public float? SizeZ;
		[JsonProperty("minimumSize")] public Vector3Data MinimumSize;
		[JsonProperty("maximumSize")] public Vector3Data MaximumSize;
		[JsonProperty("ObjectMounting")] public string Mounting;

		/// <summary>
		/// The "assetName"-style fields take priority over their capitalized fallbacks.
		/// </summary>
		public string GetName() => TextUtils.IsSet(AssetName) ? AssetName : Name;

		public string GetDescription()
		{
			if (TextUtils.IsSet(AssetDescription)) return AssetDescription;
			if (TextUtils.IsSet(Description)) return Description;
			return VisualDescription;
		}

		public string GetObjectType()
		{
			if (TextUtils.IsSet(AssetType)) return AssetType;
			if (TextUtils.IsSet(ObjectType)) return ObjectType;
			if (TextUtils.IsSet(Category)) return Category;
			return "Other";
		}

		public float[] GetOriginalSizeArray()
		{
			// MinimumSize wins over the SizeX/Y/Z fields; those count only when all three are
			// present.
			if (MinimumSize != null) return new[] { MinimumSize.x, MinimumSize.y, MinimumSize.z };
			if (SizeX != null && SizeY != null && SizeZ != null) return new[] { (float)SizeX!, (float)SizeY!, (float)SizeZ! };
			return null;
		}

		public ObjectMounting? GetMounting() =>
			TextUtils.IsSet(Mounting) && Enum.TryParse(Mounting, true, out ObjectMounting value)
				? value
				: null;
	}
}
