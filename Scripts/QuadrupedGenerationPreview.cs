/*
 * Turns a text description of an animal into a rigged, walking model placed under this GameObject.
 * GenerateAsync refuses overlapping runs and clears IsGenerating in a finally block, while
 * DoGenerate runs the steps in order: a square image from the mesh input image generator, an
 * image-to-model task on Tripo, an animate_rig task on that mesh task, then an animate_retarget
 * walk task on the rig task. Each Tripo task is created and polled through the backend. Every
 * intermediate file goes into one timestamped run folder. The final GLB is imported with
 * MeshLoader and given its clips through glTFast. Progress and StatusText advance with each step,
 * and any failure ends the run through Fail.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using FileUtils = PelnoRo.FileUtils;
using PelnoRo.Core.AILib;
using GLTFast;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Utils;
using MeshLoader = AILib.MeshLoader;

public class QuadrupedGenerationPreview : MonoBehaviour
{
    [Header("Animal Settings")]
    [SerializeField]
    [TextArea(3, 10)]
    string animalDescription = "A majestic brown horse with a flowing mane, standing in a natural pose";

    [SerializeField] string animalName = "TestHorse";

    [Header("Output")]
    [SerializeField] string outputFolder = "QuadrupedOutput";

    /// <summary>
    /// These properties have public getters and private setters, so other code can watch a run
    /// without changing it.
    /// </summary>
    public bool IsGenerating { get; private set; }

    /// <summary>
    /// False when AIManager.Init is null as well as when it is not yet initialized.
    /// </summary>
    public bool IsAIManagerReady => AIManager.Init?.Initialized ?? false;
    public string StatusText { get; private set; } = "Idle";
    public float Progress { get; private set; }
    /// <summary>
    /// Set at the start of DoGenerate, so it points at the run folder even when a later step fails.
    /// </summary>
    public string OutputPath { get; private set; }

    /// <summary>
    /// Holds only the most recent successful result; the next run destroys it before starting.
    /// </summary>
    GameObject generatedAnimal;

    public void Generate()
    {
        GenerateAsync().Forget();
    }

    async UniTaskVoid GenerateAsync()
    {
        // A refused call leaves Progress and StatusText as the running generation set them.
        if (IsGenerating)
        {
            Debug.LogWarning("<color=orange>Generation already in progress!</color>");
            return;
        }

        IsGenerating = true;
        Progress = 0f;
        StatusText = "Starting...";

        // There is no catch here, so an exception from DoGenerate skips Fail and leaves StatusText
        // at its last step text; only IsGenerating is reset.
        try
        {
            await DoGenerate();
        }
        finally
        {
            IsGenerating = false;
        }
    }

    async UniTask DoGenerate()
    {
        var sw = Stopwatch.StartNew();

        // The file-friendly name is used in every saved file name and as the base name sent with
        // each Tripo request.
        var safeName = FileUtils.FileFriendlyName(animalName);
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // With the defaults this is
        // GenerationCacheRoot/QuadrupedOutput/{safeName}_yyyyMMdd_HHmmss, so each run gets its own
        // folder.
        var runFolder = Path.Combine(PathLocations.GenerationCacheRoot, outputFolder, $"{safeName}_{timestamp}");
        Directory.CreateDirectory(runFolder);
        OutputPath = runFolder;

        Debug.Log("<color=cyan>═══ QUADRUPED GENERATION ═══</color>");
        Debug.Log($"<color=yellow>Name: {animalName}</color>");
        Debug.Log($"<color=yellow>Description: {animalDescription}</color>");
        Debug.Log($"<color=yellow>Output: {runFolder}</color>");

        // The old animal is destroyed before any step runs, so a run that fails leaves no model
        // under this object.
        if (generatedAnimal != null)
        {
            DestroyImmediate(generatedAnimal);
        }

        // ── Step 1/4: Generate image ──
        SetProgress(0.00f, "Generating image...");
        var imagePrompt = BuildQuadrupedImagePrompt(animalDescription);
        Debug.Log("<color=white>[1/4] Generating image...</color>");

        // An empty reference list makes this a text-only generation driven by imagePrompt.
        var generatedImages = await AISwitchboard.Obj.MeshInputImageGenerator.GenerateImages(
            new System.Collections.Generic.List<PelnoRo.ImageData>(),
            "Local",
            "Animals",
            512,
            outputData: OutputData.Square,
            prompt: imagePrompt,
            assetName: safeName,
            assetPath: $"Local/{safeName}_{timestamp}.jpg",
            logType: AILogType.Image);

        // The null-conditional chain turns a null list, an empty list or a missing texture into
        // tex == null, which all end in Fail.
        var generatedImage = generatedImages?.FirstOrDefault();
        var tex = generatedImage?.Texture?.ToTexture2D();
        // Fail only logs and sets StatusText, so each step returns right after it and Progress
        // stays at the value of the step that failed.
        if (tex == null) { Fail("Image generation failed"); return; }

        var imagePath = Path.Combine(runFolder, safeName + "_image.png");
        File.WriteAllBytes(imagePath, tex.EncodeToPNG());
        Debug.Log($"<color=lime>✓ Image saved → {imagePath}</color>");

        // ── Step 2/4: Generate 3D mesh via Tripo direct ──
        SetProgress(0.20f, "Generating 3D mesh...");
        Debug.Log("<color=white>[2/4] Generating 3D mesh...</color>");

        // The same texture that was saved as PNG is uploaded; a null or empty token means the
        // upload failed.
        var uploadedFileKey = await UploadImageToTripo(tex, safeName);
        if (string.IsNullOrEmpty(uploadedFileKey)) { Fail("Image upload to Tripo failed"); return; }

        // CreateTripoTask wraps this anonymous object in the context envelope; the uploaded token
        // is passed as the png file input.
        var meshTaskId = await CreateTripoTask(
            new
            {
                type = "image_to_model",
                model_version = "v3.1-20260211",
                file = new { type = "png", file_token = uploadedFileKey },
                face_limit = 10000,
                texture = true,
                pbr = true,
                texture_quality = "standard"
            },
            safeName
        );
        if (string.IsNullOrEmpty(meshTaskId)) { Fail("Mesh task creation failed"); return; }

        Debug.Log($"<color=cyan>[QuadrupedGen] Mesh Task ID: {meshTaskId}</color>");
        // Maps task progress into 0.20–0.40, e.g. a reported 50% gives p = 0.5, Progress 0.30 and
        // the text "Generating mesh (50%)".
        var (meshOk, meshUrl, meshError) = await PollTripoTask(meshTaskId, p =>
        {
            SetProgress(0.20f + 0.2f * p, $"Generating mesh ({Mathf.RoundToInt(p * 100)}%)");
        }, safeName);
        if (!meshOk) { Fail($"Mesh generation failed: {meshError}"); return; }

        var meshPath = Path.Combine(runFolder, safeName + "_mesh.glb");
        // The GLB is fetched from the URL that PollTripoTask returned and saved as-is.
        var meshDownload = await BackendNetworkUtils.HttpGetBinaryWithRetry(meshUrl, timeoutSeconds: 60);
        if (!meshDownload.Success) { Fail($"Mesh download failed: {meshDownload.ErrorMessage}"); return; }
        File.WriteAllBytes(meshPath, meshDownload.Data);
        Debug.Log($"<color=lime>✓ Mesh saved → {meshPath}</color>");

        // ── Step 3/4: Rig via Tripo animate_rig v2.5 ──
        SetProgress(0.45f, "Rigging...");
        Debug.Log("<color=white>[3/4] Rigging...</color>");

        // The rig task refers to the mesh task by its id instead of uploading the downloaded GLB.
        var rigTaskId = await CreateTripoTask(
            new { type = "animate_rig", original_model_task_id = meshTaskId, model_version = "v2.5-20260210", out_format = "glb" },
            safeName
        );
        if (string.IsNullOrEmpty(rigTaskId)) { Fail("Rig task creation failed"); return; }

        Debug.Log($"<color=cyan>[QuadrupedGen] Rig Task ID: {rigTaskId} (model_version: v2.5-20260210)</color>");
        // Rig progress fills 0.45–0.60.
        var (rigOk, rigUrl, rigError) = await PollTripoTask(rigTaskId, p =>
        {
            SetProgress(0.45f + 0.15f * p, $"Rigging ({Mathf.RoundToInt(p * 100)}%)");
        }, safeName);
        if (!rigOk) { Fail($"Rigging failed: {rigError}"); return; }

        var rigPath = Path.Combine(runFolder, safeName + "_rigged.glb");
        var rigDownload = await BackendNetworkUtils.HttpGetBinaryWithRetry(rigUrl, timeoutSeconds: 60);
        if (!rigDownload.Success) { Fail($"Rigged model download failed: {rigDownload.ErrorMessage}"); return; }
        File.WriteAllBytes(rigPath, rigDownload.Data);
        Debug.Log($"<color=lime>✓ Rigged model saved → {rigPath}</color>");

        // ── Step 4/4: Animate walk via Tripo animate_retarget ──
        SetProgress(0.65f, "Applying walk animation...");
        Debug.Log("<color=white>[4/4] Applying walk animation...</color>");

        // Presets are tried in order and the first success wins; a preset whose task cannot be
        // created is skipped without a warning.
        var walkPresets = new[] { "preset:quadruped:walk", "preset:walk" };
        string animUrl = null;
        foreach (var preset in walkPresets)
        {
            Debug.Log($"<color=white>  Trying animation preset: {preset}</color>");
            var animTaskId = await CreateTripoTask(
                new { type = "animate_retarget", original_model_task_id = rigTaskId, out_format = "glb", animation = preset },
                safeName
            );
            if (string.IsNullOrEmpty(animTaskId)) { continue; }

            // Each preset attempt maps its progress into 0.65–0.85, so Progress goes back to 0.65
            // when the second preset starts.
            var (animOk, url, animError) = await PollTripoTask(animTaskId, p =>
            {
                SetProgress(0.65f + 0.20f * p, $"Animating ({Mathf.RoundToInt(p * 100)}%)");
            }, safeName);

            if (animOk) { animUrl = url; Debug.Log($"<color=lime>✓ Animation succeeded with preset: {preset}</color>"); break; }
            Debug.LogWarning($"<color=orange>Preset '{preset}' failed: {animError} — trying next...</color>");
        }
        // animUrl stays null only when no preset both created a task and succeeded.
        if (string.IsNullOrEmpty(animUrl)) { Fail("All animation presets failed"); return; }

        var animPath = Path.Combine(runFolder, safeName + "_animated.glb");
        var animDownload = await BackendNetworkUtils.HttpGetBinaryWithRetry(animUrl, timeoutSeconds: 60);
        if (!animDownload.Success) { Fail($"Animated model download failed: {animDownload.ErrorMessage}"); return; }
        File.WriteAllBytes(animPath, animDownload.Data);
        Debug.Log($"<color=lime>✓ Animated model saved → {animPath}</color>");

        // ── Import into Unity ──
        SetProgress(0.90f, "Importing into Unity...");
        // The animated GLB is imported, not the rigged one, and it is loaded as a character.
        var result = await MeshLoader.Do("Animals", safeName, "tripo", animPath, isCharacter: true);
        if (result == null) { Fail("Mesh import failed"); return; }

        // ── Attach walk animation from GLB ──
        SetProgress(0.95f, "Attaching walk animation...");
        // Failures here only log warnings, so the run still completes with a static model.
        await AttachAnimationFromGlb(result, animPath);

        generatedAnimal = result;
        generatedAnimal.transform.SetParent(transform);
        generatedAnimal.transform.localPosition = Vector3.zero;
        generatedAnimal.transform.localRotation = Quaternion.identity;

        SetProgress(1f, "Done!");
        Debug.Log($"<color=lime>✓ Quadruped generation complete in {sw.Elapsed.TotalSeconds:F1}s</color>");
        Debug.Log($"<color=cyan>All files saved to: {runFolder}</color>");
    }

    /// <summary>
    /// Sets both values together so the status text always matches the progress shown.
    /// </summary>
    void SetProgress(float value, string status)
    {
        Progress = value;
        StatusText = status;
    }

    /// <summary>
    /// Progress is left untouched so it still shows how far the run got.
    /// </summary>
    void Fail(string message)
    {
        Debug.LogError($"<color=red>✗ {message}</color>");
        StatusText = message;
    }

    /// <summary>
    /// Loads the AnimationClips from a GLB via glTFast and attaches them to a
    /// legacy Animation component, playing the first one in a loop.
    /// </summary>
    async UniTask AttachAnimationFromGlb(GameObject root, string glbPath)
    {
        // gltf.Load takes a Uri, so the saved path is made absolute and turned into a file URI.
        var uri = new System.Uri(Path.GetFullPath(glbPath));
        // A second, separate import of the same GLB, used only to read its clips.
        var gltf = new GltfImport();
        var success = await gltf.Load(uri);
        if (!success)
        {
            Debug.LogWarning($"[QuadrupedGen] Failed to load GLB for animation: {glbPath}");
            return;
        }

        var clips = gltf.GetAnimationClips();
        if (clips == null || clips.Length == 0)
        {
            Debug.LogWarning($"[QuadrupedGen] No animation clips found in {glbPath}");
            return;
        }

        // An existing Animation component is reused instead of adding a second one.
        var anim = root.GetComponent<Animation>();
        if (anim == null)
        {
            anim = root.AddComponent<Animation>();
        }
        anim.playAutomatically = true;

        foreach (var clip in clips)
        {
            // The legacy Animation component only plays clips marked legacy, and Loop makes the
            // walk repeat.
            clip.legacy = true;
            clip.wrapMode = WrapMode.Loop;
            // Clips with no name are registered as "walk".
            var clipName = string.IsNullOrEmpty(clip.name) ? "walk" : clip.name;
            anim.AddClip(clip, clipName);
            // The first clip added becomes the default that Play starts.
            if (anim.clip == null)
            {
                anim.clip = clip;
            }
        }

        anim.Play();
        Debug.Log($"<color=lime>✓ Walk animation attached and playing ({clips.Length} clip(s))</color>");
    }

    /// <summary>
    /// A side profile with all four legs on the ground and a white background gives the
    /// image-to-model step a full view of the legs.
    /// </summary>
    static string BuildQuadrupedImagePrompt(string description) =>
        "Create an isolated image of an animal.\n"
        + $"Description: {description}\n\n"
        + "Requirements:\n"
        + " - Draw exactly ONE animal, full body visible, no cropping.\n"
        + " - Side profile view (perpendicular to camera) so all four legs are clearly visible.\n"
        + " - Standing in a relaxed natural pose with all four legs on the ground.\n"
        + " - No accessories, saddle, rider, or surrounding objects.\n"
        + " - Generate a 1024x1024 square image.\n"
        + " - Blank white background.\n";


    async UniTask<string> UploadImageToTripo(Texture2D tex, string name)
    {
        var bytes = tex.EncodeToPNG();
        // An empty encode returns null, which the caller treats as a failed upload.
        if (bytes == null || bytes.Length == 0) { return null; }

        var url = Singleton<BackendAuthProvider>.Obj.ApiBaseUrl + "/api/tripo/upload/sts";
        // The PNG is written to the system temp folder, and the "file" form field carries that
        // path rather than the bytes.
        var tempPath = Path.Combine(Path.GetTempPath(), name + "_temp.png");
        File.WriteAllBytes(tempPath, bytes);

        // The upload body is empty apart from the context metadata, which is serialized into the
        // "context" field.
        object payload = Utils.AiPayloadBuilder.WithContext(
            new { },
            PelnoRo.Models.FeatureIds.AssetGeneration,
            PelnoRo.Models.TaskType.Mesh,
            baseName: name,
            gameId: AIGameDefinition.CurrentGameId,
            createdAssetId: null,
            providerName: nameof(PelnoRo.Models.AssetSources.Tripo));
        var formFields = new System.Collections.Generic.Dictionary<string, string>
        {
            ["file"] = tempPath,
            ["context"] = Utils.JsonUtils.SerializeForAI(new { payload })
        };
        var result = await BackendNetworkUtils.HttpPostMultipartWithBearer(url, formFields, timeoutSeconds: 60);
        // The temp file is removed once the request returns, whether it succeeded or not.
        File.Delete(tempPath);

        if (!result.Success) { Debug.LogError($"[QuadrupedGen] Image upload failed: {result.ErrorMessage}"); return null; }
        // The token is read from the root or from a "data" property of the response.
        var uploadData = Utils.JsonUtils.DeserializeRootOrProperty<TripoUploadData>(result.Response, "data");
        return uploadData?.image_token;
    }

    async UniTask<string> CreateTripoTask(object payload, string name)
    {
        // Adds the same feature, task type, game and provider context as the upload, so every
        // Tripo call is tagged alike.
        var tripoEnvelope = Utils.AiPayloadBuilder.WithContext(
            payload,
            PelnoRo.Models.FeatureIds.AssetGeneration,
            PelnoRo.Models.TaskType.Mesh,
            baseName: name,
            gameId: AIGameDefinition.CurrentGameId,
            createdAssetId: null,
            providerName: nameof(PelnoRo.Models.AssetSources.Tripo));
        var jsonBody = Utils.AiPayloadBuilder.ToAiJson(tripoEnvelope);

        Debug.Log($"<color=white>[QuadrupedGen] Creating task → {jsonBody}</color>");

        var url = Singleton<BackendAuthProvider>.Obj.ApiBaseUrl + "/api/tripo/task";
        var result = await BackendNetworkUtils.HttpPostJsonWithBearer(url, jsonBody, timeoutSeconds: 60);

        if (!result.Success)
        {
            Debug.LogError($"[QuadrupedGen] Task creation failed: {result.ErrorMessage}\nResponse: {result.Response}");
            return null;
        }

        Debug.Log($"<color=white>[QuadrupedGen] Task response → {result.Response}</color>");

        // A response with no task_id is treated as a failed creation and returns null.
        var taskData = Utils.JsonUtils.DeserializeRootOrProperty<TripoTaskData>(result.Response, "data");
        if (taskData == null || string.IsNullOrEmpty(taskData.task_id))
        {
            Debug.LogError($"[QuadrupedGen] Bad task response: {result.Response}");
            return null;
        }

        Debug.Log($"<color=cyan>[QuadrupedGen] Task ID: {taskData.task_id} | Status: {taskData.status}</color>");
        return taskData.task_id;
    }

    /// <summary>
    /// Polls until the status is success, failed or error, or a request fails; any other status
    /// waits three seconds and polls again, with no limit on the number of polls.
    /// </summary>
    async UniTask<(bool success, string url, string error)> PollTripoTask(string taskId, System.Action<float> onProgress, string name)
    {
        // The task id is escaped into the relative path, and the whole path is escaped again when
        // it becomes the url query value.
        var statusUrl = $"task/{BackendNetworkUtils.Escape(taskId)}";
        // One start time, in round-trip "O" format, is sent with every poll of this task.
        var requestStart = DateTime.UtcNow;
        var pollCount = 0;

        while (true)
        {
            pollCount++;
            var pollJson = Utils.AiPayloadBuilder.ToAiJson(Utils.AiPayloadBuilder.WithContext(
                new { },
                PelnoRo.Models.FeatureIds.AssetGeneration,
                PelnoRo.Models.TaskType.Mesh,
                baseName: name,
                gameId: AIGameDefinition.CurrentGameId,
                createdAssetId: null,
                providerName: nameof(PelnoRo.Models.AssetSources.Tripo)));
            var url = $"{Singleton<BackendAuthProvider>.Obj.ApiBaseUrl}/api/tripo/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStart:O}";
            // Each poll request may take up to 600 seconds.
            var result = await BackendNetworkUtils.HttpPostJsonWithBearer(url, pollJson, timeoutSeconds: 600);

            if (!result.Success)
            {
                Debug.LogError($"[QuadrupedGen] Poll #{pollCount} failed for task {taskId}: {result.ErrorMessage}");
                return (false, null, result.ErrorMessage);
            }

            var statusData = Utils.JsonUtils.DeserializeRootOrProperty<TripoStatusData>(result.Response, "data");
            if (statusData == null)
            {
                Debug.LogError($"[QuadrupedGen] Poll #{pollCount} bad response for task {taskId}: {result.Response}");
                return (false, null, "Bad status response");
            }

            // Tripo reports 0–100; dividing by 100 and clamping keeps the callback in 0–1, e.g.
            // 150 becomes 1.
            onProgress?.Invoke(Mathf.Clamp01(statusData.progress / 100f));
            Debug.Log($"<color=white>[QuadrupedGen] Task {taskId} | Poll #{pollCount} | Status: {statusData.status} | Progress: {statusData.progress}%</color>");

            // A null status becomes an empty string, which matches no case and keeps polling.
            var statusLower = (statusData.status ?? "").ToLowerInvariant();

            if (statusLower == "success")
            {
                // The URL is taken from model, then pbr_model, then base_model; success with none
                // of them counts as failure.
                var modelUrl = statusData.output?.model ?? statusData.output?.pbr_model ?? statusData.output?.base_model;
                Debug.Log($"<color=lime>[QuadrupedGen] Task {taskId} succeeded → {modelUrl}</color>");
                return string.IsNullOrEmpty(modelUrl) ? (false, null, "Task succeeded but no model URL found") : (true, modelUrl, null);
            }

            if (statusLower == "failed" || statusLower == "error")
            {
                // A blank error message is replaced by the full response text.
                var error = string.IsNullOrWhiteSpace(statusData.error_message) ? $"Task failed: {result.Response}" : statusData.error_message;
                Debug.LogError($"[QuadrupedGen] Task {taskId} failed: {error}\nFull response: {result.Response}");
                return (false, null, error);
            }

            await UniTask.Delay(TimeSpan.FromSeconds(3));
        }
    }

    // Tripo JSON response classes
    [Serializable]
    class TripoTaskData
    {
        public string task_id;
        public string status;
    }

    [Serializable]
    class TripoStatusData
    {
        public string task_id;
        public string status;
        /// <summary>
        /// A percentage, scaled to 0–1 in PollTripoTask.
        /// </summary>
        public int progress;
        public string error_message;
        public TripoModelOutput output;
    }

    [Serializable]
    class TripoModelOutput
    {
        public string model;
        public string base_model;
        public string pbr_model;
    }

    [Serializable]
    class TripoUploadData
    {
        /// <summary>
        /// Returned by UploadImageToTripo and sent as file_token in the mesh task.
        /// </summary>
        public string image_token;
    }
}
