/*
 * Runs fal-style queue jobs through a backend proxy: a job is posted to the backend's service and
 * model route, its status URL is polled through the backend fetch route until the body names
 * COMPLETED or FAILED, the output URL is read from the poll body or else from the response URL,
 * and the file is downloaded. Every backend call carries a context payload stamped by
 * AiPayloadBuilder with the task type, label, game id, asset path and provider name given at
 * construction. RunPipeline and RunAudioPipeline chain these steps, stop at the first failed step
 * with a logged warning and a null result, and pass one requestStartTime to every fetch.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using AILib.Internal;
using Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AILib.Internal
{
    /// <summary>
    /// Base class for fal.ai queue-based clients (image, audio, TTS, video).
    /// Centralizes the submit → poll → get-result flow with backend auth.
    /// </summary>
    public abstract class FalQueueClient
    {
        /// <summary>
        /// Read on each access, so changing the GenerationLogs option at runtime affects the next
        /// log line; it gates only the verbose lines, and warnings are logged either way.
        /// </summary>
        protected bool EnableLogging => GameConfig.Obj.DebugOpts.GenerationLogs;

        private readonly string serviceName;
        private readonly string modelPath;
        private readonly TaskType taskType;
        private readonly string taskLabel;
        /// <summary>
        /// Seconds between status polls, also doubled as the wait after a failed poll when retries
        /// are on; the default 3 gives 3s between polls and 6s after an HTTP failure.
        /// </summary>
        private readonly float pollSeconds;
        /// <summary>
        /// Stamped onto every payload and used as the debug-log title in preference to taskLabel;
        /// it is public and writable, so a change after construction applies to later calls.
        /// </summary>
        public string ProviderName;

        protected FalQueueClient(string serviceName, string modelPath, TaskType taskType, string taskLabel, float pollSeconds = 3f, string providerName = null)
        {
            this.serviceName = serviceName;
            this.modelPath = modelPath;
            this.taskType = taskType;
            this.taskLabel = taskLabel;
            this.pollSeconds = pollSeconds;
            this.ProviderName = providerName;
        }

        protected async Task<FalHelpers.FalSubmitResult> SubmitJob(object requestPayload, string assetPath = null)
        {
            // The typed payload is serialized with SerializeForAI and parsed back into a generic
            // object, so WithContext stamps the shape that serializer produces rather than the CLR
            // object itself.
            var stamped = AiPayloadBuilder.WithContext(
                Newtonsoft.Json.JsonConvert.DeserializeObject(JsonUtils.SerializeForAI(requestPayload)),
                FeatureIds.Interactive, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
            string reqBody = AiPayloadBuilder.ToAiJson(stamped);

            // EscapeDataString escapes '/', so a model path such as "flux/dev" reaches the backend
            // route as one segment, "flux%2Fdev".
            string url = $"{Auth.ApiBaseUrl}/api/{serviceName}/{Uri.EscapeDataString(modelPath)}";
            if (EnableLogging) Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [Fal] {taskLabel} submitting to {serviceName}/{modelPath}");
            HttpResult post = await BackendNetworkUtils.HttpPostJsonWithBearer(url, reqBody);

            if (!post.Success)
            {
                Logger.LogWarning($"[Fal] {taskLabel} submit failed ({serviceName}/{modelPath}): {post.ErrorMessage}\nResponse: {post.Response}");
                return FalHelpers.FalSubmitResult.FailureResult(post.ErrorMessage);
            }

            // This typed parse only requires request_id; status_url and response_url are passed on
            // even when empty, unlike SubmitJobDynamic, which requires all three.
            var bodyObj = JsonConvert.DeserializeObject<FalHelpers.FalSubmitResponse>(post.Response);
            if (bodyObj == null || string.IsNullOrEmpty(bodyObj.request_id))
            {
                Logger.LogWarning($"[Fal] {taskLabel} bad submit response ({serviceName}/{modelPath}): {post.Response}");
                return FalHelpers.FalSubmitResult.FailureResult("Bad submit response: " + post.Response);
            }

            return FalHelpers.FalSubmitResult.SuccessResult(bodyObj.request_id, bodyObj.status_url, bodyObj.response_url);
        }

        /// <summary>
        /// Submit with a dynamic JObject payload instead of typed payload class
        /// </summary>
        protected Task<FalHelpers.FalSubmitResult> SubmitJobDynamic(JObject requestPayload, string assetPath = null)
        {
            // A null override makes the other overload fall back to the constructor's modelPath.
            return SubmitJobDynamic(requestPayload, null, assetPath);
        }

        /// <summary>
        /// Submit with a dynamic JObject payload on an optional variant path (e.g. Pro model)
        /// </summary>
        protected async Task<FalHelpers.FalSubmitResult> SubmitJobDynamic(JObject requestPayload, string modelPathOverride, string assetPath)
        {
            string reqBody = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(requestPayload, FeatureIds.Interactive, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName));

            string variantModelPath = modelPathOverride ?? modelPath;
            string url = $"{Auth.ApiBaseUrl}/api/{serviceName}/{Uri.EscapeDataString(variantModelPath)}";
            if (EnableLogging) Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [Fal] {taskLabel} submitting to {serviceName}/{variantModelPath}");
            HttpResult post = await BackendNetworkUtils.HttpPostJsonWithBearer(url, reqBody);

            if (!post.Success)
            {
                Logger.LogWarning($"[Fal] {taskLabel} submit HTTP failed: {post.ErrorMessage}");
                return FalHelpers.FalSubmitResult.FailureResult(post.ErrorMessage);
            }

            // Each field is located on its own by the scope search below, so the id and the URLs
            // may come from different levels of the response.
            string requestId = ParseSubmitRequestId(post.Response);
            string statusUrl = ParseSubmitUrl(post.Response, "status_url");
            string responseUrl = ParseSubmitUrl(post.Response, "response_url");

            // Any one missing field fails the submit, since polling needs the status URL and
            // result fetching needs the response URL.
            if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(statusUrl) || string.IsNullOrEmpty(responseUrl))
            {
                // Only the URL lengths are logged, and the raw body is cut to 400 characters here
                // and to 200 in the returned error.
                Logger.LogWarning($"[Fal] {taskLabel} submit parse failed (request_id={requestId ?? "(null)"} status_url={statusUrl?.Length ?? 0}ch response_url={responseUrl?.Length ?? 0}ch). Raw: {(post.Response == null ? null : TextUtils.Truncate(post.Response, 400))}");
                return FalHelpers.FalSubmitResult.FailureResult("Bad submit response: " + (post.Response == null ? null : TextUtils.Truncate(post.Response, 200)));
            }

            if (EnableLogging)
                Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [Fal] {taskLabel} submit ok request_id={requestId} status_url={statusUrl.Length}ch response_url={responseUrl.Length}ch");

            return FalHelpers.FalSubmitResult.SuccessResult(requestId, statusUrl, responseUrl);
        }

        /// <summary>
        /// Tries "request_id" and then "id" at the top level, then inside a "data" object, then
        /// inside a "result" object, and the first non-empty value wins; for {"data":{"id":"abc"}}
        /// it returns "abc", and malformed JSON yields null through the empty catch.
        /// </summary>
        private static string ParseSubmitRequestId(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var root = JObject.Parse(json);
                // The array holds nulls where "data" or "result" is missing or not an object, and
                // those scopes are skipped.
                foreach (var scope in new[] { root, root["data"] as JObject, root["result"] as JObject })
                {
                    if (scope == null) continue;
                    string id = scope["request_id"]?.ToString() ?? scope["id"]?.ToString();
                    if (!string.IsNullOrEmpty(id)) return id;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same root, data, result search order as the request id, but for one caller-given key
        /// with no fallback name.
        /// </summary>
        private static string ParseSubmitUrl(string json, string key)
        {
            if (string.IsNullOrWhiteSpace(json) || string.IsNullOrEmpty(key)) return null;
            try
            {
                var root = JObject.Parse(json);
                foreach (var scope in new[] { root, root["data"] as JObject, root["result"] as JObject })
                {
                    if (scope == null) continue;
                    string url = scope[key]?.ToString();
                    if (!string.IsNullOrEmpty(url)) return url;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The loop itself has no time limit; it ends only on a COMPLETED or FAILED body, or on an
        /// HTTP failure once the retry budget is spent.
        /// </summary>
        protected async Task<FalHelpers.FalPollResult> PollUntilComplete(string statusUrl, DateTime requestStartTime, string assetPath = null, int maxRetries = 0)
        {
            // Counts consecutive HTTP failures and is reset after any successful poll, so
            // scattered failures never add up.
            int retries = 0;
            while (true)
            {
                // The context is rebuilt on each pass, so the current game id is read again on
                // every poll.
                var pollProps = AiPayloadBuilder.WithContext(new { }, FeatureIds.Interactive, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
                string pollBodyJson = AiPayloadBuilder.ToAiJson(pollProps);

                // The status URL travels as an escaped query parameter to the backend fetch proxy,
                // with the start time in round-trip "O" format.
                string url = $"{Auth.ApiBaseUrl}/api/{serviceName}/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTime:O}";
                HttpResult post = await BackendNetworkUtils.HttpPostJsonWithBearer(url, pollBodyJson);

                if (!post.Success)
                {
                    // With maxRetries 3, failures one and two wait and retry while the third
                    // returns failure, so maxRetries is the number of consecutive failed attempts
                    // allowed; 0 and 1 both fail on the first error.
                    if (maxRetries > 0)
                    {
                        retries++;
                        if (retries < maxRetries)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(pollSeconds * 2));
                            continue;
                        }
                    }
                    return FalHelpers.FalPollResult.FailureResult(post.ErrorMessage);
                }

                retries = 0;
                // A case-insensitive match on the quoted word anywhere in the body; COMPLETED is
                // checked first, so a body holding both words counts as success.
                if (post.Response.Contains("\"COMPLETED\"", StringComparison.OrdinalIgnoreCase))
                {
                    if (EnableLogging) Logger.Log($"<color=#ADD8E6>[GenerationLogs]</color> [Fal] {taskLabel} poll completed ({serviceName}/{modelPath})");
                    // The poll body is returned so the pipeline can look for the output URL in it
                    // before spending a get-result call.
                    return FalHelpers.FalPollResult.SuccessResult(post.Response);
                }

                if (post.Response.Contains("\"FAILED\"", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogWarning($"[Fal] {taskLabel} job failed ({serviceName}/{modelPath})\nResponse: {post.Response}");
                    return FalHelpers.FalPollResult.FailureResult("Job failed.");
                }

                // Any other body is treated as still running and polled again after pollSeconds.
                await Task.Delay(TimeSpan.FromSeconds(pollSeconds));
            }
        }

        protected async Task<FalHelpers.FalUrlResult> GetResultUrl(string responseUrl, DateTime requestStartTime, string jsonPath, string assetPath = null)
        {
            var pollProps = AiPayloadBuilder.WithContext(new { }, FeatureIds.Interactive, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
            string pollBodyJson = AiPayloadBuilder.ToAiJson(pollProps);

            string url = $"{Auth.ApiBaseUrl}/api/{serviceName}/fetch?url={BackendNetworkUtils.Escape(responseUrl)}&requestStartTime={requestStartTime:O}";
            HttpResult post = await BackendNetworkUtils.HttpPostJsonWithBearer(url, pollBodyJson);

            if (!post.Success)
            {
                return FalHelpers.FalUrlResult.FailureResult(post.ErrorMessage);
            }

            // A success body that is not a JSON object makes Parse throw to the caller; a missing
            // path part turns the token null through ?., which gives the missing-URL failure
            // below.
            JToken token = JObject.Parse(post.Response);
            foreach (var part in jsonPath.Split('.'))
                token = token?[part];

            // Unlike NavigatePath, the final token need not be a string, so an object or number at
            // the path is returned as its text.
            string resultUrl = token?.ToString();
            if (string.IsNullOrEmpty(resultUrl))
            {
                return FalHelpers.FalUrlResult.FailureResult("Missing URL at path '" + jsonPath + "': " + post.Response);
            }

            return FalHelpers.FalUrlResult.SuccessResult(resultUrl);
        }

        /// <summary>
        /// Fetches the raw result JSON from the response_url via the backend fetch proxy.
        /// </summary>
        protected Task<(bool success, string responseBody, string error)> GetResultRaw(string responseUrl, DateTime requestStartTime, string assetPath = null)
        {
            // For this model the call fails at once with no network request, and the error tells
            // callers to rely on the poll body.
            if (string.Equals(modelPath, "flux/dev", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult<(bool, string, string)>(
                    (false, null, "flux/dev get-result returns 422 (image_url/image_urls required); use poll body only."));

            return GetResultRawCore(responseUrl, requestStartTime, assetPath);
        }

        private async Task<(bool success, string responseBody, string error)> GetResultRawCore(string responseUrl, DateTime requestStartTime, string assetPath)
        {
            var pollProps = AiPayloadBuilder.WithContext(new { }, FeatureIds.Interactive, taskType, taskLabel, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
            string pollBodyJson = AiPayloadBuilder.ToAiJson(pollProps);

            string url = $"{Auth.ApiBaseUrl}/api/{serviceName}/fetch?url={BackendNetworkUtils.Escape(responseUrl)}&requestStartTime={requestStartTime:O}";
            HttpResult post = await BackendNetworkUtils.HttpPostJsonWithBearer(url, pollBodyJson);
            if (!post.Success)
            {
                return (false, null, post.ErrorMessage);
            }

            // The body is returned as-is; its contents are not checked.
            return (true, post.Response, null);
        }

        protected static async Task<byte[]> DownloadBytes(string url)
        {
            byte[] data = await Http.GetBytesAsync(url);
            // An empty download counts the same as a failed one and yields null.
            if (data == null || data.Length == 0)
            {
                Logger.LogWarning("[Fal] DownloadBytes failed or empty\nURL: " + url);
                return null;
            }

            return data;
        }

        protected static async Task<(AudioData result, byte[] rawBytes)> DownloadAudioData(string url, string audioType, string assetPath)
        {
            byte[] bytes = await DownloadBytes(url);
            if (bytes == null)
            {
                Logger.LogWarning("[Fal] DownloadAudioData: no bytes from " + url);
                return (null, null);
            }

            string path;
            // Without an asset path a new GUID-named file under tts_cache is used, so concurrent
            // calls don't share a file; the .wav name is used whatever audioType is.
            if (string.IsNullOrEmpty(assetPath))
            {
                var fileName = Guid.NewGuid().ToString();
                path = System.IO.Path.Combine("tts_cache", $"fal_tts_{fileName}.wav");
            }
            else
            {
                path = assetPath;
            }
            // If assetPath is rooted, Path.Combine returns it unchanged and the cache root is
            // ignored.
            string cachePath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, path);
            // The bytes are written before decoding, so the file stays on disk even when FromBytes
            // returns null.
            FileUtils.WriteAllBytesWithDirectory(cachePath, bytes);

            var result = AudioData.FromBytes(bytes, audioType, cachePath);
            if (result == null)
                Logger.LogWarning("[Fal] DownloadAudioData: AudioData.FromBytes returned null from " + cachePath);
            // The raw bytes are returned even when decoding failed, so callers still get the data.
            return (result, bytes);
        }

        /// <summary>
        /// Generic submit → poll → get-result → download pipeline.
        /// </summary>
        protected async Task<byte[]> RunPipeline(object requestPayload, string resultJsonPath, string assetPath = null)
        {
            // The stopwatch spans submit through download, and requestStartTime is captured once
            // and sent on every fetch call of this run.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var requestStartTime = DateTime.UtcNow;
            AIDebugLogger.LogRequest(ProviderName ?? taskLabel, JsonUtils.SerializeForAI(requestPayload));
            var submitResult = await SubmitJob(requestPayload, assetPath);
            if (!submitResult.Success)
            {
                Logger.LogWarning("[Fal] " + taskLabel + " pipeline submit failed: " + submitResult.ErrorMessage);
                return null;
            }

            var pollResult = await PollUntilComplete(submitResult.StatusUrl, requestStartTime, assetPath);
            if (!pollResult.Success)
            {
                Logger.LogWarning("[Fal] " + taskLabel + " pipeline poll failed: " + pollResult.ErrorMessage);
                return null;
            }

            // The poll body is tried first; get-result is requested only when no URL was found
            // there.
            string imageUrl = TryParseUrlFromJson(pollResult.ResponseBody, resultJsonPath);
            if (string.IsNullOrEmpty(imageUrl))
            {
                var resultUrlResult = await GetResultUrl(submitResult.ResponseUrl, requestStartTime, resultJsonPath, assetPath);
                if (!resultUrlResult.Success)
                {
                    Logger.LogWarning("[Fal] " + taskLabel + " pipeline get-result failed: " + resultUrlResult.ErrorMessage);
                    return null;
                }
                imageUrl = resultUrlResult.Url;
            }

            byte[] imageBytes = await DownloadBytes(imageUrl);
            stopwatch.Stop();
            // The response is logged only on success; a null download returns null with only
            // DownloadBytes' warning.
            if (imageBytes != null)
                AIDebugLogger.LogResponse(ProviderName ?? taskLabel, $"Generated in {stopwatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)stopwatch.Elapsed.TotalSeconds);
            return imageBytes;
        }

        protected async Task<(AudioData audioData, byte[] audioBytes)> RunAudioPipeline(object requestPayload, string resultJsonPath, string audioType, string assetPath = null, string logLabel = null)
        {
            // logLabel changes only this method's log text; the payload is still stamped with
            // taskLabel.
            var label = logLabel ?? taskLabel;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var requestStartTime = DateTime.UtcNow;
            var logTitle = ProviderName ?? label;

            AIDebugLogger.LogRequest(logTitle, JsonUtils.SerializeForAI(requestPayload));
            var submitResult = await SubmitJob(requestPayload, assetPath);
            if (!submitResult.Success)
            {
                Logger.LogWarning("[Fal] " + label + " audio pipeline submit failed: " + submitResult.ErrorMessage);
                return (null, null);
            }

            var pollResult = await PollUntilComplete(submitResult.StatusUrl, requestStartTime, assetPath);
            if (!pollResult.Success)
            {
                Logger.LogWarning("[Fal] " + label + " audio pipeline poll failed: " + pollResult.ErrorMessage);
                return (null, null);
            }

            string audioUrl = TryParseUrlFromJson(pollResult.ResponseBody, resultJsonPath);
            if (string.IsNullOrEmpty(audioUrl))
            {
                if (EnableLogging) Logger.Log("<color=#ADD8E6>[GenerationLogs]</color> [Fal] " + label + ": poll body didn't contain URL at '" + resultJsonPath + "', trying get-result. Poll body: " + (pollResult.ResponseBody == null ? null : TextUtils.Truncate(pollResult.ResponseBody, 300)));
                var resultUrlResult = await GetResultUrl(submitResult.ResponseUrl, requestStartTime, resultJsonPath, assetPath);
                if (!resultUrlResult.Success)
                {
                    Logger.LogWarning("[Fal] " + label + " audio pipeline get-result failed: " + resultUrlResult.ErrorMessage);
                    return (null, null);
                }
                audioUrl = resultUrlResult.Url;
            }

            var (audioData, rawBytes) = await DownloadAudioData(audioUrl, audioType, assetPath);
            stopwatch.Stop();
            if (audioData != null)
                AIDebugLogger.LogResponse(logTitle, $"Generated in {stopwatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)stopwatch.Elapsed.TotalSeconds);
            else
                Logger.LogWarning("[Fal] " + label + " audio pipeline: download/clip creation failed from " + audioUrl);
            return (audioData, rawBytes);
        }

        /// <summary>
        /// Searches the root and then a "response" object, trying the given path and then its
        /// alternates in each scope; for "audio_url.url" and {"response":{"audio":{"url":"x"}}} the
        /// root fails on all three paths, then the response scope yields "x" through "audio.url".
        /// </summary>
        private static string TryParseUrlFromJson(string json, string jsonPath)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(jsonPath))
                return null;
            try
            {
                var root = JObject.Parse(json);
                foreach (var scope in new[] { root, root["response"] as JObject })
                {
                    if (scope == null) continue;
                    string result = NavigatePath(scope, jsonPath);
                    if (!string.IsNullOrEmpty(result)) return result;
                    foreach (var alt in GetAlternatePaths(jsonPath))
                    {
                        result = NavigatePath(scope, alt);
                        if (!string.IsNullOrEmpty(result)) return result;
                    }
                }
            }
            catch { }
            return null;
        }

        private static string NavigatePath(JToken token, string path)
        {
            foreach (var part in path.Split('.'))
                token = token?[part];
            // Only string leaves count, so an object or number at the path gives null and the
            // search moves on.
            return token?.Type == JTokenType.String ? token.ToString() : null;
        }

        /// <summary>
        /// Maps between the "audio_file.", "audio." and "audio_url." prefixes so one result path
        /// matches the field names different models use; any other path has no alternates.
        /// </summary>
        private static string[] GetAlternatePaths(string path)
        {
            if (path.StartsWith("audio_file."))
                return new[] { path.Replace("audio_file.", "audio.") };
            if (path.StartsWith("audio."))
                return new[] { path.Replace("audio.", "audio_file.") };
            if (path.StartsWith("audio_url."))
                return new[] { path.Replace("audio_url.", "audio."), path.Replace("audio_url.", "audio_file.") };
            return Array.Empty<string>();
        }
    }
}
