using Newtonsoft.Json.Linq;

namespace AILib.Splats {
	public static partial class SplatResponseParser {
		/// <summary>
		/// Parses a single world record (the worlds/{id} answer, bare or under "world") by
		/// wrapping it as the response of a finished operation, so RawJson keeps the same shape
		/// ParseSavedFile reads back.
		/// </summary>
		public static SplatWorldInfo ParseWorld(JObject world, string worldId) {
			if (world == null) return null;
			var record = world["world"] as JObject ?? world;
			var op = new JObject {
				["done"] = true,
				["metadata"] = new JObject { ["world_id"] = record.Value<string>("world_id") ?? record.Value<string>("id") ?? worldId },
				["response"] = record.DeepClone(),
			};
			return Parse(op);
		}
	}
}
