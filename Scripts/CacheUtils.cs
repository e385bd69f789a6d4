using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Path = System.IO.Path;
using AILib;

public static class CacheUtils
{
	public static readonly string CACHE_ROOT = PathLocations.MeshCacheRoot;

	/// <summary>
	/// Loads a mesh from the local cache using a text-based dropdown selection.
	/// </summary>
	/// <param name="name">Mesh name to search for in cache.</param>
	/// <param name="character">If true, only loads from Character subdirectory.</param>
	/// <returns>The loaded mesh object, or null if cancelled.</returns>
	public static async Task<object?> SelectMesh(string name, bool character)
	{
		var availableMeshes = GetAvailableMeshes();

		if (character)
		{
			// Character mode keeps only the "Character" category; otherwise every other category
			// is kept.
			availableMeshes = availableMeshes.Where(mesh => mesh.Category == "Character").ToList();
		}
		else
		{
			availableMeshes = availableMeshes.Where(mesh => mesh.Category != "Character").ToList();
		}

		if (availableMeshes.Count == 0)
		{
			CoreServices.Logger!.LogWarning("No cached meshes available for selection");
			return null;
		}

		var displayOptions = availableMeshes.Select(mesh => $"{mesh.Category}/{mesh.Name}").ToList();
		// Returns -1 when no name matches, ignoring case, and the dropdown receives that index as
		// given.
		var bestMatchIndex = SelectBestOptionFromAvailable(name, availableMeshes);
		// The random pick is used only when auto-approve is on and a UI exists; without a UI it is
		// always used.
		var selectedDisplay = RandomUtils.Random(displayOptions);

		if (CoreServices.UI != null)
		{
			if (!GameConfig.Obj.AutoApprove || selectedDisplay == null)
				selectedDisplay = await CoreServices.UI.SelectFromDropdownAsync(
					$"Select a cached mesh to use for '{name}':",
					"Mesh Selection",
					displayOptions,
					null,
					bestMatchIndex);
		}

		if (selectedDisplay == null) return null;

		// The index lookup works because display strings are unique by category and file name.
		var selectedIndex = displayOptions.IndexOf(selectedDisplay);
		if (selectedIndex >= 0 && selectedIndex < availableMeshes.Count)
		{
			var selectedMesh = availableMeshes[selectedIndex];
			// Looks up the mesh with the same category and name as the one chosen.
			var exactMatch = availableMeshes.FirstOrDefault(x => x.Category == selectedMesh.Category && x.Name == selectedMesh.Name);
			var relativePath = character
				? MeshCacheManager.MakeBaseMeshPath(selectedMesh.Category, selectedMesh.Name)
				: MeshCacheManager.MakeObjectPath(selectedMesh.Category, selectedMesh.Name);
			return await CoreServices.MeshLoader!.LoadAsync(exactMatch.Category, exactMatch.Name, "", relativePath, character);
		}

		return null;
	}

	private static int SelectBestOptionFromAvailable(string desiredName, List<MeshInfo> availableMeshes)
	{
		if (availableMeshes.Count == 0) return 0;

		var exactMatch = availableMeshes.FirstOrDefault(m => m.Name.ToLower() == desiredName.ToLower());

		// An exact match, ignoring case, gives its index.
		return availableMeshes.IndexOf(exactMatch);
	}
	/// <summary>
	/// Structure to hold mesh information for dropdown selection.
	/// </summary>
	private struct MeshInfo
	{
		public string Category;
		public string Name;
		public string FilePath;
	}

	/// <summary>
	/// Gets all available cached meshes with their category and name information.
	/// </summary>
	/// <returns>List of MeshInfo structs containing cached mesh details.</returns>
	private static List<MeshInfo> GetAvailableMeshes()
	{
		var availableMeshes = new List<MeshInfo>();
		// A missing cache root gives an empty list. A scan error keeps the entries found before
		// it.
		if (!Directory.Exists(CACHE_ROOT))
		{
			return availableMeshes;
		}

		try
		{
			var subdirectories = Directory.GetDirectories(CACHE_ROOT);

			foreach (var subdirectory in subdirectories)
			{
				var category = Path.GetFileName(subdirectory);
				// Only top-level .glb files in each category folder are listed; subfolders are not
				// searched.
				var files = Directory.GetFiles(subdirectory, "*.glb");

				foreach (var filePath in files)
				{
					var fileName = Path.GetFileNameWithoutExtension(filePath);
					availableMeshes.Add(new MeshInfo
					{
						Category = category,
						Name = fileName,
						FilePath = filePath
					});
				}
			}
		}
		catch (Exception ex)
		{
			CoreServices.Logger!.LogError($"Error scanning cached meshes: {ex.Message}");
		}

		// Sorted by category, then name, so the dropdown order is stable.
		return availableMeshes.OrderBy(m => m.Category).ThenBy(m => m.Name).ToList();
	}
}
