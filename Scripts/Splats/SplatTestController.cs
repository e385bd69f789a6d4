/*
 * Drives a Unity test screen for splat (.spz) scenes: it generates or resumes worlds through
 * SplatClient, syncs finished account worlds into a local cache, and loads cached files into a
 * GsplatRenderer. It also lets a character marker be placed inside the loaded scene. OnEnable
 * wires view events to handlers; long-running ones go through RunGuarded, which locks the UI and
 * creates a per-operation cancellation source that OpToken prefers over the component-lifetime
 * one. Generation and resume both end in FinishAsync, and local loads go through DisplayLocalFile,
 * ResolveHighestResAsync and DisplaySplat. EnterFly and ExitFly bracket the fly/gizmo editing
 * state that the placement sweep steps through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using PelnoRo;
using AILib.Splats;
using Gsplat;
using Newtonsoft.Json.Linq;
using Splats.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using Bounds = UnityEngine.Bounds;
using Vector3 = UnityEngine.Vector3;

namespace Splats
{
    [RequireComponent(typeof(UIDocument))]
    public partial class SplatTestController : MonoBehaviour
    {
        /// <summary>
        /// Renderer on the child "Splat" object created in OnEnable; every load goes into this one
        /// renderer through SplatLoader.Load.
        /// </summary>
        GsplatRenderer splatRenderer;
        SplatTestView view;
        /// <summary>
        /// World info from the latest generation, or parsed from a loaded folder's saved info file;
        /// LoadVariantAsync looks up variant URLs here.
        /// </summary>
        SplatWorldInfo lastWorld;
        /// <summary>
        /// Most recently loaded asset; ReenterEditMode refuses to run while it is null, and
        /// OnDisable destroys it.
        /// </summary>
        GsplatAssetSpz currentAsset;
        /// <summary>
        /// Folder that variant and highest-resolution downloads are written into; set by
        /// FinishAsync, or to the directory of a file loaded from disk.
        /// </summary>
        string currentWorldFolder;
        Camera sceneCamera;
        SplatCharacterMarker character;
        /// <summary>
        /// Path that RequestDelete and DeleteCurrentAsync act on; set in DisplaySplat before the
        /// asset loads.
        /// </summary>
        string currentSpzPath;
        SplatMarkerGizmo gizmo;
        /// <summary>
        /// Becomes true once an auth token has been acquired; deletes then also cover the asset
        /// library.
        /// </summary>
        bool backendReady;
        /// <summary>
        /// Paths of cached splats without a placement sidecar, built by StartMissingFlowAsync;
        /// missingIndex is the entry currently shown.
        /// </summary>
        List<string> missingQueue;
        int missingIndex;
        /// <summary>
        /// True from StartMissingFlowAsync until ExitFly; CalibrateNext and the delete path check
        /// it to keep stepping the queue.
        /// </summary>
        bool inMissingFlow;
        /// <summary>
        /// Lifetime source: created in OnEnable, then cancelled, disposed and nulled in OnDisable.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Exists only while a RunGuardedAsync call is running; CancelOperation cancels it, leaving
        /// the lifetime source alone.
        /// </summary>
        CancellationTokenSource opCts;
        /// <summary>
        /// Set only in OnBackendReady and never reset in OnDisable, so batch jobs are resumed at
        /// most once for this component.
        /// </summary>
        bool backendResumed;
        readonly SplatFlySession flySession = new SplatFlySession();

        /// <summary>
        /// Read from GameConfig on every call, so the debug flag can be toggled at runtime.
        /// </summary>
        static bool Log => GameConfig.Obj.DebugOpts.Splats;

        static void DbgLog(string msg)
        {
            if (Log)
                Debug.Log($"<color=#ADD8E6>[Splats]</color> {msg}");
        }

        /// <summary>
        /// Outside RunGuarded there is no opCts, so calls fall back to the lifetime token and still
        /// stop when the component is disabled.
        /// </summary>
        CancellationToken OpToken => (opCts ?? cts).Token;

        /// <summary>
        /// The lifetime source is created first because the view's backend configuration and the
        /// startup tasks below capture its token.
        /// </summary>
        void OnEnable()
        {
            cts = new CancellationTokenSource();
            view = new SplatTestView();
            // Long-running handlers go through RunGuarded for a fresh opCts and a locked UI.
            // Cancel is wired directly: routing it through RunGuarded would replace opCts, so the
            // cancel would hit the new source and miss the running operation.
            view.OnGenerate += () => RunGuarded(GenerateAsync);
            view.OnResume += () => RunGuarded(ResumeAsync);
            view.OnLoadCached += () => RunGuarded(LoadCachedAsync);
            view.OnBrowseLoad += path => RunGuarded(() => DisplayLocalFile(path));
            view.OnLoadVariant += key => RunGuarded(() => LoadVariantAsync(key));
            view.OnRefreshCache += RefreshCache;
            view.OnSyncAccount += () => RunGuarded(SyncAccountAsync);
            view.OnCancel += CancelOperation;
            view.OnCalibrate += ReenterEditMode;
            view.OnBuildMissing += () => RunGuarded(StartMissingFlowAsync);
            // A gizmo exists only while in fly mode, so mode changes outside it are ignored.
            view.OnGizmoMode += mode =>
            {
                if (gizmo != null)
                    gizmo.SetMode(mode);
            };
            view.OnCalibrateNext += CalibrateNext;
            view.OnCalibrateDelete += RequestDelete;
            view.OnCalibrateDone += ExitFly;

            // May be null when no camera is tagged MainCamera; FrameSceneCameraOnSplat checks for
            // that.
            sceneCamera = Camera.main;

            // Parenting with worldPositionStays false keeps the splat at the controller's local
            // origin.
            var splatGo = new GameObject("Splat");
            splatGo.transform.SetParent(transform, false);
            splatRenderer = splatGo.AddComponent<GsplatRenderer>();

            character = SplatCharacterMarker.Create(transform);
            view.Build(GetComponent<UIDocument>().rootVisualElement);
            view.ConfigureBackend(cts.Token);
            RefreshCache();
            view.SetStatus(SplatApiConfig.HasKey ? "Ready." : "No WORLDLABS_API_KEY set — generation disabled; load from the cache.");
            // Individual resumes start at once. Batch jobs wait for OnBackendReady, and the
            // account check runs in the background.
            TryAutoResumePending();
            DetectAccountWorlds().Forget();
            // Starts not ready; WaitForBackendAsync flips this once a token is obtained.
            view.SetBackendReady(false);
            WaitForBackendAsync().Forget();
        }

        /// <summary>
        /// Polls once a second until an auth service exists and returns a non-empty token. The loop
        /// ends when the lifetime source is cancelled, either at the loop check or by the cancelled
        /// delay.
        /// </summary>
        async UniTaskVoid WaitForBackendAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                if (CoreServices.Auth != null && !string.IsNullOrEmpty(await TryGetTokenAsync()))
                {
                    OnBackendReady();
                    return;
                }
                await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: cts.Token);
            }
        }

        /// <summary>
        /// Any exception becomes null, so a failing auth call just means another attempt on the
        /// next poll.
        /// </summary>
        static async UniTask<string> TryGetTokenAsync()
        {
            try { return await CoreServices.Auth.AcquireTokenAsync(); }
            catch { return null; }
        }

        /// <summary>
        /// Marks the backend ready every time it is called. The flag check lets the batch resume
        /// run only the first time.
        /// </summary>
        void OnBackendReady()
        {
            backendReady = true;
            view.SetBackendReady(true);
            if (backendResumed)
                return;
            backendResumed = true;
            ResumeBatchPending();
        }

        /// <summary>
        /// Only records flagged UploadToLibrary are handed to one shared batch runner; the others
        /// are resumed one at a time by TryAutoResumePending.
        /// </summary>
        void ResumeBatchPending()
        {
            if (!SplatApiConfig.HasKey)
                return;
            var batchRunner = new SplatBatchJobRunner();
            foreach (var p in SplatPendingStore.LoadPending().Where(p => p.UploadToLibrary))
                view.AddResumedBatchJob(batchRunner.ResumeJob(p, cts.Token));
        }

        /// <summary>
        /// Only the first non-batch record from LoadPending is resumed; the rest are only counted
        /// in the status. For example, 3 records give " (2 more queued)".
        /// </summary>
        void TryAutoResumePending()
        {
            if (!SplatApiConfig.HasKey)
                return;
            var pending = SplatPendingStore.LoadPending().Where(p => !p.UploadToLibrary).ToList();
            if (pending.Count == 0)
                return;
            SplatPendingGeneration newest = pending[0];
            view.SetResumeOperationId(newest.OperationId);
            string more = pending.Count > 1 ? $" ({pending.Count - 1} more queued)" : "";
            view.SetStatus($"Resuming unfinished generation \"{DescribePending(newest)}\"{more}…");
            RunGuarded(() => ResumeOperationAsync(newest.OperationId, newest.Prompt));
        }

        /// <summary>
        /// A blank or whitespace prompt falls back to the operation id, so the status always names
        /// something.
        /// </summary>
        static string DescribePending(SplatPendingGeneration p)
        {
            if (!string.IsNullOrWhiteSpace(p.Prompt))
                return p.Prompt;
            return p.OperationId;
        }

        /// <summary>
        /// Only updates the count badge. It uses the lifetime token, so CancelOperation does not
        /// stop it. Cancellation is silent; any other failure is logged and shown.
        /// </summary>
        async UniTaskVoid DetectAccountWorlds()
        {
            if (!SplatApiConfig.HasKey)
                return;
            try
            {
                List<(string Id, string Name)> missing = await FindMissingWorldsAsync(cts.Token);
                view.SetSyncCount(missing.Count);
                DbgLog($"detect: {missing.Count} completed world(s) not downloaded.");
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Debug.LogWarning($"[SplatSync] account check failed: {e.Message}");
                view.SetStatus($"Sync check failed: {e.Message}");
            }
        }

        async UniTask<List<(string Id, string Name)>> FindMissingWorldsAsync(CancellationToken ct)
        {
            var worlds = await new SplatClient().ListWorldsAsync("SUCCEEDED", ct);
            return MissingFrom(worlds);
        }

        /// <summary>
        /// Takes the id from "world_id", or "id" when that is absent, and drops worlds with
        /// neither. A world counts as missing when no local folder maps to its id, or its folder
        /// lacks the highest-resolution file. For example, a world whose folder has only a low
        /// variant is re-listed.
        /// </summary>
        static List<(string Id, string Name)> MissingFrom(IReadOnlyList<JObject> worlds)
        {
            Dictionary<string, string> folders = SplatWorldFolders.FolderByWorldId();
            return worlds.Select(w => (Id: w.Value<string>("world_id") ?? w.Value<string>("id"), Name: w.Value<string>("display_name")))
                .Where(w => !string.IsNullOrEmpty(w.Id))
                .Where(w => !folders.TryGetValue(w.Id, out string folder) || !SplatWorldDownloader.HasHighestRes(folder))
                .ToList();
        }

        /// <summary>
        /// Lists the account again rather than reusing the background check. Missing worlds are
        /// then downloaded one after another, with a cancellation check between worlds.
        /// </summary>
        async UniTask SyncAccountAsync()
        {
            if (!SplatApiConfig.HasKey)
            {
                view.SetStatus("Sync: no API key configured.");
                return;
            }
            view.SetStatus("Sync: checking account…");
            List<JObject> worlds = await new SplatClient().ListWorldsAsync("SUCCEEDED", OpToken);
            if (worlds.Count > 0)
                DbgLog("world fields: " + string.Join(", ", worlds[0].Properties().Select(p => p.Name)));
            List<(string Id, string Name)> missing = MissingFrom(worlds);
            DbgLog($"account has {worlds.Count} succeeded world(s); {missing.Count} missing locally.");
            if (missing.Count == 0)
            {
                view.SetSyncCount(0);
                view.SetStatus($"Sync: nothing to do — {worlds.Count} world(s) on the account, all already cached.");
                return;
            }
            var client = new SplatClient();
            int done = 0;
            foreach ((string id, string name) in missing)
            {
                OpToken.ThrowIfCancellationRequested();
                // The bar fraction uses completed downloads and the label uses the next position.
                // With 4 missing and 1 done, that is 0.25 and "(2/4)".
                view.SetProgress((float)done / missing.Count, $"Syncing \"{name ?? id}\" ({done + 1}/{missing.Count})…");
                SplatWorldInfo info = await client.GetWorldAsync(id, OpToken);
                // Worlds whose detail lookup returns no id are skipped and not counted as done.
                if (string.IsNullOrEmpty(info?.WorldId))
                {
                    Debug.LogWarning($"[SplatSync] skipped {id}: no world info returned.");
                    continue;
                }
                // No token is passed here, so a cancel takes effect only before the next world
                // starts.
                await SplatWorldDownloader.DownloadAsync(info);
                done++;
            }
            // The cache list and badge are refreshed only after the whole loop, so the new folders
            // show up at once.
            RefreshCache();
            view.SetSyncCount(0);
            view.SetStatus($"Sync complete — downloaded {done} world(s) to the cache.");
        }

        /// <summary>
        /// Cancels before disposing so pending awaits observe cancellation. Fly-mode objects and
        /// the loaded asset are torn down here.
        /// </summary>
        void OnDisable()
        {
            cts?.Cancel();
            cts?.Dispose();
            cts = null;
            flySession.Exit();
            if (gizmo != null)
                Destroy(gizmo.gameObject);
            if (currentAsset != null)
                Destroy(currentAsset);
        }

        /// <summary>
        /// Input is handled only in fly mode. Esc leaves fly mode before any hotkeys are read.
        /// </summary>
        void Update()
        {
            if (!flySession.IsActive)
                return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ExitFly();
                return;
            }
            // While the right mouse button is held, W/E/R belong to flight movement, so tool
            // hotkeys are read only when it is released.
            if (!Input.GetMouseButton(1))
                UpdateGizmoHotkeys();
        }

        void UpdateGizmoHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.W))
                view.SetGizmoMode(SplatMarkerGizmo.Mode.Move);
            if (Input.GetKeyDown(KeyCode.E))
                view.SetGizmoMode(SplatMarkerGizmo.Mode.Rotate);
            if (Input.GetKeyDown(KeyCode.R))
                view.SetGizmoMode(SplatMarkerGizmo.Mode.Scale);
        }

        /// <summary>
        /// Lists subfolders newest first by write time, each by its primary splat, then loose .spz
        /// files at the root, also newest first. Because the groups are sorted separately, folders
        /// always come before loose files.
        /// </summary>
        void RefreshCache()
        {
            string root = PathLocations.SplatCacheRoot;
            var entries = new List<(string, string)>();
            if (Directory.Exists(root))
            {
                foreach (string dir in Directory.GetDirectories(root).OrderByDescending(Directory.GetLastWriteTimeUtc))
                {
                    string spz = PrimarySpzInFolder(dir);
                    if (spz != null)
                        entries.Add((Path.GetFileName(dir), spz));
                }
                foreach (string spz in Directory.EnumerateFiles(root, "*.spz").OrderByDescending(File.GetLastWriteTimeUtc))
                    entries.Add((Path.GetFileNameWithoutExtension(spz), spz));
            }
            view.SetCachedSplats(entries);
        }

        /// <summary>
        /// Searches the folder recursively and skips any path with a "compat" directory segment;
        /// backslashes are normalised first so Windows paths match. A file named after the folder
        /// wins: in folder "beach", beach.spz beats beach_x.spz. Otherwise the first file found is
        /// used, and null means none.
        /// </summary>
        static string PrimarySpzInFolder(string dir)
        {
            var splats = Directory.EnumerateFiles(dir, "*.spz", SearchOption.AllDirectories)
                .Where(p => !p.Replace('\\', '/').Contains("/compat/", System.StringComparison.OrdinalIgnoreCase)).ToList();
            return splats.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p) == Path.GetFileName(dir))
                ?? splats.FirstOrDefault();
        }

        /// <summary>
        /// Reads the request from the view and runs the generation, reporting progress through
        /// Report.
        /// </summary>
        async UniTask GenerateAsync()
        {
            if (!SplatApiConfig.HasKey)
            {
                view.SetStatus("No API key configured.");
                return;
            }
            SplatGenerationRequest request = view.BuildRequest();
            var client = new SplatClient();
            string operationId = null;
            // As soon as the server assigns an operation id, a pending record is stored. An
            // interrupted generation can then be found by TryAutoResumePending on the next enable.
            SplatWorldResult world = await client.GenerateAsync(request, Report, id =>
            {
                operationId = id;
                SplatPendingStore.Add(new SplatPendingGeneration
                {
                    OperationId = id,
                    Prompt = request.TextPrompt,
                    Model = request.Model,
                    StartedUtc = DateTime.UtcNow
                });
            }, OpToken);
            // operationId stays null if the id callback never fired; FinishAsync then leaves the
            // pending store alone.
            await FinishAsync(world, request, operationId);
        }


        /// <summary>
        /// Resumes a manually entered operation id. No prompt is known, so FinishAsync gets a null
        /// request.
        /// </summary>
        async UniTask ResumeAsync()
        {
            if (!SplatApiConfig.HasKey)
            {
                view.SetStatus("No API key configured.");
                return;
            }
            string operationId = view.ResumeOperationId;
            if (string.IsNullOrEmpty(operationId))
            {
                view.SetStatus("Enter an operation id to resume.");
                return;
            }
            await ResumeOperationAsync(operationId, null);
        }

        /// <summary>
        /// A known prompt is wrapped into a minimal request so folder preparation and the saved
        /// prompt file can use it.
        /// </summary>
        async UniTask ResumeOperationAsync(string operationId, string prompt)
        {
            SplatWorldResult world = await new SplatClient().ResumeAsync(operationId, Report, OpToken);
            await FinishAsync(world, prompt != null ? new SplatGenerationRequest { TextPrompt = prompt } : null, operationId);
        }

        /// <summary>
        /// The pending record is cleared on success and on any non-resumable failure; a resumable
        /// failure keeps it for a later retry.
        /// </summary>
        async UniTask FinishAsync(SplatWorldResult world, SplatGenerationRequest request, string operationId)
        {
            if (!string.IsNullOrEmpty(operationId) && !world.Resumable)
                SplatPendingStore.Remove(operationId);
            if (!world.Success)
            {
                view.SetStatus("Failed: " + world.ErrorMessage);
                return;
            }
            lastWorld = world.Info;
            // The folder must be prepared before the asset save and the spz download, since both
            // write into it.
            currentWorldFolder = await SplatWorldFolders.PrepareAsync(world.Info, request?.TextPrompt);
            view.ShowWorldInfo(world.Info);
            // Runs alongside the splat download without being awaited, so previews can arrive
            // after the scene is shown.
            SaveWorldAssetsAsync(world.Info, currentWorldFolder, request).Forget();
            (_, string spzUrl) = SplatClient.HighestSpzVariant(world.Info);
            if (string.IsNullOrEmpty(spzUrl))
            {
                view.SetStatus("World resolved but has no spz variants.");
                return;
            }
            // An empty suffix saves the primary file under the folder's base spz name.
            await DownloadAndDisplayAsync(currentWorldFolder, spzUrl, "");
            EnterFly();
        }

        /// <summary>
        /// Writes info JSON, prompt, reference images, panorama and thumbnail in that order. Only
        /// cancellation is caught here.
        /// </summary>
        async UniTaskVoid SaveWorldAssetsAsync(SplatWorldInfo info, string folder, SplatGenerationRequest request)
        {
            try
            {
                if (!string.IsNullOrEmpty(info.RawJson))
                    File.WriteAllText(SplatWorldPaths.Info(folder), info.RawJson);
                // An explicit prompt wins; resumed or synced worlds fall back to the world's
                // caption.
                string prompt = !string.IsNullOrWhiteSpace(request?.TextPrompt) ? request.TextPrompt : info.Caption;
                if (!string.IsNullOrEmpty(prompt))
                    File.WriteAllText(SplatWorldPaths.Prompt(folder), prompt);
                await SaveReferenceImagesAsync(request, folder);
                await SaveAndPreviewAsync(info.PanoUrl, SplatWorldPaths.Pano(folder), view.SetPanoTexture);
                await SaveAndPreviewAsync(info.ThumbnailUrl, SplatWorldPaths.Thumbnail(folder), view.SetThumbnailTexture);
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Copies or downloads every distinct image input of the request into the references
        /// folder. A null request, as on resume without a prompt, saves nothing.
        /// </summary>
        async UniTask SaveReferenceImagesAsync(SplatGenerationRequest request, string folder)
        {
            if (request == null)
                return;
            List<string> sources = CollectImageSources(request).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (sources.Count == 0)
                return;
            string refDir = SplatWorldPaths.ReferencesFolder(folder);
            Directory.CreateDirectory(refDir);
            // The index counts local sources too, so downloads can skip numbers. A local file
            // followed by a URL gives "reference_2".
            int index = 0;
            foreach (string source in sources)
            {
                index++;
                // The prefix check matches both http and https URLs.
                if (source.StartsWith("http"))
                {
                    string ext = Path.GetExtension(source.Split('?')[0]);
                    if (string.IsNullOrEmpty(ext))
                        ext = ".img";
                    await FileUtils.DownloadFileAsync(source, Path.Combine(refDir, $"reference_{index}{ext}"));
                }
                else if (File.Exists(source))
                {
                    // Local files keep their own names and overwrite an earlier copy of the same
                    // name.
                    File.Copy(source, Path.Combine(refDir, Path.GetFileName(source)), true);
                }
            }
        }

        /// <summary>
        /// Yields every slot, nulls included; the caller filters out blanks and duplicates.
        /// </summary>
        static IEnumerable<string> CollectImageSources(SplatGenerationRequest r)
        {
            yield return r.ImageFilePath;
            yield return r.ImageUrl;
            yield return r.PanoImageFilePath;
            yield return r.PanoImageUrl;
            yield return r.PanoMaskFilePath;
            yield return r.PanoMaskUrl;
            yield return r.DepthPanoFilePath;
            yield return r.DepthPanoUrl;
            if (r.MultiImage != null)
                foreach (SplatMultiImageInput m in r.MultiImage)
                {
                    yield return m.FilePath;
                    yield return m.Url;
                }
        }

        /// <summary>
        /// A missing URL or a failed download only logs. Otherwise the saved file is read back and
        /// shown in the view.
        /// </summary>
        async UniTask SaveAndPreviewAsync(string url, string savePath, Action<Texture2D> setTexture)
        {
            if (string.IsNullOrEmpty(url))
                return;
            var (isSuccess, error) = await FileUtils.DownloadFileAsync(url, savePath);
            if (!isSuccess)
            {
                Debug.LogWarning($"[SplatTest] asset download failed ({savePath}): {error}");
                return;
            }
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            var texture = new Texture2D(2, 2);
            texture.LoadImage(File.ReadAllBytes(savePath));
            setTexture(texture);
        }

        /// <summary>
        /// Any earlier gizmo is destroyed first, so re-entering from ReenterEditMode or the next
        /// sweep item leaves only one.
        /// </summary>
        void EnterFly()
        {
            if (gizmo != null)
                Destroy(gizmo.gameObject);
            // Passed to the fly session as the fallback eye position, FlyEyeHeight above the
            // origin.
            var fallbackEyeWorld = new Vector3(0, FlyEyeHeight, 0);
            flySession.Enter(sceneCamera, fallbackEyeWorld, CurrentWorldBounds().center);
            // The gizmo is created after Enter so it can use the fly session's camera.
            gizmo = SplatMarkerGizmo.Create(character.transform, flySession.Camera);

            view.SetFlyMode(true);
            view.SetGizmoMode(SplatMarkerGizmo.Mode.Move);
            // During the sweep the label is 1-based: index 1 of 5 shows "2 / 5". Outside it, null
            // clears the label.
            view.SetCalibrateProgress(inMissingFlow ? $"{missingIndex + 1} / {missingQueue.Count}" : null);
            view.SetStatus("Hold right-mouse to fly/look (WASD, Space/Ctrl, Shift, wheel); left-drag the handles to place the person. W/E/R tools, Esc done.");
        }

        /// <summary>
        /// The guard makes repeated calls from Esc, Done or the end of the sweep harmless.
        /// </summary>
        void ExitFly()
        {
            if (!flySession.IsActive)
                return;
            // Placement is saved before the gizmo and session are torn down.
            character.ForceSave();
            if (gizmo != null)
            {
                Destroy(gizmo.gameObject);
                gizmo = null;
            }
            flySession.Exit();
            // Leaving fly mode also ends any placement sweep, so a later CalibrateNext does
            // nothing.
            inMissingFlow = false;
            view.SetFlyMode(false);
            FrameSceneCameraOnSplat();
            view.SetStatus("Windowed.");
        }

        void ReenterEditMode()
        {
            if (currentAsset == null)
            {
                view.SetStatus("Load a splat first.");
                return;
            }
            EnterFly();
        }

        /// <summary>
        /// Height of the fallback eye above the origin, in world units.
        /// </summary>
        const float FlyEyeHeight = 1.6f;

        /// <summary>
        /// Takes a snapshot of cached splats without a placement sidecar and shows the first. An
        /// empty snapshot only sets a status.
        /// </summary>
        async UniTask StartMissingFlowAsync()
        {
            missingQueue = EnumerateSplatsMissingPos().ToList();
            if (missingQueue.Count == 0)
            {
                view.SetStatus("All cached splats already have a placement (.pos) file.");
                return;
            }
            inMissingFlow = true;
            await LoadMissingAtAsync(0);
        }

        /// <summary>
        /// DisplayLocalFile enters fly mode by default, so each queued splat opens ready for
        /// placement.
        /// </summary>
        async UniTask LoadMissingAtAsync(int index)
        {
            missingIndex = index;
            await DisplayLocalFile(missingQueue[index]);
        }

        /// <summary>
        /// Saves the current placement, then loads the next entry or ends the sweep at the last
        /// one. At index 4 of 5, the sweep ends.
        /// </summary>
        void CalibrateNext()
        {
            if (!inMissingFlow)
                return;
            character.ForceSave();
            if (missingIndex + 1 >= missingQueue.Count)
            {
                ExitFly();
                view.SetStatus("Placement sweep complete.");
                return;
            }
            RunGuarded(() => LoadMissingAtAsync(missingIndex + 1));
        }

        /// <summary>
        /// Uses the same folder-then-loose-file scan as RefreshCache, but loose files are not
        /// sorted. The enumerator is lazy and is materialised by ToList at the start of the sweep.
        /// </summary>
        IEnumerable<string> EnumerateSplatsMissingPos()
        {
            string root = PathLocations.SplatCacheRoot;
            if (!Directory.Exists(root))
                yield break;
            foreach (string dir in Directory.GetDirectories(root).OrderByDescending(Directory.GetLastWriteTimeUtc))
            {
                string spz = PrimarySpzInFolder(dir);
                if (spz != null && !File.Exists(SplatCalibration.SidecarPath(spz)))
                    yield return spz;
            }
            foreach (string spz in Directory.EnumerateFiles(root, "*.spz"))
            {
                if (!File.Exists(SplatCalibration.SidecarPath(spz)))
                    yield return spz;
            }
        }

        /// <summary>
        /// Asks for confirmation first. The wording uses backendReady now, but DeleteCurrentAsync
        /// reads it again when it runs.
        /// </summary>
        void RequestDelete()
        {
            if (string.IsNullOrEmpty(currentSpzPath))
            {
                view.SetStatus("Nothing loaded to delete.");
                return;
            }
            string name = Path.GetFileNameWithoutExtension(currentSpzPath);
            string where = backendReady ? "disk and the asset library" : "disk";
            view.ShowConfirm($"Delete “{name}” from {where}? This can't be undone.",
                () => RunGuarded(DeleteCurrentAsync));
        }

        async UniTask DeleteCurrentAsync()
        {
            // The path is captured before the awaited delete.
            string spzPath = currentSpzPath;
            string name = Path.GetFileNameWithoutExtension(spzPath);
            await SplatDeleter.DeleteAsync(spzPath, backendReady);
            RefreshCache();
            view.SetStatus($"Deleted “{name}”.");
            if (inMissingFlow)
            {
                // Removing the current entry moves the next one into this index. Min clamps when
                // the last entry was deleted: in [a,b,c], deleting b loads c, and deleting c loads
                // b.
                missingQueue.RemoveAt(missingIndex);
                if (missingQueue.Count == 0)
                {
                    ExitFly();
                    return;
                }
                await LoadMissingAtAsync(Mathf.Min(missingIndex, missingQueue.Count - 1));
                return;
            }
            // Outside the sweep, a delete just leaves fly mode.
            ExitFly();
        }

        /// <summary>
        /// Works only when lastWorld lists a URL for the key. The file is saved next to the primary
        /// one with a "_key" suffix.
        /// </summary>
        async UniTask LoadVariantAsync(string variantKey)
        {
            if (lastWorld?.SpzUrls == null || !lastWorld.SpzUrls.TryGetValue(variantKey, out string url))
            {
                view.SetStatus($"No URL for variant '{variantKey}'.");
                return;
            }
            await DownloadAndDisplayAsync(currentWorldFolder, url, "_" + variantKey);
        }

        /// <summary>
        /// A failed download only updates the status, and the current scene stays loaded.
        /// </summary>
        async UniTask DownloadAndDisplayAsync(string folder, string spzUrl, string variantSuffix)
        {
            string spzPath = SplatWorldPaths.Spz(folder, variantSuffix);
            view.SetStatus($"Downloading splat{variantSuffix}...");
            var (success, error) = await SplatClient.DownloadSplatAsync(spzUrl, spzPath);
            if (!success)
            {
                view.SetStatus("Download failed: " + error);
                return;
            }
            RefreshCache();
            DisplaySplat(spzPath, Path.GetFileNameWithoutExtension(spzPath));
        }

        /// <summary>
        /// The selection may be empty; DisplayLocalFile reports that.
        /// </summary>
        UniTask LoadCachedAsync() => DisplayLocalFile(view.SelectedCachedPath);

        // Load a cached .spz file; enterFly=false keeps the view windowed.
        async UniTask DisplayLocalFile(string path, bool enterFly = true)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                view.SetStatus("No file at: " + path);
                return;
            }
            // Continues on Unity's main thread, since the loading steps below call Unity APIs.
            await Cysharp.Threading.Tasks.UniTask.SwitchToMainThread();
            currentWorldFolder = Path.GetDirectoryName(path);
            // Re-parsing the folder's saved info lets LoadVariantAsync work for worlds loaded from
            // the cache.
            lastWorld = SplatResponseParser.ParseSavedFile(SplatWorldPaths.Info(currentWorldFolder));
            // The shown file may differ from the requested path when a higher-resolution variant
            // exists or can be downloaded.
            string spzToDisplay = await ResolveHighestResAsync(currentWorldFolder, path);
            DisplaySplat(spzToDisplay, Path.GetFileNameWithoutExtension(spzToDisplay));
            if (enterFly)
                EnterFly();
        }

        // Returns the path of the world's highest-resolution SPZ, downloading it on demand if it is
        // not cached locally. Falls back to fallbackPath when no variant is known or the download fails.
        async UniTask<string> ResolveHighestResAsync(string folder, string fallbackPath)
        {
            (string key, string url) = SplatClient.HighestSpzVariant(SplatResponseParser.ParseSavedFile(SplatWorldPaths.Info(folder)));
            // No known variant URL keeps the requested file.
            if (string.IsNullOrEmpty(url))
                return fallbackPath;
            string highestPath = SplatWorldPaths.Spz(folder, "_" + key);
            // A zero-byte file is treated as absent, so an empty leftover download is fetched
            // again.
            if (File.Exists(highestPath) && new FileInfo(highestPath).Length > 0)
                return highestPath;
            view.SetStatus($"Downloading {key} splat...");
            var (isSuccess, error) = await SplatClient.DownloadSplatAsync(url, highestPath);
            if (!isSuccess)
            {
                Debug.LogWarning($"[SplatTest] {key} download failed: {error}");
                return fallbackPath;
            }
            RefreshCache();
            return highestPath;
        }

        /// <summary>
        /// Sets the current path, loads the asset and binds the marker to this path and the
        /// renderer's transform. The splat count is printed with group separators, e.g.
        /// "1,234,567".
        /// </summary>
        void DisplaySplat(string spzPath, string assetName)
        {
            DbgLog($"Loading '{assetName}' from {spzPath}");
            view.SetStatus("Loading SPZ...");
            currentSpzPath = spzPath;
            currentAsset = SplatLoader.Load(splatRenderer, spzPath);
            character.BindWorld(spzPath, splatRenderer.transform);
            view.SetStatus($"Displaying '{assetName}' ({currentAsset.SplatCount:N0} splats).");
            FrameSceneCameraOnSplat();
            LogSplatDiagnostics(currentAsset);
        }

        /// <summary>
        /// Places the scene camera above and behind the bounds centre. Extents (3,4,0) give radius
        /// 5, an offset of (0, 2.5, -11) and a far plane of at least 30. The far plane is only ever
        /// raised.
        /// </summary>
        void FrameSceneCameraOnSplat()
        {
            if (sceneCamera == null)
                return;
            Bounds bounds = CurrentWorldBounds();
            float radius = bounds.extents.magnitude;
            sceneCamera.transform.position = bounds.center + new Vector3(0f, radius * 0.5f, -radius * 2.2f);
            sceneCamera.transform.LookAt(bounds.center);
            sceneCamera.nearClipPlane = 0.05f;
            sceneCamera.farClipPlane = Mathf.Max(sceneCamera.farClipPlane, radius * 6f);
        }

        /// <summary>
        /// Progress callback handed to SplatClient; it just forwards to the view.
        /// </summary>
        void Report(float progress, string message)
        {
            view.SetProgress(progress, message);
        }

        /// <summary>
        /// With no guarded operation running, opCts is null, so only the status text changes.
        /// </summary>
        void CancelOperation()
        {
            opCts?.Cancel();
            view.SetStatus("Cancelling…");
        }

        /// <summary>
        /// Fire-and-forget wrapper used by the view events.
        /// </summary>
        void RunGuarded(Func<UniTask> action) => RunGuardedAsync(action).Forget();

        /// <summary>
        /// The per-operation source is linked to the lifetime source, so disabling the component
        /// also cancels the running operation.
        /// </summary>
        async UniTaskVoid RunGuardedAsync(Func<UniTask> action)
        {
            opCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            view.SetInteractable(false);
            view.SetBusy(true);
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                // "Cancelled." is shown only when the lifetime source is still live, meaning the
                // cancel came from CancelOperation.
                if (!cts.IsCancellationRequested)
                    view.SetStatus("Cancelled.");
            }
            catch (Exception e)
            {
                view.SetStatus("Error: " + e.Message);
                Debug.LogException(e);
            }
            finally
            {
                // The UI is unlocked and the operation source disposed and cleared whether the
                // action completed, was cancelled or threw.
                view.SetInteractable(true);
                view.SetBusy(false);
                opCts?.Dispose();
                opCts = null;
            }
        }
    }
}
