using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Backend;
using UnityEngine;
using Utils;
using static PelnoRo.FileUtils;
using static LanriNia.CacheManager;
using Cysharp.Threading.Tasks;
using static LanriNia.GenerationTimingTracker;


namespace LanriNia
{
    /// <summary>
    /// Generates alternate state meshes for objects
    /// </summary>
    public static class AlternateStateGenerator
    {
        // ============ ALTERNATE STATE GENERATION ============

        /// <summary>
        /// Generate alternate state meshes for an object using the same pipeline as primary generation.
        /// </summary>
        public static async UniTask GenerateAllAlternateStateMeshes(
            GenerationPipeline pipeline, GamePrompt fullPrompt,
            AIVisualObject visual, GameObject parentObj)
        {
            // Either component may be missing; the code below tolerates a null PelnoRoObj.
            var pelnoRoObj = parentObj.GetComponent<PelnoRoObj>();
            var genInfo = parentObj.GetComponent<GenerationInfo>();

            // Objects that came from the asset database get no alternate states generated.
            if (genInfo != null && genInfo.FromAssetDB)
            {
                // do not generate if from a cached mesh
                return;
            }

            // Index i links each description, its mesh slot and its specifier, so each list is
            // read positionally.
            for (var i = 0; i < visual.AlternateStateDescriptions.Count; i++)
            {
                // Skip if already generated
                if (pelnoRoObj != null && i < pelnoRoObj.AlternateStateMeshes.Count &&
                    pelnoRoObj.AlternateStateMeshes[i] != null)
                    continue;

                // Load stored alt mesh if specifier exists
                if (i < visual.AlternateStateMeshSpecifiers.Count &&
                    visual.AlternateStateMeshSpecifiers[i].IsSet())
                {
                    // A stored specifier is loaded instead of generated, avoiding a new pipeline
                    // run.
                    await LoadExistingAltMesh(visual, parentObj, pelnoRoObj, i);
                    continue;
                }

                await GenerateSingleAlternateState(pipeline, fullPrompt, visual, parentObj, i);
            }
        }

        /// <summary>
        /// Load a pre-existing alternate state mesh from its AssetDB specifier.
        /// </summary>
        private static async UniTask LoadExistingAltMesh(AIVisualObject visual, GameObject parentObj,
            PelnoRoObj pelnoRoObj, int stateIndex)
        {
            var specifier = visual.AlternateStateMeshSpecifiers[stateIndex];

            await DreamFile.EnsureCached(specifier);
            var localPath = specifier.GetLocalPathFromAssetPath();
            // Unlike characters, alternate meshes are loaded with the visual's category and alpha
            // mode.
            var altMeshObj = await MeshLoader.Do(visual.Category, visual.Name, null, localPath, false, visual.AlphaMode);

            if (altMeshObj == null)
            {
                Debug.LogWarning(
                    $"[AlternateStateGenerator] Failed to load alt mesh [{stateIndex}] for '{visual.Name}' from '{specifier}'");
                return;
            }

            (altMeshObj).name = $"{visual.Name}_alt_state_{stateIndex}";
            altMeshObj.transform.SetParent(parentObj.transform, false);

            // Waiting a frame lets renderer bounds update before orientation and grounding read
            // them.
            await UniTask.NextFrame();

            // Apply orientation from metadata
            await ApplyOrientationFromMetadata(altMeshObj, specifier);


            ApplyShaderIfNeeded(altMeshObj, visual);
            GroundAltMesh(parentObj, altMeshObj);
            // Alternate states start hidden and are stored in the object's list afterwards.
            altMeshObj.SetActive(false);

            if (pelnoRoObj != null)
                StoreAltMesh(pelnoRoObj, altMeshObj, stateIndex);
        }

        /// <summary>
        /// Fetch the asset metadata and apply localRotation to match the object's indexOfFront.
        /// </summary>
        private static async UniTask ApplyOrientationFromMetadata(GameObject altMeshObj, string specifier)
        {
            var (_, meta) = await DreamFile.Load(specifier);
            // An indexOfFront of 0 or missing metadata leaves the rotation unchanged.
            if (meta == null || meta.indexOfFront == 0)
                return;

            var meshRenderer = altMeshObj.GetComponentInChildren<MeshRenderer>();
            if (meshRenderer == null)
                return;

            // Each front index step is a 90 degree yaw offset from index 3; index 1 gives -180
            // degrees and index 4 gives 90.
            var localRot = Quaternion.Euler(0f, (meta.indexOfFront - 3) * 90, 0f);
            meshRenderer.transform.localRotation = localRot;
        }

        /// <summary>
        /// Generate a single alternate state mesh using the pipeline and add it to the PelnoRoObj.
        /// </summary>
        private static async UniTask GenerateSingleAlternateState(
            GenerationPipeline pipeline, GamePrompt fullPrompt,
            AIVisualObject visual, GameObject parentObj, int stateIndex)
        {
            var altResult = await AlternateStateMeshGenerator
                .GenerateSingleAlternateState(pipeline, fullPrompt, visual, stateIndex)
                .AsUniTask(true).Track($"AltPipeline: {visual.VisualName}");

            // Results are discarded if play mode ended during the await, so no objects are created
            // after stopping.
            if (altResult == null || !Application.isPlaying)
                return;

            var pelnoRoObj = parentObj.GetComponent<PelnoRoObj>();
            // When the pipeline returns no GameObject, a stored specifier is tried instead;
            // otherwise the state is left empty.
            if (altResult.GeneratedObj is not GameObject altMeshObj)
            {
                // Fallback: load from stored specifier if available
                if (stateIndex < visual.AlternateStateMeshSpecifiers.Count &&
                    visual.AlternateStateMeshSpecifiers[stateIndex].IsSet())
                {
                    await LoadExistingAltMesh(visual, parentObj, pelnoRoObj, stateIndex);
                }

                return;
            }

            altMeshObj.name = $"{visual.Name}_alt_state_{stateIndex}";
            altMeshObj.transform.SetParent(parentObj.transform, false);

            // Wait a frame for mesh bounds to calculate
            await UniTask.NextFrame();
            GroundAltMesh(parentObj, altMeshObj);

            ApplyShaderIfNeeded(altMeshObj, visual);

            // Keep hidden until player toggles interaction
            altMeshObj.SetActive(false);

            // Free the mesh bytes to save memory
            altResult.MeshBytes = null;

            if (pelnoRoObj != null)
                StoreAltMesh(pelnoRoObj, altMeshObj, stateIndex);
        }

        /// <summary>
        /// Store an alternate state mesh at its state index, leaving empty slots for missing states.
        /// </summary>
        private static void StoreAltMesh(PelnoRoObj pelnoRoObj, GameObject altMeshObj, int stateIndex)
        {
            while (pelnoRoObj.AlternateStateMeshes.Count <= stateIndex)
                pelnoRoObj.AlternateStateMeshes.Add(null);
            pelnoRoObj.AlternateStateMeshes[stateIndex] = altMeshObj;
        }

        /// <summary>
        /// Get names of alternate state meshes that still need generation/loading.
        /// </summary>
        public static List<string> GetPendingAltMeshNames(AIGameDefinition game)
        {
            // A state counts as pending when it has neither a loaded mesh nor a stored specifier;
            // numbering in the names starts at 1.
            var pending = new List<string>();
            foreach (var element in game.AllElements)
            {
                if (element.Visual is not AIVisualObject visual)
                    continue;
                if (visual.AlternateStateDescriptions.Count == 0)
                    continue;

                var primaryGenInfo = (visual.GeneratedObject as GameObject)?.GetComponent<GenerationInfo>();
                // Asset database objects are skipped here as they are in generation, so they never
                // show as pending.
                if (primaryGenInfo != null && primaryGenInfo.FromAssetDB) continue;
                
                var pelnoRoObj = (visual.GeneratedObject as GameObject)?.GetComponent<PelnoRoObj>();
                var visualName = visual.VisualName ?? visual.Name;

                for (var i = 0; i < visual.AlternateStateDescriptions.Count; i++)
                {
                    var hasMesh = pelnoRoObj != null &&
                                  i < pelnoRoObj.AlternateStateMeshes.Count &&
                                  pelnoRoObj.AlternateStateMeshes[i] != null;
                    var hasSpecifier = i < visual.AlternateStateMeshSpecifiers.Count &&
                                       visual.AlternateStateMeshSpecifiers[i].IsSet();

                    if (!hasMesh && !hasSpecifier)
                        pending.Add($"{visualName} [{i + 1}]");
                }
            }

            return pending;
        }



        /// <summary>
        /// Process all visual objects that need alternate state meshes. Runs continuously until
        /// no more work remains and <paramref name="allDescriptionsPopulated"/> returns true.
        /// </summary>
        /// <param name="game">The game definition containing visual elements.</param>
        /// <param name="prompt">Generation prompt for style context.</param>
        /// <param name="allDescriptionsPopulated">Delegate that returns true when all game descriptions are done.</param>
        public static async UniTask GeneratePendingAltMeshes(
            AIGameDefinition game,
            GamePrompt prompt,
            Func<bool> allDescriptionsPopulated)
        {
            // One pipeline is shared across all objects handled by this loop.
            var pipeline = new GenerationPipeline();
            // Visuals are tracked by Name and handled at most once, even if some of their states
            // still fail afterward.
            var processed = new HashSet<string>();
            var generated = 0;

            while (Application.isPlaying)
            {
                var ready = game.AllElements
                    .Where(e => e.Visual is AIVisualObject { AlternateStateDescriptions: { Count: > 0 } } v &&
                                !processed.Contains(v.Name) &&
                                v.GenerationStatus == VisualGenerationStatus.Completed &&
                                v.GeneratedObject != null)
                    .Where(e =>
                    {
                        var v = (AIVisualObject)e.Visual;
                        var genInfo = (v.GeneratedObject as GameObject)?.GetComponent<GenerationInfo>();
                        if (genInfo != null && genInfo.FromAssetDB)
                            return false;

                        var pelnoRoObj = (v.GeneratedObject as GameObject)?.GetComponent<PelnoRoObj>();
                        // Work is needed when there are fewer stored meshes than descriptions, or
                        // no PelnoRoObj to hold them.
                        return pelnoRoObj == null ||
                               pelnoRoObj.AlternateStateMeshes.Count < v.AlternateStateDescriptions.Count;
                    })
                    .ToList();

                foreach (var element in ready)
                {
                    var visual = (AIVisualObject)element.Visual;
                    processed.Add(visual.Name);

                    if (generated == 0)
                        Debug.Log("[AltState] Starting alt mesh generation");

                    Debug.Log($"[AltState] Generating alt mesh for '{visual.VisualName}'");
                    // Objects are processed one at a time; each waits for all of its states to
                    // finish.
                    await GenerateAllAlternateStateMeshes(pipeline, prompt, visual,
                        visual.GeneratedObject as GameObject);
                    generated++;
                }

                // Exit when all game descriptions are done and nothing is left to do
                if (allDescriptionsPopulated() && ready.Count == 0)
                    break;

                // Polling every 500 ms keeps the loop from spinning while primary generation
                // continues.
                await UniTask.Delay(500);
            }

            if (generated > 0)
                Debug.Log($"[AltState] Completed generation for {generated} object(s)");
        }

        /// <summary>
        /// Scale and position an alternate state mesh to match the parent object's dimensions.
        /// </summary>
        /// <param name="parentObj">The parent GameObject</param>
        /// <param name="altMeshObj">The alternate state mesh GameObject</param>
        static void GroundAltMesh(GameObject parentObj, GameObject altMeshObj)
        {
            // The first MeshRenderer on each side is used; skinned meshes are not considered.
            var parentRenderer = parentObj.GetComponentInChildren<MeshRenderer>();
            var altRenderer = altMeshObj.GetComponentInChildren<MeshRenderer>();

            if (parentRenderer == null || altRenderer == null)
                return;

            var parentSize = parentRenderer.bounds.size;
            var altSize = altRenderer.bounds.size;

            // Scale to match largest dimension
            var parentLargest = Mathf.Max(parentSize.x, parentSize.y, parentSize.z);
            var altLargest = Mathf.Max(altSize.x, altSize.y, altSize.z);
            // A floor of 0.001 avoids dividing by zero; for example, a parent 2 units across and
            // an alt 4 units across give a ratio of 0.5.
            var sizeRatio = parentLargest / Mathf.Max(altLargest, 0.001f);
            altRenderer.transform.localScale *= sizeRatio;

            // Offset to prevent floating/sinking
            var parentMinY = parentRenderer.bounds.min.y;
            // The minimum Y is re-read after scaling, so the offset lines up the scaled bottoms.
            var altMinY = altRenderer.bounds.min.y;
            altMeshObj.transform.position += Vector3.up * (parentMinY - altMinY);
        }

        /// <summary>
        /// Apply shader from visual LightData if present.
        /// </summary>
        private static void ApplyShaderIfNeeded(GameObject altMeshObj, AIVisualObject visual)
        {
            if (visual.LightData == null) return;

            // Only the first renderer found gets the shader.
            var renderer = altMeshObj.GetComponentInChildren<Renderer>();
            if (renderer == null) return;

            if (!ColorUtility.TryParseHtmlString(visual.LightData.Color, out var color))
                color = Color.white;

            renderer.ApplyShader(visual.LightData.ShaderType, color);
        }
    }
}
