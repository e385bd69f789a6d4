/*
 * Submits one generation task to Runware through the backend proxy and returns the first result
 * entry together with its cost. RunTask stamps the task and submits it up to three times. It
 * returns inline results at once and hands queued or processing tasks to PollUntilDone, which runs
 * through AbandonedTaskDrain.Guard. PollUntilDone repeats getResponse requests at the pollSeconds
 * interval until a result payload, a failure status or the attempt limit. Errors classed permanent
 * stop both loops at once. LastError and LastPermanentError belong to the instance and are cleared
 * at the start of each RunTask, so they describe only the most recent call.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;
using PelnoRo;
using PelnoRo.Models;
using AILib.Internal;

namespace AILib.Internal
{
    using Utils = global::Utils;
    /// <summary>
    /// Abstract base class: subclasses fix the task type and label through the constructor, then
    /// call RunTask and the protected download helpers.
    /// </summary>
    public abstract class RunwareClient : IPermanentErrorReporter
    {
        private const string ServiceName = "runware";
        private const string EndpointPath = "v1";
        private const float DefaultPollSeconds = 3f;
        /// <summary>
        /// With the default 3-second interval, 120 polls give a waiting budget of about 360
        /// seconds, plus the time each HTTP call takes.
        /// </summary>
        private const int MaxPollAttempts = 120;

        private readonly TaskType taskType;
        private readonly string taskLabel;
        private readonly float pollSeconds;

        public string ProviderName;

        protected RunwareClient(TaskType taskType, string taskLabel, float pollSeconds = DefaultPollSeconds, string providerName = null)
        {
            this.taskType = taskType;
            this.taskLabel = taskLabel;
            // A zero or negative interval falls back to the default, so 0 becomes 3 seconds; the
            // same interval spaces both polls and resubmits.
            this.pollSeconds = pollSeconds <= 0f ? DefaultPollSeconds : pollSeconds;
            this.ProviderName = providerName;
        }

        /// <summary>
        /// Set only when a submit error is classed permanent.
        /// </summary>
        public string LastPermanentError { get; private set; }
        /// <summary>
        /// Holds the most recent failure reason and is overwritten by each later failure; a poll
        /// timeout appends the previous value to its own message.
        /// </summary>
        protected string LastError { get; private set; }

        protected async Task<(JObject entry, float? generationCost)> RunTask(
            JObject task,
            bool requiresAsync,
            string assetPath = null,
            CancellationToken ct = default,
            Action<float, string> onProgress = null)
        {
            // These keys are written into the caller's JObject, so the caller's task object keeps
            // includeCost, deliveryMethod and the last taskUUID after the call.
            task["includeCost"] = true;
            if (requiresAsync)
                task["deliveryMethod"] = "async";

            LastPermanentError = null;
            LastError = null;

            DateTime requestStartTime = DateTime.UtcNow;

            string displayName = ProviderName ?? ("Runware " + taskLabel);
            // Same address that PollUntilDone builds from ServiceName and EndpointPath.
            string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/runware/v1";

            const int maxAttempts = 3;
            // Transport failures, empty responses and dropped tasks are resubmitted; permanent
            // rejections, failed task statuses and poll timeouts return (null, null) at once.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Fresh taskUUID per submit. The failed attempt's UUID is burnt.
                task["taskUUID"] = Guid.NewGuid().ToString();
                var apiTasks = new JArray { task };
                string payload = Utils.AiPayloadBuilder.ToAiJson(Utils.AiPayloadBuilder.WithContext(apiTasks, FeatureIds.Generation, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName));

                string attemptSuffix = attempt > 1 ? $" (resubmit {attempt - 1}/{maxAttempts - 1})" : "";
                AIDebugLogger.LogRequest($"{displayName}{attemptSuffix}", task.ToString(), AILogType.General, null);

                HttpResult result = await BackendNetworkUtils.HttpPostJsonWithBearer(url, payload, 60, ct);
                // Submit cost is kept as the fallback when the completed poll response carries no
                // cost header.
                float? submitCost = BackendNetworkUtils.CostFromHeaders(result.ResponseHeaders);

                if (!result.Success)
                {
                    if (IsPermanentRunwareError(result.ErrorMessage))
                    {
                        PelnoRo.CoreServices.Logger.LogWarning(
                            $"[Runware] {taskLabel} submit permanently rejected: {result.ErrorMessage}\n" +
                            $"  Sent settings: {task["settings"]?.ToString(Newtonsoft.Json.Formatting.None)}\n" +
                            $"  Full response: {result.Response}");
                        LastPermanentError = result.ErrorMessage;
                        LastError = $"submit rejected: {result.ErrorMessage}";
                        return (null, null);
                    }
                    PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} submit failed (attempt {attempt}/{maxAttempts}): {result.ErrorMessage}\n  Full response: {result.Response}");
                    LastError = $"submit failed: {result.ErrorMessage}";
                    // ShouldResubmit waits one interval before the next attempt; after the third
                    // attempt it returns false and the call gives up.
                    if (!await ShouldResubmit(attempt, maxAttempts, ct)) return (null, null);
                    continue;
                }

                JObject entry = ParseFirstData(result.Response);
                if (entry == null)
                {
                    PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} submit returned no data entry. Raw: {result.Response?.Truncate(500)}");
                    LastError = "submit returned no data entry";
                    if (!await ShouldResubmit(attempt, maxAttempts, ct)) return (null, null);
                    continue;
                }

                // Example: with requiresAsync set and an entry holding imageURL, the entry returns
                // immediately; a "queued" status forces polling even for a synchronous request.
                string submitStatus = entry["status"]?.ToString();
                // HasResultPayload handles providers that answer inline even
                // though async delivery was requested.
                bool needsPolling = submitStatus == "processing" || submitStatus == "queued" ||
                                    (requiresAsync && !HasResultPayload(entry));
                if (!needsPolling)
                    return (entry, submitCost);

                string taskUuid = task["taskUUID"].ToString();
                // The poll uses the UUID of this attempt, so a resubmit polls the new UUID rather
                // than the abandoned one.
                var (pollEntry, wasDropped, pollCost) = await AbandonedTaskDrain.Guard(
                    taskLabel, taskUuid, ct, (c) => PollUntilDone(taskUuid, requestStartTime, assetPath, c, onProgress));
                // A missing poll cost falls back to the submit cost; if both are missing the cost
                // is null.
                if (pollEntry != null)
                    return (pollEntry, pollCost ?? submitCost);

                // Only a task dropped by the service is resubmitted.
                if (!wasDropped || !await ShouldResubmit(attempt, maxAttempts, ct))
                    return (null, null);
                // The loop then continues and stamps a new taskUUID on the same task object.
                PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} resubmitting dropped task ({attempt}/{maxAttempts - 1})…");
            }

            return (null, null);
        }

        private async Task<bool> ShouldResubmit(int attempt, int maxAttempts, CancellationToken ct)
        {
            // On the last attempt it returns false without waiting; the delay throws if the token
            // is cancelled.
            if (attempt >= maxAttempts) return false;
            await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct);
            return true;
        }

        private async Task<(JObject entry, bool wasDropped, float? cost)> PollUntilDone(string taskUuid, DateTime requestStartTime, string assetPath, CancellationToken ct = default, Action<float, string> onProgress = null)
        {
            // Counts unsupportedTask failures since the last successful poll; other non-permanent
            // errors neither add to it nor reset it.
            int consecutiveUnsupported = 0;
            for (int attempt = 0; attempt < MaxPollAttempts; attempt++)
            {
                // The delay comes before the first poll too, so a result can arrive no sooner than
                // one interval after submit.
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct);

                var request = new JObject
                {
                    ["taskType"] = "getResponse",
                    ["taskUUID"] = taskUuid,
                };

                var apiTasksPoll = new JArray { request };
                string pollPayload = Utils.AiPayloadBuilder.ToAiJson(Utils.AiPayloadBuilder.WithContext(apiTasksPoll, FeatureIds.Generation, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName));
                HttpResult result = await BackendNetworkUtils.HttpPostJsonWithBearer(
                    $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/{ServiceName}/{EndpointPath}",
                    pollPayload, 60, ct);

                if (!result.Success)
                {
                    // `unsupportedTask` = job not yet queryable server-side. Give
                    // it breathing room before declaring the task dropped.
                    if (IsPermanentRunwareError(result.ErrorMessage))
                    {
                        PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} poll #{attempt} permanently rejected — aborting: {result.ErrorMessage}\n  Full response: {result.Response}");
                        LastError = $"task rejected: {result.ErrorMessage}";
                        return (null, false, null);
                    }
                    // The increment runs only for unsupportedTask messages, and the fifth such
                    // failure ends polling as a dropped task, which RunTask may resubmit.
                    if (result.ErrorMessage?.Contains("unsupportedTask") == true &&
                        ++consecutiveUnsupported >= 5)
                    {
                        PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} task never became queryable ({consecutiveUnsupported} consecutive unsupportedTask polls) — dropped by Runware.");
                        LastError = "task dropped by Runware (never queued)";
                        return (null, true, null);
                    }
                    PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} poll #{attempt} failed: {result.ErrorMessage}\n  Full response: {result.Response}");
                    LastError = $"poll failed: {result.ErrorMessage}";
                    continue;
                }
                // Any successful response resets the counter, even one that has no data.
                consecutiveUnsupported = 0;

                JObject entry = ParseFirstData(result.Response);
                if (entry == null)
                {
                    // Logs only every fourth empty poll: attempts 0, 4 and 8 print poll #1, #5 and
                    // #9.
                    if (attempt % 4 == 0) PelnoRo.CoreServices.Logger.Log($"[Runware] {taskLabel} poll #{attempt + 1} — no data yet, still waiting…");
                    continue;
                }

                string status = entry["status"]?.ToString();
                // A failed status is final and is not reported as dropped, so RunTask does not
                // resubmit it.
                if (status == "error" || status == "failed")
                {
                    PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} poll reported failure: {result.Response?.Truncate(500)}");
                    LastError = $"task failed: {result.Response?.Truncate(300)}";
                    return (null, false, null);
                }

                if (status == "processing" || status == "queued")
                {
                    // Asymptotic climb toward 75% — Runware gives no
                    // pct, so approach-based readout avoids sitting
                    // frozen while the generation runs.
                    float displayed = 0.75f * (1f - (float)Math.Exp(-0.15 * (attempt + 1)));
                    onProgress?.Invoke(displayed, $"Generating 3D model ({taskLabel})…");
                    if (attempt % 4 == 0) PelnoRo.CoreServices.Logger.Log($"[Runware] {taskLabel} poll #{attempt + 1} — status={status}, still waiting…");
                    continue;
                }

                // Result keys vary by task type (imageURL/videoURL/audioURL/
                // modelURL/text/outputs:{...}) — check any non-null rather
                // than one hard-coded key.
                if (!HasResultPayload(entry))
                {
                    if (attempt % 4 == 0) PelnoRo.CoreServices.Logger.Log($"[Runware] {taskLabel} poll #{attempt + 1} — entry present but no result URL. Keys: {string.Join(", ", entry.Properties().Select(p => p.Name))}");
                    continue;
                }

                // When the poll response carries no cost, the caller falls
                // back to the submit response's cost.
                float? pollCost = BackendNetworkUtils.CostFromHeaders(result.ResponseHeaders);
                PelnoRo.CoreServices.Logger.Log($"[Runware] {taskLabel} poll completed on attempt {attempt + 1} ({(DateTime.UtcNow - requestStartTime).TotalSeconds:F1}s total)");
                return (entry, false, pollCost);
            }

            PelnoRo.CoreServices.Logger.LogWarning($"[Runware] {taskLabel} poll timed out after {MaxPollAttempts} attempts");
            // With the default interval this reads "poll timed out after 120 attempts (~360s)",
            // followed by the last poll error if there was one.
            LastError = $"poll timed out after {MaxPollAttempts} attempts (~{MaxPollAttempts * pollSeconds:F0}s)" + (LastError != null ? $"; last: {LastError}" : "");
            return (null, false, null);
        }

        /// <summary>
        /// Permanent errors abort submit/poll instead of retrying.
        /// `inferenceError` (generic upstream wrapper) and `unsupportedTask`
        /// (task not yet queryable) are never permanent.
        /// </summary>
        private static bool IsPermanentRunwareError(string errorMessage)
        {
            // Null or empty messages are not permanent, so those failures are retried.
            if (string.IsNullOrEmpty(errorMessage)) return false;

            // These exclusions must run first: "unsupportedTask" contains "unsupported", which the
            // broader check below would otherwise class permanent.
            if (errorMessage.Contains("inferenceError")) return false;
            if (errorMessage.Contains("unsupportedTask")) return false;

            // Matching is case-sensitive substring search on the whole message, so any message
            // containing "400 (Bad Request)" counts as permanent.
            return errorMessage.Contains("invalidProviderContent") ||
                   errorMessage.Contains("content moderation") ||
                   IsSafetyRejection(errorMessage) ||
                   errorMessage.Contains("unsupported") ||
                   errorMessage.Contains("400 (Bad Request)");
        }

        /// <summary>
        /// Provider-side content-safety rejection. Re-running the same
        /// payload is as doomed as a 400; the fix is a different prompt,
        /// not a different provider.
        /// </summary>
        private static bool IsSafetyRejection(string errorMessage) =>
            errorMessage.Contains("safety system") ||
            errorMessage.Contains("content policy") ||
            errorMessage.Contains("content_policy") ||
            errorMessage.Contains("moderation_blocked") ||
            errorMessage.Contains("flagged");

        /// <summary>
        /// Runware responses land as `{"data": [entry, ...]}`. Returns
        /// data[0] as a JObject if present.
        /// </summary>
        private static JObject ParseFirstData(string json)
        {
            // Parse errors are swallowed and give null, so malformed JSON is treated like a
            // missing entry: resubmitted after a submit, waited on during polling.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var root = JObject.Parse(json);
                var data = root["data"] as JArray;
                // A first element that is not an object also gives null.
                return data != null && data.Count > 0 ? data[0] as JObject : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Any one of these keys is enough; "outputs" counts only when it is an object with at
        /// least one value.
        /// </summary>
        private static bool HasResultPayload(JObject entry)
        {
            return entry["imageURL"] != null ||
                   entry["videoURL"] != null ||
                   entry["audioURL"] != null ||
                   entry["modelURL"] != null ||
                   entry["text"] != null ||
                   entry["message"] != null ||
                   entry["imageBase64Data"] != null ||
                   entry["audioBase64Data"] != null ||
                   (entry["outputs"] is JObject outs && outs.HasValues);
        }

        protected static async Task<byte[]> DownloadBytes(string url)
        {
            // No cancellation token is passed, so the download cannot be cancelled from here.
            byte[] bytes = await PelnoRo.CoreServices.Http.GetBytesAsync(url, default(CancellationToken));
            // A null result and a zero-length array are both reported as failure and return null.
            if (bytes == null || bytes.Length == 0)
            {
                PelnoRo.CoreServices.Logger.LogWarning($"[Runware] DownloadBytes failed or empty\nURL: {url}");
                return null;
            }
            return bytes;
        }

        /// <summary>
        /// Download audio bytes and wrap them into <see cref="AudioData"/>,
        /// returning both the (possibly null) data and the raw bytes for
        /// the success log.
        /// </summary>
        protected static async Task<(AudioData data, byte[] bytes)> DownloadAudioData(string url, string audioFormat, string assetPath)
        {
            byte[] bytes = await DownloadBytes(url);
            if (bytes == null)
            {
                PelnoRo.CoreServices.Logger.LogWarning($"[Runware] DownloadAudioData: no bytes from {url}");
                return (null, null);
            }

            // Without assetPath the file gets a random name under audio_cache with a .wav
            // extension, whatever audioFormat is. Path.Combine returns an absolute assetPath
            // unchanged and ignores the cache root.
            string cachePath = string.IsNullOrEmpty(assetPath)
                ? Path.Combine("audio_cache", $"runware_{Guid.NewGuid()}.wav")
                : assetPath;
            string fullPath = Path.Combine(PathLocations.GenerationCacheRoot, cachePath);
            // The file is written before decoding, so it stays on disk even when FromBytes returns
            // null.
            FileUtils.WriteAllBytesWithDirectory(fullPath, bytes);

            AudioData audioData = AudioData.FromBytes(bytes, audioFormat, fullPath);
            if (audioData == null)
            {
                PelnoRo.CoreServices.Logger.LogWarning($"[Runware] DownloadAudioData: AudioData.FromBytes returned null from {fullPath}");
            }
            // The raw bytes come back even when audioData is null, so callers must check the data
            // field separately.
            return (audioData, bytes);
        }
    }

    /// <summary>
    /// Plain serializable container whose field names match the JSON keys it maps, including the
    /// snake_case status_url.
    /// </summary>
    [Serializable]
    class RunPodResponse
    {
        public string jobID;
        public string status;
        public string status_url;
    }
}
