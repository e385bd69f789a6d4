using UnityEngine;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// Attach this to a spawned furniture GameObject in Play Mode.
/// Right-click the component in Inspector and use "Rotate 90°" to
/// step through the facing directions.
/// When the facing is right, save it with "Submit this orientation to DB".
/// </summary>
public class OrientationFix : MonoBehaviour
{
    [Header("Asset Info (read-only)")]
    public string AssetId;
    public string GameId;
    public string AssetName;
    /// <summary>
    /// Front and wall indices run 1 to 4 once rotated. A wall index above 0 marks the asset as
    /// wall-mounted.
    /// </summary>
    public int CurrentFrontIndex = 0;
    public int CurrentWallIndex = 0;
    public bool IsWallMounted = false;

    private Transform meshTransform;

    /// <summary>
    /// Call once after spawning to inject asset identity into this component.
    /// </summary>
    public void Init(string id, string gameId, string name, int frontIndex, int wallIndex)
    {
        AssetId = id;
        GameId = gameId;
        AssetName = name;
        CurrentFrontIndex = frontIndex;
        CurrentWallIndex = wallIndex;
        // Wall mounting is fixed at Init and never changed by rotation, so RotateNext and DoSubmit
        // keep treating the asset the same way.
        IsWallMounted = wallIndex > 0;

        // The mesh is usually a child of the root object
        meshTransform = GetComponentInChildren<MeshRenderer>()?.transform;
    }

    // ---- ContextMenu: select these in Inspector -> Context Menu ----

    [ContextMenu("↻ Rotate 90° (next front index)")]
    void RotateNext()
    {
        // This steps 1→2→3→4→1. A starting value of 0 goes to 1, because 0 % 4 + 1 is 1.
        CurrentFrontIndex = (CurrentFrontIndex % 4) + 1;
        // The wall index advances in step with the front index only for wall-mounted assets.
        if (IsWallMounted)
            CurrentWallIndex = (CurrentWallIndex % 4) + 1;
        ApplyRotation();
        Debug.Log($"<color=yellow>[OrientationFix] {AssetName} → front={CurrentFrontIndex}" +
                  (IsWallMounted ? $", wall={CurrentWallIndex}" : "") + "</color>");
    }

    [ContextMenu("✓ Submit this orientation to DB")]
    void SubmitFix()
    {
        // Forget lets the context menu return at once. The save result appears only in the console
        // logs.
        DoSubmit().Forget();
    }

    async UniTask DoSubmit()
    {
        Debug.Log($"<color=cyan>[OrientationFix] Submitting {AssetName} front={CurrentFrontIndex}" +
                  (IsWallMounted ? $" wall={CurrentWallIndex}" : "") +
                  $" | id={AssetId} | gameId={GameId}</color>");

        // The wall index is sent only for wall-mounted assets, so for other assets the stored wall
        // index is not part of the request.
        object body = IsWallMounted
            ? (new { assetId = AssetId, gameId = GameId, frontIndex = CurrentFrontIndex, wallIndex = CurrentWallIndex })
            : (new { assetId = AssetId, gameId = GameId, frontIndex = CurrentFrontIndex });

        // The backend call takes a list under Items, even for a single asset.
        var result = await BackendUtils.PostWithResultAsync<JObject>("assets/orientation/update", new { Items = new[] { body } });
        if (result.Success)
            Debug.Log($"<color=green>[OrientationFix] ✓ Saved | id={AssetId} | front={CurrentFrontIndex}</color>");
        else
            Debug.LogError($"[OrientationFix] Failed | id={AssetId}");
    }

    // ---- Apply the rotation to the actual 3D mesh ----
    void ApplyRotation()
    {
        // This covers RotateNext being used before Init, or after the mesh child appeared later.
        if (meshTransform == null)
        {
            // Try to find mesh at runtime
            meshTransform = GetComponentInChildren<MeshRenderer>()?.transform;
        }

        if (meshTransform != null)
        {
            // Rotate the mesh around Y axis based on front index
            // front=3 = 0°, 4 = 90°, 1 = -180°, 2 = -90°
            float yRot = (CurrentFrontIndex - 3) * 90f;
            // This sets the mesh's world rotation outright rather than adding to it, so repeated
            // rotations never accumulate drift.
            meshTransform.rotation = Quaternion.Euler(0, yRot, 0);
        }
    }
}
