/*
 * Keeps the client-side list of remote game generations and turns backend generation events into
 * UI-facing events. Initialize hooks the backend client once and posts each of its callbacks to
 * Unity's player loop. There the handlers create a TrackedGeneration on start, update its
 * progress, download or record assets as they arrive, and mark it complete or failed. Assets are
 * keyed by step, or by step and name for per-character and per-object steps. Decoded textures
 * belong to the tracker until Remove destroys them, and the Fire methods raise the same events
 * without any backend traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using UI.NewUI.GenerationQueue.Internal;
using UnityEngine;

namespace UI.NewUI.GenerationQueue {
    public static class GenerationTracker {
        /// <summary>
        /// Entries are kept in start order and looked up by JobId; a job missing from this list has
        /// its later progress, asset, completion and failure reports ignored.
        /// </summary>
        public static readonly List<TrackedGeneration> ActiveGenerations = new();

        public static event Action<TrackedGeneration> OnTrackingUpdated;
        public static event Action<TrackedGeneration> OnGameReady;
        /// <summary>
        /// Passes the raw step and message, not the combined key; a listener that reads Textures or
        /// Paths must rebuild the key the same way AssetKey does.
        /// </summary>
        public static event Action<TrackedGeneration, string, string> OnAssetReady;
        public static event Action<TrackedGeneration> OnGenerationAdded;
        public static event Action<TrackedGeneration> OnGenerationFailed;
        public static event Action<string> OnGenerationCancelled;
        public static event Action OnGenerationsCleared;

        // How each known asset step is delivered by the server. Anything not
        // listed here travels as a Path and is interpreted by its consumer.
        private enum AssetKind { Texture, File, Path }

        /// <summary>
        /// Steps missing from this table fall back to AssetKind.Path in HandleAssetReady and are
        /// neither downloaded nor cached.
        /// </summary>
        private static readonly Dictionary<string, AssetKind> AssetTypes = new() {
            ["GoalIconComplete"]    = AssetKind.Texture,
            ["CoverImageReady"]     = AssetKind.Texture,
            ["CharacterImageReady"] = AssetKind.Texture,
            ["ObjectImageReady"]    = AssetKind.Texture,
            ["CoverVideoReady"]     = AssetKind.File,
            ["ThemeMusicReady"]     = AssetKind.File,
            ["BackgroundMusicReady"] = AssetKind.File,
            ["CharacterMeshReady"]  = AssetKind.File,
            ["ObjectMeshReady"]     = AssetKind.File,
        };

        // Steps that can fire several times per generation — one per
        // character or object — folded into a dictionary key by name.
        private static readonly HashSet<string> MultiAssetSteps = new() {
            "CharacterImageReady",
            "ObjectImageReady",
            "CharacterMeshReady",
            "ObjectMeshReady",
        };

        /// <summary>
        /// Guards Initialize so that repeated calls do not subscribe the handlers again, which
        /// would make every handler run twice per backend event.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// For a multi-asset step with a message, the key is step:message, so 'CharacterImageReady'
        /// with message 'Knight' becomes 'CharacterImageReady:Knight'. Any other step, or an empty
        /// message, keys by step alone, so a second cover image overwrites the first.
        /// </summary>
        private static string AssetKey(string step, string message)
            => MultiAssetSteps.Contains(step) && !string.IsNullOrEmpty(message)
                ? step + ":" + message : step;

        public static void Initialize() {
            if (_subscribed) return;
            _subscribed = true;

            // Backend callbacks are posted to Unity's player loop so that the handlers, which
            // touch textures, UI listeners and the shared list, run on the main thread.
            BackendGenerationClient.OnGenerationStarted += (jobId, gameId, prompt)
                => UniTask.Post(() => HandleGenerationStarted(jobId, gameId, prompt));

            BackendGenerationClient.OnProgressUpdated += (jobId, pct, step, msg)
                => UniTask.Post(() => HandleProgressUpdated(jobId, pct, step, msg));

            BackendGenerationClient.OnAssetReady += (jobId, step, msg, path)
                => UniTask.Post(() => HandleAssetReady(jobId, step, msg, path));

            BackendGenerationClient.OnGenerationCompleted += (jobId, gameId)
                => UniTask.Post(() => HandleCompleted(jobId, gameId));

            BackendGenerationClient.OnGenerationFailed += (jobId, error)
                => UniTask.Post(() => HandleFailed(jobId, error));

            if (GameConfig.Obj.DebugOpts.Startup)
                Debug.Log("<color=#ADD8E6>[Startup]</color> [GenerationTracker] Initialized — listening for remote generation events");
        }

        /// <summary>
        /// Linear search that returns null for an unknown or already removed job; every handler
        /// treats that as a reason to ignore the event.
        /// </summary>
        public static TrackedGeneration Get(string jobId) =>
            ActiveGenerations.FirstOrDefault(g => g.JobId == jobId);

        /// <summary>
        /// Destroys the decoded textures before dropping the entry; paths and cached files recorded
        /// for the job are left untouched.
        /// </summary>
        public static void Remove(string jobId) {
            var gen = Get(jobId);
            if (gen == null) return;
            foreach (var tex in gen.Textures.Values) {
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            ActiveGenerations.Remove(gen);
        }

        /// <summary>
        /// The job is removed and OnGenerationCancelled raised only after the backend confirms; on
        /// false the job stays tracked and nothing is raised. Listeners get only the id because the
        /// entry is already gone.
        /// </summary>
        public static async UniTask<bool> CancelGeneration(string jobId) {
            var ok = await BackendGenerationClient.CancelGeneration(jobId);
            if (!ok) return false;
            Remove(jobId);
            OnGenerationCancelled?.Invoke(jobId);
            return true;
        }

        // ── Event handlers ─────────────────────────────────────────────

        private static void HandleGenerationStarted(string jobId, string gameId, GamePrompt prompt) {
            // A repeated start report for a known job is ignored, so the existing entry and its
            // progress are kept.
            if (Get(jobId) != null) return;

            var gen = new TrackedGeneration {
                JobId = jobId,
                GameId = gameId,
                StartedAt = DateTime.UtcNow,
            };

            // With no prompt, only the ids and start time are set and the descriptive fields keep
            // their defaults.
            if (prompt != null) {
                gen.Title = prompt.GameTitle;
                gen.Description = prompt.GameDescription;
                gen.Setting = prompt.Room;
                gen.Objective = prompt.Objective;
                gen.Room = prompt.Room;
                gen.VisualStyle = prompt.GameVisualStyle;
                // FictionGenre.None maps to null rather than to its display name.
                gen.FictionGenre = prompt.GameFictionGenre != FictionGenre.None
                    ? prompt.GameFictionGenre.DisplayName() : null;
                // Names failing IsSet are dropped before joining with ', '; a null or empty
                // character list leaves Characters unset.
                if (prompt.Characters != null && prompt.Characters.Count > 0)
                    gen.Characters = string.Join(", ",
                        prompt.Characters.Select(c => c.Name)
                              .Where(n => n.IsSet()));
            }

            ActiveGenerations.Add(gen);
            if (GameConfig.Obj.DebugOpts.GenerationLogs)
                Debug.Log($"<color=#ADD8E6>[GenerationLogs]</color> [GenerationTracker] Tracking new generation: {gen.Title ?? gen.GameId} (job {jobId.Substring(0, 8)})");
            // Raised after the entry is added to ActiveGenerations, so listeners can already find
            // it with Get.
            OnGenerationAdded?.Invoke(gen);
        }

        private static void HandleProgressUpdated(string jobId, float percent, string step, string message) {
            var gen = Get(jobId);
            if (gen == null) return;

            // Percent is stored as given; QueueTabBar and the ring read it as a 0–1 fraction.
            gen.Progress = percent;
            gen.Step = step;
            gen.Message = message;
            OnTrackingUpdated?.Invoke(gen);
        }

        private static void HandleAssetReady(string jobId, string step, string message, string path) {
            var gen = Get(jobId);
            if (gen == null) return;

            // The same asset can report ready more than once with the same
            // path; only the first report is handled.
            var assetKey = AssetKey(step, message);
            // A repeat with the same key and path returns here, while a new path for the same key
            // is processed again and overwrites the earlier one. The key is marked received before
            // any download starts, so a download that later fails is not retried by an identical
            // report.
            if (gen.ReceivedAssetPaths.TryGetValue(assetKey, out var received) && received == path) return;
            gen.ReceivedAssetPaths[assetKey] = path;
            gen.ReceivedAssets.Add(assetKey);

            // Looks up the bare step, not the key, so all per-character or per-object reports
            // share one kind.
            var kind = AssetTypes.GetValueOrDefault(step, AssetKind.Path);

            // Downloads run detached, and OnAssetReady for Texture and File kinds is raised only
            // when the download finishes, never if it fails.
            if (kind == AssetKind.Texture) {
                DownloadTexture(gen, step, message, path).Forget();
                return;
            }

            if (kind == AssetKind.File) {
                DownloadFile(gen, step, message, path).Forget();
                return;
            }

            // Path-kind assets are recorded with the server path as given and announced at once.
            gen.Paths[assetKey] = path;
            OnAssetReady?.Invoke(gen, step, message);
        }

        private static void HandleCompleted(string jobId, string gameId) {
            var gen = Get(jobId);
            if (gen == null) return;

            // Completion forces Progress to 1 so the ring fills fully even if the last progress
            // report was lower.
            gen.IsComplete = true;
            gen.Progress = 1.0f;
            gen.Step = "Complete";
            gen.Message = "Game generation complete!";

            Debug.Log($"[GenerationTracker] Generation complete: {gen.Title ?? gen.GameId}");
            OnTrackingUpdated?.Invoke(gen);
            // OnGameReady fires before the definition prefetch starts, so its listeners do not yet
            // see CachedGameDef set.
            OnGameReady?.Invoke(gen);

            PreFetchGameDefinition(gen).Forget();
        }

        // Fetch the game definition once the generation completes and keep
        // it on the tracked generation.
        private static async UniTaskVoid PreFetchGameDefinition(TrackedGeneration gen) {
            // Assigns CachedGameDef whenever the load returns and raises no event, so readers
            // cannot rely on it being set at completion time.
            gen.CachedGameDef = await GamePersistenceClient.LoadGameDefinition(gen.GameId);
        }

        private static void HandleFailed(string jobId, string error) {
            var gen = Get(jobId);
            if (gen == null) return;

            gen.IsFailed = true;
            gen.Message = error;

            Debug.LogError($"[GenerationTracker] Generation failed: {gen.Title ?? gen.GameId} — {error}");
            OnTrackingUpdated?.Invoke(gen);
            // Listeners are notified before Remove, so they can still Get the job and use its
            // textures; afterwards the entry is gone and its textures destroyed.
            OnGenerationFailed?.Invoke(gen);
            Remove(jobId);
        }

        // ── Retry wrapper ──────────────────────────────────────────────

        // A failed download is retried a few times with a growing delay
        // before the asset is given up.
        private const int DownloadRetries = 3;

        /// <summary>
        /// Runs action up to DownloadRetries times and returns its first successful result. After a
        /// failure it waits attempt × 2000 ms, that is 2 s after the first and 4 s after the
        /// second, with no wait after the last.
        /// </summary>
        private static async UniTask<T> DownloadWithRetry<T>(string step, Func<UniTask<T>> action) {
            for (int attempt = 1; attempt <= DownloadRetries; attempt++) {
                try {
                    return await action();
                } catch (Exception e) {
                    Debug.LogWarning($"[GenerationTracker] {step} attempt {attempt}/{DownloadRetries} failed: {e.Message}");
                    if (attempt < DownloadRetries)
                        await UniTask.Delay(attempt * 2000, cancellationToken: default);
                }
            }
            // All attempts failed: returns default(T), which is null for the texture bytes and
            // false for the cache flag, and both callers stop without an event.
            return default;
        }

        // ── Asset downloads ────────────────────────────────────────────

        private static async UniTaskVoid DownloadTexture(
            TrackedGeneration gen, string step, string message, string path
        ) {
            var bytes = await DownloadWithRetry(step,
                async () => (await DreamFile.Load(path)).Item1);

            // An empty or failed download ends here, with no texture stored and no event raised.
            if (bytes == null || bytes.Length == 0) return;

            // Creating a Texture2D and calling LoadImage must happen on the main thread, and the
            // awaited download may have resumed elsewhere.
            await UniTask.SwitchToMainThread();
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var tex = new Texture2D(2, 2);
            if (!tex.LoadImage(bytes)) {
                Debug.LogWarning($"[GenerationTracker] {step} failed to decode: {path}");
                UnityEngine.Object.Destroy(tex);
                return;
            }

            // Stored under the same key that HandleAssetReady marked as received, e.g.
            // 'ObjectImageReady:Lamp'.
            var assetKey = AssetKey(step, message);
            gen.Textures[assetKey] = tex;

            Debug.Log($"[GenerationTracker] {step} ready: {gen.Title ?? gen.GameId} ({tex.width}x{tex.height})");
            OnAssetReady?.Invoke(gen, step, message);
        }

        private static async UniTaskVoid DownloadFile(
            TrackedGeneration gen, string step, string message, string path
        ) {
            var cached = await DownloadWithRetry(step,
                async () => await DreamFile.EnsureCached(path));
            // A cache failure after all retries leaves Paths without this key and raises nothing.
            if (!cached) return;

            // For file assets Paths holds the local cached copy, unlike Path-kind assets, which
            // keep the server path.
            string localPath = DreamFile.GetLocalPath(path);

            var assetKey = AssetKey(step, message);
            gen.Paths[assetKey] = localPath;
            if (GameConfig.Obj.DebugOpts.GenerationLogs)
                Debug.Log($"<color=#ADD8E6>[GenerationLogs]</color> [GenerationTracker] {step} file ready: {localPath}");

            if (step == "CharacterMeshReady" || step == "ObjectMeshReady") {
                // The bool tells MeshLoader whether the mesh is a character's rather than an
                // object's; the preload runs detached.
                AILib.MeshLoader.PreLoad(localPath, step == "CharacterMeshReady").Forget();
            }

            if (step == "ThemeMusicReady") {
                // Without an AudioManager generation player the music is not loaded, but the file
                // is still recorded and announced.
                if (Singleton<AudioManager>.Obj?.Generation != null) {
                    // The theme clip is kept on the generation as well as passed to the audio
                    // manager; the background clip below is only passed on.
                    gen.ThemeMusic = await Singleton<AudioManager>.Obj.Generation.LoadAudioClipFromDreamPath(path);
                    if (gen.ThemeMusic != null)
                        Singleton<AudioManager>.Obj.Generation.SetThemeMusic(gen.ThemeMusic);
                }
            }

            if (step == "BackgroundMusicReady") {
                if (Singleton<AudioManager>.Obj?.Generation != null) {
                    var bgClip = await Singleton<AudioManager>.Obj.Generation.LoadAudioClipFromDreamPath(path);
                    if (bgClip != null)
                        Singleton<AudioManager>.Obj.Generation.SetBackgroundMusic(bgClip);
                }
            }

            // Raised only after any music load has been awaited, so listeners already see
            // ThemeMusic set.
            OnAssetReady?.Invoke(gen, step, message);
        }

        // ── Public fire methods (for simulation) ──────────────────────

        public static void FireAdded(TrackedGeneration gen) => OnGenerationAdded?.Invoke(gen);
        /// <summary>
        /// These raise events without touching ActiveGenerations, so a simulated generation is
        /// found by Get or tab selection only if it is also in that list.
        /// </summary>
        public static void FireUpdated(TrackedGeneration gen) => OnTrackingUpdated?.Invoke(gen);
        public static void FireAssetReady(TrackedGeneration gen, string step, string message = "")
            => OnAssetReady?.Invoke(gen, step, message);
        public static void FireGameReady(TrackedGeneration gen) => OnGameReady?.Invoke(gen);
        /// <summary>
        /// Unlike the other Fire methods, this also removes the job and destroys its textures,
        /// after listeners are notified.
        /// </summary>
        public static void FireFailed(TrackedGeneration gen) {
            OnGenerationFailed?.Invoke(gen);
            Remove(gen.JobId);
        }
        /// <summary>
        /// Only raises the event; ActiveGenerations is not cleared here.
        /// </summary>
        public static void FireCleared() => OnGenerationsCleared?.Invoke();
    }
}
