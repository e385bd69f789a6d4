/*
 * Turns one image into a cached, loaded 3D model by driving a remote image-to-3D task through the
 * backend's /api/meshy routes, and rigs an existing mesh the same way, with optional animation
 * clips. Each remote step follows one pattern: a Start method posts a JSON payload wrapped with
 * request context and gets back a task id. A WaitFor method then posts to the fetch route every
 * pollSeconds until the status is SUCCEEDED, FAILED or CANCELED. Every wait runs inside
 * AbandonedTaskDrain.Guard with the caller's cancellation token, and each poll's 0..100 progress
 * is normalized and remapped into a band of the caller's overall progress. Downloaded files land
 * under PathLocations.GenerationCacheRoot at assetPath, are recorded with MeshCacheManager and are
 * handed to CoreServices.MeshLoader, while text and multi-image requests fail at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using AILib.Internal;
using PelnoRo;
using Newtonsoft.Json;
namespace AILib.Internal {
    using Utils = global::Utils;
/// <summary>
/// Serves both IMeshGenerator and ICharacterRigger, and the image-to-character route reuses
/// ImageToGameObject, so a character made from an image is the same unrigged mesh until
/// RigAndAnimate runs on it.
/// </summary>
public class MeshyClient : IMeshGenerator, ICharacterRigger {

	/// <summary>
	/// When true, each poll iteration of the three WaitFor loops logs its task id; otherwise
	/// polling writes nothing except the error logged for a success with no model URL.
	/// </summary>
	private bool enableLogging = false;

	/// <summary>
	/// When false, RigAndAnimate skips the walk/run clip downloads and explicit animation requests,
	/// so animPaths stays empty and only the base rigged file is imported.
	/// </summary>
	private bool enableMeshyAnimate = false;
	/// <summary>
	/// Tells callers that generation needs an image; the text-based entry points below only return
	/// failures.
	/// </summary>
	public bool RequiresInputImage => true;

	/// <summary>
	/// Public field assigned from outside this class; it tags every request payload, keys each
	/// AbandonedTaskDrain.Guard call, and is compared with meshProviderName to decide whether
	/// rigging can reuse an earlier task id.
	/// </summary>
	public string ProviderName;

	// ---- Animation actions ----
	private const int ACTION_IDLE = 0;

	// ---- Retry settings ----
	private readonly int maxGenerationRetries;
	private readonly float baseRetryTimeDelay;
	private readonly float baseRetryTimeDelayRandomization;

	public MeshyClient(int maxRetries = 4, float baseRetryDelay = 0.7f, float baseRetryDelayRandomization = 0.25f) {
		this.maxGenerationRetries = maxRetries;
		this.baseRetryTimeDelay = baseRetryDelay;
		this.baseRetryTimeDelayRandomization = baseRetryDelayRandomization;
	}

	// ---------------------
	// MAIN ENTRY
	// ---------------------
	public async Task<ModelGenerationResult> ImageToGameObject(
		PelnoRo.ImageData image,
		Action<float, string> progress,
		GenerationFlags flags,
		string category = null,
		string assetName = null, string assetPath = null,
		string description = null, string assetType = null,
		IEnumerable<string> keywords = null, string mediaType = null,
		Dictionary<string, int> keywordWeights = null, IEnumerable<string> identityKeywords = null,
		IReadOnlyDictionary<string, string> providerSettings = null,
		CancellationToken ct = default) {
		// A pre-check that reports itself complete ends the call with its own result, before
		// anything is submitted or the asset path is checked.
		var (preCheckComplete, preCheckResult) = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags);
		if (!preCheckComplete) return preCheckResult;
		// assetPath is both the cache-relative save location and part of every payload's context,
		// so generation cannot proceed without it.
		if (assetPath == null)
			return ModelGenerationUtils.Fail("Meshy mesh generation requires an asset path", progress);

		var generationStopwatch = Stopwatch.StartNew();

		progress?.Invoke(0.02f, $"Preparing image for Meshy ({assetName})");
		// The image travels inline as a data URI in the image_url field instead of being uploaded
		// separately.
		string dataUri = image.ToDataUri();

		if (string.IsNullOrEmpty(dataUri))
			return ModelGenerationUtils.Fail("Failed to convert image to data URI", progress);

		progress?.Invoke(0.05f, $"Submitting to Meshy ({assetName})");

		// Captured once before the start request and sent with every status poll as an ISO 8601
		// round-trip ("O") query value.
		var requestStartTime = DateTime.UtcNow;

		// 1) Start task through proxy
		var genStartResult = await StartImageTo3DAsync(dataUri, assetName, assetPath: assetPath);
		if (!genStartResult.Success) {
			return ModelGenerationUtils.Fail($"Failed to start generation: {genStartResult.ErrorMessage}", progress);
		}

		// 2) Poll until we get a downloadable URL through proxy
		var genWaitResult = await AbandonedTaskDrain.Guard<MeshyImageTo3DWaitResult>(ProviderName, genStartResult.TaskId, ct, (c) => WaitForImageTo3DAsync(
			taskId: genStartResult.TaskId,
			meshName: assetName,
			progress: (float currentProgress, string message) => {
				// Maps the poll's 0..1 progress into the 0.05..0.85 band; a poll at 50% gives 0.5,
				// reported as 0.05 + 0.40 = 0.45.
				progress?.Invoke(0.05f + currentProgress * 0.80f, message);
			},
			requestStartTime: requestStartTime, assetPath: assetPath, ct: c
		)); ;
		if (!genWaitResult.Success) {
			return ModelGenerationUtils.Fail($"Generation failed: {genWaitResult.ErrorMessage}", progress);
		}

		progress?.Invoke(0.88f, $"Downloading model ({assetName})");

		// 3) Download model to local cache
		using var http = new HttpClient();
		// The model is fetched straight from the returned URL with a fresh HttpClient rather than
		// through the backend. GetByteArrayAsync throws on a non-success status, so the check
		// below only catches an empty body.
		byte[] meshBytes = await http.GetByteArrayAsync(genWaitResult.ModelUrl);

		if (meshBytes == null || meshBytes.Length == 0)
			return ModelGenerationUtils.Fail($"Model download failed from {genWaitResult.ModelUrl}", progress);

		// The file is written and its metadata recorded under the "meshy" tag before import, so
		// the cache entry exists even when the import below fails.
		string savedPath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);

		FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
		MeshCacheManager.SaveAssetMetadata(assetName, category, "meshy", assetPath);

		// 4) Instantiate
		progress?.Invoke(0.97f, $"Importing mesh ({assetName})");

		// With no MeshLoader registered, the load yields null instead of being attempted.
		var loaded = await (CoreServices.MeshLoader?.LoadAsync(category, assetName, "meshy", savedPath)
		  ?? Task.FromResult<object>(null));

		// A null load counts as failure only when the loader reports SupportsLoading; otherwise
		// the call still succeeds, carrying savedPath and the raw bytes with a null object.
		if (loaded == null && CoreServices.MeshLoader.SupportsLoading) {
			return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);
		}

		progress?.Invoke(1f, $"Done ({assetName})");

		generationStopwatch.Stop();
		// The elapsed time covers everything from the pre-check to the import, polling included.
		AIDebugLogger.LogResponse($"Meshy Mesh ({assetName})", $"Generated in {generationStopwatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)generationStopwatch.Elapsed.TotalSeconds);

		// Return both loaded object and raw mesh bytes
		return new ModelGenerationResult(loaded, savedPath) {
			MeshBytes = meshBytes,
			GenerationTaskId = genStartResult.TaskId,
			SourceProvider = ProviderName
		};
	}

	/// <summary>
	/// Returns an already-completed failed task, so awaiting callers get the failure without any
	/// network call.
	/// </summary>
	public Task<ModelGenerationResult> ImagesToGameObject(IReadOnlyList<PelnoRo.ImageData> images, Action<float, string> progress, GenerationFlags flags, string category = null, string assetName = null, string assetPath = null, string description = null, string assetType = null, IEnumerable<string> keywords = null, string mediaType = null, Dictionary<string, int> keywordWeights = null, IEnumerable<string> identityKeywords = null, IReadOnlyDictionary<string, string> providerSettings = null, CancellationToken ct = default) {
		return Task.FromResult(ModelGenerationUtils.Fail("Meshy does not support multi-image mesh generation.", progress));
	}

	public Task<ModelGenerationResult> TextToGameObject(string prompt, string category, string name, Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default) {
		return Task.FromResult(ModelGenerationUtils.Fail("Meshy does not support text-to-3D.", progress));
	}

	public Task<ModelGenerationResult> TextToCharacter(string prompt, string category, string name, Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default) {
		return Task.FromResult(ModelGenerationUtils.Fail("Meshy does not support text-to-character.", progress));
	}

	/// <summary>
	/// Explicit interface implementation that forwards every argument unchanged; the mesh returned
	/// carries no rig.
	/// </summary>
	Task<ModelGenerationResult> IMeshGenerator.ImageToCharacter(PelnoRo.ImageData image, Action<float, string> progress, GenerationFlags flags, string category, string assetName, string assetPath, string description, string assetType, IEnumerable<string> keywords, string mediaType, Dictionary<string, int> keywordWeights, IEnumerable<string> identityKeywords, IReadOnlyDictionary<string, string> providerSettings, CancellationToken ct) {
		return ImageToGameObject(image, progress, flags, category, assetName, assetPath, description, assetType, keywords, mediaType, keywordWeights, identityKeywords, providerSettings, ct);
	}
	// ---------------------------------------
	// RIG + ANIMATE
	// ---------------------------------------
	private string RiggingProviderName => ProviderName + ":Rigging";
	/// <summary>
	/// Rigs a mesh file and reports progress only from 0.6 to 1. The rig starts either by
	/// referencing an earlier generation task or by uploading the mesh, then waits for the rig task
	/// and picks a base rigged GLB. It then optionally fetches clips and imports the base file
	/// through MeshLoader.
	/// </summary>
	public async Task<ModelGenerationResult> RigAndAnimate(
		string meshPath,
		Action<float, string> progress,
		string category = null,
		string assetName = null,
		string assetPath = null,
		string mediaType = null,
		string meshGenerationTaskId = null,
		string meshProviderName = null,
		CancellationToken ct = default) {

		var rigStopwatch = Stopwatch.StartNew();

		// Checked before anything else, including the reuse path, which never reads the file.
		if (string.IsNullOrEmpty(meshPath) || !File.Exists(meshPath))
			return ModelGenerationUtils.Fail($"MeshyClient: mesh not found at {meshPath}", progress);
		if (assetPath == null)
			return ModelGenerationUtils.Fail("Meshy rigging requires an asset path", progress);

		// Read and convert mesh file to data URI

		progress?.Invoke(0.6f, $"Rigging (Meshy) ({assetName})");

		var requestStartTime = DateTime.UtcNow;
		MeshyRigStartResult rigStartResult;
		string dataUri;
		string meshDataUri;
		string textureDataUri;
		// Reuse case: when the mesh came from this same provider (names compared
		// case-insensitively) and its task id is known, the rig references that task by
		// input_task_id and no mesh or texture is uploaded.
		if (string.Equals(meshProviderName, ProviderName, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(meshGenerationTaskId)) {
			// 1) Start rig
			var modelTaskId = meshGenerationTaskId;
			rigStartResult = await StartRigAsync(
				meshName: assetName,
				assetPath: assetPath,
				modelDataUri: null,
				textureDataUri: null,
				inputTaskId: modelTaskId
			);
		}
		else {
			// The media type for the data URI is guessed from the mesh path.
			dataUri = ImageData.ToDataUri(meshPath, FileUtils.GuessMediaType(meshPath));
			if (dataUri == null)
				return ModelGenerationUtils.Fail("Failed to convert mesh to data URI", progress);

			// Loads the mesh into a temporary "tmp" slot only so the loader can pull a texture
			// data URI from it; when that texture is null or empty, StartRigAsync sends model_url
			// alone.
			var meshAsset = await (CoreServices.MeshLoader?.LoadAsync("tmp", "tmp", "trellis-src", meshPath, true)
							  ?? Task.FromResult<object>(null));

			textureDataUri = await CoreServices.MeshLoader?.ExtractTextureDataUriAsync(meshPath, meshAsset);

			meshDataUri = dataUri;

			// 1) Start rig
			rigStartResult = await StartRigAsync(
				meshName: assetName,
				assetPath: assetPath,
				modelDataUri: meshDataUri,
				textureDataUri: textureDataUri,
				inputTaskId: null
			);
		}

		if (!rigStartResult.Success)
			return ModelGenerationUtils.Fail($"Rigging Failed: {rigStartResult.ErrorMessage}", progress);

		// 2) Wait for rig (map to 0.60 - 0.85)
		var rigWaitResult = await AbandonedTaskDrain.Guard<MeshyRigWaitResult>(ProviderName, rigStartResult.TaskId, ct, (c) => WaitForRigAsync(
			taskId: rigStartResult.TaskId,
			meshName: assetName,
			progress: (currentProgress, message) => {
				// Maps rig progress into the 0.60..0.85 band; a poll at 40% gives 0.60 + 0.4 *
				// 0.25 = 0.70.
				progress?.Invoke(0.60f + currentProgress * 0.25f, message);
			},
			requestStartTime: requestStartTime, assetPath: assetPath, ct: c
		)); ;
		if (!rigWaitResult.Success)
			return ModelGenerationUtils.Fail($"Rigging failed: {rigWaitResult.ErrorMessage}", progress);

		// we need a base rigged GLB (one completed animation) to import the armature once
		// prefer walking, fallback running
		string baseGlbUrl = rigWaitResult.StatusResponse?.result?.basic_animations?.walking_glb_url
						 ?? rigWaitResult.StatusResponse?.result?.basic_animations?.running_glb_url;

		// If none provided (rare), request a single rigging anim (IDLE=0) to create the base GLB we import.
		if (string.IsNullOrEmpty(baseGlbUrl)) {
			progress?.Invoke(0.85f, $"No basic GLB provided. Creating IDLE clip for base ({assetName})");
			// Fallback when neither basic URL exists: request action 0 on the rig task and use its
			// clip as the base file.
			var animStartResult = await StartAnimationAsync(rigStartResult.TaskId, 0, assetName, assetPath: assetPath); // 0=IDLE
			if (!animStartResult.Success)
				return ModelGenerationUtils.Fail($"IDLE animation start failed: {animStartResult.ErrorMessage}", progress);

			// The idle clip's progress fills 0.85..0.98; a poll at 50% gives 0.85 + 0.065 = 0.915.
			var animWaitResult = await AbandonedTaskDrain.Guard<MeshyAnimWaitResult>(ProviderName, animStartResult.TaskId, ct, (c) => WaitForAnimationAsync(
				animTaskId: animStartResult.TaskId,
				progress: (p, msg) => progress?.Invoke(0.85f + p * 0.13f / 1f, msg),
				requestStartTime: requestStartTime, assetPath: assetPath, ct: c
			)); ;
			if (!animWaitResult.Success)
				return ModelGenerationUtils.Fail($"IDLE animation failed: {animWaitResult.ErrorMessage}", progress);

			// WaitForAnimationAsync prefers the GLB URL and falls back to FBX, so the base file
			// may be either format.
			baseGlbUrl = animWaitResult.AnimationUrl;
		}

		progress?.Invoke(0.87f, $"Downloading rigged model ({assetName})");
		// 3) Download base rigged GLB for import (armature + one clip)
		using var http = new HttpClient();
		// Downloaded directly, as in ImageToGameObject; a non-success status throws and only an
		// empty body reaches the check below.
		byte[] riggedBytes = await http.GetByteArrayAsync(baseGlbUrl);
		if (riggedBytes == null || riggedBytes.Length == 0)
			return ModelGenerationUtils.Fail($"Base GLB download failed from {baseGlbUrl}", progress);

		// The base rigged file goes to the cache root joined with assetPath, the same scheme
		// ImageToGameObject uses for the unrigged mesh.
		string baseGlbPath = Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
		FileUtils.WriteAllBytesWithDirectory(baseGlbPath, riggedBytes);

		// 4) (Optional) Kick animations and cache them to extra paths
		//    Keep as animation files to avoid re-skinning the same mesh repeatedly.
		var animPaths = new List<string>();
		// Extra clips are kept as separate animation files beside the character, so the same mesh
		// is not re-skinned for each clip.
		if (enableMeshyAnimate) {
			// Only action 0 is requested here, so the progress divisor further down is 1.
			var animationIds = new List<int> { 0 };
			// Clips go into the folder of MeshCacheManager's rigged-character path, named
			// assetName_anim_walk, _anim_run or _anim_<id> with a .glb extension.
			var folder = Path.GetDirectoryName(MeshCacheManager.MakeRiggedCharacterPath(category, assetName));
			Directory.CreateDirectory(folder);

			// First pull any "basic" clips already provided by the rig result
			var basics = rigWaitResult.StatusResponse?.result?.basic_animations;
			if (basics != null) {
				// A basic clip whose URL matches the base file's (compared by
				// StringUtils.UrlsEqual) is skipped because it is already imported; when walking
				// became the base, only running is downloaded.
				if (!string.IsNullOrEmpty(basics.walking_glb_url) && !StringUtils.UrlsEqual(basics.walking_glb_url, baseGlbUrl)) {
					var p = Path.Combine(folder, assetName + "_anim_walk.glb");
					var dl = await DownloadFileAsync(basics.walking_glb_url, p);
					if (dl.Success) animPaths.Add(p);
				}
				if (!string.IsNullOrEmpty(basics.running_glb_url) && !StringUtils.UrlsEqual(basics.running_glb_url, baseGlbUrl)) {
					var p = Path.Combine(folder, assetName + "_anim_run.glb");
					var dl = await DownloadFileAsync(basics.running_glb_url, p);
					if (dl.Success) animPaths.Add(p);
				}
			}

			// Then any explicit animation IDs
			if (animationIds?.Any() == true) {
				foreach (var actionId in animationIds) {
					progress?.Invoke(0.85f, $"Animating {actionId} (Meshy) ({assetName})");
					var animStartResult = await StartAnimationAsync(rigStartResult.TaskId, actionId, assetName, assetPath: assetPath);
					// Clip failures at start, wait or download are skipped with continue and never
					// fail the rig itself.
					if (!animStartResult.Success) continue;

					var animWaitResult = await AbandonedTaskDrain.Guard<MeshyAnimWaitResult>(ProviderName, animStartResult.TaskId, ct, (c) => WaitForAnimationAsync(
						animTaskId: animStartResult.TaskId,
						progress: (p, msg) => progress?.Invoke(0.85f + p * 0.13f / Math.Max(1, animationIds.Count()), msg),
						requestStartTime: requestStartTime, assetPath: assetPath, ct: c
					)); ;
					if (!animWaitResult.Success) continue;

					string animPath = Path.Combine(folder, $"{assetName}_anim_{actionId}.glb");
					var dl = await DownloadFileAsync(animWaitResult.AnimationUrl, animPath);
					if (dl.Success) animPaths.Add(animPath);
				}
			}
		}

		progress?.Invoke(0.98f, $"Importing rig + anims ({assetName})");

		// Imports the base file under the "meshy" tag with the same final flag as the temporary
		// load above.
		var go = await (CoreServices.MeshLoader?.LoadAsync(category, assetName, "meshy", baseGlbPath, true)
					   ?? Task.FromResult<object>(null));
		// Same rule as the mesh import: a null result fails only when the loader reports
		// SupportsLoading.
		if (go == null && CoreServices.MeshLoader.SupportsLoading)
			return ModelGenerationUtils.Fail($"Rig import failed ({assetName}): {CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

		// Attach any downloaded animation clips.
		await AttachAnimationsFromGlb(go, animPaths, progress);

		// Unlike ImageToGameObject, metadata is recorded only after a successful import, with the
		// "meshy:rig+anim" tag.
		MeshCacheManager.SaveAssetMetadata(assetName, category, "meshy:rig+anim", baseGlbPath);
		progress?.Invoke(1f, $"Done ({assetName})");

		rigStopwatch.Stop();
		AIDebugLogger.LogResponse($"Meshy Rig ({assetName})", $"Rigged in {rigStopwatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)rigStopwatch.Elapsed.TotalSeconds);

		// Unlike the mesh result, this one sets neither GenerationTaskId nor SourceProvider.
		return new ModelGenerationResult(go, baseGlbPath) { MeshBytes = riggedBytes };
	}

	/// <summary>
	/// Existence is judged entirely by MeshCacheManager for the given category and name.
	/// </summary>
	public bool AlreadyExists(string category, string name) {
		return MeshCacheManager.AlreadyExists(category, name);
	}

	// ==================================================
	// IMAGE -> 3D (MODEL) VIA PROXY
	// ==================================================
	private async Task<MeshyImageTo3DStartResult> StartImageTo3DAsync(
		string imageDataUri,
		string meshName,
		string assetPath = null
	) {
		// The base URL is read from the auth service on each call rather than stored.
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/image-to-3d";

		// Requests a textured model with a target of 30000 polygons; WithContext attaches the
		// feature id, task type, mesh name, current game id, asset path and provider name.
		var req = Utils.AiPayloadBuilder.WithContext(new {
			image_url = imageDataUri,
			should_texture = true,
			target_polycount = 30000
		}, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Generate, meshName, AIGameDefinition.CurrentGameId, assetPath, providerName: ProviderName);

		string body = Utils.AiPayloadBuilder.ToAiJson(req);

		var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
			url,
			body
		);

		if (!result.Success)
			return MeshyImageTo3DStartResult.FailureResult(result.ErrorMessage);

		// The task id comes back in the response's result field; a null parse or empty id fails
		// with the raw response text, while malformed JSON makes JsonConvert throw instead.
		var parsed = JsonConvert.DeserializeObject<MeshyImageTo3DStartResponse>(result.Response);
		if (parsed == null || string.IsNullOrEmpty(parsed.result))
			return MeshyImageTo3DStartResult.FailureResult($"Bad image-to-3D start response: {result.Response}");

		return MeshyImageTo3DStartResult.SuccessResult(parsed.result);
	}
	private async Task<MeshyImageTo3DWaitResult> WaitForImageTo3DAsync(
		string taskId,
		string meshName,
		Action<float, string> progress,
		DateTime requestStartTime,
		string assetPath = null,
		float pollSeconds = 2f, CancellationToken ct = default) {
		// The status path is escaped for the task id and escaped again as the url query value of
		// the fetch route; it is built once, outside the loop.
		string statusUrl = $"image-to-3d/{BackendNetworkUtils.Escape(taskId)}";
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTime:O}";

		// Exits only on SUCCEEDED, FAILED or CANCELED, an HTTP failure, unparsable status JSON, or
		// cancellation; any other status keeps polling.
		while (true) {
			// Each poll sends an empty payload with the same context, so the backend can attribute
			// the fetch to this mesh.
			var req = Utils.AiPayloadBuilder.WithContext(new { }, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Generate, meshName, AIGameDefinition.CurrentGameId, assetPath, providerName: ProviderName);
			string body = Utils.AiPayloadBuilder.ToAiJson(req);

			var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
				url,
				body
			);
			if (!result.Success)
				return MeshyImageTo3DWaitResult.FailureResult(result.ErrorMessage);

			var parsed = JsonConvert.DeserializeObject<MeshyImageTo3DStatusResponse>(result.Response);
			if (parsed == null)
				return MeshyImageTo3DWaitResult.FailureResult("Bad image-to-3D status JSON");

			// Update progress (normalize 0..100 to 0..1)
			float normalizedProgress = Math.Clamp(parsed.progress / 100f, 0f, 1f);
			// The value is clamped to 0..1, so a reported 150 is passed on as 1, while the message
			// shows the raw percentage.
			progress?.Invoke(normalizedProgress, $"Generating 3D model {parsed.progress:0}%");

			if (parsed.status == "SUCCEEDED") {
				string stillTexture = parsed.model_urls?.glb;
				// The first non-null URL wins in this order: model_urls.glb, model_urls.fbx,
				// model_url, result.glb_url, result.fbx_url, result.model_url. Because ?? skips
				// only null, an empty glb ends the chain and fails the check below.
				string modelUrl = stillTexture
					?? parsed.model_urls?.fbx
					?? parsed.model_url
					?? parsed.result?.glb_url
					?? parsed.result?.fbx_url
					?? parsed.result?.model_url;

				if (string.IsNullOrEmpty(modelUrl)) {
					CoreServices.Logger.LogError($"[MeshyClient] Meshy returned SUCCEEDED but no model URL. Response: {result.Response}");
					return MeshyImageTo3DWaitResult.FailureResult(
						"Generation succeeded but no model URL present. Task: " + taskId
					);
				}

				return MeshyImageTo3DWaitResult.SuccessResult(modelUrl, parsed);
			}
			else if (parsed.status == "FAILED" || parsed.status == "CANCELED") {
				// A failed or canceled task without task_error is reported as "Unknown".
				string errorMsg = parsed.task_error?.message ?? "Unknown";
				return MeshyImageTo3DWaitResult.FailureResult("Generation failed: " + errorMsg);
			}
			if (enableLogging) CoreServices.Logger.Log("Polling task IMAGE_TO_3D " + taskId);
			// Task.Delay honours the token supplied by Guard, so cancellation ends the loop by
			// throwing rather than returning a result.
			await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct);
		}
	}
	// ---------------------
	// RIG + WAIT (PROXY)
	// ---------------------
	private async Task<MeshyRigStartResult> StartRigAsync(
		string meshName,
		string assetPath = null,
		string modelDataUri = null,
		string textureDataUri = null,
		string inputTaskId = null // For tracking a previous mesh generation task, should be null when modelDataUri is supplied.
	) {
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/rigging";

		// Prefer to send 'inputTaskId' when available.
		object rigMethodObj = !string.IsNullOrEmpty(inputTaskId)
			? new { input_task_id = inputTaskId }
			: (string.IsNullOrEmpty(textureDataUri)
				? (object)new { model_url = modelDataUri }
				: new { model_url = modelDataUri, texture_image_url = textureDataUri });

		// Rig requests are tagged with RiggingProviderName, ProviderName plus ":Rigging", while
		// the Guard call in RigAndAnimate still keys the wait by ProviderName.
		var req = Utils.AiPayloadBuilder.WithContext(rigMethodObj, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Rig, meshName, AIGameDefinition.CurrentGameId, assetPath, RiggingProviderName);
		string body = Utils.AiPayloadBuilder.ToAiJson(req);

		var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
			url,
			body
		);

		if (!result.Success)
			return MeshyRigStartResult.FailureResult(result.ErrorMessage);

		var parsed = JsonConvert.DeserializeObject<MeshyRigStartResponse>(result.Response);
		// As with image-to-3D, the rig task id is read from result, and a missing id fails with
		// the raw response.
		if (parsed == null || string.IsNullOrEmpty(parsed.result))
			return MeshyRigStartResult.FailureResult($"Bad rig start response: {result.Response}");

		return MeshyRigStartResult.SuccessResult(parsed.result);
	}

	private async Task<MeshyRigWaitResult> WaitForRigAsync(
		string taskId,
		string meshName,
		Action<float, string> progress,
		DateTime requestStartTime,
		string assetPath = null,
		float pollSeconds = 2f, CancellationToken ct = default) {
		// Built the same way as the image-to-3D status URL, but for the rigging path.
		string statusUrl = $"rigging/{BackendNetworkUtils.Escape(taskId)}";
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTime:O}";

		while (true) {
			var req = Utils.AiPayloadBuilder.WithContext(new { }, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Rig, meshName, AIGameDefinition.CurrentGameId, assetPath, RiggingProviderName);
			string body = Utils.AiPayloadBuilder.ToAiJson(req);

			var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
				url,
				body
			);
			if (!result.Success)
				return MeshyRigWaitResult.FailureResult(result.ErrorMessage);

			var parsed = JsonConvert.DeserializeObject<MeshyRigStatusResponse>(result.Response);
			if (parsed == null)
				return MeshyRigWaitResult.FailureResult("Bad rig status JSON");

			// Update progress (normalize 0..100 to 0..1)
			float normalizedProgress = Math.Clamp(parsed.progress / 100f, 0f, 1f);
			progress?.Invoke(normalizedProgress, $"Rigging {parsed.progress:0}%");

			if (parsed.status == "SUCCEEDED") {
				// Success requires the rigged FBX URL; the parsed response is kept as well because
				// RigAndAnimate reads the basic animation URLs from it.
				var riggedUrl = parsed.result?.rigged_character_fbx_url;
				if (string.IsNullOrEmpty(riggedUrl))
					return MeshyRigWaitResult.FailureResult("Rig succeeded but no rigged_character_fbx_url present.");
				return MeshyRigWaitResult.SuccessResult(riggedUrl, parsed);
			}
			else if (parsed.status == "FAILED" || parsed.status == "CANCELED") {
				string errorMsg = parsed.task_error?.message ?? "Unknown";
				return MeshyRigWaitResult.FailureResult($"Rig failed: {errorMsg}");
			}
			if (enableLogging) CoreServices.Logger.Log("Polling task RIG " + taskId);
			await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct);
		}
	}

	// ---------------------
	// ANIMATE + WAIT (PROXY)
	// ---------------------
	private async Task<MeshyAnimStartResult> StartAnimationAsync(
		string rigTaskId,
		int actionId,
		string meshName, string assetPath = null
	) {
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/animations";

		// The context name joins mesh name and action id, so action 0 for mesh "Hero" is tagged
		// "Hero_0".
		var req = Utils.AiPayloadBuilder.WithContext(new {
			rig_task_id = rigTaskId,
			action_id = actionId
		}, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Animate, $"{meshName}_{actionId}", AIGameDefinition.CurrentGameId, assetPath, providerName: ProviderName);
		string body = Utils.AiPayloadBuilder.ToAiJson(req);

		var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
			url,
			body
		);

		if (!result.Success)
			return MeshyAnimStartResult.FailureResult(result.ErrorMessage);

		var parsed = JsonConvert.DeserializeObject<MeshyAnimStartResponse>(result.Response);
		// A null parse or empty task id fails with the raw response, as in the other Start
		// methods.
		if (parsed == null || string.IsNullOrEmpty(parsed.result))
			return MeshyAnimStartResult.FailureResult($"Bad anim start response: {result.Response}");

		return MeshyAnimStartResult.SuccessResult(parsed.result);
	}

	private async Task<MeshyAnimWaitResult> WaitForAnimationAsync(
		string animTaskId,
		Action<float, string> progress,
		DateTime requestStartTime,
		string assetPath = null,
		float pollSeconds = 2f, CancellationToken ct = default) {
		// Polls the animations path for the animation task id, not the rig task id.
		string statusUrl = $"animations/{BackendNetworkUtils.Escape(animTaskId)}";
		string url = $"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/meshy/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTime:O}";

		while (true) {
			// Here the context name is the animation task id, not the mesh name used by the other
			// two wait loops.
			var req = Utils.AiPayloadBuilder.WithContext(new { }, PelnoRo.Models.FeatureIds.Image3D, PelnoRo.Models.TaskType.Animate, animTaskId, AIGameDefinition.CurrentGameId, assetPath, providerName: ProviderName);
			string body = Utils.AiPayloadBuilder.ToAiJson(req);

			var result = await BackendNetworkUtils.HttpPostJsonWithBearer(
				url,
				body
			);
			if (!result.Success)
				return MeshyAnimWaitResult.FailureResult(result.ErrorMessage);

			var parsed = JsonConvert.DeserializeObject<MeshyAnimStatusResponse>(result.Response);
			if (parsed == null)
				return MeshyAnimWaitResult.FailureResult("Bad anim status JSON");

			// Update progress (normalize 0..100 to 0..1)
			float normalizedProgress = Math.Clamp(parsed.progress / 100f, 0f, 1f);
			progress?.Invoke(normalizedProgress, $"Animation {parsed.progress:0}%");

			if (parsed.status == "SUCCEEDED") {
				string glb = parsed.result?.animation_glb_url;
				string fbx = parsed.result?.animation_fbx_url;
				// GLB is preferred over FBX, and empty strings count as missing, so an empty GLB
				// falls through to FBX.
				if (!string.IsNullOrEmpty(glb))
					return MeshyAnimWaitResult.SuccessResult(glb);
				if (!string.IsNullOrEmpty(fbx))
					return MeshyAnimWaitResult.SuccessResult(fbx);
				return MeshyAnimWaitResult.FailureResult("Animation succeeded but no downloadable URL present.");
			}
			else if (parsed.status == "FAILED" || parsed.status == "CANCELED") {
				string errorMsg = parsed.task_error?.message ?? "Unknown";
				return MeshyAnimWaitResult.FailureResult($"Anim failed: {errorMsg}");
			}
			if (enableLogging) CoreServices.Logger.Log("Polling task ANIM " + animTaskId);
			await Task.Delay(TimeSpan.FromSeconds(pollSeconds), ct);
		}
	}

	// ---------------------
	// Optional: attach clips
	// ---------------------
	private async Task AttachAnimationsFromGlb(object root, List<string> animGlbPaths, Action<float, string> progress) {
		// A null or empty list returns immediately without loading anything or reporting progress.
		if (animGlbPaths == null || animGlbPaths.Count == 0) return;

		// Load each animation GLB
		foreach (var glbPath in animGlbPaths) {
			// Each clip loads under category "anim", named by its file name without extension,
			// with the final flag false; the loaded object is discarded.
			await (CoreServices.MeshLoader?.LoadAsync("anim", System.IO.Path.GetFileNameWithoutExtension(glbPath), "meshy-anim", glbPath, false)
							   ?? Task.FromResult<object>(null));

			// Progress stays at 0.99 for every clip, so only the message changes between them.
			progress?.Invoke(0.99f, $"Registered clip {System.IO.Path.GetFileNameWithoutExtension(glbPath)}");
		}
	}

	/// <summary>
	/// Turns the success flag and error text from FileUtils.DownloadFileAsync into a
	/// MeshyDownloadResult; the clip loops check only its Success flag.
	/// </summary>
	private async Task<MeshyDownloadResult> DownloadFileAsync(string url, string savePath) {
		var (success, err) = await FileUtils.DownloadFileAsync(url, savePath);
		if (!success) return MeshyDownloadResult.FailureResult(err);
		return MeshyDownloadResult.SuccessResult();
	}
}
}
