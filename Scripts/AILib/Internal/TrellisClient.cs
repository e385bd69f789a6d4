/*
 * Generates a 3D mesh from one or more images through backend endpoints. Each Do* method runs
 * pre-generation cache checks, encodes the images as data URIs, posts a JSON job, polls until the
 * job is done, resolves a mesh URL, downloads the bytes into the generation cache, records
 * metadata and imports the mesh. There are two submission routes, and useRunpodVersion picks
 * between them for a single image. One route polls a status URL and then fetches the response URL
 * for model_mesh.url; the other polls until the status body itself carries a url. Both poll loops
 * share PollWithStallDetection, which aborts when replies stop changing and show no active status
 * for STALL_TIMEOUT_SECONDS. Submit, poll, URL and download failures go through
 * FailWithImageContext or FailWithImagesContext, which also save the input images to a debug
 * folder; the other checks use ModelGenerationUtils.Fail.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using PelnoRo;
using PelnoRo.Models;
using System.Collections.Generic;
using Utils;

namespace AILib.Internal
{
    using Utils = global::Utils;
	// fal.ai Trellis provider. Uses a submit/poll/fetch-result flow.
	// Supports image-to-3D (single or multi-image).
	public class TrellisClient : IMeshGenerator
	{
		/// <summary>
		/// When true, Submit and SubmitRunPod each write a trace line to the core logger every time
		/// they are called.
		/// </summary>
		bool enableLogging = false;
		/// <summary>
		/// Picks the single-image route in ImageToGameObject: true goes to
		/// DoImageToGameObjectRunPod and false to DoImageToGameObject. The multi-image route does
		/// not read this flag.
		/// </summary>
		bool useRunpodVersion = false;

		/// <summary>
		/// Passed as the provider tag into every payload built by AiPayloadBuilder.WithContext,
		/// used as the key for AbandonedTaskDrain.Guard, and copied to SourceProvider on success.
		/// It has no initializer, so it stays null unless the owner sets it.
		/// </summary>
		public string ProviderName;
		// Hard abort timeout — if progress stalls for this amount of time,
		// the generation is considered stuck and aborted.
		private const float STALL_TIMEOUT_SECONDS = 60f;

		private const int MaxConcurrentDownloads = 0;
		/// <summary>
		/// When downloadSemaphore is non-null, it limits how many mesh downloads run at once. Each
		/// Do* method waits on it just before downloading and releases it in a finally block.
		/// </summary>
		private static readonly SemaphoreSlim downloadSemaphore = null;

		/// <summary>
		/// Delay between status polls in seconds, used by Task.Delay in PollWithStallDetection.
		/// With the default of 2 and the 60-second stall limit, about 30 unchanged, inactive polls
		/// fit before a stall abort.
		/// </summary>
		private readonly float pollStatusEverySeconds;
		private readonly int maxGenerationRetries;
		private readonly float baseRetryTimeDelay;
		private readonly float baseRetryTimeDelayRandomization;
		/// <summary>
		/// Tells callers this generator needs an input image; the text-based routes below fail
		/// outright.
		/// </summary>
		public bool RequiresInputImage => true;

		/// <summary>
		/// Stores the timing and retry settings exactly as given, with no range checks;
		/// pollEverySeconds becomes the poll loop's delay.
		/// </summary>
		public TrellisClient(float pollEverySeconds = 2f, int maxRetries = 4, float baseRetryDelay = 0.7f, float baseRetryDelayRandomization = 0.25f)
		{
			pollStatusEverySeconds = pollEverySeconds;
			maxGenerationRetries = maxRetries;
			baseRetryTimeDelay = baseRetryDelay;
			baseRetryTimeDelayRandomization = baseRetryDelayRandomization;
		}

		/// <summary>
		/// Forwards only image, progress, flags, category, assetName, assetPath and ct to one of
		/// two Do* routes, together with a fixed cost label. The descriptive parameters and
		/// providerSettings are not passed on.
		/// </summary>
		public async Task<ModelGenerationResult> ImageToGameObject(
			ImageData image,
			Action<float, string> progress,
			GenerationFlags flags,
			string category = null,
			string assetName = null,
			string assetPath = null,
			string description = null,
			string assetType = null,
			IEnumerable<string> keywords = null,
			string mediaType = null,
			Dictionary<string, int> keywordWeights = null,
			IEnumerable<string> identityKeywords = null,
			IReadOnlyDictionary<string, string> providerSettings = null,
			CancellationToken ct = default)
		{
			if (useRunpodVersion)
			{
				return await DoImageToGameObjectRunPod(image, progress, "2 cents", flags, category, assetName, assetPath, ct);
			}
			return await DoImageToGameObject(image, progress, "2 cents", flags, category, assetName, assetPath, ct);
		}

		/// <summary>
		/// Single-image route through the /api/trellis endpoints: submit, poll the status URL,
		/// fetch the result from the response URL, then download and import. The steps run strictly
		/// in this order because each one needs a URL produced by the step before it.
		/// </summary>
		private async Task<ModelGenerationResult> DoImageToGameObject(ImageData image, Action<float, string> progress, string costDescription, GenerationFlags flags, string category = null, string assetName = null, string assetPath = null, CancellationToken ct = default)
		{
			// Cache check / cancel / availability.
			var pre = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags, null);
			// When the pre-check reports a cached asset or another reason to skip, its cacheResult
			// is returned unchanged and no request is made.
			if (!pre.shouldGenerate) return pre.cacheResult;
			// assetPath is required because it is both the cache file location under
			// GenerationCacheRoot and a context field in every request payload.
			if (assetPath == null) return ModelGenerationUtils.Fail("Trellis mesh generation requires an asset path", progress);

			var stopWatch = Stopwatch.StartNew();
			progress?.Invoke(0f, $"Submitting Trellis job ({assetName})");

			// Encodes the image as a data URI at quality 90, so the image travels inline in the
			// request body. A null result stops the run before any network call.
			var dataUri = image.ToDataUri(90);
			if (dataUri == null) return ModelGenerationUtils.Fail("Failed to convert image to data URI", progress);

			// Captured once before submit and sent in round-trip "O" format with every poll and
			// with the result fetch, so all calls for this job carry the same start time.
			var requestStartTime = DateTime.UtcNow;

			var bodyTrellis = BuildTrellisSingleBody(dataUri);
			var submitResult = await Submit(PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/trellis/trellis", bodyTrellis, assetName, assetPath);
			if (!submitResult.Success) return FailWithImageContext("Submit failed: " + submitResult.ErrorMessage, image, progress);

			// The poll runs inside AbandonedTaskDrain.Guard, keyed by ProviderName and the status
			// URL, which receives ct and passes a token into the loop. On this route a successful
			// poll only signals completion and carries no URL.
			var pollResult = await AbandonedTaskDrain.Guard(ProviderName, submitResult.StatusUrl, ct,
				c => PollUntilComplete(submitResult.StatusUrl, progress, assetName, requestStartTime, assetPath, c));
			if (!pollResult.Success) return FailWithImageContext("Polling failed: " + pollResult.ErrorMessage, image, progress);

			progress?.Invoke(0.98f, $"Fetching result ({assetName})");
			// PollUntilComplete gives no URL here, so the result is fetched from the ResponseUrl
			// returned at submit.
			var meshUrlResult = await ExtractMeshUrl(submitResult.ResponseUrl, requestStartTime, assetName, assetPath);
			if (!meshUrlResult.Success) return FailWithImageContext("Extract mesh URL failed: " + meshUrlResult.ErrorMessage, image, progress);

			// The wait is skipped when downloadSemaphore is null. The finally below releases
			// through ?., so the wait and the release stay paired on every return path, including
			// early failures.
			if (downloadSemaphore != null) await downloadSemaphore.WaitAsync();
			try
			{
				progress?.Invoke(0.99f, $"Downloading Object ({assetName})");
				var binaryBytes = await BackendNetworkUtils.HttpGetBinaryWithRetry(meshUrlResult.Url, 60);
				if (!binaryBytes.Success) return FailWithImageContext($"Download failed from {meshUrlResult.Url}: {binaryBytes.ErrorMessage}", image, progress);

				byte[] meshBytes = binaryBytes.Data;
				// Path.Combine returns assetPath unchanged when it is rooted, so a rooted
				// assetPath ends up outside the cache root.
				var savedPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
				FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
				// The asset is recorded with the fixed source tag trellis:data-uri, which marks
				// the single-image route.
				MeshCacheManager.SaveAssetMetadata(assetName, category, "trellis:data-uri", assetPath);

				progress?.Invoke(0.995f, $"Importing mesh ({assetName})");
				var loaded = await PelnoRo.CoreServices.MeshLoader.LoadAsync(category, assetName, null, savedPath);
				// An import failure aborts only when the loader reports SupportsLoading. Otherwise
				// a null loaded object still produces a successful result carrying the saved path
				// and the raw bytes. This failure goes through ModelGenerationUtils.Fail, so no
				// debug image is saved.
				if (loaded == null && PelnoRo.CoreServices.MeshLoader.SupportsLoading)
					return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {PelnoRo.CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

				progress?.Invoke(1.0f, $"Done ({assetName})");
				stopWatch.Stop();
				AIDebugLogger.LogResponse($"Trellis Mesh ({assetName})", $"Generated in {stopWatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)stopWatch.Elapsed.TotalSeconds);
				// The RequestId from submit becomes GenerationTaskId, which links the cached mesh
				// to its backend job.
				return new ModelGenerationResult(loaded, savedPath) { MeshBytes = meshBytes, GenerationTaskId = submitResult.RequestId, SourceProvider = ProviderName };
			}
			finally { downloadSemaphore?.Release(); }
		}

		/// <summary>
		/// Alternative single-image route on /api/runpodtrellis. Submit returns a job ID and a
		/// status URL, and the poll itself yields the download URL, so there is no separate result
		/// fetch and no requestStartTime.
		/// </summary>
		private async Task<ModelGenerationResult> DoImageToGameObjectRunPod(ImageData image, Action<float, string> progress, string costDescription, GenerationFlags flags, string category = null, string assetName = null, string assetPath = null, CancellationToken ct = default)
		{
			// Unlike the other routes, this pre-check receives a non-null label string instead of
			// null.
			var pre = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags, "RunPod Trellis");
			if (!pre.shouldGenerate) return pre.cacheResult;
			if (assetPath == null) return ModelGenerationUtils.Fail("Trellis mesh generation requires an asset path", progress);

			var stopWatch = Stopwatch.StartNew();
			progress?.Invoke(0f, $"Submitting RunPod Trellis job ({assetName})");

			var dataUri = image.ToDataUri(90);
			if (dataUri == null) return ModelGenerationUtils.Fail("Failed to convert image to data URI", progress);

			var bodyRunPod = BuildRunPodSingleBody(dataUri);
			// SubmitRunPod reads jobID instead of request_id and sets no response URL.
			var submitResult = await SubmitRunPod(PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/runpodtrellis/run", bodyRunPod, assetName, assetPath);
			if (!submitResult.Success) return FailWithImageContext("Submit failed: " + submitResult.ErrorMessage, image, progress);

			// PollUntilCompleteAndExtractRunPod returns a FalUrlResult, so once Success is true
			// pollResult.Url is the mesh download URL.
			var pollResult = await AbandonedTaskDrain.Guard(ProviderName, submitResult.StatusUrl, ct,
				c => PollUntilCompleteAndExtractRunPod(submitResult.StatusUrl, progress, assetName, assetPath, c));
			if (!pollResult.Success) return FailWithImageContext("Polling/extraction failed: " + pollResult.ErrorMessage, image, progress);

			if (downloadSemaphore != null) await downloadSemaphore.WaitAsync();
			try
			{
				progress?.Invoke(0.99f, $"Downloading Object ({assetName})");
				var binaryBytes = await BackendNetworkUtils.HttpGetBinaryWithRetry(pollResult.Url, 60);
				if (!binaryBytes.Success) return FailWithImageContext($"Download failed from {pollResult.Url}: {binaryBytes.ErrorMessage}", image, progress);

				byte[] meshBytes = binaryBytes.Data;
				var savedPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
				FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
				// Tagged runpodtrellis:data-uri. The loader also gets runpodtrellis as its third
				// argument, where the other single-image route passes null.
				MeshCacheManager.SaveAssetMetadata(assetName, category, "runpodtrellis:data-uri", assetPath);

				progress?.Invoke(0.995f, $"Importing mesh ({assetName})");
				var loaded = await PelnoRo.CoreServices.MeshLoader.LoadAsync(category, assetName, "runpodtrellis", savedPath);
				if (loaded == null && PelnoRo.CoreServices.MeshLoader.SupportsLoading)
					return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {PelnoRo.CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

				progress?.Invoke(1.0f, $"Done ({assetName})");
				stopWatch.Stop();
				AIDebugLogger.LogResponse($"RunPod Trellis Mesh ({assetName})", $"Generated in {stopWatch.Elapsed.TotalSeconds:F2}s", null, AILogType.General, (float)stopWatch.Elapsed.TotalSeconds);
				return new ModelGenerationResult(loaded, savedPath) { MeshBytes = meshBytes, GenerationTaskId = submitResult.RequestId, SourceProvider = ProviderName };
			}
			finally { downloadSemaphore?.Release(); }
		}

		/// <summary>
		/// Always takes the multi-image route, whatever useRunpodVersion is set to, and forwards
		/// the same subset of arguments as ImageToGameObject.
		/// </summary>
		public async Task<ModelGenerationResult> ImagesToGameObject(
			IReadOnlyList<ImageData> images,
			Action<float, string> progress,
			GenerationFlags flags,
			string category = null,
			string assetName = null,
			string assetPath = null,
			string description = null,
			string assetType = null,
			IEnumerable<string> keywords = null,
			string mediaType = null,
			Dictionary<string, int> keywordWeights = null,
			IEnumerable<string> identityKeywords = null,
			IReadOnlyDictionary<string, string> providerSettings = null,
			CancellationToken ct = default)
		{
			return await DoImagesToGameObject(images, progress, "2 cents / 12 cents character", flags, category, assetName, assetPath, ct);
		}

		/// <summary>
		/// Same flow as DoImageToGameObject, but the list of images is sent as image_urls to the
		/// /multi endpoint, and on failure every image is saved for debugging.
		/// </summary>
		private async Task<ModelGenerationResult> DoImagesToGameObject(IReadOnlyList<ImageData> images, Action<float, string> progress, string costDescription, GenerationFlags flags, string category = null, string assetName = null, string assetPath = null, CancellationToken ct = default)
		{
			// Cache check / cancel / availability.
			var pre = await GenerationHelper.PerformPreGenerationChecks(category, assetName, flags, null);
			if (!pre.shouldGenerate) return pre.cacheResult;
			if (assetPath == null) return ModelGenerationUtils.Fail("Trellis mesh generation requires an asset path", progress);

			var stopWatch = Stopwatch.StartNew();
			progress?.Invoke(0f, $"Submitting Trellis job ({assetName})");

			var dataUris = new List<string>(images.Count);
			// Every image is encoded before submit; if image i fails, the run stops with no
			// request sent. An empty list passes through and submits an empty image_urls array.
			for (int i = 0; i < images.Count; i++)
			{
				var dataUri = images[i].ToDataUri(90);
				if (dataUri == null) return ModelGenerationUtils.Fail($"Failed to convert image {i} to data URI", progress);
				dataUris.Add(dataUri);
			}

			var requestStartTime = DateTime.UtcNow;

			var bodyMulti = BuildTrellisMultiBody(dataUris);
			var submitResult = await Submit(PelnoRo.CoreServices.Auth.ApiBaseUrl + "/api/trellis/trellis/multi", bodyMulti, assetName, assetPath);
			if (!submitResult.Success) return FailWithImagesContext("Submit failed: " + submitResult.ErrorMessage, images, progress);

			// Only this route reports 0.05 after submit. Polling then moves progress from about
			// 0.13 toward 0.9, and completion jumps it to 0.97.
			progress?.Invoke(0.05f, $"Generating (trellis/multi) ({assetName})");
			var pollResult = await AbandonedTaskDrain.Guard(ProviderName, submitResult.StatusUrl, ct,
				c => PollUntilComplete(submitResult.StatusUrl, progress, assetName, requestStartTime, assetPath, c));
			if (!pollResult.Success) return FailWithImagesContext("Polling failed: " + pollResult.ErrorMessage, images, progress);

			progress?.Invoke(0.98f, $"Fetching result ({assetName})");
			var meshUrlResult = await ExtractMeshUrl(submitResult.ResponseUrl, requestStartTime, assetName, assetPath);
			if (!meshUrlResult.Success) return FailWithImagesContext("Extract mesh URL failed: " + meshUrlResult.ErrorMessage, images, progress);

			if (downloadSemaphore != null) await downloadSemaphore.WaitAsync();
			try
			{
				progress?.Invoke(0.99f, $"Downloading Object ({assetName})");
				var binaryBytes = await BackendNetworkUtils.HttpGetBinaryWithRetry(meshUrlResult.Url, 60);
				if (!binaryBytes.Success) return FailWithImagesContext($"Download failed from {meshUrlResult.Url}: {binaryBytes.ErrorMessage}", images, progress);

				byte[] meshBytes = binaryBytes.Data;
				var savedPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, assetPath);
				FileUtils.WriteAllBytesWithDirectory(savedPath, meshBytes);
				// The source tag records the image count; for example, three images give
				// trellis/multi:3:data-uri.
				MeshCacheManager.SaveAssetMetadata(assetName, category, $"trellis/multi:{images.Count}:data-uri", assetPath);

				progress?.Invoke(0.995f, $"Importing mesh ({assetName})");
				var loaded = await PelnoRo.CoreServices.MeshLoader.LoadAsync(category, assetName, "trellis/multi", savedPath);
				if (loaded == null && PelnoRo.CoreServices.MeshLoader.SupportsLoading)
					return ModelGenerationUtils.Fail($"Mesh import failed ({assetName}): {PelnoRo.CoreServices.MeshLoader?.LastError ?? "unknown"}", progress);

				progress?.Invoke(1.0f, $"Done ({assetName})");
				stopWatch.Stop();
				AIDebugLogger.LogResponse($"Trellis Multi Mesh ({assetName})", $"Generated in {stopWatch.Elapsed.TotalSeconds:F2}s ({images.Count} images)", null, AILogType.General, (float)stopWatch.Elapsed.TotalSeconds);
				return new ModelGenerationResult(loaded, savedPath) { MeshBytes = meshBytes, GenerationTaskId = submitResult.RequestId, SourceProvider = ProviderName };
			}
			finally { downloadSemaphore?.Release(); }
		}

		/// <summary>
		/// Looks up only by category and name through MeshCacheManager; assetPath plays no part in
		/// the check.
		/// </summary>
		public bool AlreadyExists(string category, string name) => MeshCacheManager.AlreadyExists(category, name);

		/// <summary>
		/// Returns an already completed task holding a failure, so callers that await it see the
		/// failure at once with no network call.
		/// </summary>
		public Task<ModelGenerationResult> TextToGameObject(string prompt, string category, string name, Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
		{
			return Task.FromResult(ModelGenerationUtils.Fail("Trellis does not support text-to-3D.", progress));
		}

		public Task<ModelGenerationResult> TextToCharacter(string prompt, string category, string name, Action<float, string> progress, GenerationFlags flags, string mediaType = null, CancellationToken ct = default)
		{
			return Task.FromResult(ModelGenerationUtils.Fail("Trellis does not output rigged characters.", progress));
		}

		/// <summary>
		/// Explicit interface member that sends image-to-character requests down the plain
		/// ImageToGameObject route, so they get the same output as an object request.
		/// </summary>
		Task<ModelGenerationResult> IMeshGenerator.ImageToCharacter(ImageData image, Action<float, string> progress, GenerationFlags flags, string category, string assetName, string assetPath, string description, string assetType, IEnumerable<string> keywords, string mediaType, Dictionary<string, int> keywordWeights, IEnumerable<string> identityKeywords, IReadOnlyDictionary<string, string> providerSettings, CancellationToken ct)
			=> ImageToGameObject(image, progress, flags, category, assetName, assetPath, description, assetType, keywords, mediaType, keywordWeights, identityKeywords, providerSettings, ct);

		// submits job to fal.ai via the backend
		private async Task<FalHelpers.FalSubmitResult> Submit(string backendEndpoint, string jsonBody, string meshName, string assetPath = null)
		{
			if (this.enableLogging)
				PelnoRo.CoreServices.Logger.Log("SUBMIT HAS BEEN CALLED");

			// The prebuilt body string is parsed back into an object so WithContext can attach
			// feature, task, asset, game and provider context before ToAiJson serializes the
			// wrapper.
			var enriched = AiPayloadBuilder.WithContext(JsonConvert.DeserializeObject(jsonBody), FeatureIds.MeshGenAssets, TaskType.ImageTo3D, meshName, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
			var wrappedBody = AiPayloadBuilder.ToAiJson(enriched);
			var result = await BackendNetworkUtils.HttpPostJsonWithBearer(backendEndpoint, wrappedBody, 60);
			if (!result.Success)
				return FalHelpers.FalSubmitResult.FailureResult(result.ErrorMessage);

			// A reply that parses but lacks request_id is treated as a failure, with the raw body
			// in the message. A reply that is not valid JSON makes JsonConvert throw, and this
			// method does not catch that.
			var r = JsonConvert.DeserializeObject<FalHelpers.FalSubmitResponse>(result.Response);
			if (r == null || string.IsNullOrEmpty(r.request_id))
				return FalHelpers.FalSubmitResult.FailureResult("Bad submit response: " + result.Response);

			// status_url drives polling and response_url drives the later result fetch; either can
			// be null if the reply leaves it out.
			return FalHelpers.FalSubmitResult.SuccessResult(r.request_id, r.status_url, r.response_url);
		}

		/// <summary>
		/// Wraps the body the same way as Submit; only the expected reply shape differs.
		/// </summary>
		private async Task<FalHelpers.FalSubmitResult> SubmitRunPod(string backendEndpoint, string jsonBody, string meshName, string assetPath = null)
		{
			if (this.enableLogging)
				PelnoRo.CoreServices.Logger.Log("SUBMIT RUNPOD HAS BEEN CALLED");

			var enriched = AiPayloadBuilder.WithContext(JsonConvert.DeserializeObject(jsonBody), FeatureIds.MeshGenAssets, TaskType.ImageTo3D, meshName, AIGameDefinition.CurrentGameId, assetPath, ProviderName);
			var wrappedBody = AiPayloadBuilder.ToAiJson(enriched);
			var result = await BackendNetworkUtils.HttpPostJsonWithBearer(backendEndpoint, wrappedBody, 60);
			if (!result.Success)
				return FalHelpers.FalSubmitResult.FailureResult(result.ErrorMessage);

			// The reply is read as RunPodResponse. jobID becomes the request ID, and the response
			// URL is left null because this route never fetches a separate result.
			var r = JsonConvert.DeserializeObject<RunPodResponse>(result.Response);
			if (r == null || string.IsNullOrEmpty(r.jobID))
				return FalHelpers.FalSubmitResult.FailureResult("Bad submit response: " + result.Response);

			return FalHelpers.FalSubmitResult.SuccessResult(r.jobID, r.status_url, null);
		}

		// Generic poll loop with stall detection. fetch() issues the per-request HTTP call.
		// evaluate(response) returns non-null to stop or null to keep polling. response is the
		// raw JSON body of a successful response.
		private async Task<T> PollWithStallDetection<T>(
			Func<Task<HttpResult>> fetch,
			Func<string, T> evaluate,
			Func<string, T> fail,
			string assetName,
			CancellationToken ct = default) where T : class
		{
			// The stall clock starts at loop entry. It is reset whenever a new body arrives or the
			// body still shows an active status.
			var lastChangeTime = DateTime.UtcNow;
			string lastResponse = null;

			while (true)
			{
				// A failed HTTP call ends polling at once through fail; this level does not retry.
				var poll = await fetch();

				if (!poll.Success)
					return fail(poll.ErrorMessage);

				var currentResponse = poll.Response;

				// Detect progress by monitoring when the response content changes.
				// This catches any status transition (IN_QUEUE → IN_PROGRESS, progress updates, etc.)
				bool isActive = IsActiveStatus(currentResponse);

				// Whole bodies are compared as strings, so any change, even a single progress
				// number, counts as progress.
				if (currentResponse != lastResponse)
				{
					lastResponse = currentResponse;
					lastChangeTime = DateTime.UtcNow;
				}
				else if (isActive)
				{
					// Response hasn't changed, but job is still actively processing (common for
					// long-running calls). Reset stall timer.
					lastChangeTime = DateTime.UtcNow;
				}

				// HARD STALL DETECTION: if no useful progress change within timeout, abort.
				if ((DateTime.UtcNow - lastChangeTime).TotalSeconds > STALL_TIMEOUT_SECONDS)
				{
					// For example, with a 2 s interval, an unchanged body with no active marker
					// fails here on the first poll more than 60 s after it first appeared, which
					// is roughly the 31st repeat.
					return fail($"Mesh generation stalled (no progress for {STALL_TIMEOUT_SECONDS}s) for '{assetName}'");
				}

				// The stall check runs before evaluate, and evaluate sees every successful body,
				// repeated or not. Any non-null result from it, success or failure, ends the loop.
				var result = evaluate(currentResponse);
				if (result != null)
					return result;

				// Cancelling ct makes Task.Delay throw, so a cancelled poll surfaces as an
				// exception rather than as a fail result.
				await Task.Delay(TimeSpan.FromSeconds(pollStatusEverySeconds), ct);
			}
		}

		// Returns True if the JSON response indicates an active status.
		private static bool IsActiveStatus(string response)
		{
			// Matches the markers anywhere in the body, ignoring case, so an IN_QUEUE or RUNNING
			// substring in any field also counts as active.
			return response.Contains("IN_QUEUE", StringComparison.OrdinalIgnoreCase)
				|| response.Contains("IN_PROGRESS", StringComparison.OrdinalIgnoreCase)
				|| response.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
		}

		// poll fal.ai status until COMPLETED (generation done, not training)
		private async Task<FalHelpers.FalPollResult> PollUntilComplete(string statusUrl, Action<float, string> progress, string assetName, DateTime requestStartTime, string assetPath = null, CancellationToken ct = default)
		{
			// Counts the replies that are neither finished nor errors; this count drives the
			// progress curve below.
			int pollCount = 0;

			return await PollWithStallDetection<FalHelpers.FalPollResult>(
				() => {
					var statusBodyJson = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(new { }, FeatureIds.MeshGenAssets, TaskType.ImageTo3D, assetName, AIGameDefinition.CurrentGameId, assetPath, ProviderName));
					return BackendNetworkUtils.HttpPostJsonWithBearer($"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/trellis/fetch?url={BackendNetworkUtils.Escape(statusUrl)}&requestStartTime={requestStartTime:O}", statusBodyJson, 60);
				},
				response => {
					// Error markers are checked before the status, so a body containing an error
					// or detail key, or value_error, fails even if it also says COMPLETED.
					if (response.Contains("\"error\"", StringComparison.OrdinalIgnoreCase) ||
						response.Contains("\"detail\"", StringComparison.OrdinalIgnoreCase) ||
						response.Contains("value_error", StringComparison.OrdinalIgnoreCase))
					{
						return FalHelpers.FalPollResult.FailureResult("Job failed with error: " + response);
					}

					// The status is matched as raw text, with and without a space after the colon.
					// Any other spacing will not match, and the loop keeps polling.
					bool completed = response.Contains("\"status\":\"COMPLETED\"", StringComparison.OrdinalIgnoreCase)
									 || response.Contains("\"status\": \"COMPLETED\"", StringComparison.OrdinalIgnoreCase);
					bool failed = response.Contains("\"status\":\"FAILED\"", StringComparison.OrdinalIgnoreCase)
								  || response.Contains("\"status\": \"FAILED\"", StringComparison.OrdinalIgnoreCase);

					if (completed)
					{
						progress?.Invoke(0.97f, $"Completed generation, preparing download ({assetName})");
						// No URL is returned here; the caller fetches it from the response URL
						// afterward.
						return FalHelpers.FalPollResult.SuccessResult(null);
					}

					if (failed) return FalHelpers.FalPollResult.FailureResult("Job failed.");

					// With Exp as e^x, progress approaches 0.9 but never reaches it. Poll 1 gives
					// 0.9*(1-e^-0.15)≈0.125, and poll 10 gives 0.9*(1-e^-1.5)≈0.70.
					var pollProgress = 0.9f * (1f - MathUtils.Exp(-0.15f * (++pollCount)));
					// Any IN_QUEUE text labels the step Queued; everything else, including an
					// unknown status, shows Generating.
					var status = response.Contains("IN_QUEUE", StringComparison.OrdinalIgnoreCase) ? "Queued" :
								 "Generating";
					progress?.Invoke(pollProgress, $"{status} 3D model ({assetName})...");
					return null;
				},
				FalHelpers.FalPollResult.FailureResult,
				assetName,
				ct);
		}

		/// <summary>
		/// Poll loop for the job-ID route. Here the status body is also the result: a top-level url
		/// property appears once the mesh is ready.
		/// </summary>
		private async Task<FalHelpers.FalUrlResult> PollUntilCompleteAndExtractRunPod(string statusUrl, Action<float, string> progress, string assetName, string assetPath = null, CancellationToken ct = default)
		{
			return await PollWithStallDetection<FalHelpers.FalUrlResult>(
				() => {
					var pollBodyJson = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(new { }, FeatureIds.MeshGenAssets, TaskType.ImageTo3D, assetName, AIGameDefinition.CurrentGameId, assetPath, ProviderName));
					// This route sends no requestStartTime.
					return BackendNetworkUtils.HttpPostJsonWithBearer($"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/runpodtrellis/fetch?url={BackendNetworkUtils.Escape(statusUrl)}", pollBodyJson, 60);
				},
				response => {
					// Any FAILED text, anywhere in the body and in any case, fails the job before
					// the body is parsed.
					if (response.Contains("FAILED", StringComparison.OrdinalIgnoreCase))
						return FalHelpers.FalUrlResult.FailureResult("Job failed.");

					try
					{
						using var doc = JsonDocument.Parse(response);
						if (doc.RootElement.TryGetProperty("url", out var urlEl))
						{
							string url = urlEl.GetString();
							// Only a url that starts with http counts as finished; an empty or
							// different url falls through to the progress check.
							if (!string.IsNullOrEmpty(url) && url.StartsWith("http"))
							{
								// Report 97% — the mesh exists and we're about to download it
								progress?.Invoke(0.97f, $"Completed generation, preparing download ({assetName})");
								return FalHelpers.FalUrlResult.SuccessResult(url);
							}
						}

						// Still processing — parse the progress percentage if available
						if (doc.RootElement.TryGetProperty("progress", out var progressEl) &&
							progressEl.ValueKind != JsonValueKind.Null)
						{
							// The integer percentage is mapped into the range 0 to 0.9; for
							// example, 50 gives 0.45. A null progress is skipped, and polling
							// continues without a report.
							int pct = progressEl.GetInt32();
							progress?.Invoke(pct / 100f * 0.9f, $"Generating mesh ({pct}%)");
							return null;
						}
					}
					catch (System.Text.Json.JsonException)
					{
						// Only System.Text.Json parse errors are turned into a failure here.
						return FalHelpers.FalUrlResult.FailureResult("Job failed - invalid JSON response: " + response + ".");
					}
					// A body with neither a usable url nor a progress value keeps polling, which
					// leaves the stall check to end it.
					return null;
				},
				FalHelpers.FalUrlResult.FailureResult,
				assetName,
				ct);
		}

		// extract mesh url from result JSON — fal.ai puts it at model_mesh.url
		private async Task<FalHelpers.FalUrlResult> ExtractMeshUrl(string resultUrl, DateTime requestStartTime, string meshName, string assetPath = null)
		{
			// Any exception, including a JSON parse error, becomes a failure result carrying the
			// exception message.
			try
			{
				var extractBodyJson = AiPayloadBuilder.ToAiJson(AiPayloadBuilder.WithContext(new { }, FeatureIds.MeshGenAssets, TaskType.ImageTo3D, meshName, AIGameDefinition.CurrentGameId, assetPath, ProviderName));
				var result = await BackendNetworkUtils.HttpPostJsonWithBearer($"{PelnoRo.CoreServices.Auth.ApiBaseUrl}/api/trellis/fetch?url={BackendNetworkUtils.Escape(resultUrl)}&requestStartTime={requestStartTime:O}", extractBodyJson, 60);
				if (!result.Success)
					return FalHelpers.FalUrlResult.FailureResult(result.ErrorMessage);

				var json = JObject.Parse(result.Response);
				// fal.ai puts the mesh URL at a nested path rather than a flat url field
				var url = (string)json["model_mesh"]?["url"] ?? (string)json["model_glb"]?["url"];
				if (string.IsNullOrEmpty(url)) return FalHelpers.FalUrlResult.FailureResult("Backend result contained no model_mesh.url.");
				return FalHelpers.FalUrlResult.SuccessResult(url);
			}
			catch (Exception e) { return FalHelpers.FalUrlResult.FailureResult(e.Message); }
		}

		/// <summary>
		/// Saves the input image for debugging, logs its path with the message, resets progress to
		/// 0 with the message, and returns a failed result with a null payload.
		/// </summary>
		private ModelGenerationResult FailWithImageContext(string message, ImageData image, Action<float, string> progress)
		{
			var path = SaveFailedImageToDebug(image);
			PelnoRo.CoreServices.Logger.LogError($"<color=yellow>Image that failed:</color> {path}\n\n{message}");
			if (progress != null) progress(0f, message);
			return ModelGenerationResult.Failed(null);
		}

		/// <summary>
		/// Saves each image with its index so that the files from one failure have different names,
		/// then logs all the paths joined by newlines.
		/// </summary>
		private ModelGenerationResult FailWithImagesContext(string message, IReadOnlyList<ImageData> images, Action<float, string> progress)
		{
			var paths = new List<string>(images.Count);
			for (int i = 0; i < images.Count; i++)
				paths.Add(SaveFailedImageToDebug(images[i], i));

			var joinedPaths = string.Join("\n", paths);
			PelnoRo.CoreServices.Logger.LogError($"<color=yellow>Images that failed ({images.Count}):</color>\n{joinedPaths}\n\n{message}");
			if (progress != null) progress(0f, message);
			return ModelGenerationResult.Failed(null);
		}

		private string SaveFailedImageToDebug(ImageData image, int? index = null)
		{
			// Timestamp is local time to the second, so two single-image failures within the same
			// second share a file name, and the later write replaces the earlier file.
			var dateStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
			var suffix = index.HasValue ? $"{dateStr}_failed_{index}.jpg" : dateStr + "_failed.jpg";
			var path = System.IO.Path.Combine(PathLocations.DebugImagesRoot, "FailedMeshGen", suffix);
			// With a null image nothing is written, but the path is still returned and logged.
			if (image != null)
				FileUtils.WriteAllBytesWithDirectory(path, image.EncodeToJPG(90));
			return path;
		}
		/// <summary>
		/// Decodes the base64 part after the first comma of a data URI and writes it to path. A URI
		/// with no comma gives IndexOf -1, so idx is 0 and the method returns without writing.
		/// Decode and write errors are logged, not thrown.
		/// </summary>
		private void SaveImageFromDataUri(string dataUri, string path)
		{
			try
			{
				var idx = dataUri.IndexOf(",") + 1;
				if (idx <= 0) return;
				var bytes = Convert.FromBase64String(dataUri.Substring(idx));
				FileUtils.WriteAllBytesWithDirectory(path, bytes);
			}
			catch (Exception e) { PelnoRo.CoreServices.Logger.LogError($"[TrellisClient] Failed to save image from data URI: {e.Message}"); }
		}

		// fal.ai expects flat JSON bodies with specific fields
		private string BuildTrellisSingleBody(string dataUri)
		{
			// Produces a one-field object {"image_url":"<data URI>"}, passing the URI through
			// JsonUtils.EscapeJsonString before quoting it.
			var sb = new StringBuilder();
			sb.Append("{");
			sb.Append($"\"image_url\":\"{Utils.JsonUtils.EscapeJsonString(dataUri)}\"");
			sb.Append("}");
			return sb.ToString();
		}

		private string BuildRunPodSingleBody(string dataUri)
		{
			// Nests the image as input.inputs.image_url beside an empty input.parameters object.
			// The }}, in the interpolated string emits a literal "}," which closes inputs.
			var sb = new StringBuilder();
			sb.Append("{\"input\":{");
			sb.Append("\"inputs\":{");
			sb.Append($"\"image_url\":\"{Utils.JsonUtils.EscapeJsonString(dataUri)}\"}},");
			sb.Append("\"parameters\":{}}}");
			return sb.ToString();
		}

		private string BuildTrellisMultiBody(IReadOnlyList<string> dataUris)
		{
			// Builds {"image_urls":[...]}, putting a comma before every element after the first;
			// an empty list yields an empty array.
			var sb = new StringBuilder();
			sb.Append("{\"image_urls\":[");
			for (int i = 0; i < dataUris.Count; i++)
			{
				if (i > 0) sb.Append(',');
				sb.Append($"\"{Utils.JsonUtils.EscapeJsonString(dataUris[i])}\"");
			}
			sb.Append("]}");
			return sb.ToString();
		}
	}

	/// <summary>
	/// Plain data holder with public task_id and status fields.
	/// </summary>
	[Serializable]
	class TripoTaskCreateResponse { public string task_id; public string status; }
}
