/*
 * Rigs a character mesh through the backend's Uthana GraphQL proxy, caches the rigged GLB and
 * loads it into the scene. RigAndAnimate drives the whole flow: it uploads the mesh to get a
 * character id and, if enableMotionGeneration is set, asks for three text-to-motion clips. Each
 * clip is saved as its own GLB. Next it downloads the rigged character with retries and writes it
 * to the cache, then loads it and the clip files through the core mesh loader. Each request goes
 * to the backend with a bearer token and a context object built from ProviderName and the current
 * game id. Helper methods report failure through small Success/ErrorMessage result objects instead
 * of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelnoRo;

namespace AILib.Internal
{
    using Utils = global::Utils;
    /// <summary>
    /// Rigs a character mesh through the backend's Uthana proxy and optionally generates
    /// text-to-motion clips for it.
    /// </summary>
    public class UthanaClient : ICharacterRigger
    {
        /// <summary>
        /// Defaults to false. In that case RigAndAnimate skips the whole motion block and only the
        /// rigged base mesh is produced.
        /// </summary>
        private bool enableMotionGeneration;
        /// <summary>
        /// Goes into every request context and is the provider key for AbandonedTaskDrain.Guard, so
        /// it should be set before RigAndAnimate runs.
        /// </summary>
        public string ProviderName;

        /// <summary>
        /// Progress runs from 0.6 through 1.0, since the stages before it belong to mesh
        /// generation. Upload reports 0.6, rigging 0.7, motions about 0.85 to 0.98, import 0.98 and
        /// completion 1.0. Only an upload failure, a base download failure or a failed import abort
        /// the call. A failed motion clip is skipped. Cancellation through ct reaches only the
        /// motion wait and the retry delays.
        /// </summary>
        public async Task<ModelGenerationResult> RigAndAnimate(string meshPath, Action<float, string> progress, string category = null, string assetName = null, string assetPath = null, string mediaType = null, string meshGenerationTaskId = null, string meshProviderName = null, CancellationToken ct = default)
        {
            var stopwatch = Stopwatch.StartNew();
            progress?.Invoke(0.6f, "Uploading character (Uthana) (" + assetName + ")");
            var requestStartTime = DateTime.UtcNow;
            // The character id returned here keys every later request: motion generation, the
            // motion file path and the rigged GLB download.
            var characterUploadResult = await UploadCharacterAsync(meshPath, assetName, assetPath);
            if (!characterUploadResult.Success)
            {
                return ModelGenerationUtils.Fail("Character upload failed: " + characterUploadResult.ErrorMessage, progress);
            }

            progress?.Invoke(0.7f, "Auto-rigging character (Uthana) (" + assetName + ")");

            var motionPaths = new List<string>();
            string baseMotionUrl = null;
            // Motion clips are requested before the rigged base is downloaded. Every step inside
            // is best-effort: a clip whose start, wait or download fails is left out of
            // motionPaths.
            if (enableMotionGeneration)
            {
                // Clips go in the folder of the rigged-character cache path, so they sit next to
                // the base GLB when no assetPath is given.
                string motionFolder = Path.GetDirectoryName(MeshCacheManager.MakeRiggedCharacterPath(category, assetName));
                Directory.CreateDirectory(motionFolder);
                var basicMotions = new[] { "walk casually", "run in place", "idle standing" };
                // The three prompts run one after another, not in parallel, and each one is
                // awaited fully before the next starts.
                foreach (string motionPrompt in basicMotions)
                {
                    progress?.Invoke(0.85f, "Generating motion: " + motionPrompt + " (Uthana) (" + assetName + ")");
                    var motionStartResult = await StartMotionGenerationAsync(characterUploadResult.CharacterId, motionPrompt, assetName, assetPath);
                    if (motionStartResult.Success)
                    {
                        // The wait is wrapped by AbandonedTaskDrain.Guard under ProviderName and
                        // the motion id, with the guard passing its own token to the wait. Each
                        // clip gets an equal share of a 0.13 progress band. With three prompts a
                        // finished clip reports 0.85 + 1 × 0.13 / 3 ≈ 0.893.
                        var motionWaitResult = await AbandonedTaskDrain.Guard<UthanaMotionWaitResult>(
                            ProviderName,
                            motionStartResult.MotionId,
                            ct,
                            token => WaitForMotionAsync(
                                characterUploadResult.CharacterId,
                                motionStartResult.MotionId,
                                (p, msg) => progress?.Invoke(0.85f + p * 0.13f / basicMotions.Length, msg),
                                requestStartTime,
                                assetPath,
                                2f,
                                token));
                        if (motionWaitResult.Success)
                        {
                            // Spaces in the prompt become underscores. For asset "Bob" and prompt
                            // "walk casually" the file is Bob_motion_walk_casually.glb.
                            string motionPath = Path.Combine(motionFolder, assetName + "_motion_" + motionPrompt.Replace(" ", "_") + ".glb");
                            var motionDownload = await DownloadMotionAsync(motionWaitResult.MotionUrl, motionPath, characterUploadResult.CharacterId, motionStartResult.MotionId, assetPath);
                            if (motionDownload.Success)
                            {
                                motionPaths.Add(motionPath);
                                // Only the first clip that downloads successfully sets
                                // baseMotionUrl; later clips leave it unchanged.
                                if (baseMotionUrl == null)
                                {
                                    baseMotionUrl = motionWaitResult.MotionUrl;
                                }
                            }
                        }
                    }
                }
            }

            // Allows up to 15 attempts with a first delay of 2 seconds. The helper's 0–1 progress
            // is mapped into 0.6–0.85, so attempt 1 of 15 reports about 0.617.
            var baseDownloadResult = await DownloadCharacterWithRetry(
                characterUploadResult.CharacterId,
                (p, msg) => progress?.Invoke(0.6f + p * 0.25f, msg),
                15,
                2f,
                ct);
            if (!baseDownloadResult.Success)
            {
                return ModelGenerationUtils.Fail("Base character download failed: " + baseDownloadResult.ErrorMessage, progress);
            }

            // assetPath is taken relative to the generation cache root. If assetPath is rooted,
            // Path.Combine returns it unchanged. Without an assetPath the base is cached at the
            // rigged-character path, in the same folder as the motion clips.
            string baseGlbPath = assetPath != null
                ? Path.Combine(PathLocations.GenerationCacheRoot, assetPath)
                : MeshCacheManager.MakeRiggedCharacterPath(category, assetName);
            // Writes the bytes with the directory created first, so the cache folder need not
            // exist yet.
            FileUtils.WriteAllBytesWithDirectory(baseGlbPath, baseDownloadResult.Bytes);
            // Saves metadata with the source tag "uthana:rig+motion" even when no motion clips
            // were produced.
            MeshCacheManager.SaveAssetMetadata(assetName, category, "uthana:rig+motion", baseGlbPath);

            progress?.Invoke(0.98f, "Importing rigged character (" + assetName + ")");
            object go = await (Task<object>)PelnoRo.CoreServices.MeshLoader.LoadAsync(category, assetName, "uthana", baseGlbPath, true, PelnoRo.MeshAlphaMode.Opaque);
            // A null object is treated as a failure only when the loader can load meshes. Without
            // loading support the method goes on and returns a result holding a null object and
            // the saved path.
            if (go == null && PelnoRo.CoreServices.MeshLoader.SupportsLoading)
            {
                return ModelGenerationUtils.Fail("Rig import failed (" + assetName + "): " + (PelnoRo.CoreServices.MeshLoader?.LastError ?? "unknown"), progress);
            }

            // Runs after the base mesh is loaded, so clips are registered only once the rigged
            // character exists.
            await AttachMotionsFromGlb(go, motionPaths, progress);
            progress?.Invoke(1f, "Done (" + assetName + ")");

            stopwatch.Stop();
            AIDebugLogger.LogResponse(
                "Uthana Rig (" + assetName + ")",
                string.Format("Rigged in {0:F2}s", stopwatch.Elapsed.TotalSeconds),
                (JObject)null,
                AILogType.General,
                (float)stopwatch.Elapsed.TotalSeconds,
                (string)null);

            // MeshBytes holds the downloaded GLB bytes exactly as they were written to
            // baseGlbPath.
            return new ModelGenerationResult(go, baseGlbPath) { MeshBytes = baseDownloadResult.Bytes };
        }

        /// <summary>
        /// Builds a GraphQL multipart upload. The operations JSON leaves variables.file null, the
        /// map ties form field "0" to that variable, and field "0" carries the mesh path. A
        /// response without data.create_character.character counts as failure, and the raw body
        /// goes into the error text.
        /// </summary>
        private async Task<UthanaCharacterUploadResult> UploadCharacterAsync(string meshPath, string characterName, string assetPath = null)
        {
            string url = PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/uthana/graphql";
            // JsonConvert.ToString wraps the name as a quoted, escaped JSON string, so quotes or
            // backslashes in a character name keep the operations document valid.
            string operations = "{\"query\":\"mutation CreateCharacter($file: Upload!, $name: String!) { create_character(file: $file, name: $name) { character { id name } } }\",\"variables\":{\"file\":null,\"name\":" + JsonConvert.ToString(characterName) + "},\"operationName\":\"CreateCharacter\"}";
            string map = "{\"0\":[\"variables.file\"]}";
            var fields = new Dictionary<string, string>
            {
                { "operations", operations },
                { "map", map },
                { "0", meshPath },
                {
                    "context",
                    Utils.JsonUtils.SerializeForAI(new
                    {
                        context = (object)Utils.AiPayloadBuilder.WithContext(new object(), FeatureIds.CharacterRigging, TaskType.Rigging, characterName, AIGameDefinition.CurrentGameId, assetPath, ProviderName)
                    }.context)
                }
            };

            // The upload is given a much longer timeout value (600) than the 60 used by the motion
            // requests.
            HttpResult result = await BackendNetworkUtils.HttpPostMultipartWithBearer(url, fields, 600);
            if (!result.Success)
            {
                return UthanaCharacterUploadResult.FailureResult(result.ErrorMessage);
            }

            var response = JsonConvert.DeserializeObject<UthanaCharacterUploadResponse>(result.Response);
            // The null-conditional chain means a missing data, create_character or character level
            // yields a failure and not a null reference exception.
            if (response == null || response.data?.create_character?.character == null)
            {
                return UthanaCharacterUploadResult.FailureResult("Bad character upload response: " + result.Response);
            }

            return UthanaCharacterUploadResult.SuccessResult(response.data.create_character.character.id);
        }

        /// <summary>
        /// Starts one text-to-motion job from a prompt and returns its motion id. The context label
        /// is characterName + "_" + motionPrompt, for example "Bob_walk casually", which tells each
        /// clip's requests apart.
        /// </summary>
        private async Task<UthanaMotionStartResult> StartMotionGenerationAsync(string characterId, string motionPrompt, string characterName, string assetPath = null)
        {
            string url = PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/uthana/graphql";
            var payload = new
            {
                query = "mutation CreateTextToMotion($prompt: String!) { create_text_to_motion(prompt: $prompt) { motion { id name } } }",
                variables = new { prompt = motionPrompt },
                operationName = "CreateTextToMotion"
            };
            string body = Utils.AiPayloadBuilder.ToAiJson(Utils.AiPayloadBuilder.WithContext(payload, FeatureIds.CharacterRigging, TaskType.MotionGeneration, characterName + "_" + motionPrompt, AIGameDefinition.CurrentGameId, assetPath, ProviderName));

            HttpResult result = await BackendNetworkUtils.HttpPostJsonWithBearer(url, body, 60, default);
            if (!result.Success)
            {
                return UthanaMotionStartResult.FailureResult(result.ErrorMessage);
            }

            var response = JsonConvert.DeserializeObject<UthanaMotionStartResponse>(result.Response);
            if (response == null || response.data?.create_text_to_motion?.motion == null)
            {
                return UthanaMotionStartResult.FailureResult("Bad motion start response: " + result.Response);
            }

            return UthanaMotionStartResult.SuccessResult(response.data.create_text_to_motion.motion.id);
        }

        /// <summary>
        /// Sends a single GetMotion query. Success means the motion record came back. The returned
        /// MotionUrl is a relative path built from the two ids, not a URL taken from the response.
        /// </summary>
        private async Task<UthanaMotionWaitResult> WaitForMotionAsync(string characterId, string motionId, Action<float, string> progress, DateTime requestStartTime, string assetPath = null, float pollSeconds = 2f, CancellationToken ct = default)
        {
            var payload = new
            {
                query = "query GetMotion($id: String!) { motion(id: $id) { id name created duration } }",
                variables = new { id = motionId }
            };
            string body = Utils.AiPayloadBuilder.ToAiJson(Utils.AiPayloadBuilder.WithContext(payload, FeatureIds.CharacterRigging, TaskType.MotionGeneration, motionId, AIGameDefinition.CurrentGameId, assetPath, ProviderName));

            HttpResult result = await BackendNetworkUtils.HttpPostJsonWithBearer(PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/uthana/graphql", body, 60, default);
            if (!result.Success)
            {
                return UthanaMotionWaitResult.FailureResult(result.ErrorMessage);
            }

            var response = JsonConvert.DeserializeObject<UthanaMotionResponse>(result.Response);
            if (response == null || response.data?.motion == null)
            {
                return UthanaMotionWaitResult.FailureResult("Bad motion status JSON");
            }

            progress?.Invoke(1f, "Motion ready: " + response.data.motion.name);
            // For character "c1" and motion "m1" this gives
            // motion/file/motion_viewer/c1/m1/glb/c1-m1.glb, which DownloadMotionAsync prefixes
            // with the API base and "/api/uthana/".
            return UthanaMotionWaitResult.SuccessResult("motion/file/motion_viewer/" + characterId + "/" + motionId + "/glb/" + characterId + "-" + motionId + ".glb");
        }

        /// <summary>
        /// Gets a fresh bearer token for each download and streams the file to savePath, then reads
        /// the saved file back to fill the result bytes.
        /// </summary>
        private async Task<UthanaDownloadResult> DownloadMotionAsync(string motionUrl, string savePath, string characterId, string motionId, string assetPath = null)
        {
            string downloadUrl = PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/uthana/" + motionUrl;
            string token = await PelnoRo.CoreServices.Auth.AcquireTokenAsync();
            string authHeader = "Bearer " + token;
            (bool ok, string error) = await FileUtils.DownloadFileAsync(downloadUrl, savePath, authHeader);
            if (!ok)
            {
                return UthanaDownloadResult.FailureResult(error);
            }

            byte[] bytes;
            // If the download reports success but no file exists at savePath, the result is still
            // a success, with an empty byte array.
            if (File.Exists(savePath))
            {
                bytes = await File.ReadAllBytesAsync(savePath);
            }
            else
            {
                bytes = new byte[0];
            }

            return UthanaDownloadResult.SuccessResult(bytes);
        }

        /// <summary>
        /// Fetches the rigged GLB straight into memory with a new HttpClient and a 120-second
        /// timeout. Any exception, such as a non-success status or a timeout, becomes a failure
        /// result whose message starts with "Download failed: ".
        /// </summary>
        private async Task<UthanaDownloadResult> DownloadCharacterAsync(string characterId)
        {
            string downloadUrl = PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/uthana/motion/bundle/" + characterId + "/character.glb";
            string token = await PelnoRo.CoreServices.Auth.AcquireTokenAsync();
            try
            {
                using (var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) })
                {
                    httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    return UthanaDownloadResult.SuccessResult(await httpClient.GetByteArrayAsync(downloadUrl));
                }
            }
            catch (Exception e)
            {
                return UthanaDownloadResult.FailureResult("Download failed: " + e.Message);
            }
        }

        /// <summary>
        /// Treats a failed download as "not ready yet" and tries again. The delay grows by ×1.5
        /// with a cap of 10 seconds: 2, 3, 4.5, 6.75, then 10 for every later attempt. A delay
        /// follows every failed attempt, including the last, before the timeout failure is
        /// returned.
        /// </summary>
        private async Task<UthanaDownloadResult> DownloadCharacterWithRetry(string characterId, Action<float, string> progress, int maxAttempts = 15, float initialDelaySeconds = 2f, CancellationToken ct = default)
        {
            float delay = initialDelaySeconds;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                progress?.Invoke(Math.Clamp((float)attempt / maxAttempts, 0f, 1f), string.Format("Waiting for rigged GLB ({0}/{1})", attempt, maxAttempts));
                var result = await DownloadCharacterAsync(characterId);
                if (result.Success)
                {
                    return result;
                }

                // Task.Delay throws when ct is cancelled, so cancellation ends the retry loop with
                // an exception and not with a failure result.
                await Task.Delay(TimeSpan.FromSeconds(delay), ct);
                delay = Math.Min(delay * 1.5f, 10f);
            }

            return UthanaDownloadResult.FailureResult("Timed out waiting for rigged GLB");
        }

        /// <summary>
        /// Passes no root to the loader: each clip file is loaded on its own under the "anim"
        /// category with its file name as the asset name. A null or empty list does nothing.
        /// </summary>
        private async Task AttachMotionsFromGlb(object root, List<string> motionGlbPaths, Action<float, string> progress)
        {
            if (motionGlbPaths == null || motionGlbPaths.Count == 0)
            {
                return;
            }

            foreach (string glbPath in motionGlbPaths)
            {
                // The load result is discarded; progress is reported at 0.99 for each clip
                // whatever the load returned.
                await (Task<object>)PelnoRo.CoreServices.MeshLoader.LoadAsync("anim", Path.GetFileNameWithoutExtension(glbPath), "uthana-motion", glbPath, false, PelnoRo.MeshAlphaMode.Opaque);
                progress?.Invoke(0.99f, "Registered motion clip " + Path.GetFileNameWithoutExtension(glbPath));
            }
        }
    }

    /// <summary>
    /// The nested data → create_character → character classes mirror the GraphQL reply shape, so
    /// Newtonsoft can fill them by field name.
    /// </summary>
    [Serializable]
    public class UthanaCharacterUploadResponse
    {
        public UthanaCharacterUploadData data;
    }

    [Serializable]
    public class UthanaCharacterUploadData
    {
        public UthanaCharacterCreate create_character;
    }

    [Serializable]
    public class UthanaCharacterCreate
    {
        public UthanaCharacter character;
    }

    /// <summary>
    /// Only id is read in this file; the name, created and assets fields come along with the
    /// response shape.
    /// </summary>
    [Serializable]
    public class UthanaCharacter
    {
        public string id;
        public string name;
        public string created;
        public UthanaAsset[] assets;
    }

    [Serializable]
    public class UthanaAsset
    {
        public string id;
        public string filename;
    }

    [Serializable]
    public class UthanaCharacterResponse
    {
        public UthanaCharacterData data;
    }

    [Serializable]
    public class UthanaCharacterData
    {
        public UthanaCharacter character;
    }

    [Serializable]
    public class UthanaMotionStartResponse
    {
        public UthanaMotionStartData data;
    }

    [Serializable]
    public class UthanaMotionStartData
    {
        public UthanaMotionCreate create_text_to_motion;
    }

    [Serializable]
    public class UthanaMotionCreate
    {
        public UthanaMotion motion;
    }

    /// <summary>
    /// duration is a float. The GetMotion query asks for it, but only name is read, for the
    /// progress message.
    /// </summary>
    [Serializable]
    public class UthanaMotion
    {
        public string id;
        public string name;
        public string created;
        public float duration;
    }

    [Serializable]
    public class UthanaMotionResponse
    {
        public UthanaMotionData data;
    }

    [Serializable]
    public class UthanaMotionData
    {
        public UthanaMotion motion;
    }

    /// <summary>
    /// All five result classes follow one pattern: private setters, with the only construction
    /// through the SuccessResult/FailureResult factories, so Success always matches which fields
    /// are filled.
    /// </summary>
    public class UthanaCharacterUploadResult
    {
        public bool Success { get; private set; }
        public string CharacterId { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UthanaCharacterUploadResult SuccessResult(string characterId)
        {
            return new UthanaCharacterUploadResult { Success = true, CharacterId = characterId };
        }

        public static UthanaCharacterUploadResult FailureResult(string error)
        {
            return new UthanaCharacterUploadResult { Success = false, ErrorMessage = error };
        }
    }

    public class UthanaCharacterWaitResult
    {
        public bool Success { get; private set; }
        public UthanaCharacter Character { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UthanaCharacterWaitResult SuccessResult(UthanaCharacter character)
        {
            return new UthanaCharacterWaitResult { Success = true, Character = character };
        }

        public static UthanaCharacterWaitResult FailureResult(string error)
        {
            return new UthanaCharacterWaitResult { Success = false, ErrorMessage = error };
        }
    }

    public class UthanaMotionStartResult
    {
        public bool Success { get; private set; }
        public string MotionId { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UthanaMotionStartResult SuccessResult(string motionId)
        {
            return new UthanaMotionStartResult { Success = true, MotionId = motionId };
        }

        public static UthanaMotionStartResult FailureResult(string error)
        {
            return new UthanaMotionStartResult { Success = false, ErrorMessage = error };
        }
    }

    public class UthanaMotionWaitResult
    {
        public bool Success { get; private set; }
        public string MotionUrl { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UthanaMotionWaitResult SuccessResult(string motionUrl)
        {
            return new UthanaMotionWaitResult { Success = true, MotionUrl = motionUrl };
        }

        public static UthanaMotionWaitResult FailureResult(string error)
        {
            return new UthanaMotionWaitResult { Success = false, ErrorMessage = error };
        }
    }

    /// <summary>
    /// Bytes is null on failure and may be an empty array on success, as the motion download path
    /// shows.
    /// </summary>
    public class UthanaDownloadResult
    {
        public bool Success { get; private set; }
        public byte[] Bytes { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UthanaDownloadResult SuccessResult(byte[] bytes)
        {
            return new UthanaDownloadResult { Success = true, Bytes = bytes };
        }

        public static UthanaDownloadResult FailureResult(string error)
        {
            return new UthanaDownloadResult { Success = false, ErrorMessage = error };
        }
    }
}
