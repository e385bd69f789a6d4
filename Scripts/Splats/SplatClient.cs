/*
 * Drives a remote world-generation HTTP API: it submits a generation request, polls the returned
 * operation until it reports done, reports an error or runs out of polls, and then parses the
 * final operation JSON into a world result. GenerateAsync and ResumeAsync both finish in
 * PollThenFetchAsync, so a caller that kept the operation id from onSubmitted can pick up a
 * timed-out generation later. All requests go through PostAsync or GetAsync, which share one
 * HttpClient carrying the key and Accept headers, and ReadJsonOrThrow turns any non-success status
 * into an exception. Static helpers choose the highest-ranked spz variant of a world and download
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoRo;
using AILib.Splats;
using Splats.Internal;
using Utils;
using UnityEngine;

namespace Splats
{
    // ---------------- client ----------------

    public class SplatClient
    {
        /// <summary>
        /// Created once per client with its default headers, and shared by every request this
        /// instance makes.
        /// </summary>
        readonly HttpClient http;

        const float PollSeconds = 10f;
        /// <summary>
        /// 270 polls at 10 s of delay each is 2700 s, about 45 minutes, not counting request time;
        /// after that the poll reports TimedOut instead of failing.
        /// </summary>
        const int MaxPolls = 270; // ~45 minutes at 10s

        /// <summary>
        /// A property, so the debug flag is read again on every log call and a change takes effect
        /// at once.
        /// </summary>
        static bool Log => GameConfig.Obj.DebugOpts.Splats;

        static void DbgLog(string msg)
        {
            if (Log) Debug.Log($"<color=#ADD8E6>[Splats]</color> {msg}");
        }

        public SplatClient()
        {
            // This 120 s limit applies to each single request; the overall wait for a world is
            // bounded by the poll loop instead.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            http.DefaultRequestHeaders.Add("WLT-Api-Key", SplatApiConfig.ApiKey);
            http.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// Submit generation, wait, fetch the result, and parse it.
        public async UniTask<SplatWorldResult> GenerateAsync(
            SplatGenerationRequest request,
            Action<float, string> progress = null,
            Action<string> onSubmitted = null,
            CancellationToken ct = default
            )
        {
            progress?.Invoke(0.05f, "Submitting world generation...");
            var operationId = await SubmitGenerationAsync(request, ct);
            // Without an operation id there is nothing to poll, so the call fails here rather than
            // polling a bad URL.
            if (string.IsNullOrEmpty(operationId))
                return SplatWorldResult.Fail("Generate request returned no operation_id.");
            Debug.Log($"[SplatClient] Generation started. operation_id={operationId}");
            // Fired before polling starts so the caller can store the id and later pass it to
            // ResumeAsync.
            onSubmitted?.Invoke(operationId);

            return await PollThenFetchAsync(operationId, progress, ct);
        }

        /// Resume waiting on an operation that is still generating.
        public UniTask<SplatWorldResult> ResumeAsync(
            string operationId,
            Action<float, string> progress = null,
            CancellationToken ct = default
            )
        {
            return PollThenFetchAsync(operationId, progress, ct);
        }

        /// List every world on the account whose `status` matches (e.g. "SUCCEEDED"),
        /// following page_token pagination to exhaustion. Returns the raw world objects.
        public async UniTask<List<JObject>> ListWorldsAsync(string status, CancellationToken ct = default)
        {
            var url = "https://api.worldlabs.ai/marble/v1/worlds:list";
            var all = new List<JObject>();
            string pageToken = null;
            do
            {
                var body = new JObject { ["status"] = status, ["page_size"] = 100 };
                if (!string.IsNullOrEmpty(pageToken)) body["page_token"] = pageToken;

                var json = await PostAsync(url, body.ToString(), ct);
                // A missing or non-array "worlds" adds nothing, and any entries that are not JSON
                // objects are skipped.
                all.AddRange(json["worlds"] as JArray is { } arr
                    ? arr.OfType<JObject>()
                    : Enumerable.Empty<JObject>());
                // A missing token gives null, which ends the loop; every page is gathered into one
                // list before returning.
                pageToken = json.Value<string>("next_page_token");
            }
            while (!string.IsNullOrEmpty(pageToken));
            return all;
        }

        /// Fetch a single world's record by id.
        public async UniTask<SplatWorldInfo> GetWorldAsync(string worldId, CancellationToken ct = default)
        {
            // Escaping keeps characters such as '/' or spaces in the id from changing the request
            // path.
            var url = $"https://api.worldlabs.ai/marble/v1/worlds/{Uri.EscapeDataString(worldId)}";
            return SplatResponseParser.ParseWorld(await GetAsync(url, ct), worldId);
        }

        async UniTask<SplatWorldResult> PollThenFetchAsync(
            string operationId,
            Action<float, string> progress,
            CancellationToken ct
            )
        {
            progress?.Invoke(0.1f, "Generating world (this can take 5-20 minutes)...");
            var (outcome, finalJson) = await PollOperationAsync(operationId, progress, ct);

            if (outcome == PollOutcome.Failed)
            {
                // Prefers error.message, falls back to the whole error token as text, then to
                // "unknown error".
                var reason = finalJson?.SelectToken("error.message")?.ToString()
                          ?? finalJson?.SelectToken("error")?.ToString()
                          ?? "unknown error";
                return SplatWorldResult.Fail($"World generation failed: {reason}");
            }
            if (outcome == PollOutcome.TimedOut)
            {
                var id = finalJson?.SelectToken("metadata.world_id")?.ToString();
                var idHint = string.IsNullOrEmpty(id) ? "" : $" / world {id}";
                // With the current constants this reads "Still generating after ~45 min."; a
                // timeout is reported as still generating, not as a failure, so it can be resumed.
                return SplatWorldResult.StillGenerating(
                    $"Still generating after ~{MaxPolls * PollSeconds / 60f:0} min. " +
                    $"Resume with operation id {operationId}{idHint}.");
            }

            progress?.Invoke(0.9f, "Parsing world assets...");
            // Only reached on Done, where the poll loop has always stored a response, so finalJson
            // is set.
            var info = SplatResponseParser.Parse(finalJson!);
            // A finished operation without a world id is still treated as a failure.
            if (string.IsNullOrEmpty(info.WorldId))
                return SplatWorldResult.Fail($"Operation {operationId} completed but returned no world id.");
            return SplatWorldResult.Ok(info);
        }

        async UniTask<string> SubmitGenerationAsync(SplatGenerationRequest request, CancellationToken ct)
        {
            var payload = SplatRequestBuilder.BuildPayload(request);
            var url = "https://api.worldlabs.ai/marble/v1/worlds:generate";
            var json = await PostAsync(url, JsonUtils.SerializeForAI(payload), ct);

            return json.SelectToken("operation_id")?.ToString();
        }

        async UniTask<(PollOutcome outcome, JObject json)> PollOperationAsync(
            string operationId, Action<float, string> progress, CancellationToken ct)
        {
            var url = $"https://api.worldlabs.ai/marble/v1/operations/{Uri.EscapeDataString(operationId)}";
            var start = DateTime.UtcNow;
            JObject last = null;

            for (int attempt = 0; attempt < MaxPolls; attempt++)
            {
                last = await GetAsync(url, ct);

                var error = last.SelectToken("error");
                // Error is checked before done, so a finished operation that carries an error
                // counts as Failed; an explicit JSON null error is ignored.
                if (error != null && error.Type != JTokenType.Null) return (PollOutcome.Failed, last);

                var done = last.SelectToken("done");
                if (done != null && done.Value<bool>()) return (PollOutcome.Done, last);

                var minutes = (DateTime.UtcNow - start).TotalMinutes;
                // Progress runs from 0.1 toward 0.85 with the attempt count; for example attempt
                // 135 of 270 gives 0.1 + 0.75 × 0.5 = 0.475.
                progress?.Invoke(Mathf.Lerp(0.1f, 0.85f, attempt / (float)MaxPolls),
                    $"Generating world... ({minutes:0.0} min elapsed)");
                // Cancelling the token during this delay ends the poll by throwing instead of
                // returning an outcome.
                await UniTask.Delay(TimeSpan.FromSeconds(PollSeconds), cancellationToken: ct);
            }

            // The last response is returned so the caller can pull metadata.world_id into the
            // resume hint.
            return (PollOutcome.TimedOut, last);
        }

        // ---------------- spz variant selection & download ----------------

        public static (string key, string url) HighestSpzVariant(SplatWorldInfo info)
        {
            // Keys containing 'full' sort highest; otherwise the largest leading number wins.
            if (info?.SpzUrls == null || info.SpzUrls.Count == 0) return (null, null);
            // Ranks each key with VariantRank; for keys "full_res", "500k" and "100k" the ranks
            // are int.MaxValue, 500 and 100, so "full_res" is chosen.
            var best = info.SpzUrls.OrderByDescending(kv => VariantRank(kv.Key)).First();
            return (best.Key, best.Value);
        }

        static int VariantRank(string key)
        {
            // Case-sensitive substring test, so "Full" does not match.
            if (key.Contains("full")) return int.MaxValue;
            var digits = new string(key.TakeWhile(char.IsDigit).ToArray());
            // Keys with no leading digits, or digits too large for an int, rank 0.
            return int.TryParse(digits, out var n) ? n : 0;
        }

        public static async UniTask<(bool ok, string error)> DownloadSplatAsync(string spzUrl, string savePath)
        {
            // The download's success flag and error text are passed through unchanged.
            var r = await FileUtils.DownloadFileAsync(spzUrl, savePath);
            return (r.success, r.error);
        }

        // ---------------- http ----------------

        async UniTask<JObject> PostAsync(string url, string json, CancellationToken ct)
        {
            // The content is disposed once the request completes.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await http.PostAsync(url, content, ct);
            return await ReadJsonOrThrow(response, "POST", url);
        }

        async UniTask<JObject> GetAsync(string url, CancellationToken ct)
        {
            var response = await http.GetAsync(url, ct);
            return await ReadJsonOrThrow(response, "GET", url);
        }

        static async UniTask<JObject> ReadJsonOrThrow(HttpResponseMessage response, string verb, string url)
        {
            // The body is read before the status check so the server's error text can be put into
            // the exception.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    $"World API {verb} {url} failed ({(int)response.StatusCode}): {text}");
            // Throws if the body is not a JSON object, for example an empty body.
            return JObject.Parse(text);
        }

        /// <summary>
        /// Done and Failed end the poll early; TimedOut means every allowed poll ran without
        /// either.
        /// </summary>
        enum PollOutcome { Done, Failed, TimedOut }
    }
}
