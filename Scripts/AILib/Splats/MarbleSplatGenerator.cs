/*
 * GenerateSplat clears LastPermanentError and then waits on Generate, which submits the request
 * and polls the operation until it reports done or the poll budget runs out. On success it picks a
 * .spz URL, downloads it into a folder named by FolderName, adds the collider when there is one,
 * writes the description as the prompt and registers and uploads the folder. Only the description
 * goes to the generator; keywords are used only for registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using Splats.Internal;
using Utils;

namespace AILib.Splats {
	/// <summary>
	/// Gaussian-splat worlds from a description, through the backend's world-generation proxy
	/// (/api/worldlabs/marble/v1/worlds:generate, then /operations/{id} until done). The world's
	/// .spz, collider and record are saved to a folder under SplatCacheRoot and uploaded with
	/// SplatPersistence.
	/// </summary>
	public class MarbleSplatGenerator : ISplatGenerator, IPermanentErrorReporter {
		private const float PollSeconds = 10f;
		/// <summary>
		/// At most 270 waits of 10 seconds, 2700 seconds in all, before the job is reported as
		/// still generating.
		/// </summary>
		private const int MaxPolls = 270;
		private const string Model = "marble-1.1";

		public string ProviderName;
		public string LastPermanentError { get; private set; }

		private static string Url(string path) => $"{CoreServices.Auth.ApiBaseUrl}/api/worldlabs/marble/v1/{path}";

		public async Task<SplatResult> GenerateSplat(string description, IReadOnlyList<string> keywords = null, string mediaType = null) {
			// Cleared at the start of each call, so it reflects only this request.
			LastPermanentError = null;
			if (string.IsNullOrWhiteSpace(description)) return SplatResult.Fail("No description.");

			var result = await Generate(description);
			if (!result.Success) return SplatResult.Fail(result.ErrorMessage);

			string folder = Path.Combine(PathLocations.SplatCacheRoot, FolderName(result.Info, description));
			Directory.CreateDirectory(folder);
			// Ordering by whether the key is "full_res" puts that entry first; e.g. {"100k": a,
			// "full_res": b} picks b. Without it, the first entry is taken.
			string spzUrl = result.Info.SpzUrls?.OrderByDescending(kv => kv.Key == "full_res").Select(kv => kv.Value).FirstOrDefault();
			if (string.IsNullOrEmpty(spzUrl)) return SplatResult.Fail($"World {result.Info.WorldId} has no .spz file.");

			var spz = await CoreServices.Http.GetBytesAsync(spzUrl);
			if (spz == null || spz.Length == 0) return SplatResult.Fail($"Download of {spzUrl} failed.");
			FileUtils.WriteAllBytesWithDirectory(SplatWorldPaths.Spz(folder), spz);
			// The collider is optional: no URL or an empty download is skipped without failing.
			if (!string.IsNullOrEmpty(result.Info.ColliderMeshUrl)) {
				var collider = await CoreServices.Http.GetBytesAsync(result.Info.ColliderMeshUrl);
				if (collider is { Length: > 0 }) FileUtils.WriteAllBytesWithDirectory(SplatWorldPaths.Collider(folder), collider);
			}
			FileUtils.WriteAllTextWithDirectory(SplatWorldPaths.Prompt(folder), description);

			// An upload failure is only logged; the local folder is still returned as a success.
			try {
				await SplatPersistence.RegisterAndUploadAsync(folder, description, keywords);
			} catch (Exception ex) {
				CoreServices.Logger?.LogWarning($"[Marble] Upload of {folder} failed: {ex.Message}");
			}
			return SplatResult.Ok(folder);
		}

		private async Task<SplatWorldResult> Generate(string description) {
			var request = new JObject {
				["display_name"] = TextUtils.Truncate(description, 60),
				["model"] = Model,
				["world_prompt"] = new JObject { ["type"] = "text", ["text_prompt"] = description },
			};
			string body = AiPayloadBuilder.WithContext(request, FeatureIds.Generation, TaskType.Generate, "Splat world",
				AIGameDefinition.CurrentGameId, null, ProviderName).ToAiJson();
			var submit = await BackendNetworkUtils.HttpPostJsonWithBearer(Url("worlds:generate"), body, 120);
			if (!submit.Success) {
				// Only errors that IsPermanentHttpError classifies as permanent are recorded for
				// LastPermanentError.
				if (LLMException.IsPermanentHttpError(submit.ResponseCode)) LastPermanentError = submit.ErrorMessage;
				return SplatWorldResult.Fail($"Generate request failed: {submit.ErrorMessage}");
			}
			var op = JObject.Parse(submit.Response);
			// The operation id is taken from "operation_id", then "name", then "id".
			string opId = (string)(op["operation_id"] ?? op["name"] ?? op["id"]);
			if (string.IsNullOrEmpty(opId)) return SplatWorldResult.Fail("Generate request returned no operation_id.");

			for (int poll = 0; poll < MaxPolls; poll++) {
				// The first check reads the submit response itself, so an operation that is
				// already done returns without any delay.
				if ((bool?)op["done"] == true) {
					// An "error" field counts only when it has content; a JSON null or an empty
					// object falls through to parsing the world.
					if (op["error"] is JToken err && err.HasValues)
						return SplatWorldResult.Fail($"World generation failed: {err.SelectToken("message") ?? err}");
					var info = SplatResponseParser.Parse(op);
					return string.IsNullOrEmpty(info?.WorldId)
						? SplatWorldResult.Fail($"Operation {opId} completed but returned no world id.")
						: SplatWorldResult.Ok(info);
				}
				await Task.Delay(TimeSpan.FromSeconds(PollSeconds));
				var status = await BackendNetworkUtils.HttpGetWithBearer(Url($"operations/{Uri.EscapeDataString(opId)}"));
				// A failed status request keeps the previous response and still uses up one poll.
				if (status.Success) op = JObject.Parse(status.Response);
			}
			return SplatWorldResult.StillGenerating($"Still generating. Resume with operation id {opId}.");
		}

		/// <summary>"Sunlit Marble Ballroom_1a2b3c": the world's name (or the description's start) and a short id.</summary>
		private static string FolderName(SplatWorldInfo info, string description) {
			string name = string.IsNullOrWhiteSpace(info.DisplayName) ? TextUtils.Truncate(description, 40) : info.DisplayName;
			// Characters other than word characters, whitespace and hyphens are removed, then the
			// name is trimmed; e.g. "Moon: Base!" becomes "Moon Base".
			name = Regex.Replace(name, @"[^\w\s-]", "").Trim();
			string id = info.WorldId ?? "";
			// Ids longer than 6 characters are cut to their first 6; a missing id leaves just the
			// name and a trailing underscore.
			return $"{name}_{(id.Length > 6 ? id.Substring(0, 6) : id)}";
		}
	}
}
