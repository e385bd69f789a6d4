/*
 * Runs image-to-3D generation through a backend proxy in four ordered steps. First it submits a
 * PNG and the generation settings as a multipart form. Then it polls the status endpoint with the
 * returned subscription key until every job is finished. Next it asks the download endpoint for
 * the file list of the task uuid and picks a mesh file. Finally it downloads that file into the
 * generation cache and hands it to the shared mesh loader. The submit step always uses the default
 * config built in the constructor. ProviderName and the asset name and path go into the AI context
 * that is attached to every backend request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using File = System.IO.File;
using Utils;

namespace AILib.Internal
{
    /// <summary>
    /// Json.NET fills this from the submit reply. Only a non-empty uuid counts as a valid reply,
    /// and that check comes before the error check, so a reply with an error but no uuid is
    /// reported as a bad response.
    /// </summary>
    [Serializable]
    internal class RodinSubmitResponse
    {
        public string error;
        public string message;
        public string uuid;
        public RodinJobsInfo jobs;
    }

    /// <summary>
    /// The subscription_key read from here is the value that PollUntilAllJobsDone sends to the
    /// status endpoint.
    /// </summary>
    [Serializable]
    internal class RodinJobsInfo
    {
        public string[] uuids;
        public string subscription_key;
    }

    /// <summary>
    /// Each element of jobs is counted on every poll. A missing or empty array makes the poll loop
    /// wait and ask again.
    /// </summary>
    [Serializable]
    internal class RodinStatusResponse
    {
        public string error;
        public RodinJobStatus[] jobs;
    }

    /// <summary>
    /// The status text is lower-cased before it is compared, so "Done", "done" and "DONE" all count
    /// as finished.
    /// </summary>
    [Serializable]
    internal class RodinJobStatus
    {
        public string uuid;
        public string status; // "Waiting", "Generating", "Done", "Failed"
    }

    /// <summary>
    /// DownloadResultAsync scans list in order and takes the first entry whose name ends in a mesh
    /// extension.
    /// </summary>
    [Serializable]
    internal class RodinDownloadResponse
    {
        public string error;
        public RodinDownloadFile[] list;
    }

    [Serializable]
    internal class RodinDownloadFile
    {
        public string name;
        public string url;
    }

    [Serializable]
    internal class RodinOutput
    {
        public string url;
        public string type;
    }

    /// <summary>
    /// Configuration for Rodin 3D model generation.
    /// Allows per-request parameter overrides for Gen-1 and Gen-2 tiers.
    /// </summary>
    public struct RodinGenerationConfig
    {
        // ---- Tier ----
        /// <summary>"Regular" (Gen-1) or "Gen-2"</summary>
        public string Tier;

        // ---- Gen-2 parameters ----
        /// <summary>Quality override: target face count</summary>
        public int? QualityOverride;
        /// <summary>"Quad" or "Raw"</summary>
        public string MeshMode;
        /// <summary>"All", "PBR", "Shaded", "None"</summary>
        public string Material;
        /// <summary>"glb", "fbx", "obj"</summary>
        public string GeometryFileFormat;
        /// <summary>Addons, e.g. ["HighPack"]</summary>
        public string[] Addons;
        /// <summary>Random seed</summary>
        public int? Seed;
        /// <summary>Force original alpha in textures only</summary>
        public bool? UseOriginalAlpha;
        /// <summary>Enable PBR preview renders</summary>
        public bool? PreviewRender;
        /// <summary>T/A-Pose to avoid occlusions</summary>
        public bool? TAPose;

        // ---- Preset builders ----

        /// <summary>Gen-2 - Highest quality: 200k tris, All materials, PreviewRender</summary>
        public static RodinGenerationConfig HighQualityGen2()
        {
            // Fields left null or empty here are not sent in the submit form, so unset Seed,
            // UseOriginalAlpha and TAPose fall back to whatever the server uses.
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 200000,
                MeshMode = "Raw",
                Material = "All",
                GeometryFileFormat = "glb",
                Addons = new[] { "HighPack" },
                PreviewRender = true,
            };
        }

        /// <summary>Gen-2 - Medium quality: 200k tris (adjustable), PBR only, no preview render.</summary>
        public static RodinGenerationConfig MediumQualityGen2()
        {
            // RodinClient's constructor uses this preset as its only config. PreviewRender stays
            // null, so no preview_render key is sent at all, rather than an explicit false.
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 200000,
                MeshMode = "Raw",
                Material = "PBR",
                GeometryFileFormat = "glb",
                Addons = null,
            };
        }

        /// <summary>Gen-2 - Low quality: 18k tris (adjustable), PBR only, quad mesh</summary>
        public static RodinGenerationConfig LowQualityGen2()
        {
            // This preset and the next three share mesh mode, material and format. They differ
            // only in the face count passed as quality_override.
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 18000,
                MeshMode = "Quad",
                Material = "PBR",
                GeometryFileFormat = "glb",
                Addons = null,
            };
        }

        /// <summary>Gen-2 - Extra low quality: 8k tris (adjustable), PBR only, quad mesh</summary>
        public static RodinGenerationConfig ExtraLowQualityGen2()
        {
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 8000,
                MeshMode = "Quad",
                Material = "PBR",
                GeometryFileFormat = "glb",
                Addons = null,
            };
        }

        /// <summary>Gen-2 - Minimum quality: 4k tris, PBR only, quad mesh</summary>
        public static RodinGenerationConfig MinimumQualityGen2()
        {
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 4000,
                MeshMode = "Quad",
                Material = "PBR",
                GeometryFileFormat = "glb",
                Addons = null,
            };
        }

        /// <summary>Gen-2 - Ultra Minimum quality: 1k tris, PBR only, quad mesh</summary>
        public static RodinGenerationConfig UltraMinimumQualityGen2()
        {
            return new RodinGenerationConfig
            {
                Tier = "Gen-2",
                QualityOverride = 1000,
                MeshMode = "Quad",
                Material = "PBR",
                GeometryFileFormat = "glb",
                Addons = null,
            };
        }

        /// <summary>Gen-1 preset - Default Rodin Gen-1 parameters.</summary>
        public static RodinGenerationConfig Regular()
        {
            // No QualityOverride is set here, so SubmitImageAsync sends no quality_override key
            // for this tier.
            return new RodinGenerationConfig
            {
                Tier = "Regular",
                MeshMode = "Quad",
                Material = "PBR",
                GeometryFileFormat = "glb",
            };
        }
    }

    /// <summary>
    /// Carries the two ids that later steps need: TaskUuid for the download request and
    /// SubscriptionKey for status polling.
    /// </summary>
    internal struct RodinSubmitResult
    {
        public bool   Success          { get; }
        public string TaskUuid         { get; } // primary task uuid (for downloads)
        public string SubscriptionKey  { get; } // key for polling status
        public string ErrorMessage     { get; }

        /// <summary>
        /// The constructor is private, so instances come only from Ok or Error, which keeps Success
        /// consistent with the other fields.
        /// </summary>
        RodinSubmitResult(bool success, string taskUuid = null, string subscriptionKey = null, string errorMessage = null)
        {
            Success          = success;
            TaskUuid         = taskUuid;
            SubscriptionKey  = subscriptionKey;
            ErrorMessage     = errorMessage;
        }

        /// <summary>
        /// subscriptionKey can be null when the submit reply had no jobs object. ImageToGameObject
        /// rejects that case before polling.
        /// </summary>
        public static RodinSubmitResult Ok(string taskUuid, string subscriptionKey)
        {
            return new RodinSubmitResult(true, taskUuid, subscriptionKey);
        }

        public static RodinSubmitResult Error(string msg)
        {
            return new RodinSubmitResult(false, null, null, msg);
        }
    }

    // Rodin helpers:
    internal struct RodinPollResult
    {
        public bool   Success   { get; }
        public string ModelUrl  { get; }          // direct download URL
        public string ErrorMessage { get; }

        RodinPollResult(bool success, string modelUrl = null, string errorMessage = null)
        {
            Success        = success;
            ModelUrl       = modelUrl;
            ErrorMessage   = errorMessage;
        }

        /// <summary>
        /// PollUntilAllJobsDone calls Ok(null) to report success with no URL yet. Only
        /// DownloadResultAsync returns a real URL.
        /// </summary>
        public static RodinPollResult Ok(string url)         => new RodinPollResult(true, url);
        public static RodinPollResult Error(string msg)      => new RodinPollResult(false, null, msg);
    }

    /// <summary>
    /// Implements the mesh generator contract for the image-to-mesh path only. The multi-image,
    /// text and text-to-character entry points return failures straight away.
    /// </summary>
    public class RodinClient : IMeshGenerator
    {
        /// <summary>
        /// Only gates the extra Logger.Log calls. Error logging runs regardless.
        /// </summary>
        bool _enableLogging = false;
        public string ProviderName;
        /// <summary>
        /// Seconds to wait between status requests in PollUntilAllJobsDone.
        /// </summary>
        readonly float _pollStatusEverySeconds = 3f;

        /// <summary>
        /// These are labels for log output only. They are matched to jobs by their position in the
        /// status array.
        /// </summary>
        static readonly string[] JobNames = { "Geometry", "Texture", "Preview", "GLB Export", "FBX Export", "Cleanup" };

        readonly RodinGenerationConfig _defaultConfig;

        public bool RequiresInputImage => true;
        /// <summary>
        /// An index past the table gets a generic label, for example index 7 gives "Job7".
        /// </summary>
        static string GetJobName(int index) => index < JobNames.Length ? JobNames[index] : $"Job{index}";
        public RodinClient()
        {
            // Every submission from this instance uses this preset: Gen-2, 200000 faces, Raw mesh,
            // PBR material, glb format.
            _defaultConfig = RodinGenerationConfig.MediumQualityGen2();
        }

        /// <summary>
        /// Passes the check straight to the shared mesh cache.
        /// </summary>
        public bool AlreadyExists(string category, string name)
        {
            return MeshCacheManager.AlreadyExists(category, name);
        }

        /// <summary>
        /// Drives the full submit, poll, download, save and import sequence. Progress reports rise
        /// from 0.02 to 1.
        /// </summary>
        public async Task<ModelGenerationResult> ImageToGameObject(
            PelnoRo.ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null,
            string assetPath = null, string description = null,
            string assetType = null, IEnumerable<string> keywords = null,
            string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default)
        {
            // The pre-check can end the call early with a cached result, so nothing is submitted
            // in that case.
            var preCheck = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags);
            if (!preCheck.shouldGenerate) return preCheck.cacheResult;
            // assetPath is needed later to build the saved file path and the metadata, so a null
            // path fails before any network call.
            if (assetPath == null)
                return ModelGenerationUtils.Fail("Rodin mesh generation requires an asset path", progress);

            // The timing only feeds the debug log written at the end.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            progress?.Invoke(0.02f, $"Submitting image to Rodin ({assetName})");

            // Uses _defaultConfig. providerSettings is not passed to the submit step.
            RodinSubmitResult submitResult = await SubmitImageAsync(image, assetName, _defaultConfig, assetPath);
            if (!submitResult.Success)
                return ModelGenerationUtils.Fail("Failed to submit to Rodin: " + submitResult.ErrorMessage, progress);

            // Polling cannot start without the key, even when the submit itself reported success.
            if (string.IsNullOrEmpty(submitResult.SubscriptionKey))
                return ModelGenerationUtils.Fail("Rodin submit succeeded but no subscription_key returned", progress);

            progress?.Invoke(0.08f, $"Generating 3D model ({assetName})");

            // The callback maps finished jobs into the 0.08 to 0.82 range. For example, 3 of 6
            // jobs done gives 0.08 + 0.5 × 0.74 = 0.45.
            RodinPollResult statusPoll = await PollUntilAllJobsDone(
                submitResult.SubscriptionKey,
                (doneCount, totalJobs) =>
                {
                    // totalJobs is never zero here, because the poll loop only calls back when the
                    // jobs array is non-empty.
                    float statusFrac = (float)doneCount / totalJobs;
                    progress?.Invoke(0.08f + statusFrac * 0.74f, $"Generating 3D model ({doneCount}/{totalJobs} jobs)");
                },
                assetName, assetPath, ct);

            if (!statusPoll.Success)
                return ModelGenerationUtils.Fail("3D model generation failed: " + statusPoll.ErrorMessage, progress);

            progress?.Invoke(0.84f, $"Fetching download URL ({assetName})");

            // The download request uses the task uuid from the submit reply, not the subscription
            // key used for polling.
            RodinPollResult modelPoll = await DownloadResultAsync(submitResult.TaskUuid, assetName, assetPath);
            if (!modelPoll.Success)
                return ModelGenerationUtils.Fail("Failed to get download URL: " + modelPoll.ErrorMessage, progress);

            progress?.Invoke(0.88f, $"Downloading model ({assetName})");

            // A fresh HttpClient with a 120-second timeout is disposed after this block.
            // GetByteArrayAsync throws on a non-success status, and that exception leaves this
            // method instead of returning a Fail result.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
            {
                byte[] meshBytes = await http.GetByteArrayAsync(modelPoll.ModelUrl);
                // An empty body is treated as a failed download.
                if (meshBytes == null || meshBytes.Length == 0)
                    return ModelGenerationUtils.Fail("Download failed from " + modelPoll.ModelUrl, progress);

                // assetPath is combined under the cache root, so it must be a relative path.
                string savedPath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
                // The parent directories of the cache path are created when the bytes are written.
                FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);

                // The file and its metadata are stored before the import, so they stay in the
                // cache even if the import below fails.
                MeshCacheManager.SaveAssetMetadata(assetName, category, "rodin", assetPath);

                progress?.Invoke(0.97f, $"Importing mesh ({assetName})");

                // The loader is given the saved file path rather than the downloaded bytes.
                var loadedObj = await CoreServices.MeshLoader.LoadAsync(
                    category, assetName, "rodin", savedPath,
                    false, default(MeshAlphaMode));

                // A null object counts as failure only when the loader supports loading. Otherwise
                // the result still carries the saved path and the bytes.
                if (loadedObj == null && CoreServices.MeshLoader.SupportsLoading)
                    return ModelGenerationUtils.Fail("Mesh import failed (" + assetName + "): " +
                                                     (CoreServices.MeshLoader.LastError ?? "unknown"), progress);

                progress?.Invoke(1f, $"Done ({assetName})");
                sw.Stop();
                AIDebugLogger.LogResponse(
                    $"Rodin Mesh ({assetName})",
                    $"Generated in {sw.Elapsed.TotalSeconds:F2}s",
                    null,
                    timingSeconds: (float)sw.Elapsed.TotalSeconds);

                // ProviderName is copied into the result as its source provider.
                return new ModelGenerationResult(loadedObj, savedPath) { MeshBytes = meshBytes, SourceProvider = ProviderName };
            }
        }

        /// <summary>
        /// Only single-image input is supported, so this fails immediately without awaiting
        /// anything.
        /// </summary>
        public Task<ModelGenerationResult> ImagesToGameObject(
            IReadOnlyList<ImageData> images,
            Action<float, string> progress, GenerationFlags flags,
            string category = null, string assetName = null,
            string assetPath = null, string description = null,
            string assetType = null, IEnumerable<string> keywords = null,
            string mediaType = null,
            Dictionary<string, int> keywordWeights = null,
            IEnumerable<string> identityKeywords = null,
            IReadOnlyDictionary<string, string> providerSettings = null,
            CancellationToken ct = default)
        {
            return Task.FromResult(ModelGenerationUtils.Fail("Rodin does not support multi-image mesh generation.", progress));
        }

        /// <summary>
        /// Returns a completed failed task. No request is made.
        /// </summary>
        public Task<ModelGenerationResult> TextToGameObject(
            string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default)
        {
            return Task.FromResult(ModelGenerationUtils.Fail("Rodin does not support text-to-3D.", progress));
        }

        /// <summary>
        /// Returns a completed failed task. No request is made.
        /// </summary>
        public Task<ModelGenerationResult> TextToCharacter(
            string prompt, string category, string name,
            Action<float, string> progress, GenerationFlags flags,
            string mediaType = null, CancellationToken ct = default)
        {
            return Task.FromResult(ModelGenerationUtils.Fail("Rodin does not support text-to-character.", progress));
        }

        /// <summary>
        /// The explicit interface member reuses the full object path with every argument unchanged.
        /// </summary>
        Task<ModelGenerationResult> IMeshGenerator.ImageToCharacter(
            PelnoRo.ImageData image, Action<float, string> progress, GenerationFlags flags,
            string category, string assetName, string assetPath,
            string description, string assetType, IEnumerable<string> keywords,
            string mediaType, Dictionary<string, int> keywordWeights,
            IEnumerable<string> identityKeywords, IReadOnlyDictionary<string, string> providerSettings,
            CancellationToken ct)
        {
            // Rodin has no dedicated character variant — same as image-to-object.
            return ImageToGameObject(image, progress, flags, category, assetName,
                assetPath, description, assetType, keywords, mediaType,
                keywordWeights, identityKeywords, providerSettings, ct);
        }

        /// <summary>
        /// Builds the multipart form for one image, posts it, and parses the task uuid and
        /// subscription key from the reply.
        /// </summary>
        async Task<RodinSubmitResult> SubmitImageAsync(
            ImageData tex, string name, RodinGenerationConfig config, string assetPath = null)
        {
            // If encoding fails or yields no bytes, the call ends before any file or network work.
            byte[] png = tex.EncodeToPNG();
            if (png == null || png.Length == 0)
            {
                Logger.LogError($"[Rodin] Failed to encode texture to PNG: {name}");
                return RodinSubmitResult.Error("Failed to encode texture");
            }

            // Proxy: multipart file upload
            string tempPath = Path.Combine(Path.GetTempPath(), name.FileFriendlyName() + "_rodin.png");
            // The PNG is written to a temp file named after the asset. Two submissions with the
            // same asset name write to the same path.
            File.WriteAllBytes(tempPath, png);
            // The images field holds the local path of the temp file, not the image bytes.
            var parameters = new Dictionary<string, string>
            {
                ["images"] = tempPath,
            };
            // Each optional setting is added only when it is set. Null nullables and null or empty
            // strings add no key.
            if (!string.IsNullOrEmpty(config.Tier))
                parameters["tier"] = config.Tier;
            if (config.QualityOverride.HasValue)
                parameters["quality_override"] = config.QualityOverride.Value.ToString();
            if (!string.IsNullOrEmpty(config.MeshMode))
                parameters["mesh_mode"] = config.MeshMode;
            if (!string.IsNullOrEmpty(config.Material))
                parameters["material"] = config.Material;
            if (!string.IsNullOrEmpty(config.GeometryFileFormat))
                parameters["geometry_file_format"] = config.GeometryFileFormat;
            // Addons are sent as one comma-joined value, for example ["HighPack","X"] becomes
            // "HighPack,X".
            if (config.Addons != null && config.Addons.Length > 0)
                parameters["addons"] = string.Join(",", config.Addons);
            if (config.Seed.HasValue)
                parameters["seed"] = config.Seed.Value.ToString();
            // Booleans are written as lowercase "true" or "false" instead of bool.ToString's
            // "True" or "False".
            if (config.UseOriginalAlpha.HasValue)
                parameters["use_original_alpha"] = config.UseOriginalAlpha.Value ? "true" : "false";
            if (config.PreviewRender.HasValue)
                parameters["preview_render"] = config.PreviewRender.Value ? "true" : "false";
            if (config.TAPose.HasValue)
                parameters["TAPose"] = config.TAPose.Value ? "true" : "false";

            // Inject AI session context into the request.
            {
                // The context wraps an empty object and goes into the form as a serialized
                // "context" field, next to the generation settings.
                var aiCtx = AiPayloadBuilder.WithContext(new { },
                    FeatureIds.Text, TaskType.Mesh, name, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
                parameters["context"] = JsonUtils.SerializeForAI(aiCtx);
            }

            if (_enableLogging)
            {
                var tierInfo = $"[Rodin] Submitting with config: tier={config.Tier}";
                if (config.QualityOverride.HasValue) tierInfo += $", quality_override={config.QualityOverride.Value}";
                if (!string.IsNullOrEmpty(config.MeshMode)) tierInfo += $", mesh_mode={config.MeshMode}";
                if (!string.IsNullOrEmpty(config.Material)) tierInfo += $", material={config.Material}";
                if (config.Addons != null && config.Addons.Length > 0)
                    tierInfo += $", addons=[{string.Join(",", config.Addons)}]";
                Logger.Log(tierInfo);
            }

            // The multipart post has a 120-second timeout.
            HttpResult r = await BackendNetworkUtils.HttpPostMultipartWithBearer(
                $"{Auth.ApiBaseUrl}/api/rodin/rodin",
                parameters, 120);

            // The temp file is removed once the request returns, whatever the result.
            File.Delete(tempPath);

            if (!r.Success)
            {
                Logger.LogError($"[Rodin] Submit failed: {r.ErrorMessage}");
                return RodinSubmitResult.Error(r.ErrorMessage);
            }

            // JsonConvert throws on malformed JSON. That exception is not caught here.
            var resp = JsonConvert.DeserializeObject<RodinSubmitResponse>(r.Response);
            if (resp == null || string.IsNullOrEmpty(resp.uuid))
            {
                Logger.LogError($"[Rodin] Bad submit response: {r.Response}");
                return RodinSubmitResult.Error("Bad response: " + r.Response);
            }

            // The error field is checked only after a uuid is present, so a reply can carry a uuid
            // and still count as failed.
            if (!string.IsNullOrEmpty(resp.error))
                return RodinSubmitResult.Error(resp.error);

            if (_enableLogging) Logger.Log($"[Rodin] Created task {resp.uuid}");

            // The null-conditional access gives a null key when jobs is missing. The caller checks
            // for that.
            return RodinSubmitResult.Ok(resp.uuid, resp.jobs?.subscription_key);
        }

        /// <summary>
        /// Asks for status repeatedly until all jobs finish. It returns no URL, only success or an
        /// error message.
        /// </summary>
        async Task<RodinPollResult> PollUntilAllJobsDone(string subscriptionKey, Action<int, int> onProgress,
            string name, string assetPath = null, CancellationToken ct = default)
        {
            string statusUrl = $"{Auth.ApiBaseUrl}/api/rodin/status";
            // The loop ends only on full completion, any failed job, a request or parse error, or
            // cancellation of ct during the delay.
            while (true)
            {
                // The payload is rebuilt on every pass with the same subscription key and context.
                var aiPayload = AiPayloadBuilder.WithContext(new { subscription_key = subscriptionKey },
                    FeatureIds.Text, TaskType.Mesh, name, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
                string bodyJson = AiPayloadBuilder.ToAiJson(aiPayload);
                HttpResult r = await BackendNetworkUtils.HttpPostJsonWithBearer(
                    statusUrl, bodyJson, 120);
                if (!r.Success)
                    return RodinPollResult.Error(r.ErrorMessage);

                var resp = JsonConvert.DeserializeObject<RodinStatusResponse>(r.Response);
                if (resp == null)
                    return RodinPollResult.Error("Bad status response");

                if (!string.IsNullOrEmpty(resp.error))
                    return RodinPollResult.Error(resp.error);

                // A missing or empty jobs array reports no progress and skips straight to the
                // delay.
                if (resp.jobs != null && resp.jobs.Length > 0)
                {
                    int doneCount  = 0;
                    int totalJobs  = resp.jobs.Length;
                    bool anyFailed = false;

                    if (_enableLogging)
                    {
                        var jobStatus = "[Rodin] Jobs: ";
                        for (int i = 0; i < resp.jobs.Length; i++)
                        {
                            var job = resp.jobs[i];
                            jobStatus += $"{GetJobName(i)}={job.status}";
                            if (i < resp.jobs.Length - 1) jobStatus += ", ";
                        }
                        Logger.Log(jobStatus);
                    }

                    foreach (var job in resp.jobs)
                    {
                        // A null status becomes empty, so it counts as neither done nor failed and
                        // polling continues.
                        string s = (job.status ?? "").ToLowerInvariant();
                        // All four words count as finished after lower-casing. For example,
                        // "Succeeded" matches "succeeded".
                        if (s == "done" || s == "succeeded" || s == "completed" || s == "success")
                        {
                            doneCount++;
                        }
                        else if (s == "failed" || s == "error")
                        {
                            anyFailed = true;
                        }
                        // "Waiting" and "Generating" are in-progress, keep polling
                    }

                    // One failed job ends polling with the raw reply in the message, even if the
                    // other jobs are done and before progress is reported.
                    if (anyFailed)
                        return RodinPollResult.Error("One or more jobs failed: " + r.Response);

                    onProgress?.Invoke(doneCount, totalJobs);
                    
                    // For example, with 6 jobs of which 5 are done, the loop waits and polls
                    // again. With all 6 done it returns.
                    if (doneCount == totalJobs)
                        return RodinPollResult.Ok(null); // Success, but URL will be fetched separately
                }

                // Cancelling ct makes Task.Delay throw. The exception leaves this method instead
                // of becoming a poll error.
                await Task.Delay(TimeSpan.FromSeconds(_pollStatusEverySeconds), ct);
            }
        }

        /// <summary>
        /// Requests the output file list for a finished task and returns one download URL.
        /// </summary>
        async Task<RodinPollResult> DownloadResultAsync(string taskUuid, string name, string assetPath = null)
        {
            string downloadUrl = $"{Auth.ApiBaseUrl}/api/rodin/download";
            var aiPayload = AiPayloadBuilder.WithContext(new { task_uuid = taskUuid },
                FeatureIds.Text, TaskType.Mesh, name, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
            string bodyJson = AiPayloadBuilder.ToAiJson(aiPayload);
            HttpResult r = await BackendNetworkUtils.HttpPostJsonWithBearer(
                downloadUrl, bodyJson, 120);
            if (!r.Success)
                return RodinPollResult.Error(r.ErrorMessage);

            var resp = JsonConvert.DeserializeObject<RodinDownloadResponse>(r.Response);
            if (resp == null)
                return RodinPollResult.Error("Bad download response: " + r.Response);

            if (!string.IsNullOrEmpty(resp.error))
                return RodinPollResult.Error(resp.error);

            // Two passes over the list: first a mesh file by extension, then any entry with a URL.
            if (resp.list != null)
            {
                // Look for .glb, .fbx or .obj file
                foreach (var fileItem in resp.list)
                {
                    string nameLower = (fileItem.name ?? "").ToLowerInvariant();
                    // The first match in list order wins. There is no ranking among glb, fbx and
                    // obj.
                    if (nameLower.EndsWith(".glb") || nameLower.EndsWith(".fbx") || nameLower.EndsWith(".obj"))
                    {
                        return RodinPollResult.Ok(fileItem.url);
                    }
                }
                
                // Fallback: take the first downloadable file with a valid URL
                foreach (var fileItem in resp.list)
                {
                    // Entries with a null or empty URL are skipped in this fallback pass.
                    if (!string.IsNullOrEmpty(fileItem.url))
                        return RodinPollResult.Ok(fileItem.url);
                }
            }

            // Reached when the list is null, empty, or has no URL in the fallback pass. The raw
            // reply is included for diagnosis.
            return RodinPollResult.Error("No downloadable model found in response: " + r.Response);
        }
    }
}
