using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace AILib.Splats {
	/// <summary>
	/// World Labs responses are deeply nested ("response.assets.splats.spz_urls");
	/// every accessor here is null-tolerant because fields are missing depending on
	/// whether the work is still generating or only partially complete.
	/// </summary>
	public static partial class SplatResponseParser {

		//Re-hydrates a saved world record off disk without making any network calls -
		//the offline path for an already-generated world.
		public static SplatWorldInfo ParseSavedFile(string jsonPath) {
			// A missing file returns null, while malformed JSON throws.
			if (!File.Exists(jsonPath)) return null;
			return Parse(JObject.Parse(File.ReadAllText(jsonPath)));
		}

		//Takes the raw operation record ({ done, response | error, metadata }).
		public static SplatWorldInfo Parse(JObject op) {
			// The "as JObject" casts turn a wrong-typed field into null instead of throwing, so
			// the chain stays null-tolerant.
			var response = op["response"] as JObject;
			var assets = response?["assets"] as JObject;
			var splats = assets?["splats"] as JObject;
			var semanticsMeta = splats?["semantics_metadata"] as JObject;

			return new SplatWorldInfo {
				WorldId = Pick(op, "metadata.world_id", "response.world_id", "world_id"),
				DisplayName = response?.Value<string>("display_name"),
				Model = response?.Value<string>("model") ?? op.SelectToken("metadata.public_model_name")?.ToString(),

				Caption = assets?.Value<string>("caption"),
				ThumbnailUrl = assets?.Value<string>("thumbnail_url"),
				PanoUrl = (assets?["imagery"] as JObject)?.Value<string>("pano_url"),
				ColliderMeshUrl = (assets?["mesh"] as JObject)?.Value<string>("collider_mesh_url"),
				MarbleUrl = response?.Value<string>("world_marble_url"),

				CreatedAt = response?.Value<string>("created_at") ?? op.Value<string>("created_at"),
				UpdatedAt = response?.Value<string>("updated_at") ?? op.Value<string>("updated_at"),
				Tags = ToStringList(response?["tags"]),

				//Variants detected dynamically from the response - never a hardcoded set.
				SpzUrls = ToStringMap(splats?["spz_urls"] as JObject),

				//Carried through untouched for whatever eventually consumes it; not interpreted
				//or rescaled here.
				MetricScaleFactor = semanticsMeta?.Value<float?>("metric_scale_factor"),
				GroundPlaneOffset = semanticsMeta?.Value<float?>("ground_plane_offset"),

				Permission = ParsePermission(response?["permission"] as JObject),
				TotalCredits = op.SelectToken("cost.total_credits")?.Value<int?>(),
				CostLineItems = ParseCostLineItems(op.SelectToken("cost.line_items") as JArray),

				RawJson = op.ToString(Newtonsoft.Json.Formatting.Indented),
			};
		}

		//"metadata.world_id" -> first non-null token among several possible locations.
		private static string Pick(JObject root, params string[] paths) {
			foreach (var p in paths) {
				var t = root.SelectToken(p);
				if (t != null && t.Type != JTokenType.Null) return t.ToString();
			}
			return null;
		}

		private static IReadOnlyDictionary<string, string> ToStringMap(JObject obj) {
			if (obj == null) return new Dictionary<string, string>();
			// Duplicate property names cannot occur in a parsed JObject, so ToDictionary does not
			// throw here.
			return obj.Properties().ToDictionary(p => p.Name, p => p.Value?.ToString());
		}

		private static IReadOnlyList<string> ToStringList(JToken token) {
			if (!(token is JArray arr)) return Array.Empty<string>();
			// Null and empty entries are dropped, so the list can be shorter than the JSON array.
			return arr.Select(v => v?.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
		}

		private static SplatWorldPermission ParsePermission(JObject obj) {
			if (obj == null) return null;
			return new SplatWorldPermission {
				Public = obj.Value<bool?>("public") ?? false,
				AllowIdAccess = obj.Value<bool?>("allow_id_access") ?? false,
				AllowedReaders = ToStringList(obj["allowed_readers"]),
				AllowedWriters = ToStringList(obj["allowed_writers"]),
			};
		}

		private static IReadOnlyList<SplatCostLineItem> ParseCostLineItems(JArray arr) {
			if (arr == null) return Array.Empty<SplatCostLineItem>();
			// Non-object entries are skipped; missing names become "" and missing credits 0.
			return arr.OfType<JObject>()
				.Select(o => new SplatCostLineItem(o.Value<string>("name") ?? "", o.Value<int?>("credits") ?? 0))
				.ToArray();
		}
	}
}
