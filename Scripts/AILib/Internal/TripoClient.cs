/*
 * Turns one image into a GLB mesh, and rigs meshes, through a backend that proxies a remote 3D
 * generation service. ImageToGameObject uploads the image as a PNG to get a token, creates an
 * image_to_model task, polls it until the task finishes, downloads the model URL, writes the file
 * under the generation cache, rotates it and loads it through the mesh loader. RigAndAnimate first
 * picks a source task id: the generator's own task, an uploaded and imported file, or the path
 * string itself. It then creates an animate_rig task and follows the same poll, download, save and
 * load path. Every task request goes through CreateTaskAsync and every status request through
 * PollTaskAsync, and both wrap their payloads with meshing context before posting. Multi-image,
 * text-to-3D and text-to-character calls return a failed result at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static PelnoRo.CoreServices;
using Object = System.Object;

namespace AILib.Internal
{
    using Utils = global::Utils;
    // Minimal DTOs needed for parsing.
    [Serializable]
    internal class TripoStatusResponse
    {
        /// <summary>
        /// Field names are lowercase so they match the JSON keys the response parser binds to.
        /// </summary>
        public string task_id;
        public string type;
        /// <summary>
        /// PollTaskAsync lowercases this value. It treats "success" as done and "failed" or "error"
        /// as a failure. Any other value, including null, counts as still pending.
        /// </summary>
        public string status; // "queued" | "running" | "success" | "failed"
        /// <summary>
        /// Divided by 100 and clamped before it is reported, so 45 reports 0.45, 150 reports 1 and
        /// -5 reports 0.
        /// </summary>
        public int progress;  // 0..100
        /// <summary>
        /// Can be absent; PollTaskAsync and PreRigCheckGetRigTypeAsync read it only through
        /// null-conditional access.
        /// </summary>
        public TripoOutput output;
        public long create_time;
        /// <summary>
        /// When this is blank on a failed task, the whole raw response is reported instead.
        /// </summary>
        public string error_message;
    }

    [Serializable]
    internal class TripoOutput
    {
        /// <summary>
        /// First choice for the download URL. If it is null, pbr_model and then base_model are
        /// tried.
        /// </summary>
        public string model;     // final model url (glb)
        public string base_model;
        public string pbr_model;
        public string rendered_image;
        public bool riggable;
        /// <summary>
        /// Read only from the pre-rig check's status. A missing or empty value becomes "biped".
        /// </summary>
        public string rig_type;
    }

    [Serializable]
    internal class TripoUploadResponse
    {
        /// <summary>
        /// When the reply lacks this token, the upload helper returns null and mesh generation
        /// fails.
        /// </summary>
        public string image_token; // Tripo expects this as input
    }

    // Small helper to keep results consistent without Unity types
    internal struct TripoSubmitResult
    {
        public bool Success { get; }
        public string TaskId { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// Ok and Error each fill only one of TaskId or ErrorMessage and leave the other null.
        /// </summary>
        public TripoSubmitResult(bool success, string taskId = null, string errorMessage = null)
        {
            Success = success;
            TaskId = taskId;
            ErrorMessage = errorMessage;
        }

        public static TripoSubmitResult Ok(string taskId) => new TripoSubmitResult(true, taskId, null);

        public static TripoSubmitResult Error(string msg) => new TripoSubmitResult(false, null, msg);
    }

    internal struct TripoPollResult
    {
        public bool Success { get; }
        public string ModelUrl { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// Ok carries the chosen model URL and Error carries the reason; the unused member stays
        /// null.
        /// </summary>
        public TripoPollResult(bool success, string modelUrl = null, string errorMessage = null)
        {
            Success = success;
            ModelUrl = modelUrl;
            ErrorMessage = errorMessage;
        }

        public static TripoPollResult Ok(string url) => new TripoPollResult(true, url, null);

        public static TripoPollResult Error(string msg) => new TripoPollResult(false, null, msg);
    }

    /// <summary>
    /// Serves both as a mesh generator that needs an input image and as a rigger. Any method on it
    /// can be called on its own, with no setup beyond construction.
    /// </summary>
    public class TripoClient : IMeshGenerator, ICharacterRigger
    {
        /// <summary>
        /// When true, CreateTaskAsync logs each created task id together with its initial status.
        /// </summary>
        private bool enableLogging;
        /// <summary>
        /// When true, RigAndAnimate runs the pre-rig check task before it creates the rigging task.
        /// </summary>
        private bool enableAutoDetectRigType;
        /// <summary>
        /// Sent as context with mesh requests and stored as SourceProvider on mesh results.
        /// RigAndAnimate compares it, ignoring case, with meshProviderName to decide whether it can
        /// reuse a task id.
        /// </summary>
        public string ProviderName;

        /// <summary>
        /// Seconds to wait between status requests in PollTaskAsync. With the default of 3, a task
        /// that takes 30 seconds is checked about ten times.
        /// </summary>
        private readonly float pollStatusEverySeconds;
        // The backend proxies all Tripo traffic: image uploads go to {apiBase}/api/tripo/upload/sts,
        // task creation to /api/tripo/task, and status polling to /api/tripo/fetch.

        /// <summary>Tripo's best path is an already-rendered image from the chain.</summary>
        public bool RequiresInputImage => true;

        /// <summary>
        /// Rigging requests are tagged under their own provider name, so a ProviderName of "Tripo"
        /// becomes "Tripo:Rigging".
        /// </summary>
        private string RiggingProviderName => ProviderName + ":Rigging";

        public TripoClient(float pollEverySeconds = 3f)
        {
            pollStatusEverySeconds = pollEverySeconds;
        }

        public bool AlreadyExists(string category, string name)
        {
            // Only checks the local mesh cache; it makes no network call.
            return MeshCacheManager.AlreadyExists(category, name);
        }

        /// <summary>
        /// Converts a given texture to a GLB model (PBR, geometry v3.1).
        /// Routes through the backend proxy.
        /// </summary>
        public async Task<ModelGenerationResult> ImageToGameObject(
            PelnoRo.ImageData image,
            Action<float, string> progress,
            GenerationFlags flags,
            string category = null,
            string assetName = null,
            string assetPath = null,
            string description = null,
            string assetType = null,
            System.Collections.Generic.IEnumerable<string> keywords = null,
            string mediaType = null,
            System.Collections.Generic.Dictionary<string, int> keywordWeights = null,
            System.Collections.Generic.IEnumerable<string> identityKeywords = null,
            System.Collections.Generic.IReadOnlyDictionary<string, string> providerSettings = null,
            System.Threading.CancellationToken ct = default)
        {
            (bool passed, ModelGenerationResult failure) = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags);
            // The checks can return a ready-made failure result, which is passed back unchanged.
            if (!passed)
                return failure;

            // The path is required because the downloaded GLB is written to GenerationCacheRoot
            // combined with this relative path.
            if (assetPath == null)
                return ModelGenerationUtils.Fail("Tripo mesh generation requires an asset path", progress);

            // The timer covers everything from upload to import, and the total is logged at the
            // end.
            var sw = Stopwatch.StartNew();

            progress?.Invoke(0.02f, $"Uploading image to Tripo ({assetName})");

            // A null or empty token means that PNG encoding or the upload failed. The helper has
            // already logged which one.
            var imageToken = await UploadImageToTripoAsync(image, assetName);
            if (string.IsNullOrEmpty(imageToken))
                return ModelGenerationUtils.Fail("Failed to upload image to Tripo", progress);

            // Taken once, before the task is created. Every poll sends this same start time, not
            // the time of that poll.
            var requestStartUtc = DateTime.UtcNow;

            // --- Task 1: image_to_model, texture:true, pbr:true ---
            progress?.Invoke(0.08f, $"Creating 3D model task ({assetName})");
            // The file type "png" matches the PNG encoding done in UploadImageToTripoAsync.
            // face_limit caps the polygon count of the returned mesh.
            var modelPayload = new
            {
                type = "image_to_model",
                model_version = "v3.1-20260211",
                file = new { type = "png", file_token = imageToken },
                face_limit = 4000,
                texture = true,
                pbr = true,
                texture_quality = "standard"
            };

            // The asset path goes into the task's context, so the backend request is tied to the
            // asset being generated.
            var modelSubmit = await CreateTaskAsync(modelPayload, assetName, assetPath);
            if (!modelSubmit.Success)
                return ModelGenerationUtils.Fail($"Failed to create 3D model task: {modelSubmit.ErrorMessage}", progress);

            // A poll failure may be a client timeout with the task still live on Tripo; record it.
            var modelPoll = await AbandonedTaskDrain.Guard(ProviderName, modelSubmit.TaskId, ct, modelPollCt => PollTaskAsync(
                modelSubmit.TaskId, p => progress?.Invoke(0.08f + 0.82f * p, $"Generating 3D model ({(int)MathF.Round(p * 100)}%)"), assetName, requestStartUtc, assetPath, ct: modelPollCt));
            // Poll progress is scaled into 0.08..0.90. For example, a remote 50% reports 0.08 +
            // 0.41 = 0.49, and 100% reports 0.90, just below the 0.92 download step.
            if (!modelPoll.Success)
                return ModelGenerationUtils.Fail($"3D model generation failed: {modelPoll.ErrorMessage}", progress);

            progress?.Invoke(0.92f, $"Downloading model ({assetName})");
            // This download uses a plain HttpClient with a 120-second timeout. GetByteArrayAsync
            // throws on a non-success HTTP status, so the check below only catches an empty body.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            var meshBytes = await httpClient.GetByteArrayAsync(modelPoll.ModelUrl);
            if (meshBytes == null || meshBytes.Length == 0)
                return ModelGenerationUtils.Fail($"Download failed from {modelPoll.ModelUrl}", progress);

            // Built from the same relative assetPath that was recorded in metadata, under the
            // cache root.
            var savedPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
            FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
            // The saved file is rotated by -90 before the metadata and import steps, so the loader
            // reads the rotated file. The rigged path does no such rotation.
            Mesh.RotateGlb(savedPath, -90f);

            // Tagged "tripo". Rigged output is tagged "tripo:rigged" instead, which tells the two
            // apart in the cache.
            MeshCacheManager.SaveAssetMetadata(assetName, category, "tripo", assetPath);

            // Import through the mesh host.
            progress?.Invoke(0.97f, $"Importing mesh ({assetName})");
            var gameObject = await CoreServices.MeshLoader.LoadAsync(category, assetName, "tripo", savedPath);
            // A null object counts as a failure only when the loader supports loading. Otherwise
            // the result still carries the path and bytes, with a null object.
            if (gameObject == null && CoreServices.MeshLoader.SupportsLoading)
                return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

            progress?.Invoke(1f, $"Done ({assetName})");
            sw.Stop();
            AIDebugLogger.LogResponse($"Tripo Mesh ({assetName})", $"Generated in {sw.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)sw.Elapsed.TotalSeconds);

            // Keeping the task id lets a later RigAndAnimate call reuse this task when the
            // provider names match.
            return new ModelGenerationResult(gameObject, savedPath)
            {
                MeshBytes = meshBytes,
                GenerationTaskId = modelSubmit.TaskId,
                SourceProvider = ProviderName
            };
        }

        /// <inheritdoc />
        public Task<ModelGenerationResult> ImagesToGameObject(
            System.Collections.Generic.IReadOnlyList<PelnoRo.ImageData> images,
            Action<float, string> progress,
            GenerationFlags flags,
            string category = null,
            string assetName = null,
            string assetPath = null,
            string description = null,
            string assetType = null,
            System.Collections.Generic.IEnumerable<string> keywords = null,
            string mediaType = null,
            System.Collections.Generic.Dictionary<string, int> keywordWeights = null,
            System.Collections.Generic.IEnumerable<string> identityKeywords = null,
            System.Collections.Generic.IReadOnlyDictionary<string, string> providerSettings = null,
            System.Threading.CancellationToken ct = default)
        {
            // Completes at once with a failure and makes no network call.
            return Task.FromResult(ModelGenerationUtils.Fail("Tripo does not support multi-image mesh generation.", progress));
        }

        /// <inheritdoc />
        public Task<ModelGenerationResult> TextToGameObject(
            string prompt,
            string category,
            string name,
            Action<float, string> progress,
            GenerationFlags flags,
            string mediaType = null,
            System.Threading.CancellationToken ct = default)
        {
            // Completes at once with a failure; the prompt is never sent.
            return Task.FromResult(ModelGenerationUtils.Fail("Tripo does not support text-to-3D.", progress));
        }

        /// <inheritdoc />
        public Task<ModelGenerationResult> TextToCharacter(
            string prompt,
            string category,
            string name,
            Action<float, string> progress,
            GenerationFlags flags,
            string mediaType = null,
            System.Threading.CancellationToken ct = default)
        {
            // Completes at once with a failure; no rigging or generation is attempted.
            return Task.FromResult(ModelGenerationUtils.Fail("Tripo does not support text-to-character.", progress));
        }

        /// <inheritdoc />
        Task<ModelGenerationResult> IMeshGenerator.ImageToCharacter(
            PelnoRo.ImageData image,
            Action<float, string> progress,
            GenerationFlags flags,
            string category,
            string assetName,
            string assetPath,
            string description,
            string assetType,
            System.Collections.Generic.IEnumerable<string> keywords,
            string mediaType,
            System.Collections.Generic.Dictionary<string, int> keywordWeights,
            System.Collections.Generic.IEnumerable<string> identityKeywords,
            System.Collections.Generic.IReadOnlyDictionary<string, string> providerSettings,
            System.Threading.CancellationToken ct)
        {
            // A character request from an image gets the same unrigged mesh generation. Rigging is
            // a separate call to RigAndAnimate.
            return this.ImageToGameObject(
                image, progress, flags, category, assetName, assetPath,
                description, assetType, keywords, mediaType,
                keywordWeights, identityKeywords, providerSettings, ct);
        }

        /// <inheritdoc />
        public async Task<ModelGenerationResult> RigAndAnimate(
            string meshFilePath,
            Action<float, string> progress,
            string category = null,
            string assetName = null,
            string assetPath = null,
            string mediaType = null,
            string meshGenerationTaskId = null,
            string meshProviderName = null,
            CancellationToken ct = default)
        {
            // The rigged GLB is saved under this relative path, so it is required before any
            // network work starts.
            if (assetPath == null)
                return ModelGenerationUtils.Fail("Tripo rigging requires an asset path", progress);

            // True only for a file path ending in .glb or .fbx. This decides whether the file is
            // uploaded or the string is used as a task id.
            bool filePath = FileUtils.CheckIsFilePath(meshFilePath, ".glb", ".fbx");

            string modelTaskId;
            // Reuse applies when the names match ignoring case, so "tripo" matches "Tripo", and a
            // task id is present. This skips the upload and import.
            if (string.Equals(meshProviderName, ProviderName, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(meshGenerationTaskId))
            {
                // A Tripo-generated model is rigged from its own task rather than a re-imported copy.
                modelTaskId = meshGenerationTaskId;
            }
            else if (filePath)
            {
                // Step 1: upload model file
                progress?.Invoke(0.78f, $"Uploading model to Tripo ({assetName})");
                // Both the bucket and the key are needed to describe the uploaded object to the
                // import task.
                var (bucket, key) = await UploadModelToTripoStsAsync(meshFilePath);
                if (string.IsNullOrEmpty(bucket) || string.IsNullOrEmpty(key))
                    return ModelGenerationUtils.Fail("Failed to upload model to Tripo", progress);

                // Step 2: import model into Tripo task space
                progress?.Invoke(0.80f, $"Importing model ({assetName})");
                // The import task's id becomes the original model task for rigging, but only after
                // that task has been polled to success.
                modelTaskId = await ImportModelAsync(bucket, key, ct);
                if (string.IsNullOrEmpty(modelTaskId))
                    return ModelGenerationUtils.Fail("Tripo import_model failed", progress);
            }
            else
            {
                // Assume it's already a task ID for a Tripo-generated model
                modelTaskId = meshFilePath;
            }

            // Step 3: pre-rig check to get rig type
            if (enableAutoDetectRigType)
            {
                // Reports the same 0.80 as the import step. The check runs as its own task before
                // the rig task is created.
                progress?.Invoke(0.80f, $"Checking rig type ({assetName})");
                await PreRigCheckGetRigTypeAsync(modelTaskId, assetName);
            }

            // Step 4: animate rig
            progress?.Invoke(0.82f, $"Creating rigging task ({assetName})");
            // The rig task references the source model only by task id; the output format is GLB.
            var riggingPayload = new
            {
                type = "animate_rig",
                model_version = "v1.0-20240301",
                original_model_task_id = modelTaskId,
                out_format = "glb",
                rig_type = "biped"
            };

            // Created with the Rigging task type and the rigging provider name, so it is accounted
            // for apart from mesh tasks.
            var rigSubmit = await CreateTaskAsync(riggingPayload, assetName, assetPath, TaskType.Rigging, RiggingProviderName);
            if (!rigSubmit.Success)
                return ModelGenerationUtils.Fail($"Failed to create rigging task: {rigSubmit.ErrorMessage}", progress);

            // Step 5: poll for completion
            var rigPoll = await AbandonedTaskDrain.Guard(RiggingProviderName, rigSubmit.TaskId, ct, rigPollCt => PollTaskAsync(
                rigSubmit.TaskId, p => progress?.Invoke(0.82f + 0.15f * p, $"Rigging character ({(int)MathF.Round(p * 100)}%)"), assetName, DateTime.UtcNow, assetPath, TaskType.Rigging, RiggingProviderName, rigPollCt));
            // Rig progress is scaled into 0.82..0.97. For example, a remote 40% reports 0.88. The
            // start time sent with each poll is the moment polling began.
            if (!rigPoll.Success)
                return ModelGenerationUtils.Fail($"Rigging failed: {rigPoll.ErrorMessage}", progress);

            // Step 6: download rigged model
            progress?.Invoke(0.92f, $"Downloading rigged model ({assetName})");
            // Uses the retry helper with a 60-second timeout; its result carries success and an
            // error message instead of throwing.
            var dl = await BackendNetworkUtils.HttpGetBinaryWithRetry(rigPoll.ModelUrl, timeoutSeconds: 60);
            if (!dl.Success)
                return ModelGenerationUtils.Fail($"Download failed from {rigPoll.ModelUrl}: {dl.ErrorMessage}", progress);

            var riggedBytes = dl.Data;

            // Step 7: save to cache
            var finalPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
            // Written without the -90 rotation that the mesh path applies.
            FileUtils.WriteAllBytesWithDirectory(finalPath, riggedBytes);

            // The "tripo:rigged" tag marks the cache entry as rigged output.
            MeshCacheManager.SaveAssetMetadata(assetName, category, "tripo:rigged", assetPath);

            // Import the rigged .glb — Tripo did the actual rigging; the importer tags it rigged.
            progress?.Invoke(0.97f, $"Importing rigged character ({assetName})");
            // isCharacter asks the loader to import this file as a character.
            var gameObject = await CoreServices.MeshLoader.LoadAsync(category, assetName, "tripo", finalPath, isCharacter: true);
            if (gameObject == null && CoreServices.MeshLoader.SupportsLoading)
                return ModelGenerationUtils.Fail($"Rig import failed ({assetName}): {CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

            progress?.Invoke(1f, $"Done ({assetName})");
            // GenerationTaskId holds the source model's task id, not the rig task's id.
            // SourceProvider is left unset here.
            return new ModelGenerationResult(gameObject, finalPath)
            {
                MeshBytes = riggedBytes,
                GenerationTaskId = modelTaskId
            };
        }

        // -------------------- Task creation --------------------

        private async Task<TripoSubmitResult> CreateTaskAsync(object payload, string name, string assetPath = null, TaskType taskType = TaskType.Mesh, string providerNameOverride = null)
        {
            // When no override is given, the context carries the mesh provider name.
            var effectiveProviderName = providerNameOverride ?? ProviderName;
            // Wraps the raw task payload with the meshing feature, task type, name, current game
            // id, asset path and provider, then serializes it.
            var fullJson = Utils.AiPayloadBuilder.ToAiJson(
                Utils.AiPayloadBuilder.WithContext(payload, FeatureIds.Meshing, taskType, name, AIGameDefinition.CurrentGameId, assetPath, effectiveProviderName));

            // Posts to the task endpoint with the bearer token and a 60-second timeout. A
            // transport failure returns the helper's error message.
            var taskResult = await BackendNetworkUtils.HttpPostJsonWithBearer($"{Auth.ApiBaseUrl}/api/tripo/task", fullJson, timeoutSeconds: 60);
            if (!taskResult.Success)
                return TripoSubmitResult.Error(taskResult.ErrorMessage);

            // Accepts the task object either at the root of the JSON or nested under "data".
            var create = Utils.JsonUtils.DeserializeRootOrProperty<TripoTaskCreateResponse>(taskResult.Response, "data");
            // A reply without a task id is reported together with its raw text, so the response
            // shape can be seen.
            if (create == null || string.IsNullOrEmpty(create.task_id))
                return TripoSubmitResult.Error("Bad task response: " + taskResult.Response);

            if (enableLogging)
                Logger.Log($"[Tripo] Created task {create.task_id} status={create.status}");

            return TripoSubmitResult.Ok(create.task_id);
        }

        // -------------------- Polling --------------------

        private async Task<TripoPollResult> PollTaskAsync(
            string taskId,
            Action<float> onProgress,
            string name,
            DateTime requestStartTimeUtc,
            string assetPath = null,
            TaskType taskType = TaskType.Mesh,
            string providerNameOverride = null,
            CancellationToken ct = default)
        {
            var effectiveProviderName = providerNameOverride ?? ProviderName;
            // The task path is escaped here and then escaped again below as a query value. This
            // keeps the slash and any special characters inside the url parameter.
            var statusUrl = $"task/{BackendNetworkUtils.Escape(taskId)}";

            // The loop ends on success, a failed status, a transport error, an unparsable reply,
            // or cancellation during the delay.
            while (true)
            {
                // The context is rebuilt on every poll around an empty payload, so only the query
                // string identifies the task.
                var fullJson = Utils.AiPayloadBuilder.ToAiJson(
                    Utils.AiPayloadBuilder.WithContext(new EmptyPayload(), FeatureIds.Meshing, taskType, name, AIGameDefinition.CurrentGameId, assetPath, effectiveProviderName));

                // Each poll allows 600 seconds. The start time uses the round-trip "O" format and
                // stays the same on every iteration.
                var statusResult = await BackendNetworkUtils.HttpPostJsonWithBearer($"{Auth.ApiBaseUrl}/api/tripo/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTimeUtc:O}", fullJson, timeoutSeconds: 600);
                if (!statusResult.Success)
                    return TripoPollResult.Error(statusResult.ErrorMessage);

                TripoStatusResponse resp;
                resp = Utils.JsonUtils.DeserializeRootOrProperty<TripoStatusResponse>(statusResult.Response, "data");

                if (resp == null)
                    return TripoPollResult.Error("Bad status response");

                onProgress?.Invoke(Math.Clamp(resp.progress / 100f, 0f, 1f));

                // A null status becomes "", which matches no terminal case, so polling continues.
                var s = (resp.status ?? "").ToLowerInvariant();
                if (s == "success")
                {
                    // The first non-null output field wins. An empty string still wins and then
                    // fails the check below.
                    string modelUrl = resp.output?.model ?? resp.output?.pbr_model ?? resp.output?.base_model;
                    if (!string.IsNullOrEmpty(modelUrl))
                        return TripoPollResult.Ok(modelUrl);

                    return TripoPollResult.Error("Task succeeded but no model URL found");
                }

                // "error" is accepted alongside the documented "failed" status as a terminal
                // failure.
                if (s == "failed" || s == "error")
                    return TripoPollResult.Error(String.IsNullOrWhiteSpace(resp.error_message) ? ("Task failed: Response: " + statusResult.Response):resp.error_message);

                // Task.Delay with the token throws when it is cancelled. Cancellation therefore
                // ends polling with an exception, not an Error result.
                await Task.Delay(TimeSpan.FromSeconds(pollStatusEverySeconds), ct);
            }
        }

        // -------------------- Multipart upload (sts token) --------------------

        private async Task<string> UploadImageToTripoAsync(PelnoRo.ImageData tex, string name)
        {
            // Encode texture to PNG bytes
            byte[] pngBytes = tex.EncodeToPNG();
            // Null or empty PNG data stops here, before any temp file or request is made.
            if (pngBytes == null || pngBytes.Length == 0)
            {
                Logger.LogError($"[Tripo] Failed to encode texture to PNG: {name}");
                return null;
            }

            var url = $"{Auth.ApiBaseUrl}/api/tripo/upload/sts";

            // The temp file sits in the system temp folder and is named from the file-friendly
            // form of the asset name.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), FileUtils.FileFriendlyName(name) + "_temp.png");
            System.IO.File.WriteAllBytes(tempPath, pngBytes);
            // Context for the upload is built around a plain object with no asset path, then
            // serialized under the key "context".
            var context = Utils.AiPayloadBuilder.WithContext(new Object(), FeatureIds.Meshing, TaskType.Mesh, name, AIGameDefinition.CurrentGameId, null, ProviderName);
            // The "file" field carries the temp file's path, not its bytes.
            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                { "file", tempPath },
                { "context", Utils.JsonUtils.SerializeForAI(new { context }) }
            };
            // Forward to backend
            var result = await BackendNetworkUtils.HttpPostMultipartWithBearer(url, fields, 60);

            // Deleted once the post has returned, before its result is checked.
            System.IO.File.Delete(tempPath);

            if (!result.Success)
            {
                Logger.LogError($"[Tripo] Image upload failed for {name}: {result.ErrorMessage}");
                return null;
            }

            var resp = Utils.JsonUtils.DeserializeRootOrProperty<TripoUploadResponse>(result.Response, "data");
            // A missing token is logged, but null is still returned, and the caller treats that as
            // a failed upload.
            if (resp?.image_token == null)
            {
                Logger.LogError($"[Tripo] Upload succeeded but no image_token in response: {result.Response}");
            }
            return resp?.image_token;
        }

        // -------------------- Pre-rig check (backend proxies) --------------------

        private async Task<string> PreRigCheckGetRigTypeAsync(string originalModelTaskId, string name)
        {
            // Asks the service which rig type fits the model behind the given task id.
            var prePayload = new
            {
                type = "animate_prerigcheck",
                original_model_task_id = originalModelTaskId
            };
            // Any failure to create the check falls back to "biped".
            var preTask = await CreateTaskAsync(prePayload, name, null, TaskType.Mesh);
            if (!preTask.Success) return "biped";

            // Fetches the status once, with no polling. If the reply has no rig_type yet, for
            // example while the task is still queued, the result is "biped".
            var preTaskDone = await FetchTaskStatusAsync(preTask.TaskId);
            var rig = preTaskDone?.output?.rig_type;
            return string.IsNullOrEmpty(rig) ? "biped" : rig;
        }

        private async Task<TripoStatusResponse> FetchTaskStatusAsync(string taskId)
        {
            // Builds the same escaped task path as PollTaskAsync, for a single request.
            var statusUrl = $"task/{BackendNetworkUtils.Escape(taskId)}";
            var fullJson = Utils.AiPayloadBuilder.ToAiJson(
                Utils.AiPayloadBuilder.WithContext(new EmptyPayload(), FeatureIds.Meshing, TaskType.Mesh, "pre_rig_check", AIGameDefinition.CurrentGameId, null, ProviderName));

            // A single status request whose start time is now. Any transport failure returns null.
            var statusResult = await BackendNetworkUtils.HttpPostJsonWithBearer($"{Auth.ApiBaseUrl}/api/tripo/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={DateTime.UtcNow:O}", fullJson, timeoutSeconds: 600);
            if (!statusResult.Success) return null;
            return Utils.JsonUtils.DeserializeRootOrProperty<TripoStatusResponse>(statusResult.Response, "data");
        }

        // Required upload path for animate_rig
        private async Task<(string bucket, string key)> UploadModelToTripoStsAsync(string meshFilePath)
        {
            // Goes to the model upload endpoint rather than the image STS endpoint.
            var url = $"{Auth.ApiBaseUrl}/api/tripo/upload/model";

            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                { "file", meshFilePath }
            };

            // Allows 120 seconds, twice the image upload timeout, for larger mesh files.
            var result = await BackendNetworkUtils.HttpPostMultipartWithBearer(url, fields, 120);
            if (!result.Success)
            {
                Logger.LogError($"[Tripo] Model upload failed: {result.ErrorMessage}");
                return (null, null);
            }

            // Parsed directly, not through the root-or-"data" helper, so bucket and key must sit
            // at the root of the reply.
            var resp = JsonConvert.DeserializeObject<TripoTypes.TripoUploadModelResponse>(result.Response);
            return (resp?.bucket, resp?.key);
        }

        private async Task<string> ImportModelAsync(string bucket, string key, CancellationToken ct = default)
        {
            // The @ prefix lets the C# keyword "object" be used as the JSON property name the
            // import task expects.
            var payload = new
            {
                type = "import_model",
                file = new { @object = new { bucket, key } }
            };

            // Created with the default Mesh task type and no asset path, under the name
            // "import_model".
            var submit = await CreateTaskAsync(payload, "import_model");
            if (!submit.Success) return null;

            // Progress from the import is discarded. The import task id is returned only once that
            // task has succeeded.
            var poll = await PollTaskAsync(submit.TaskId, _ => { }, "import_model", DateTime.UtcNow, ct: ct);
            return poll.Success ? submit.TaskId : null;
        }
    }
}
