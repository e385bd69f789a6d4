/*
 * Runs editor context-menu tests of character mesh generation and rigging, either through the
 * AISwitchboard's configured generator and rigger or against a single named provider client. Each
 * test body is wrapped by RunTest, which logs its start and any thrown exception, and is started
 * with Forget so the menu handler returns at once. Mesh tests record the output path, task id and
 * source provider in serialized fields, and the direct rig tests read those fields back, so a mesh
 * test must succeed first. Successful results are renamed and laid out in a row to the right of
 * this object using a shared spawn counter.
 */
using System.Diagnostics;
using System.Reflection;
using AILib;
using AILib.Internal;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Test harness for the mesh + rig + animation pipeline. Tests each provider
/// directly (bypassing the switchboard) and through the full switchboard pipeline,
/// logging timing and success/failure for each.
///
/// Usage:
///   1. Assign a "testImage" (any PNG/JPG of a character, or leave empty to use a dummy gray image)
///   2. Click any right-click context menu option to run a specific test
///   3. Check Console for timing and results
///
/// These are dev-only — not tied to NPC lifecycle. Models spawn in a row next to this object.
/// </summary>
public class CharacterMeshRigTester : MonoBehaviour
{
    [Header("Test Input")]
    [Tooltip("Drag a character reference image here. Falls back to gray dummy if unassigned.")]
    public Texture2D testImage;

    [Header("Override Providers (blank = use switchboard config)")]
    [Tooltip("Force a specific mesh provider, bypassing switchboard. e.g. Tripo, Trellis, Meshy")]
    public string forceMeshProvider;

    [Tooltip("Force a specific rig provider, bypassing switchboard. e.g. Tripo, Meshy, Uthana")]
    public string forceRigProvider;

    [Header("Last Run Results (read-only)")]
    [SerializeField] private string lastMeshProvider;
    [SerializeField] private string lastRigProvider;
    [SerializeField] private string lastMeshPath;
    [SerializeField] private string lastMeshGenerationTaskId;
    [SerializeField] private string lastMeshSourceProvider;
    [SerializeField] private float lastMeshTimeSeconds;
    [SerializeField] private float lastRigTimeSeconds;

    /// <summary>
    /// Incremented only in PlaceResult, once per placed object, so it serves as both the row index
    /// and the number in the object's name.
    /// </summary>
    private int spawnCount;

    /// <summary>
    /// Used to build labels and output paths; for example, with "TestCharacter" and provider Tripo,
    /// DirectMesh writes to "MeshRigTest/TestCharacter_Tripo.glb".
    /// </summary>
    public string characterName = "TestCharacter";

    // =====================================================================
    // CONTEXT MENU — Full Pipeline (switchboard-driven)
    // =====================================================================

    [ContextMenu("1. Test Full Pipeline (Switchboard)")]
    private void TestFullPipeline()
    {
        // Returns before any async work starts when the switchboard is absent.
        if (!ValidateSwitchboard()) return;

        // The UniTask from RunTest is discarded with Forget, so failures after the first await are
        // visible only through RunTest's log output.
        RunTest("FullPipeline", async () =>
        {
            // totalSw keeps running through the rig step, so the final log's total covers both
            // stages, while lastMeshTimeSeconds is sampled once, right after the mesh call.
            var totalSw = Stopwatch.StartNew();
            var meshResult = await AISwitchboard.Obj.CharacterMeshGenerator.ImageToCharacter(
                GetTestImage().ToImageData(), LogProgress,
                GenerationFlags.None,
                "MeshRigTest", characterName, $"MeshRigTest/{characterName}.glb");
            lastMeshTimeSeconds = (float)totalSw.Elapsed.TotalSeconds;

            // A null or unsuccessful mesh result ends the run before the rig step, and the last*
            // path fields keep their previous values.
            if (meshResult == null || !meshResult.Success)
            {
                UnityEngine.Debug.LogError("[MeshRigTest] <color=red>Mesh step FAILED</color>");
                return;
            }

            lastMeshPath = meshResult.FilePath;
            lastMeshGenerationTaskId = meshResult.GenerationTaskId;
            lastMeshSourceProvider = meshResult.SourceProvider;
            UnityEngine.Debug.Log($"[MeshRigTest] <color=cyan>Mesh done in {lastMeshTimeSeconds:F1}s → {lastMeshPath}</color>");

            // When the mesh comes back already rigged, the rig step is skipped and the mesh's own
            // object is placed instead.
            if (meshResult.AlreadyRigged)
            {
                UnityEngine.Debug.Log($"[MeshRigTest] <color=lime>Full pipeline SUCCESS (already rigged, skipping rig step)</color> — {lastMeshTimeSeconds:F1}s total");
                PlaceResult("FullPipeline", meshResult.GeneratedObj as GameObject);
                return;
            }

            var rigSw = Stopwatch.StartNew();
            // Reuses the mesh step's output path string, and forwards the mesh result's task id
            // and source provider, not the cached fields.
            var rigResult = await AISwitchboard.Obj.CharacterRigGenerator.RigAndAnimate(
                meshResult.FilePath, LogProgress,
                "MeshRigTest", characterName, $"MeshRigTest/{characterName}.glb",
                meshGenerationTaskId: meshResult.GenerationTaskId,
                meshProviderName: meshResult.SourceProvider);
            lastRigTimeSeconds = (float)rigSw.Elapsed.TotalSeconds;

            if (rigResult != null && rigResult.Success)
            {
                UnityEngine.Debug.Log($"[MeshRigTest] <color=lime>Full pipeline SUCCESS</color> — mesh {lastMeshTimeSeconds:F1}s + rig {lastRigTimeSeconds:F1}s = {totalSw.Elapsed.TotalSeconds:F1}s total");
                PlaceResult("FullPipeline", rigResult.GeneratedObj as GameObject);
            }
            else
            {
                UnityEngine.Debug.LogError("[MeshRigTest] <color=red>Rig step FAILED</color>");
            }
        }).Forget();
    }

    // =====================================================================
    // CONTEXT MENU — Direct Mesh Tests (one per provider)
    // =====================================================================

    [ContextMenu("Direct: Mesh via Tripo")]
    private void DirectMeshTripo() => DirectMesh("Tripo", AIManager.Obj.GetObjectMeshClient(MeshGeneratorOption.Tripo));

    [ContextMenu("Direct: Mesh via Trellis")]
    private void DirectMeshTrellis() => DirectMesh("Trellis", AIManager.Obj.GetObjectMeshClient(MeshGeneratorOption.Trellis));

    [ContextMenu("Direct: Mesh via Meshy")]
    private void DirectMeshMeshy() => DirectMesh("Meshy", AIManager.Obj.GetObjectMeshClient(MeshGeneratorOption.Meshy));

    [ContextMenu("Direct: Mesh via Rodin")]
    private void DirectMeshRodin() => DirectMesh("Rodin", AIManager.Obj.GetObjectMeshClient(MeshGeneratorOption.Rodin));

    // =====================================================================
    // CONTEXT MENU — Direct Rig Tests (one per provider, uses last mesh result)
    // =====================================================================

    [ContextMenu("Direct: Rig via Tripo")]
    private void DirectRigTripo() => DirectRig("Tripo");

    [ContextMenu("Direct: Rig via Meshy")]
    private void DirectRigMeshy() => DirectRig("Meshy");

    [ContextMenu("Direct: Rig via Uthana")]
    private void DirectRigUthana() => DirectRig("Uthana");

    // =====================================================================
    // CORE TEST METHODS
    // =====================================================================

    private void DirectMesh(string name, IMeshGenerator gen)
    {
        // The generator was already fetched from AIManager by the calling menu method before this
        // check runs.
        if (!ValidateSwitchboard()) return;

        RunTest($"DirectMesh:{name}", async () =>
        {
            var sw = Stopwatch.StartNew();
            var result = await gen.ImageToCharacter(
                GetTestImage().ToImageData(), LogProgress,
                GenerationFlags.None,
                "MeshRigTest", $"{characterName}_{name}", $"MeshRigTest/{characterName}_{name}.glb");
            lastMeshTimeSeconds = (float)sw.Elapsed.TotalSeconds;

            // Only a successful result overwrites the cached mesh fields, so a failed direct mesh
            // leaves the previous mesh available to the rig tests, although lastMeshTimeSeconds is
            // updated either way.
            if (result != null && result.Success)
            {
                lastMeshPath = result.FilePath;
                lastMeshGenerationTaskId = result.GenerationTaskId;
                lastMeshSourceProvider = result.SourceProvider;
                lastMeshProvider = name;
                UnityEngine.Debug.Log($"[MeshRigTest] <color=lime>Direct mesh '{name}' SUCCESS</color> in {lastMeshTimeSeconds:F1}s — path: {lastMeshPath}");
                PlaceResult($"Mesh_{name}", result.GeneratedObj as GameObject);
            }
            else
            {
                UnityEngine.Debug.LogError($"[MeshRigTest] <color=red>Direct mesh '{name}' FAILED</color>");
            }
        }).Forget();
    }

    /// <summary>
    /// Rigs the file at lastMeshPath with one provider's client and rejects the call before any
    /// async work if the switchboard, the cached mesh path or the rigger is missing.
    /// </summary>
    private void DirectRig(string name)
    {
        if (!ValidateSwitchboard()) return;
        if (string.IsNullOrEmpty(lastMeshPath))
        {
            UnityEngine.Debug.LogError("[MeshRigTest] No lastMeshPath — run a mesh test first.");
            return;
        }

        // A name outside the three cases in ResolveRigger, or a client that FindRigger cannot
        // locate, both end up as null here.
        ICharacterRigger rigger = ResolveRigger(name);
        if (rigger == null)
        {
            UnityEngine.Debug.LogError($"[MeshRigTest] Unknown rigger '{name}'");
            return;
        }

        RunTest($"DirectRig:{name}", async () =>
        {
            var sw = Stopwatch.StartNew();
            // The "_rig" suffix keeps this output path distinct from the DirectMesh path for the
            // same provider name.
            var result = await rigger.RigAndAnimate(
                lastMeshPath, LogProgress,
                "MeshRigTest", $"{characterName}_{name}", $"MeshRigTest/{characterName}_{name}_rig.glb",
                meshGenerationTaskId: lastMeshGenerationTaskId,
                meshProviderName: lastMeshSourceProvider);
            lastRigTimeSeconds = (float)sw.Elapsed.TotalSeconds;

            if (result != null && result.Success)
            {
                lastRigProvider = name;
                UnityEngine.Debug.Log($"[MeshRigTest] <color=lime>Direct rig '{name}' SUCCESS</color> in {lastRigTimeSeconds:F1}s");
                PlaceResult($"Rig_{name}", result.GeneratedObj as GameObject);
            }
            else
            {
                UnityEngine.Debug.LogError($"[MeshRigTest] <color=red>Direct rig '{name}' FAILED</color>");
            }
        }).Forget();
    }

    // =====================================================================
    // HELPERS
    // =====================================================================

    private ICharacterRigger ResolveRigger(string name) => name switch
    {
        "Tripo" => FindRigger<TripoClient>(),
        "Meshy" => FindRigger<MeshyClient>(),
        "Uthana" => FindRigger<UthanaClient>(),
        _ => null
    };

    /// <summary>
    /// Reads a non-public instance field on AIManager whose name equals the type's simple name; for
    /// example, TripoClient looks up a field called "TripoClient". It returns null if no such field
    /// exists or its value is not a T.
    /// </summary>
    private static T FindRigger<T>() where T : class, ICharacterRigger
    {
        var field = typeof(AIManager).GetField(typeof(T).Name,
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        return field?.GetValue(AIManager.Obj) as T;
    }

    /// <summary>
    /// Any exception from the test delegate is caught and logged with its label, so the returned
    /// UniTask completes normally.
    /// </summary>
    private async UniTask RunTest(string label, System.Func<UniTask> test)
    {
        UnityEngine.Debug.Log($"[MeshRigTest] <b>Starting {label}...</b>");
        try { await test(); }
        catch (System.Exception ex) { UnityEngine.Debug.LogError($"[MeshRigTest] {label} threw: {ex}"); }
    }

    private bool ValidateSwitchboard()
    {
        // Every test entry point calls this first.
        if (AISwitchboard.Obj == null)
        {
            UnityEngine.Debug.LogError("[MeshRigTest] AISwitchboard.Obj is null — are you in Play Mode with the switchboard initialized?");
            return false;
        }
        return true;
    }

    private void PlaceResult(string label, GameObject go)
    {
        if (go == null) return;
        // Each result is offset 2 units along X per earlier placement; the third placed object
        // (spawnCount 2) lands 4 units to the right of this transform.
        go.transform.position = transform.position + Vector3.right * (spawnCount * 2f);
        go.name = $"[MeshRigTest] {label} #{spawnCount}";
        spawnCount++;
        UnityEngine.Debug.Log($"[MeshRigTest] Placed '{go.name}' at {go.transform.position}");
    }

    private static void LogProgress(float progress, string status)
    {
        // Progress is treated as a 0–1 fraction; 0.5 prints as "50%".
        UnityEngine.Debug.Log($"[MeshRigTest]   {progress * 100:F0}% — {status}");
    }

    private Texture2D GetTestImage()
    {
        // When no image is assigned, each call builds a new dummy texture.
        if (testImage != null) return testImage;
        return CreateDummyTexture();
    }

    private static Texture2D CreateDummyTexture()
    {
        // A 256×256 RGBA32 texture without mipmaps, filled with opaque mid gray (128,128,128,255);
        // Apply is called so the pixel data is committed before the texture is returned.
        var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
        var pixels = new Color32[256 * 256];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = new Color32(128, 128, 128, 255);
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
