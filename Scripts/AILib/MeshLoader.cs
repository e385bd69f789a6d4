using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Cysharp.Threading.Tasks;
using PelnoRo;
using GLTFast;
using UnityEngine;
using AILib.Utils;
using Utils;

namespace AILib {
    public class GenerationInfo : MonoBehaviour {
        
        public string  MeshPath;
        public string RenderedImagePath;
        public string Category;
        public string Name;
        public string Prompt;
        public DateTime GeneratedAt = DateTime.Now;
        public string Generator;
        
        public bool FromAssetDB = false;
        /// <summary>
        /// When <see cref="FromAssetDB"/> is true, the path within the game's
        /// asset library that provided this object.
        /// </summary>
        public string OriginalAssetPath;
        /// <summary>
        /// Optional multi-line description of how the asset library resolved
        /// this object; appended to <see cref="GetDisplayInfo"/> when set.
        /// </summary>
        public string AssetLibraryMatchLog;
        public bool FromSimilarCache = false;

        /// <summary>
        /// Triangle count of the loaded mesh, captured before decimation.
        /// Zero if the count was unavailable.
        /// </summary>
        public int SourceTriangleCount = 0;
        
        /// <summary>
        /// Number of consecutive cleaner rejections for this mesh.
        /// </summary>
        public int CleanerRetryAttempts = 0;

        public override string ToString() {
            return $"GenerationInfo: {Name} - {Category} - {MeshPath}";
        }

        public string GetDisplayInfo() {
            var text = $"{Name} ({Category})\n" +
                $"Generated: {GeneratedAt:yyyy-MM-dd HH:mm}\n" +
                $"Prompt: {Prompt}";

            if (FromAssetDB && OriginalAssetPath.IsSet()) {
                text += $"\nAsset Library: {OriginalAssetPath}";
            }

            if (AssetLibraryMatchLog.IsSet()) {
                text += $"\n{AssetLibraryMatchLog}";
            }

            return text;
        }
    }

    public static class MeshLoader {
        private static readonly IReadOnlyList<string> IMG_EXTENSIONS = System.Array.AsReadOnly(new[] { ".png", ".jpg", ".jpeg" });

        private static readonly MethodInfo disposeAccessorMethod = typeof(GltfImport).GetMethod(
            "DisposeRequiredForInstantiationData",
            BindingFlags.NonPublic | BindingFlags.Instance);

        private static readonly string[] TextureProperties = new[] {
            "baseColorTexture", "_MainTex", "_BaseMap",
            "normalTexture", "_BumpMap",
            "metallicRoughnessTexture", "_MetallicGlossMap",
            "occlusionTexture", "_OcclusionMap",
            "emissiveTexture", "_EmissionMap"
        };

        private static readonly Dictionary<string, GameObject> _parseCache = new Dictionary<string, GameObject>();

        // Single frame-budget defer agent shared by all mesh loads.
        private static IDeferAgent deferAgent;

        private static IDeferAgent GetOrCreateDeferAgent() {
            // The extra check catches an agent that Unity has destroyed while the C# reference
            // remains non-null.
            if (deferAgent != null && deferAgent as MonoBehaviour != null) {
                return deferAgent;
            }
            var go = new GameObject("[MeshLoader DeferAgent]");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            deferAgent = go.AddComponent<TimeBudgetPerFrameDeferAgent>();
            return deferAgent;
        }

        /// <summary>
        /// Populated with a human-readable reason whenever <see cref="Do"/>
        /// returns null, so callers can explain WHY a mesh wasn't usable
        /// instead of just logging "mesh was null". Cleared at the start of
        /// each call.
        /// </summary>
        public static string LastError { get; private set; }

        // Gate GLB loading to limit memory spikes — glTFast imports are
        // memory-intensive, and many concurrent imports can exhaust memory
        // on low-RAM devices.
        private const int MaxConcurrentImports = 2;
        private static int activeImports;

        public static async UniTask<GameObject> Do(
            string category, string name, string prompt, string meshPath,
            bool isCharacter = false,
            PelnoRo.MeshAlphaMode alphaMode = PelnoRo.MeshAlphaMode.Opaque
        ) {
            // Cleared before waiting for a slot. Because the field is static, a concurrent call
            // can overwrite it before the caller reads it.
            LastError = null;

            // Wait until an import slot is free.
            while (activeImports >= MaxConcurrentImports) {
                await UniTask.Yield();
            }

            activeImports++;
            try {
                return await DoInternal(category, name, prompt, meshPath, isCharacter, alphaMode);
            }
            finally {
                activeImports--;
            }
        }

        private static async UniTask<GameObject> DoInternal(
            string category, string name, string prompt, string meshPath,
            bool isCharacter,
            PelnoRo.MeshAlphaMode alphaMode
        ) {
            // The key is the absolute path with forward slashes, so relative and backslash
            // spellings of one file share a single entry. PreLoad must build the key the same way
            // or it will never see a hit. A character's parse (skinned) and an object's (collider) of
            // one path are kept apart: a rigger writes the rigged GLB over the mesh step's file. So are
            // parses for different alpha modes, since copies of one parse share its materials.
            string cacheKey = Path.GetFullPath(meshPath).Replace("\\", "/") + (isCharacter ? "|character" : "") + "|" + alphaMode;
            if (_parseCache.TryGetValue(cacheKey, out var cached) && cached != null) {
                // Instantiate() detaches and sets hideFlags = None on the copy, so always clean after.
                var candidate = UnityEngine.Object.Instantiate(cached);
                candidate.SetActive(true);
                candidate.name = name;
                // Materials are shared assets, so this also touches the cached copy's materials;
                // the alpha mode is part of the key, so they keep the mode they were built with.
                FixMaterials(candidate, alphaMode);
                // This records only the caller-supplied fields. SourceTriangleCount, GeneratedAt
                // and the other values stay as they were copied from the cached object or as their
                // defaults.
                var cachedInfo = candidate.GetOrAddComponent<GenerationInfo>();
                cachedInfo.MeshPath = meshPath;
                cachedInfo.RenderedImagePath = GetImagePathFromMeshPath(meshPath);
                cachedInfo.Category = category;
                cachedInfo.Name = name;
                cachedInfo.Prompt = prompt;
                if (GameConfig.Obj.DebugOpts.GenerationLogs) {
                    Debug.Log("<color=#ADD8E6>[GenerationLogs]</color> [MeshLoader] Cache hit for '" + name + "' — skipped GLB parse");
                }
                return candidate;
            }

            string matchingImageFile = null;
            int sourceTris = 0;
            GameObject generatedObject;
            if (File.Exists(meshPath)) {
                generatedObject = new GameObject();
                generatedObject.name = name;

                GltfAsset gltfModel = generatedObject.AddComponent<GltfAsset>();
                gltfModel.ImportSettings = new ImportSettings {
                    NodeNameMethod = NameImportMethod.OriginalUnique,
                    AnimationMethod = AnimationMethod.None
                };
                // Load explicitly below with the shared defer agent instead of on startup,
                // so fix-ups can run on the loaded content before declaring success.
                gltfModel.LoadOnStartup = false;

                // Build a file:// URI from the rooted absolute path.
                string absoluteMeshPath = Path.GetFullPath(meshPath);
                string fileUri = new Uri(absoluteMeshPath).AbsoluteUri;
                bool loadOk;
                try {
                    loadOk = await gltfModel.Load(fileUri, null, GetOrCreateDeferAgent());
                }
                catch (Exception ex) {
                    Debug.LogError($"[MeshLoader] glTFast threw while loading '{name}' from {meshPath}: {ex.Message}");
                    LastError = $"glTFast Load threw {ex.GetType().Name}: {ex.Message}";
                    UnityEngine.Object.DestroyImmediate(generatedObject);
                    return null;
                }

                // Check both the result and the importer's error flag. Without this
                // guard, a corrupt GLB lands here as an empty GameObject and the
                // caller treats it as success.
                if (!loadOk || (gltfModel.Importer?.LoadingError ?? false)) {
                    Debug.LogError($"[MeshLoader] glTFast failed to load '{name}' — GLB may be corrupt ({meshPath})");
                    LastError = $"glTFast Load returned false — GLB is corrupt, malformed, or unsupported";
                    UnityEngine.Object.DestroyImmediate(generatedObject);
                    return null;
                }

                // Call this only after success is confirmed and before any early return that still
                // needs importer data. The instantiated meshes already hold their own vertex data.
                FreeAccessorData(gltfModel.Importer);

                // The await above can resume after Play Mode has ended.
                // Bail before doing any further Unity work.
                if (!Application.isPlaying) {
                    LastError = "Play Mode ended mid-import (Application.isPlaying == false) — import aborted before instantiation";
                    UnityEngine.Object.DestroyImmediate(generatedObject);
                    return null;
                }

                gltfModel.Url = meshPath;
                gltfModel.GetMaterial();

                // Guard against zero-geometry GLBs that complete without errors.
                bool hasCharGeometry = isCharacter
                    ? generatedObject.GetComponentInChildren<SkinnedMeshRenderer>() != null
                    : generatedObject.GetComponentInChildren<MeshFilter>() != null;
                if (!hasCharGeometry) {
                    Debug.LogError($"[MeshLoader] GLB loaded but contains no geometry for '{name}' ({meshPath})");
                    LastError = $"GLB imported successfully but contains no {(isCharacter ? "SkinnedMeshRenderer" : "MeshFilter")} — empty or degenerate mesh";
                    UnityEngine.Object.DestroyImmediate(generatedObject);
                    return null;
                }

                Mesh animatedMesh;
                Mesh colliderMesh;
                if (!isCharacter) {
                    var meshFilter = generatedObject.GetComponentInChildren<MeshFilter>();

                    // Wait a frame before decimation
                    await UniTask.NextFrame();

                    if (meshFilter != null) {
                        // Capture the count before decimation so GenerationInfo reports the source
                        // size, not the capped one.
                        sourceTris = MeshDecimationUtils.TriangleCount(meshFilter.mesh);
                        // Render meshes are capped at 10,000 triangles. The collider below is
                        // decimated from this already-capped mesh down to 100 triangles, with
                        // silhouette protection turned off because it is never drawn.
                        meshFilter.mesh = await MeshDecimationUtils.DecimateToCap(meshFilter.mesh, 10_000);
                        colliderMesh = await MeshDecimationUtils.DecimateToCap(meshFilter.mesh, 100, preserveSurface: false);

                        var collider = meshFilter.gameObject.AddComponent<MeshCollider>();
                        collider.sharedMesh = colliderMesh;
                        // A non-convex collider keeps the concave shape. Unity only allows it on
                        // static or kinematic bodies.
                        collider.convex = false;
                        collider.cookingOptions = MeshColliderCookingOptions.CookForFasterSimulation |
                                                  MeshColliderCookingOptions.EnableMeshCleaning |
                                                  MeshColliderCookingOptions.WeldColocatedVertices;

                        meshFilter.mesh.RecalculateBounds();
                        meshFilter.gameObject.name = name + " mesh";

                        // Yield after heavy mesh decimation to keep main thread responsive
                        await UniTask.Yield();
                    }
                }
                else {
                    var skinnedMesh = generatedObject.GetComponentInChildren<SkinnedMeshRenderer>();
                    if (skinnedMesh != null) {
                        sourceTris = MeshDecimationUtils.TriangleCount(skinnedMesh.sharedMesh);
                        // Skinned meshes get a higher cap of 50,000 and no collider. Any physics
                        // shape for characters must come from elsewhere.
                        animatedMesh = await MeshDecimationUtils.DecimateToCap(skinnedMesh.sharedMesh, 50_000);
                        skinnedMesh.sharedMesh = animatedMesh;
                        skinnedMesh.gameObject.name = name + " mesh";
                    }
                }

                // Materials are fixed before textures are optimized. The yields between the two
                // spread the work over frames.
                FixMaterials(generatedObject, alphaMode);
                await UniTask.Yield();
                OptimizeTextures(generatedObject);
                await UniTask.Yield();

                // Cache a copy only for the first successful parse of this path. The copy is built
                // after decimation, material and texture fix-ups, so a cache hit never has to
                // repeat them.
                if (!_parseCache.ContainsKey(cacheKey)) {
                    var pristine = UnityEngine.Object.Instantiate(generatedObject);
                    pristine.SetActive(false);
                    pristine.hideFlags = HideFlags.HideAndDontSave;
                    _parseCache[cacheKey] = pristine;
                    // Null the glTFast importer reference on the live GameObject so a
                    // later Destroy of it can't tear down resources the cached copy uses.
                    StripGltfAsset(generatedObject);
                }

                matchingImageFile = GetImagePathFromMeshPath(meshPath);
            }
            else {
                Debug.LogError($"[MeshLoader] Mesh file not found: {meshPath}");
                LastError = $"Mesh file not found on disk: {meshPath}";
                return null;
            }

            // Fallback guard: report a sane message if no object was produced.
            if (generatedObject == null) {
                if (LastError == null) LastError = "MeshLoader returned null for unknown reason";
                return null;
            }

            var generationInfo = generatedObject.GetOrAddComponent<GenerationInfo>();
            generationInfo.SourceTriangleCount = sourceTris;
            generationInfo.MeshPath = meshPath;
            generationInfo.RenderedImagePath = matchingImageFile;
            generationInfo.Category = category;
            generationInfo.Name = name;
            generationInfo.Prompt = prompt;

            return generatedObject;
        }

        private static string GetImagePathFromMeshPath(string meshPath) {
            string imageDirectory = Path.GetDirectoryName(meshPath);
            string meshFileName = Path.GetFileNameWithoutExtension(meshPath);
            var candidates = IMG_EXTENSIONS.Select(ext => Path.Combine(imageDirectory, meshFileName + ext));
            // The order of IMG_EXTENSIONS sets priority: .png wins over .jpg and .jpeg. The result
            // is null when no image sits beside the mesh with the same base name.
            return candidates.FirstOrDefault(File.Exists);
        }

        private static void OptimizeTextures(GameObject mesh) {
            if (mesh == null) return;

            var allRenderers = mesh.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in allRenderers) {
                foreach (var mat in renderer.sharedMaterials) {
                    if (mat == null) continue;

                    // The list mixes glTF-style and built-in/URP property names. Any name a
                    // material lacks is skipped.
                    foreach (var prop in TextureProperties) {
                        if (!mat.HasProperty(prop)) continue;
                        var srcTex = mat.GetTexture(prop) as Texture2D;
                        if (srcTex == null) continue;

                        var optimized = MemoryEfficientTextureLoader.Optimize(srcTex);
                        // The source is destroyed only when a distinct replacement was set.
                        // Otherwise a readable texture is uploaded and its CPU copy released,
                        // which leaves it non-readable from then on.
                        if (optimized != null && optimized != srcTex) {
                            mat.SetTexture(prop, optimized);
                            UnityEngine.Object.Destroy(srcTex);
                        }
                        else if (srcTex.isReadable) {
                            srcTex.Apply(false, true);
                        }
                    }
                }
            }
        }

        private static void FixMaterials(GameObject mesh, PelnoRo.MeshAlphaMode alphaMode) {
            if (mesh == null) return;

            var renderers = mesh.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers) {
                foreach (var mat in renderer.sharedMaterials) {
                    if (mat == null) continue;

                    switch (alphaMode) {
                        case PelnoRo.MeshAlphaMode.Mask:
                            ApplyMaskMaterial(mat);
                            break;
                        case PelnoRo.MeshAlphaMode.Blend:
                            ApplyBlendMaterial(mat);
                            break;
                        default:
                            ApplyOpaqueMaterial(mat);
                            break;
                    }

                    // Clamp metallic — strongly metallic surfaces render nearly black
                    // under dim environment lighting.
                    if (mat.HasProperty("metallicFactor"))
                        mat.SetFloat("metallicFactor", Mathf.Min(mat.GetFloat("metallicFactor"), 0.1f));
                }
            }
        }

        private static void ApplyOpaqueMaterial(Material mat) {
            mat.SetFloat("_Mode", 0f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_ZWrite", 1);
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.SetOverrideTag("RenderType", "Opaque");
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        }

        private static void ApplyMaskMaterial(Material mat) {
            mat.SetFloat("_Mode", 1f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            mat.SetInt("_ZWrite", 1);
            // 2450 is Unity's AlphaTest queue. It places cutout materials after opaque geometry
            // and before transparent ones.
            mat.renderQueue = 2450;
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.SetOverrideTag("RenderType", "TransparentCutout");
            // Culling is off so cutout surfaces such as leaves show both faces.
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        }

        private static void ApplyBlendMaterial(Material mat) {
            mat.SetFloat("_Mode", 3f);
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Blended surfaces don't write depth so that objects behind them stay visible. Their
            // sorting then relies on the Transparent queue.
            mat.SetInt("_ZWrite", 0);
            mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            mat.EnableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        }

        /// <summary>
        /// Writes null to the importer backing field of the glTFast asset on
        /// <paramref name="obj"/>, so destroying that GameObject later cannot
        /// release textures and materials still used by the cached copy.
        /// </summary>
        private static void StripGltfAsset(GameObject obj) {
            var assetBase = obj.GetComponent<GltfAssetBase>();
            if (assetBase == null) return;
            // This targets the compiler-generated backing field of the auto-property Importer by
            // name. If glTFast renames it, the lookup returns null and only a warning is logged.
            var importerField = typeof(GltfAssetBase).GetField(
                "<Importer>k__BackingField",
                BindingFlags.NonPublic | BindingFlags.Instance);
            if (importerField != null) {
                importerField.SetValue(assetBase, null);
            } else {
                Debug.LogWarning("[MeshLoader] Could not null GltfAsset.Importer — caller's Destroy may kill cached textures");
            }
        }

        /// <summary>
        /// Releases glTFast's per-import data that is only required for instantiation.
        /// The instantiated meshes hold their own vertex data, so freeing here is safe.
        /// </summary>
        private static void FreeAccessorData(GltfImport importer) {
            // The method is looked up by name through reflection. When it is absent, the accessor
            // data simply isn't freed.
            if (importer == null || disposeAccessorMethod == null) {
                return;
            }

            try {
                disposeAccessorMethod.Invoke(importer, null);
            }
            catch (Exception ex) {
                Debug.LogWarning($"[MeshLoader] Failed to free accessor data: {ex.Message}");
            }
        }

        /// <summary>
        /// Warms the mesh cache so the next real Do() call is nearly free.
        /// Safe to call repeatedly — silently skips if already cached.
        /// </summary>
        public static async UniTask PreLoad(string meshPath, bool isCharacter) {
            string cacheKey = Path.GetFullPath(meshPath).Replace("\\", "/") + (isCharacter ? "|character" : "") + "|" + PelnoRo.MeshAlphaMode.Opaque;
            // This skips only paths that are already cached. A preload that overlaps a regular
            // load still parses the file a second time.
            if (_parseCache.ContainsKey(cacheKey)) return;

            // Do has already cached a clean copy, so the returned instance is only a by-product
            // and gets destroyed.
            var candidate = await Do("_preload", "_preload", "", meshPath, isCharacter);
            if (candidate != null) {
                UnityEngine.Object.Destroy(candidate);
            }
        }

        public static void ClearCache() {
            // Instances already handed out share materials and textures with these cached copies.
            foreach (var cached in _parseCache.Values) {
                if (cached != null) UnityEngine.Object.Destroy(cached);
            }
            _parseCache.Clear();
        }
    }
}
