using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Splats.Internal;
using File = System.IO.File;

namespace AILib.Splats {
	/// <summary>
	/// Persistence for generated worlds. A splat world is a multi-file bundle, so the file
	/// record points at the .spz hero asset and the siblings (collider/info) are uploaded
	/// under the same folder.
	/// </summary>
	public static class SplatPersistence {

		//Returns the folder ref the world was uploaded under. The hero asset + siblings are
		//put under the same folder ref so a world is always fetched as a unit.
		public static async Task<string> RegisterAndUploadAsync(string localFolder, string description, IReadOnlyList<string> keywords) {
			// localFolder must sit under GenerationCacheRoot; otherwise the relative path contains
			// ".." segments.
			var folderRef = ToRelative(localFolder);                  //generation-relative blob folder ref
			var name = Path.GetFileName(localFolder);
			var baseFile = folderRef + "/" + name + ".spz";           //the render asset the folder is selected by

			// Throws if the hero .spz is missing; only the siblings are optional.
			var bytes = File.ReadAllBytes(SplatWorldPaths.Spz(localFolder));
			var metadata = AssetMetadataBuilder.BuildBase(baseFile, name, "Splats", MediaCategory.Splats, null, description, description, keywords == null ? null : new List<string>(keywords), null);
			metadata.generationIsValidated = true;

			// The hero asset is saved before the siblings, so a sibling upload failure leaves the
			// .spz record in place.
			await Backend.DreamFile.SaveAsync(bytes, metadata);

			//Siblings ride along under the same folder ref so the whole bundle travels with the world.
			await UploadSiblingIfPresent(localFolder, SplatWorldPaths.Collider(localFolder), folderRef);
			await UploadSiblingIfPresent(localFolder, SplatWorldPaths.Info(localFolder), folderRef);

			return folderRef;
		}

		//Cache-first resolution for a world's files as a unit: make sure the whole bundle is
		//local, then hand back the folder.
		public static async Task<string> EnsureWorldCachedAsync(string folderRef) {
			// TrimEnd lets a ref with a trailing slash still resolve the folder name for the hero
			// file.
			var name = Path.GetFileName(folderRef.TrimEnd('/'));
			await Backend.DreamFile.EnsureCached(folderRef + "/" + name + ".spz");
			await Backend.DreamFile.EnsureCached(folderRef + "/collider.glb");
			await Backend.DreamFile.EnsureCached(folderRef + "/world.json");
			// The returned path is built from the ref, not from what EnsureCached reports.
			return Path.Combine(PathLocations.GenerationCacheRoot, folderRef);
		}

		private static async Task UploadSiblingIfPresent(string localFolder, string localFile, string folderRef) {
			if (!File.Exists(localFile)) return;
			// The sibling keeps its local file name, matching the names EnsureWorldCachedAsync
			// requests.
			await Backend.DreamFile.SaveDirectlyToBlob(File.ReadAllBytes(localFile), folderRef + "/" + Path.GetFileName(localFile));
		}

		private static string ToRelative(string localPath)
			=> Path.GetRelativePath(PathLocations.GenerationCacheRoot, localPath).Replace('\\', '/');
	}
}
