using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace AILib.Splats {
	/// <summary>
	/// World Labs API client (API-key header auth, long-running operations):
	///   POST generate -> { operation_id }
	///   GET  operations/{id} -> { done, response | error, metadata }
	/// The WLT-Api-Key is attached as a default request header.
	/// </summary>
	public class SplatClient {

		//How long to keep polling before bailing out. Generation often takes 5-20 minutes;
		//a 45 min cap covers slow jobs.
		private const float PollSeconds = 10f;
		private const int MaxPolls = 270; // 270 * 10s = 45 min

		private readonly HttpClient http;

		public SplatClient() {
			// Requests are capped at 120 s each; this bounds a single call, not the whole
			// generation, which the poll loop bounds.
			http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
			// Default headers go on every request, so the key is read once here; a key set later
			// in SplatApiConfig is not picked up by this instance.
			http.DefaultRequestHeaders.Add("WLT-Api-Key", SplatApiConfig.ApiKey);
			http.DefaultRequestHeaders.Add("Accept", "application/json");
		}

		/// <summary>
		/// Submits generation and polls to completion.
		/// <paramref name="onSubmitted"/> fires as soon as the operation id is known so the caller
		/// can persist it - the server keeps generating even if this process dies, and the id
		/// lets you recover the world later instead of losing a paid-for generation.
		/// </summary>
		public async Task<SplatWorldResult> GenerateAsync(string textPrompt, string displayName, string model = "marble-1.1", Action<float, string> progress = null, Action<string> onSubmitted = null, CancellationToken ct = default) {
			progress?.Invoke(0.05f, "Submitting world generation...");
			var opId = await SubmitGenerationAsync(textPrompt, displayName, model, ct);
			// A missing or empty operation_id means there is nothing to poll or resume, so fail
			// before onSubmitted fires.
			if (string.IsNullOrEmpty(opId)) return SplatWorldResult.Fail("Generate request returned no operation_id.");
			PelnoRo.CoreServices.Logger.Log($"[SplatClient] Generation started. operation_id={opId}");
			// Fires before polling starts, so the id is handed out even if polling later throws or
			// is cancelled.
			onSubmitted?.Invoke(opId);
			return await PollThenFetchAsync(opId, progress, ct);
		}

		/// <summary>Resumes a previously started generation by polling its operation id to completion.</summary>
		public Task<SplatWorldResult> ResumeAsync(string operationId, Action<float, string> progress = null, CancellationToken ct = default)
			=> PollThenFetchAsync(operationId, progress, ct);

		/// <summary>
		/// Progress runs 0.05 submit, 0.1 to 0.85 while polling, then 0.9 parsing; callers see a
		/// monotonic bar.
		/// </summary>
		private async Task<SplatWorldResult> PollThenFetchAsync(string operationId, Action<float, string> progress, CancellationToken ct) {
			progress?.Invoke(0.1f, "Generating world (this can take 5-20 minutes)...");
			var (outcome, op) = await PollOperationAsync(operationId, progress, ct);

			if (outcome == PollOutcome.Failed) {
				// The error may be an object with a message or a bare value, so try the nested
				// message first.
				var err = op?.SelectToken("error.message")?.ToString() ?? op?.SelectToken("error")?.ToString() ?? "unknown error";
				return SplatWorldResult.Fail($"World generation failed: {err}");
			}
			if (outcome == PollOutcome.TimedOut) {
				//Still running on the server - the operation id is the resume handle.
				var worldIdStub = op?.SelectToken("metadata.world_id")?.ToString();
				var stubNote = string.IsNullOrEmpty(worldIdStub) ? "" : $" / world {worldIdStub}";
				// With the default constants this reads "~45 min" (10 * 270 / 60).
				return SplatWorldResult.StillGenerating(
					$"Still generating after ~{PollSeconds * MaxPolls / 60f:0} min. Resume with operation id {operationId}{stubNote}.");
			}

			progress?.Invoke(0.9f, "Parsing world assets...");
			var info = SplatResponseParser.Parse(op);

			// A done operation without a world id in any of the picked locations is treated as a
			// failure, not a partial success.
			if (string.IsNullOrEmpty(info.WorldId)) {
				return SplatWorldResult.Fail($"Operation {operationId} completed but returned no world id.");
			}

			return SplatWorldResult.Ok(info);
		}

		//Returns the richest variant as (wire key, url) with no lib-type dependency, so callers
		//can materialize whatever type their runtime uses.
		public static (string variant, string url) HighestSpzVariant(SplatWorldInfo info) {
			if (info?.SpzUrls == null || info.SpzUrls.Count == 0) return (null, null);

			//Prefer a "full" variant; otherwise the highest leading resolution number.
			var best = info.SpzUrls.OrderByDescending(kv => VariantRank(kv.Key)).First();
			return (best.Key, best.Value);
		}

		private static int VariantRank(string key) {
			// Match is case sensitive and anywhere in the key, so "full_res" ranks above every
			// numeric tier.
			if (key.Contains("full")) return int.MaxValue;
			//key like "500k", "100k" -> leading number is the resolution tier
			var digits = new string(key.TakeWhile(char.IsDigit).ToArray());
			// Keys without a leading number, or with one too large for int, rank 0. Example:
			// "500k" gives 500, "100k" gives 100.
			return int.TryParse(digits, out var n) ? n : 0;
		}

		/// <summary>
		/// Downloads any of the hosted files (spz, collider.glb, pano.png...) through the shared file utility.
		/// </summary>
		public static Task<(bool success, string message)> DownloadAsync(string url, string savePath)
			=> FileUtils.DownloadFileAsync(url, savePath, null);

		private enum PollOutcome { Done, Failed, TimedOut }

		private async Task<string> SubmitGenerationAsync(string textPrompt, string displayName, string model, CancellationToken ct) {
			var body = new JObject {
				["display_name"] = displayName,
				["model"] = model,
				["world_prompt"] = new JObject {
					["type"] = "text",
					["text_prompt"] = textPrompt,
				},
			};

			var root = await PostAsync("https://api.worldlabs.ai/marble/v1/worlds:generate", body.ToString(), ct);
			return root.SelectToken("operation_id")?.ToString();
		}

		private async Task<(PollOutcome outcome, JObject op)> PollOperationAsync(string operationId, Action<float, string> progress, CancellationToken ct) {
			var opUrl = $"https://api.worldlabs.ai/marble/v1/operations/{Uri.EscapeDataString(operationId)}";
			var start = DateTime.UtcNow;
			JObject last = null;

			// At most MaxPolls GET requests; a non-success status throws out of the loop instead
			// of counting as a poll.
			for (var attempt = 0; attempt < MaxPolls; attempt++) {
				last = await GetAsync(opUrl, ct);

				var error = last.SelectToken("error");
				// An explicit JSON null error is ignored so a running operation reporting "error":
				// null keeps polling.
				if (error != null && error.Type != JTokenType.Null) return (PollOutcome.Failed, last);

				var done = last.SelectToken("done");
				// A missing or false done keeps polling; a non-boolean done throws from
				// Value<bool>.
				if (done?.Value<bool>() == true) return (PollOutcome.Done, last);

				var elapsed = (DateTime.UtcNow - start).TotalMinutes;
				// Example: attempt 135 of 270 reports 0.1 + 0.75 * 0.5 = 0.475.
				progress?.Invoke(0.1f + 0.75f * ((float)attempt / MaxPolls), $"Generating world... ({elapsed:0.0} min elapsed)");
				// Cancellation during the delay throws TaskCanceledException rather than returning
				// TimedOut.
				await Task.Delay(TimeSpan.FromSeconds(PollSeconds), ct);
			}

			// last is the final polled record, so a timed-out result can still show metadata such
			// as the world id.
			return (PollOutcome.TimedOut, last);
		}

		private async Task<JObject> PostAsync(string url, string json, CancellationToken ct) {
			using var content = new StringContent(json, Encoding.UTF8, "application/json");
			var response = await http.PostAsync(url, content, ct);
			return await ReadJsonOrThrow(response, "POST", url);
		}

		private async Task<JObject> GetAsync(string url, CancellationToken ct) {
			var response = await http.GetAsync(url, ct);
			return await ReadJsonOrThrow(response, "GET", url);
		}

		private static async Task<JObject> ReadJsonOrThrow(HttpResponseMessage response, string verb, string url) {
			// Body is read before the status check so the server's error text ends up in the
			// exception message.
			var text = await response.Content.ReadAsStringAsync();
			if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"World API {verb} {url} failed ({(int)response.StatusCode}): {text}");
			return JObject.Parse(text);
		}
	}
}
