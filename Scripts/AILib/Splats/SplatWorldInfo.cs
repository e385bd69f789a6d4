using System.Collections.Generic;

namespace AILib.Splats {
	/// <summary>
	/// Parsed world record (from the raw record of a completed operation). Field names follow
	/// the response schema (assets.splats.spz_urls, assets.imagery.pano_url, ...) so unknown
	/// fields can be added later without touching callers.
	/// </summary>
	public class SplatWorldInfo {
		public string WorldId;
		public string DisplayName;
		public string Model;

		//Asset URLs
		public string Caption;
		public string ThumbnailUrl;
		public string PanoUrl;
		public string ColliderMeshUrl;
		public string MarbleUrl;

		public string CreatedAt;
		public string UpdatedAt;
		public IReadOnlyList<string> Tags;

		//Variant key -> .spz URL, e.g. { "full_res", "500k", "100k" } depending on the model
		public IReadOnlyDictionary<string, string> SpzUrls;

		//Either or both may be null
		public float? MetricScaleFactor;
		public float? GroundPlaneOffset;

		public SplatWorldPermission Permission;
		public int? TotalCredits;
		public IReadOnlyList<SplatCostLineItem> CostLineItems;

		public string RawJson;
	}

	public class SplatWorldPermission {
		public bool Public;
		public bool AllowIdAccess;
		public IReadOnlyList<string> AllowedReaders;
		public IReadOnlyList<string> AllowedWriters;
	}

	/// <summary>
	/// Immutable value type; default(SplatCostLineItem) has a null Name, unlike parsed items, which
	/// use "".
	/// </summary>
	public readonly struct SplatCostLineItem {
		public readonly string Name;
		public readonly int Credits;

		public SplatCostLineItem(string name, int credits) {
			Name = name;
			Credits = credits;
		}
	}
}
