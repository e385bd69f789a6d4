/*
 * Drives an in-editor round trip that resets which side of each stored 3D asset counts as its
 * front. Asset pages are listed through backend orientation endpoints, each model is downloaded
 * and run through ObjectCleaner.Clean, and the new front, wall and size values are posted back in
 * batches. Context-menu entries start each flow, and the shared running flag keeps Test 5, Clean
 * All and Review from overlapping, while Audit, Clear Scene and Reset ignore it. Clean All and
 * Review page through the list with their own skip offsets, kept in serialized fields so a later
 * run continues where the last stopped. Spawned models are laid out in a grid with a green marker
 * along local +Z and an OrientationFix component, and are tracked so Clear Scene can remove them.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using GLTFast;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LanriNia.Internal;
using static PelnoRo.CoreServices;

/// <summary>
/// Test harness for mesh-only cleaning via LanriNia.Internal.ObjectCleaner.
///
/// FLOW (all through backend endpoints — no direct DB access):
///
///   DEBUG AUDIT:   GET  assets/orientation/audit          — backfill status
///
///   PHASE 1 (Test 5):
///     Test 5     → GET assets/orientation/list       — fetch first 5
///                 → clean → spawn results
///                 → POST assets/orientation/update (backend)
///
///   PHASE 2 (Clean All):
///     Clean All  → loop GET list + cleans, page by page
///                 → write each batch to DB (backend)
///                 → logs suppressed while running
///
///   PHASE 3 (Review):
///     Review     → GET list (paginated review set)
///                 → spawn with GREEN arrow (DB values)
/// </summary>
public class OrientationVerifier : MonoBehaviour
{
    /// <summary>
    /// Since is trimmed and sent as the since query parameter on both audit and list calls; leaving
    /// it blank drops the parameter altogether.
    /// </summary>
    [Header("Settings")]
    public string Since = "2026-06-01"; // Only reprocess assets created on/after this date
    /// <summary>
    /// Used as the limit of each Review page; ReviewSkip then advances by the number actually
    /// returned, not by this value.
    /// </summary>
    public int ReviewBatchSize = 100;
    /// <summary>
    /// World-unit gap between spawned models in the ten-per-row grid built in SpawnFromBytes.
    /// </summary>
    public float Spacing = 3f;

    [Header("Progress")]
    [TextArea(3, 10)]
    public string Status = "";
    /// <summary>
    /// Clean All seeds TotalProcessed with CleanSkip, so a resumed run shows its overall position
    /// rather than a count from zero.
    /// </summary>
    public int TotalProcessed;
    public int TotalChanged;
    public int TotalFailed;

    [Header("Pagination")]
    public int CleanSkip;    // Current skip offset for Clean All
    public int ReviewSkip;   // Current skip offset for Review

    // ── Tracking ──

    private readonly List<GameObject> spawnedObjects = new();
    /// <summary>
    /// Set at the start of Test 5, Clean All and Review and cleared at each of their exits; a
    /// second start while set returns at once.
    /// </summary>
    private bool running;

    // ── Buttons ──

    [ContextMenu("1. Audit")]
    void RunAudit() => Audit().Forget();

    /// <summary>
    /// Test 5 always reads from skip 0, so repeated runs reprocess the same first five assets.
    /// </summary>
    [ContextMenu("2. Test 5 (clean + spawn + write)")]
    void RunTest5() => CleanBatch(5, spawn: true).Forget();

    [ContextMenu("3. Clean ALL (unattended, no spawn)")]
    void RunCleanAll() => CleanAll().Forget();

    [ContextMenu("4. Review Next 100 (spawn from DB, no AI)")]
    void RunReview() => ReviewBatch().Forget();

    [ContextMenu("5. Clear Scene")]
    void ClearScene()
    {
        // Entries already destroyed elsewhere compare equal to null under Unity's object equality
        // and are skipped.
        foreach (var obj in spawnedObjects)
            if (obj != null) Destroy(obj);
        spawnedObjects.Clear();
        Log("Scene cleared.");
    }

    [ContextMenu("6. Reset (start from beginning)")]
    void ResetAll()
    {
        ClearScene();
        // ReviewSkip and the counters go back to zero, but CleanSkip is kept.
        ReviewSkip = 0;
        TotalProcessed = TotalChanged = TotalFailed = 0;
        Log("Reset.");
    }

    // ═══════════════════════════════════════════════════════════════
    // AUDIT — call debug audit endpoint
    // ═══════════════════════════════════════════════════════════════

    async UniTask Audit()
    {
        // Audit takes since as its only parameter, so it opens with "?", while list calls append
        // it after skip and limit with "&".
        string query = string.IsNullOrWhiteSpace(Since) ? "" : $"?since={Since.Trim()}";
        Log("Running audit...");
        var audit = await BackendUtils.GetAsync<JObject>($"assets/orientation/audit{query}", false);
        // Status shows the indented JSON reply, or "(empty)" when nothing came back.
        Status = audit?.ToString(Formatting.Indented) ?? "(empty)";
        Debug.Log($"<color=green>[OrientationVerifier] Audit complete:</color>\n{Status}");
    }

    // ═══════════════════════════════════════════════════════════════
    // CLEAN ALL — clean every asset and write to DB
    // ═══════════════════════════════════════════════════════════════

    async UniTask CleanAll()
    {
        if (running) return;
        running = true;
        TotalProcessed = CleanSkip;
        TotalChanged = 0;
        TotalFailed = 0;

        Log($"CLEAN ALL starting (skip={CleanSkip}). Suppressing AI logs...");
        // Suppression stays on for the whole loop and is switched back off only after the last
        // page.
        AIDebugLogger.SuppressLogs = true;

        const int pageSize = 20;

        // Total count, taken from the first page
        int totalEstimate = 0;

        // totalEstimate stays 0 until the first page arrives; a page.total of zero or less sets it
        // to -1 so it is not read again, and progress then shows only the running count, e.g.
        // "[7]" instead of "[7/120]".
        while (true)
        {
            // Fetch a page
            string query = string.IsNullOrWhiteSpace(Since) ? "" : $"&since={Since.Trim()}";
            var page = await BackendUtils.GetAsync<AssetPage>(
                $"assets/orientation/list?skip={CleanSkip}&limit={pageSize}{query}", false);

            // The loop ends on the first null or empty page.
            if (page?.assets == null || page.assets.Count == 0) break;

            // Get total on first page
            if (totalEstimate == 0) totalEstimate = page.total > 0 ? page.total : -1;

            // Clean each asset
            var batchResults = new List<OrientationResultDto>();
            foreach (var asset in page.assets)
            {
                TotalProcessed++;
                string pct = totalEstimate > 0
                    ? $"[{TotalProcessed}/{totalEstimate}]"
                    : $"[{TotalProcessed}]";

                Log($"{pct} Cleaning {asset.assetName}...");

                // A failed asset is counted and left out of the batch, yet CleanSkip still moves
                // past it, so this run does not retry it.
                var (result, _) = await CleanOneAsset(asset);
                if (result == null) { TotalFailed++; continue; }

                // Track changes
                if ((asset.indexOfFront ?? 0) != result.frontViewIndex) TotalChanged++;

                // Only the front index feeds TotalChanged: a stored null counts as 0, so null
                // against a new 2 is a change and null against 0 is not. Wall index and sizes are
                // posted without comparison.
                batchResults.Add(new OrientationResultDto
                {
                    id = asset.id,
                    gameId = asset.gameId,
                    frontViewIndex = result.frontViewIndex,
                    wallViewIndex = result.wallViewIndex,
                    minimumSize = result.minimumSize,
                    maximumSize = result.maximumSize,
                });
            }

            // Write batch results to DB via backend
            if (batchResults.Count > 0)
            {
                // One POST per page with body { assets: [...] }; a failed write is only logged and
                // the loop moves to the next page.
                var dbWritten = await BackendUtils.PostWithResultAsync<JObject>(
                    "assets/orientation/update",
                    new { assets = batchResults });

                if (dbWritten.Success)
                    Debug.Log($"<color=green>[OrientationVerifier] Wrote {batchResults.Count} to DB.</color>");
                else
                    Debug.LogError($"[OrientationVerifier] DB write failed.");
            }

            // Move to next page
            CleanSkip += page.assets.Count;
            Log($"Progress: {TotalProcessed} done, {TotalChanged} changed, {TotalFailed} failed");
        }

        AIDebugLogger.SuppressLogs = false;
        // CleanSkip keeps the final offset, so starting Clean All again asks for the page after
        // the last asset handled.
        Status = $"CLEAN ALL COMPLETE\nProcessed: {TotalProcessed}\nChanged: {TotalChanged}\nFailed: {TotalFailed}";
        Debug.Log($"<color=green>[OrientationVerifier] {Status}</color>");
        running = false;
    }

    // ═══════════════════════════════════════════════════════════════
    // CLEAN BATCH (Test 5) — clean, spawn, write
    // ═══════════════════════════════════════════════════════════════

    async UniTask CleanBatch(int limit, bool spawn = true)
    {
        if (running) return;
        running = true;
        // Removes the previous batch's models before fetching, so only this run's results are on
        // screen.
        ClearScene();

        string query = string.IsNullOrWhiteSpace(Since) ? "" : $"&since={Since.Trim()}";
        var page = await BackendUtils.GetAsync<AssetPage>(
            $"assets/orientation/list?skip=0&limit={limit}{query}", false);

        if (page?.assets == null || page.assets.Count == 0)
        {
            Log("No assets found.");
            running = false;
            return;
        }

        var batchResults = new List<OrientationResultDto>();

        for (int i = 0; i < page.assets.Count; i++)
        {
            var asset = page.assets[i];
            Log($"[{i + 1}/{limit}] {asset.assetName} ({asset.assetType})...");

            // The downloaded bytes are returned with the result so spawning needs no second
            // download.
            var (result, glbBytes) = await CleanOneAsset(asset);
            if (result == null) { TotalFailed++; continue; }

            Debug.Log($"<color=yellow>[OrientationVerifier] {asset.assetName}: front={result.frontViewIndex} | id={asset.id}</color>");

            // SpawnFromBytes is not awaited, so the loop and the DB write below carry on while
            // models are still loading.
            if (spawn && glbBytes != null)
                SpawnFromBytes(glbBytes, asset, result.frontViewIndex, result.wallViewIndex, i);

            batchResults.Add(new OrientationResultDto
            {
                id = asset.id,
                gameId = asset.gameId,
                frontViewIndex = result.frontViewIndex,
                wallViewIndex = result.wallViewIndex,
                minimumSize = result.minimumSize,
                maximumSize = result.maximumSize,
            });
        }

        // Write to DB via backend
        if (batchResults.Count > 0)
        {
            var dbWritten = await BackendUtils.PostWithResultAsync<JObject>(
                "assets/orientation/update",
                new { assets = batchResults });

            if (dbWritten.Success)
                Debug.Log($"<color=green>[OrientationVerifier] Wrote {batchResults.Count} to DB.</color>");
        }

        Log("Test done. Check the objects and verify DB entries.");
        running = false;
    }

    // ═══════════════════════════════════════════════════════════════
    // REVIEW BATCH — spawn existing DB values (no AI)
    // ═══════════════════════════════════════════════════════════════

    async UniTask ReviewBatch()
    {
        if (running) return;
        running = true;
        // Review spawns stored values only; nothing is cleaned or written here.
        ClearScene();

        Log($"Review: fetching {ReviewBatchSize} assets (skip={ReviewSkip})...");

        string query = string.IsNullOrWhiteSpace(Since) ? "" : $"&since={Since.Trim()}";
        var page = await BackendUtils.GetAsync<AssetPage>(
            $"assets/orientation/list?skip={ReviewSkip}&limit={ReviewBatchSize}{query}", false);

        if (page?.assets == null || page.assets.Count == 0)
        {
            Log("No more assets to review!");
            running = false;
            return;
        }

        for (int i = 0; i < page.assets.Count; i++)
        {
            var asset = page.assets[i];
            // Missing stored indices fall back to 0, which SpawnFromBytes treats as no rotation.
            int frontIndex = asset.indexOfFront ?? 0;

            Log($"[{i + 1}/{page.assets.Count}] Loading {asset.assetName}...");

            // Each asset has its own try, so one failed download skips only that asset and the
            // batch continues.
            try
            {
                var (glbBytes, _) = await File.DownloadAssetAsync(asset.assetPath);
                if (glbBytes == null || glbBytes.Length == 0) continue;

                int wallIndex = asset.indexOfWallMountingSide ?? 0;
                SpawnFromBytes(glbBytes, asset, frontIndex, wallIndex, i);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[OrientationVerifier] Skip {asset.assetName}: {ex.Message}");
            }
        }

        // Advances by the count returned, so the next Review starts right after this page.
        ReviewSkip += page.assets.Count;
        Log($"Review batch loaded ({page.assets.Count} assets). Fix bad ones, then Clear → Review Next.");
        running = false;
    }

    // ═══════════════════════════════════════════════════════════════
    // HELPERS
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Downloads a model by its asset path, creates AIVisualObject, and calls
    /// ObjectCleaner.Clean().
    /// </summary>
    private async UniTask<(AILib.ObjectCleanResult result, byte[] glbBytes)> CleanOneAsset(AssetListItem asset)
    {
        // Returns (null, null) on an empty download or any exception; every caller reads a null
        // result as failure.
        try
        {
            var (glbBytes, _) = await File.DownloadAssetAsync(asset.assetPath);
            if (glbBytes == null || glbBytes.Length == 0)
                return (null, null);

            // The asset type is parsed case-insensitively; a null or unmatched name becomes
            // ObjectType.Unknown.
            ObjectType objType = Enum.TryParse<ObjectType>(asset.assetType, true, out var parsed) ? parsed : ObjectType.Unknown;

            // Size comes from the stored maximumSize, or a 1×1×1 box when none is stored; mounting
            // is OnWall only for types IsWallMounted reports.
            var visualObject = new AIVisualObject
            {
                Name = asset.assetName,
                Description = asset.assetDescription,
                ObjectType = objType,
                Size = asset.maximumSize != null ? new float[] { asset.maximumSize.x, asset.maximumSize.y, asset.maximumSize.z } : new float[] { 1, 1, 1 },
                ObjectMounting = objType.IsWallMounted() ? ObjectMounting.OnWall : ObjectMounting.Floor,
            };

            // The mesh is handed over as bytes, so no path is given.
            var result = await ObjectCleaner.Clean(
                meshBytes: glbBytes,
                meshPath: null,
                meshName: asset.assetName,
                visual: visualObject);

            return (result, glbBytes);
        }
        catch (Exception ex)
        {
            Debug.LogError($"[OrientationVerifier] Clean failed: {asset.assetName}: {ex.Message}");
            return (null, null);
        }
    }

    /// <summary>
    /// Callers do not await this method; the object joins spawnedObjects only once the glTF load
    /// and instantiation have both finished.
    /// </summary>
    private async void SpawnFromBytes(byte[] glbBytes, AssetListItem asset,
        int frontIndex, int wallIndex, int gridIndex)
    {
        var gltf = new GltfImport();
        var success = await gltf.LoadGltfBinary(glbBytes);
        // A failed glTF parse returns before any GameObject is created.
        if (!success) return;

        var go = new GameObject($"{asset.assetName} (front={frontIndex})");
        await gltf.InstantiateMainSceneAsync(go.transform);

        // Turns by (frontIndex − 3) × 90° about Y: index 1 gives −180°, 2 gives −90°, 3 leaves the
        // model as loaded, 4 gives +90°; index 0 skips rotation. The pivot is go's position, which
        // is still the origin here because the grid position is set afterwards.
        if (frontIndex > 0)
        {
            // Every loaded scene root is turned about the object's origin, so all mesh parts of
            // multi-mesh models stay together.
            foreach (Transform child in go.transform)
                child.RotateAround(go.transform.position, Vector3.up, (frontIndex - 3) * 90);
        }

        // Ten columns per row going toward −Z; with Spacing 3, gridIndex 23 gives col 3, row 2 and
        // position (9, 0, −6).
        int col = gridIndex % 10, row = gridIndex / 10;
        go.transform.position = new Vector3(col * Spacing, 0, -row * Spacing);

        var arrow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        arrow.transform.SetParent(go.transform);
        // Unity's cylinder is 2 units tall, so a Y scale of 0.5 makes the marker 1 unit long; the
        // 90° X turn lays it along local Z, and centring it at z 0.6 spans roughly 0.1 to 1.1 in
        // front of the origin.
        arrow.transform.localScale = new Vector3(0.03f, 0.5f, 0.03f);
        arrow.transform.localPosition = new Vector3(0, 0, 0.6f);
        arrow.transform.localRotation = Quaternion.Euler(90, 0, 0);
        arrow.GetComponent<Renderer>().material.color = Color.green;
        // The marker is visual only, so its collider is removed.
        Destroy(arrow.GetComponent<Collider>());

        // OrientationFix receives the ids and the indices the model was spawned with.
        go.AddComponent<OrientationFix>().Init(asset.id, asset.gameId, asset.assetName, frontIndex, wallIndex);
        spawnedObjects.Add(go);
    }

    void Log(string msg)
    {
        // Every message also lands in Status, so the inspector shows the latest step.
        Status = msg;
        Debug.Log($"<color=cyan>[OrientationVerifier] {msg}</color>");
    }

    // ── Types ──

    [Serializable]
    class AssetPage
    {
        /// <summary>
        /// total is read only by Clean All, for its progress label.
        /// </summary>
        public int total;
        public List<AssetListItem> assets;
    }

    [Serializable]
    class AssetListItem
    {
        public string id;
        public string gameId;
        public string assetPath;
        public string assetName;
        public string assetDescription;
        public string assetType;
        public string imagePath;
        /// <summary>
        /// Nullable because stored values may be missing; every reader treats null as 0.
        /// </summary>
        public int? indexOfFront;
        public int? indexOfWallMountingSide;
        public PelnoRo.Models.Vector3Data minimumSize;
        /// <summary>
        /// Of the two sizes, only maximumSize is read, when building the cleaner's input.
        /// </summary>
        public PelnoRo.Models.Vector3Data maximumSize;
    }

    [Serializable]
    class OrientationResultDto
    {
        /// <summary>
        /// One entry of the update payload: ids from the listed asset, everything else from the
        /// clean result.
        /// </summary>
        public string id;
        public string gameId;
        public int frontViewIndex;
        public int wallViewIndex;
        public PelnoRo.Models.Vector3Data minimumSize;
        public PelnoRo.Models.Vector3Data maximumSize;
    }
}
