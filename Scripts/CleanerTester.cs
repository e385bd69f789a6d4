/*
 * Loads a GLB model and its optional sidecar files from a single base path, runs
 * ObjectCleaner.Clean on it, and logs a formatted report. Start waits for AIManager to be ready,
 * removes quotes from BasePath and calls RunCleanerTest, which other code can also call directly.
 * RunCleanerTest derives the sibling file paths through AssetPaths and reads the JSON metadata,
 * falling back to defaults named after the file. It imports the GLB through glTFast into a
 * temporary GameObject, builds an AIVisualObject from the metadata, and passes the raw GLB bytes
 * and optional concept image to the cleaner. It then prints the result, destroys the temporary
 * objects and returns the result.
 */
using System;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using AILib;
using LanriNia.Internal;
using UnityEngine;
using UnityEngine.Events;


using GLTFast;

using PelnoRo;


/// <summary>
/// Simple test script for TestBed to run ObjectCleaner on pre-generated assets.
/// Usage:
/// 1. Ensure AIManager is ready (used for vision API via GetImages)
/// 2. Prepare a base path like "C:\Users\user\Downloads\Fails\item_name"
///    - <base>.glb    - the original asset
///    - <base>.json   - optional metadata
///    - <base>.jpg    - optional concept image
/// 3. Attach to GameObject and configure the base path
/// 4. Run the scene
/// </summary>
public class CleanerTester : MonoBehaviour
{
    /// <summary>
    /// Start trims whitespace and surrounding double quotes, so a path pasted with quotes still
    /// works.
    /// </summary>
    [Tooltip("Base path without extension (e.g., C:\\Users\\user\\Downloads\\Fails\\alexs_bunk). " +
             "Will auto-detect .glb, .json, .jpg files.")]
    public string BasePath;
    
    
    // Asset derived paths helper class
    private class AssetPaths
    {
        public string GlbPath { get; }
        public string JsonPath { get; }
        public string ConceptPath { get; }
        public string CompositePath { get; }
        public string SideBySidePath { get; }
        
        /// <summary>
        /// Every path is the base plus a suffix. For example, base "D:\f\bunk" gives
        /// "D:\f\bunk.glb", "D:\f\bunk.json", "D:\f\bunk.jpg", "D:\f\bunk_composite.jpg" and
        /// "D:\f\bunk_sidebyside.jpg".
        /// </summary>
        public AssetPaths(string basePath)
        {
            GlbPath = basePath + ".glb";
            JsonPath = basePath + ".json";
            ConceptPath = basePath + ".jpg";
            CompositePath = basePath + "_composite.jpg";
            SideBySidePath = basePath + "_sidebyside.jpg";
        }
        
        /// <summary>
        /// Only the GLB is required; a missing JSON or concept image is reported with "-" and
        /// validation still passes.
        /// </summary>
        public bool Validate()
        {
            if (!File.Exists(GlbPath))
            {
                Debug.LogError($"<color=red>GLB file not found: {GlbPath}</color>");
                Debug.Log($"<color=yellow>Expected files at base path:</color>");
                Debug.Log($"  - {GlbPath} (required)");
                Debug.Log($"  - {JsonPath} (optional, for metadata)");
                Debug.Log($"  - {ConceptPath} (optional, for comparison)");
                return false;
            }
            
            Debug.Log($"<color=cyan>Asset paths:</color>");
            Debug.Log($"  GLB: {GlbPath} {(File.Exists(GlbPath) ? "<color=green>✓</color>" : "<color=red>✗</color>")}");
            Debug.Log($"  JSON: {JsonPath} {(File.Exists(JsonPath) ? "<color=green>✓</color>" : "<color=yellow>-</color>")}");
            Debug.Log($"  Concept: {ConceptPath} {(File.Exists(ConceptPath) ? "<color=green>✓</color>" : "<color=yellow>-</color>")}");
            return true;
        }
    }



    /// <summary>
    /// Declared async void so that Unity's Start can await backend readiness; the test therefore
    /// begins after AIManager is ready, which may be several frames after Start.
    /// </summary>
    private async void Start()
    {
        // Wait for AIManager to be ready (needed for vision API)
        await AIManager.Init.WaitIfNotReady();
        
        Debug.Log("<color=lime>AIManager ready - Starting Cleaner Test</color>");
        
        if (!BasePath.IsSet())
        {
            Debug.LogError("<color=red>BasePath is required. Set it in the inspector.</color>");
            return;
        }

        // Remove surrounding quotes if present
        await RunCleanerTest(BasePath.Trim().Trim('"'));
    }

    /// <summary>
    /// Run the cleaner test on a base path.
    /// </summary>
    public static async UniTask<ObjectCleanResult> RunCleanerTest(string basePath)
    {
        // The timer runs from here until the cleaner returns, so the reported time includes
        // validation, metadata loading, the GLB import and cleaning, but not printing.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var paths = new AssetPaths(basePath);

        // Returning here creates no scene objects, so there is nothing to clean up.
        if (!paths.Validate())
            return null;

        CleanerTestMetadata metadata = LoadMetadata(paths.JsonPath);
        Debug.Log($"<color=cyan>Object: {metadata.GetName()} ({metadata.GetObjectType()}) - {TruncateString(metadata.GetDescription(), 80)}</color>");

        // The GLB is imported into the scene here, and ObjectCleaner also receives the same file
        // as raw bytes further down.
        GameObject meshObject = await LoadGlbMesh(paths.GlbPath, metadata.GetName());
        if (meshObject == null)
        {
            Debug.LogError($"<color=red>Failed to load mesh from: {paths.GlbPath}</color>");
            return null;
        }
        Debug.Log($"<color=green>Loaded mesh: {meshObject.name}</color>");

        // Metadata fields are mapped with fallbacks: a missing size becomes 1 by 1 by 1, a missing
        // mounting becomes the enum default, and the type string goes through ParseObjectType.
        AIVisualObject aiObject = new()
        {
            Name = metadata.GetName(),
            Description = metadata.GetDescription(),
            ObjectType = ParseObjectType(metadata.GetObjectType()),
            Size = metadata.GetOriginalSizeArray() ?? new[] { 1f, 1f, 1f },
            // ObjectMounting is now a single value (nullable)
            ObjectMounting = metadata.GetMounting() ?? default(ObjectMounting)
        };

        meshObject.AddComponent<GenerationInfo>().MeshPath = paths.GlbPath;
        
        Texture2D conceptImage = null;
        // When no concept image exists, conceptImage stays null and the null-conditional call
        // passes null as originalRenderedImage.
        if (File.Exists(paths.ConceptPath))
        {
            conceptImage = ImageProcessingUtils.LoadTextureFromPath(paths.ConceptPath);
            Debug.Log($"<color=green>Loaded concept image: {paths.ConceptPath}</color>");
        }

        // --- Use ObjectCleaner.Clean directly ---
        // ObjectCleaner handles finding composite image, edges, double-check, etc.
        // Caller is responsible for AILog logging (not done by ObjectCleaner)
        byte[] glbBytes = File.ReadAllBytes(paths.GlbPath);
        // The progress callback does nothing and retryAttempts is 0, so the cleaner makes a single
        // attempt and reports no progress here.
        var result = await ObjectCleaner.Clean(
            meshBytes: glbBytes,
            meshPath: paths.GlbPath,
            meshName: metadata.GetName(),
            visual: aiObject,
            progress: (progress, message) => { },
            retryAttempts: 0,
            originalRenderedImage: conceptImage?.ToImageData(),
            descriptionOverride: null  // Not used in routing
        );

        stopwatch.Stop();

        // Print results
        PrintResults(result, metadata, stopwatch.ElapsedMilliseconds / 1000f);

        // Both the imported model and the concept texture are released after printing; only the
        // result object is passed back to the caller.
        UnityUtils.SmartDestroy(meshObject);
        if (conceptImage != null)
        {
            UnityUtils.SmartDestroy(conceptImage);
        }
        return result;
    }

    /// <summary>
    /// Load a GLB file as a mesh GameObject.
    /// </summary>
    private static async UniTask<GameObject> LoadGlbMesh(string glbPath, string name)
    {
        if (!File.Exists(glbPath))
        {
            Debug.LogError($"<color=red>GLB file not found: {glbPath}</color>");
            return null;
        }

        // LoadOnStartup is disabled below so the import happens only through the explicit Load
        // call with the URI built here.
        GameObject loader = new GameObject(name);
        var gltfAsset = loader.AddComponent<GltfAsset>();
        // NameImportMethod.OriginalUnique keeps the node names from the file, made unique, and
        // AnimationMethod.None skips animation import.
        gltfAsset.ImportSettings = new ImportSettings
        {
            NodeNameMethod = NameImportMethod.OriginalUnique,
            AnimationMethod = AnimationMethod.None
        };
        gltfAsset.LoadOnStartup = false;

        string fullPath = new System.Uri(Path.GetFullPath(glbPath)).AbsoluteUri;
        bool loaded = await gltfAsset.Load(fullPath);

        if (!loaded)
        {
            Debug.LogError($"<color=red>Failed to load GLB: {glbPath}</color>");
            // The loader is destroyed on failure so that a failed import leaves no empty object in
            // the scene.
            UnityUtils.SmartDestroy(loader);
            return null;
        }

        // Wait one frame for initialization
        await UniTask.NextFrame();

        return loader;
    }

    /// <summary>
    /// A JSON parse failure is logged as a warning and falls through to the same defaults used when
    /// no file exists.
    /// </summary>
    private static CleanerTestMetadata LoadMetadata(string jsonPath)
    {
        if (File.Exists(jsonPath))
        {
            try
            {
                string json = File.ReadAllText(jsonPath);
                var metadata = JsonConvert.DeserializeObject<CleanerTestMetadata>(json);
                Debug.Log($"<color=green>Loaded metadata from: {jsonPath}</color>");
                return metadata;
            }
            catch (Exception e)
            {
                Debug.LogWarning($"<color=yellow>Failed to parse JSON: {e.Message}</color>");
            }
        }
        else
        {
            Debug.Log($"<color=yellow>No JSON found at: {jsonPath} - using defaults</color>");
        }

        // Create default metadata from filename
        string fileName = Path.GetFileNameWithoutExtension(jsonPath);
        // The default name comes from the JSON path, so "D:\f\bunk.json" gives the name "bunk"
        // with type "Other".
        return new CleanerTestMetadata
        {
            AssetName = fileName,
            AssetType = "Other"
        };
    }

    /// <summary>
    /// Parsing ignores case, so "static" and "STATIC" both match. An empty or unrecognised string,
    /// including "Other" if ObjectType has no member by that name, gives Static.
    /// </summary>
    private static ObjectType ParseObjectType(string typeString)
    {
        if (!typeString.IsSet())
            return ObjectType.Static;

        return Enum.TryParse<ObjectType>(typeString, true, out var result)
            ? result
            : ObjectType.Static;
    }


    /// <summary>
    /// The report is built into one string so it appears as a single console entry instead of many
    /// separate log lines.
    /// </summary>
    private static void PrintResults(ObjectCleanResult result, CleanerTestMetadata metadata, float seconds)
    {
        var sb = new StringBuilder();
        sb.AppendLine("\n<color=magenta>══════════════════════════════════════════════════════════════</color>");
        sb.AppendLine("<color=magenta>                   CLEANER TEST RESULTS                       </color>");
        sb.AppendLine("<color=magenta>══════════════════════════════════════════════════════════════</color>\n");
        
        sb.AppendLine($"<color=white>Object: {metadata.GetName()} ({metadata.GetObjectType()})</color>");
        sb.AppendLine($"<color=white>Description: {TruncateString(metadata.GetDescription(), 100)}</color>\n");

        if (result == null)
        {
            sb.AppendLine("<color=red>RESULT: NULL (cleaning failed)</color>");
        }
        else
        {
            sb.AppendLine("<color=cyan>━━━ DIMENSIONS ━━━</color>");
            sb.AppendLine($"  Min Size: ({result.minimumSize.x:F2}, {result.minimumSize.y:F2}, {result.minimumSize.z:F2}) m");
            sb.AppendLine($"  Max Size: ({result.maximumSize.x:F2}, {result.maximumSize.y:F2}, {result.maximumSize.z:F2}) m");

            sb.AppendLine("\n<color=cyan>━━━ ORIENTATION ━━━</color>");
            sb.AppendLine($"  Front Face: View {result.frontViewIndex}");
            // A wall view index of 0 or less is not printed, while the front view index is always
            // printed.
            if (result.wallViewIndex > 0)
                sb.AppendLine($"  Wall Face: View {result.wallViewIndex}");
            if (result.objectDescription.IsSet())
                sb.AppendLine($"  AI Description: {TruncateString(result.objectDescription, 80)}");

            sb.AppendLine("\n<color=cyan>━━━ ERROR DETECTION ━━━</color>");
            string status = result.generationIsCorrect ? "<color=green>CORRECT</color>" : "<color=red>INCORRECT</color>";
            sb.AppendLine($"  Generation Valid: {status}");
            // Problems are listed whether or not generationIsCorrect is set.
            if (result.generationProblems.IsSet())
                sb.AppendLine($"  <color=orange>Problems: {result.generationProblems}</color>");
        }

        sb.AppendLine($"\n<color=white>Time: {seconds:F2}s</color>");
        sb.AppendLine("<color=magenta>══════════════════════════════════════════════════════════════</color>");

        Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Null is returned as is. A 100-character string with a maxLength of 80 becomes its first 80
    /// characters plus "...", 83 characters in all, and a string of exactly 80 characters is
    /// returned unchanged.
    /// </summary>
    private static string TruncateString(string s, int maxLength)
    {
        if (s == null) return null;
        return s.Length > maxLength ? s.Substring(0, maxLength) + "..." : s;
    }
}
