using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HighlightPlus;
using Unity.Cinemachine;
using LanriNia;
using Gameplay.GameFramework;
using Utils;

/// <summary>
/// Manages object visibility based on player/camera positions.
/// Single responsibility: detect which objects block the player-camera view and fade them.
/// </summary>
public class FadeManager : Singleton<FadeManager>
{
    [SerializeField] private Camera targetCamera;
    [SerializeField] private CinemachineCamera interactableCam;
    [SerializeField] private CinemachineBrain cinemachineBrain;
    [SerializeField] private GameObject SpeechInteractionGo;

    [SerializeField] private LayerMask fadeableLayers;
    private const float SphereRadius = 0.3f;

    private Transform cachedTargetTransform;
    private float cachedTargetCharacterHeight;
    private float cachedTargetCharacterFootY;

    // Sphere cast parameters
    private const float RayOriginOffset = 0.5f;
    private const float TargetDistOffset = 0.5f;

    // Transparency thresholds
    private const float NearFadeAlpha = 0.15f;       // camera-adjacent, or any object in interaction mode
    private const float FarFadeAlpha = 0.6f;          // distance-scaled fade end
    private const float MinBlockTopY = 1.0f;          // obstructions lower than this don't occlude
    private const float CharHeightFraction = 0.75f;   // fraction of character height used for ray targets

    // Ceiling fade state
    private bool ceilingFadeState = false;

    // Wall plane fade state per wall index (setback-based: camera crossed the placed plane)
    private Dictionary<int, bool> wallFadeState = new Dictionary<int, bool>();
    private UnityRoom wallFadeRoom;

    [SerializeField] private bool debugFade = false;

    private void Start()
    {
        // Register with HighlightManager to block hover/select on faded objects
        if (HighlightManager.instance != null)
        {
            // The delegate vetoes highlight on anything whose fade reports faded out. The lambda
            // is never unsubscribed.
            HighlightManager.instance.OnObjectHighlightStart += (go) =>
            {
                var fade = UnityUtils.GetComponentInParentOrChildren<ObjectFade>(go);
                return fade == null || !fade.IsFadedOut;
            };
        }
    }

    /// <summary>
    /// Shared across all calls to avoid allocating each frame. It is only valid right after each
    /// OverlapSphereNonAlloc call.
    /// </summary>
    private static readonly Collider[] OverlapBuffer = new Collider[16];

    private void Update()
    {
        if (Singleton<RoomManager>.Obj?.Player == null)
            return;

        debugFade = GameConfig.Obj?.DebugOpts?.FadeManager ?? false;
        if (debugFade)
        {
            ShapeDebugViewer.ClearByLabel("FadeCast");
        }

        UpdateWallPlaneFading();
        PerformDetection();
    }

    private Transform GetCameraSubject()
    {
        var activeCam = cinemachineBrain.ActiveVirtualCamera as CinemachineCamera;
        if (activeCam != null && activeCam.LookAt != null)
        {
            var lookAt = activeCam.LookAt;
            // The camera look-at is used only when it is the speech object or belongs to an
            // PelnoRoObj; any other look-at falls back to the player.
            if (lookAt.gameObject == SpeechInteractionGo || lookAt.GetComponentInParent<LanriNia.PelnoRoObj>() != null)
            {
                return lookAt;
            }
        }
        return Singleton<RoomManager>.Obj.Player.transform;
    }

    private void PerformDetection()
    {
        var cameraSubject = GetCameraSubject();

        bool isInteraction = cameraSubject.gameObject == SpeechInteractionGo;
        var activeCam = cinemachineBrain.ActiveVirtualCamera as CinemachineCamera;
        // An interactive camera also casts camera-to-player and player-to-target, and only then
        // includes wall-mounted props in the first cast.
        bool isInteractiveCam = isInteraction || activeCam == interactableCam;

        // Prefer the GameState interact target over the camera look-at, so the fade
        // tracks whatever the user actually pressed E on even if the camera subject
        // happens to be something else (e.g. the conversation subject during dialog).
        Transform targetTransform = GameState.InteractTarget != null
            ? GameState.InteractTarget.transform
            : cameraSubject;
        var targetDfObj = targetTransform.GetComponentInParent<PelnoRoObj>();

        // Cache per-target character geometry (called once per target change)
        if (cachedTargetTransform != targetTransform)
        {
            cachedTargetTransform = targetTransform;
            cachedTargetCharacterHeight = 0f;
            cachedTargetCharacterFootY = 0f;
            if (targetDfObj != null && targetDfObj.IsCharacter)
            {
                var charBounds = targetDfObj.gameObject.Bounds();
                cachedTargetCharacterHeight = charBounds.size.y;
                cachedTargetCharacterFootY = charBounds.min.y;
            }
        }

        var playerRoot = Singleton<RoomManager>.Obj.Player;

        // Offset the camera away from the room: camera is above target pointing into the room,
        // so the offset point must be BEHIND the camera (opposite of its forward direction).
        var cameraOffsetPosition = targetCamera.transform.position - targetCamera.transform.forward * RayOriginOffset;

        // Heading to character center (knee-to-mid-torso), not the foot pivot
        var targetHeadingPos = targetTransform.position;
        if (cachedTargetCharacterHeight > 0f)
        {
            // Aims at 0.75 of the character's height, added to the pivot, so the ray ends on the
            // body instead of at the feet.
            targetHeadingPos.y += cachedTargetCharacterHeight * CharHeightFraction;
        }

        var playerHeadingPos = playerRoot.transform.position;
        var nearFadeAlpha = NearFadeAlpha;
        var targetObjectFade = targetTransform.GetComponent<ObjectFade>();

        float blockTopHeight = cachedTargetCharacterHeight > 0f
            ? cachedTargetCharacterFootY + cachedTargetCharacterHeight * CharHeightFraction
            : MinBlockTopY;

        // 1. Camera to target
        PerformSphereCast(
            cameraOffsetPosition,
            targetHeadingPos,
            RayOriginOffset,
            blockTopHeight,
            nearFadeAlpha,
            targetTransform,
            playerRoot.transform,
            targetObjectFade,
            targetDfObj,
            isInteractiveCam,
            includeWalls: isInteractiveCam,
            Color.yellow);

        // 2. Camera to player
        if (isInteractiveCam)
        {
            PerformSphereCast(
                cameraOffsetPosition,
                playerHeadingPos,
                RayOriginOffset,
                blockTopHeight,
                nearFadeAlpha,
                targetTransform,
                playerRoot.transform,
                targetObjectFade,
                targetDfObj,
                isInteractiveCam,
                includeWalls: true,
                Color.cyan);

            // 3. Player to the target
            PerformSphereCast(
                playerHeadingPos,
                targetHeadingPos,
                RayOriginOffset,
                blockTopHeight,
                nearFadeAlpha,
                targetTransform,
                playerRoot.transform,
                targetObjectFade,
                targetDfObj,
                isInteractiveCam,
                includeWalls: false,
                Color.magenta);
        }
    }

    private void UpdateWallPlaneFading()
    {
        var room = Singleton<RoomManager>.Obj.CurrentRoom;
        if (room == null)
            return;

        var cameraPos = targetCamera.transform.position;

        if (debugFade)
        {
            ShapeDebugViewer.ClearByLabel("WallPlane");
        }

        if (room != wallFadeRoom)
        {
            if (wallFadeRoom != null)
            {
                foreach (var kv in wallFadeState)
                    if (kv.Value) SetWallVisibility(kv.Key, wallFadeRoom, true);
                if (ceilingFadeState && wallFadeRoom.Ceiling != null) SetCeilingVisibility(wallFadeRoom, true);
            }
            wallFadeState.Clear();
            ceilingFadeState = false;
            wallFadeRoom = room;
        }

        // Entries start false, meaning visible, so a wall already behind the camera is hidden on
        // the first frame. Entries for indexes beyond the current WallCount are kept.
        for (int i = 0; i < room.WallCount; i++)
        {
            if (!wallFadeState.ContainsKey(i))
                wallFadeState[i] = false;
        }

        for (int i = 0; i < room.WallCount; i++)
        {
            var wall = room.GetWallByIndex(i);
            if (wall == null)
            {
                if (debugFade) UnityEngine.Debug.Log($"[FadeManager.Wall] index={i} GetWallByIndex returned null");
                continue;
            }

            bool isBehind = IsCameraBehindWall(wall, cameraPos);

            if (debugFade)
            {
                DebugDrawWallPlane(wall, i, cameraPos, isBehind);
            }

            // Walls are only touched on a state change; calling FadeInstant every frame would
            // override other fade requests.
            if (isBehind != wallFadeState[i])
            {
                if (debugFade) UnityEngine.Debug.Log($"[FadeManager.Wall] W{i} state transition isBehind {wallFadeState[i]}->{isBehind} | calling SetWallVisibility(visible:{!isBehind})");
                wallFadeState[i] = isBehind;
                SetWallVisibility(i, room, !isBehind);
            }
        }

        if (room.Ceiling != null)
        {
            // The comparison uses the room's y dimension as the ceiling height in world space.
            bool isAboveCeiling = cameraPos.y > room.Dimensions.y;
            if (isAboveCeiling != ceilingFadeState)
            {
                if (debugFade) UnityEngine.Debug.Log($"[FadeManager.Wall] Ceiling state transition isAboveCeiling {ceilingFadeState}->{isAboveCeiling}");
                ceilingFadeState = isAboveCeiling;
                SetCeilingVisibility(room, !isAboveCeiling);
            }
        }
    }

    private void DebugDrawWallPlane(RoomWall wall, int index, Vector3 cameraPos, bool isBehind)
    {
        var color = isBehind ? new Color(1f, 0.2f, 0.2f, 0.25f) : new Color(0.2f, 1f, 0.2f, 0.25f);

        var wallDir = new Vector3(wall.Direction.x, 0, wall.Direction.y);
        float dimsX = 1f;
        var c0 = new Vector3(wall.Start.x, 0, wall.Start.y) - wallDir * dimsX;
        var c1 = new Vector3(wall.End.x, 0, wall.End.y) + wallDir * dimsX;
        var height = wall.Height + 0.5f;
        ShapeDebugViewer.LogPolygon(
            new[] { c0, c1, c1 + Vector3.up * height, c0 + Vector3.up * height },
            color, label: "WallPlane");

        ShapeDebugViewer.LogTransform(
            wall.CenterMidHeight,
            Quaternion.LookRotation(wall.Normal3D),
            Color.cyan, label: "WallPlane", scale: 0.5f, duration: 0.03f);

        float camSideDistance = Vector3.Dot(cameraPos - wall.CenterMidHeight, wall.Normal3D);
        ShapeDebugViewer.LogText(
            wall.CenterMidHeight + Vector3.up * 0.3f,
            $"W{index} d:{camSideDistance:F2}",
            label: "WallPlane");
    }

    private bool IsCameraBehindWall(RoomWall wall, Vector3 cameraPos)
    {
        float dot = Vector3.Dot(cameraPos - wall.CenterMidHeight, wall.Normal3D);
        // The wall normal points into the room, so a negative distance means the camera is on the
        // outer side.
        return dot < 0f;
    }

    private void SetWallVisibility(int wallIndex, UnityRoom room, bool visible)
    {
        var wall = room.GetWallByIndex(wallIndex);
        var wallPlane = wall?.WallObject;
        var wallFade = wallPlane?.GetComponentInChildren<ObjectFade>();
        if (debugFade)
        {
            var wallPlaneName = wallPlane != null ? wallPlane.name : "<null>";
            var fadeName = wallFade != null ? wallFade.gameObject.name : "<null>";
            UnityEngine.Debug.Log($"[FadeManager.Wall] SetWallVisibility W{wallIndex} visible={visible} | WallObject={wallPlaneName} | ObjectFade on={fadeName} | wallFade.IsWallControlled={(wallFade != null ? wallFade.IsWallControlled.ToString() : "n/a")}");
        }

        if (wallFade != null)
        {
            if (visible)
            {
                // Releasing resets the wall to full alpha instantly and disables its Update.
                wallFade.ReleaseWallControlInstant();
            }
            else
            {
                wallFade.FadeInstant(0f);
            }

            if (debugFade)
            {
                UnityEngine.Debug.Log($"[FadeManager.Wall] W{wallIndex} {(visible ? "ReleaseWallControlInstant" : "FadeInstant(0)")} called -> IsWallControlled={wallFade.IsWallControlled} enabled={wallFade.enabled}");
                foreach (var r in wallFade.GetComponentsInChildren<Renderer>())
                {
                    var materials = r.sharedMaterials;
                    for (int m = 0; m < materials.Length; m++)
                    {
                        var mat = materials[m];
                        if (mat == null) continue;
                        string baseInfo = mat.HasProperty("_BaseColor") ? $"_BaseColor={mat.GetColor("_BaseColor")}" :
                            mat.HasProperty("baseColorFactor") ? $"baseColorFactor={mat.GetColor("baseColorFactor")}" :
                            mat.HasProperty("_Color") ? $"_Color={mat.GetColor("_Color")} (legacy)" :
                            "<no base color property>";
                        string emissionInfo = mat.HasProperty("_EmissionColor") ? $" _EmissionColor={mat.GetColor("_EmissionColor")}" :
                            mat.HasProperty("emissiveFactor") ? $" emissiveFactor={mat.GetColor("emissiveFactor")}" : "";
                        UnityEngine.Debug.Log($"[FadeManager.Wall]   renderer={r.gameObject.name} mat[{m}]={mat.name} shader='{(mat.shader != null ? mat.shader.name : "<null>")}' renderQueue={mat.renderQueue} | {baseInfo}{emissionInfo}");
                    }
                }
            }
        }

        if (!room.WallAssociatedObjects.TryGetValue(wallIndex, out var objects))
        {
            if (debugFade) UnityEngine.Debug.Log($"[FadeManager.Wall] W{wallIndex} no WallAssociatedObjects entry");
            return;
        }

        if (debugFade) UnityEngine.Debug.Log($"[FadeManager.Wall] W{wallIndex} fading {objects.Count} associated object(s)");

        foreach (var obj in objects)
        {
            // Objects tied to the wall are faded with it, along with everything stacked on their
            // surfaces.
            FadeObjectAndSurfaceObjects(obj, f => WallFadeAction(f, visible), includeRoot: true);
        }
    }

    private void SetCeilingVisibility(UnityRoom room, bool visible)
    {
        var ceiling = room.Ceiling?.GetComponentInChildren<ObjectFade>();
        if (ceiling != null)
        {
            if (visible)
            {
                ceiling.ReleaseWallControlInstant();
            }
            else
            {
                ceiling.FadeInstant(0f);
            }
        }

        foreach (var obj in room.CeilingAssociatedObjects)
        {
            FadeObjectAndSurfaceObjects(obj, f => WallFadeAction(f, visible));
        }
    }

	private static void WallFadeAction(ObjectFade f, bool visible)
	{
		if (visible)
		    f.ReleaseWallControlInstant();
		else
            f.FadeInstant(0f);
	}

	private static void FadeObjectAndSurfaceObjects(LanriNia.PelnoRoObj obj, Action<ObjectFade> action, bool includeRoot = true)
    {
        if (obj == null)
            return;

        if (includeRoot)
        {
            var fade = obj.gameObject.GetComponentInChildren<ObjectFade>();
            if (fade != null)
            {
                action(fade);
            }
        }

        if (obj.ObjectsOnSurface == null)
        {
            return;
        }

        // The recursion follows ObjectsOnSurface with no visited set, so a surface cycle would
        // never end. Children always include their root.
        foreach (var child in obj.ObjectsOnSurface)
        {
            FadeObjectAndSurfaceObjects(child, action);
        }
    }

    /// <summary>
    /// Performs sphere cast between two points to detect blocking objects.
    /// </summary>
    private void PerformSphereCast(Vector3 from, Vector3 to, float distOffset, float blockTopThresholdY, float fadeAlpha, Transform targetTransform, Transform playerTransform, ObjectFade targetObjectFade, LanriNia.PelnoRoObj targetDfObj, bool isInteractionMode, bool includeWalls, Color debugColor)
    {
        float fullDistance = Vector3.Distance(from, to);
        // The cast stops 0.5 short of the destination, so the subject's own surroundings at the
        // end are not hit. If the points are 0.5 apart or closer, nothing is cast.
        float spherecastDistance = Mathf.Max(0f, fullDistance - distOffset);
        if (spherecastDistance <= 0f)
            return;

        Vector3 direction = (to - from).normalized;
        Vector3 sphereCenter = from + direction * spherecastDistance;

        if (debugFade)
        {
            ShapeDebugViewer.LogCapsule(from, sphereCenter, SphereRadius, debugColor, "FadeCast");
        }

        var processedFades = new HashSet<ObjectFade>();
        var hits = Physics.SphereCastAll(from, SphereRadius, direction, spherecastDistance, fadeableLayers);

        foreach (var hit in hits)
        {
            // Hits that start inside the sphere report distance 0 and no useful point, so the
            // collider centre is used instead.
            var hitPoint = hit.distance > 0 ? hit.point : hit.collider.bounds.center;
            if (debugFade)
            {
                ShapeDebugViewer.LogPosition(hitPoint, Color.gray, 0.04f, "FadeCast");
            }

            // Skip hits beyond our search distance (prevents fading objects behind camera)
            if (hit.distance >= spherecastDistance)
                continue;

            ProcessOccluder(hit.collider, hit.distance, hitPoint, spherecastDistance, blockTopThresholdY, fadeAlpha, targetTransform, playerTransform, targetObjectFade, targetDfObj, isInteractionMode, includeWalls, processedFades, debugColor);
        }

        // OverlapSphereNonAlloc catches objects already overlapping the cast origin
        int overlapCount = Physics.OverlapSphereNonAlloc(from, SphereRadius, OverlapBuffer, fadeableLayers);
        for (int i = 0; i < overlapCount; i++)
        {
            var collider = OverlapBuffer[i];
            var point = collider.bounds.center;
            if (debugFade)
            {
                ShapeDebugViewer.LogPosition(point, new Color(1f, 0.4f, 1f), 0.05f, "FadeCast");
            }

            ProcessOccluder(collider, 0f, point, spherecastDistance, blockTopThresholdY, fadeAlpha, targetTransform, playerTransform, targetObjectFade, targetDfObj, isInteractionMode, includeWalls, processedFades, debugColor);
        }
    }

    private void ProcessOccluder(
        Collider collider,
        float castDistance,
        Vector3 hitPoint,
        float spherecastDistance,
        float blockTopThresholdY,
        float fadeAlpha,
        Transform targetTransform,
        Transform playerTransform,
        ObjectFade targetObjectFade,
        LanriNia.PelnoRoObj targetDfObj,
        bool isInteractionMode,
        bool includeWalls,
        HashSet<ObjectFade> processed,
        Color debugColor)
    {
        var renderer = UnityUtils.GetComponentInSelfOrParent<Renderer>(collider.gameObject);
        if (renderer == null)
            return;

        var objectFade = UnityUtils.GetComponentInParentOrChildren<ObjectFade>(renderer.gameObject);
        if (objectFade == null)
            return;

        // A fade reached from several colliders is handled once per cast. The set is fresh per
        // cast, so a later cast can mark it again with its own alpha.
        if (!processed.Add(objectFade))
            return;
        
        var targetObj = renderer.gameObject;

        // Skip the spotlight target itself and its children
        if (targetObj.transform.IsInSameHierarchy(targetTransform))
            return;

        // Skip the player and its children
        if (targetObj.transform.IsInSameHierarchy(playerTransform))
            return;

       
        var occluder = targetObj.GetComponentInParent<PelnoRoObj>();

        // Skip anything belonging to the target object itself
        if (occluder != null && occluder == targetDfObj)
            return;

        // Skip the wall the target is attached to
        if (targetObjectFade != null && targetObjectFade.AttachedObject != null)
        {
            // The wall a target is mounted on is skipped so it is not faded from inside the
            // target's own cast.
            if (targetObj == targetObjectFade.AttachedObject || targetObj.transform.IsChildOf(targetObjectFade.AttachedObject.transform))
                return;
        }

        // In interaction mode (conversation/structured gesture), also skip the
        // entire surface family of the interact target and of the occluder.
        // Surface links are bidirectional (ObjectsOnSurface + SurfaceParent),
        // so this covers both "worktop over desk" and "desk on worktop" layouts.
        // When the user is walking around freely, leave surface objects alone.
        if (targetDfObj != null && isInteractionMode && occluder != null)
        {
            // Both directions are checked because either object may be the surface of the other.
            if (targetDfObj.ObjectsOnSurface != null && targetDfObj.ObjectsOnSurface.Contains(occluder))
                return;
            if (occluder.ObjectsOnSurface != null && occluder.ObjectsOnSurface.Contains(targetDfObj))
                return;
        }

        // Skip Wall-tagged proxy hits — direct mesh hits on Unity Walls caused flickering.
        // Walls are controlled by wall plane detection.
        if (targetObj.CompareTag("Wall"))
            return;

        // Skip discovered wall-mounted objects (storefronts, signs, wall panels) - they are
        // structurally part of the room and fade with their wall via wall association.
        // Non-wall-mounted props (crates, lamps) still fade normally.
        if (objectFade.IsWallMounted)
        {
            if (!includeWalls)
            {
                return;
            }

            objectFade.MarkBlocking(NearFadeAlpha);
            // Only the objects resting on the occluder are faded here; the root was already marked
            // on the line above.
            FadeObjectAndSurfaceObjects(occluder, f => f.MarkBlocking(NearFadeAlpha), includeRoot: false);
            if (debugFade)
            {
                LogOccluderDebug(hitPoint, collider, debugColor);
            }
            return;
        }

        // Filter by object height: only fade objects at or above the threshold.
        // Targets near full height (2.0) → higher threshold, fewer objects qualify.
        // Targets at lower heights → lower threshold, more objects qualify.
        if (objectFade.TopY < blockTopThresholdY)
            return;
       
        // castDistance is 0 for overlap hits and always below spherecastDistance for cast hits, so
        // lerpValue runs from 0 to 1. Example: a hit halfway fades to about 0.375, between 0.15
        // and 0.6.
        float lerpValue = castDistance / spherecastDistance;
        float alpha = Mathf.Lerp(fadeAlpha, FarFadeAlpha, lerpValue);
        objectFade.MarkBlocking(alpha);
        FadeObjectAndSurfaceObjects(occluder, f => f.MarkBlocking(alpha), includeRoot: false);

        if (debugFade)
        {
            LogOccluderDebug(hitPoint, collider, debugColor);
        }
    }

    private static void LogOccluderDebug(Vector3 hitPoint, Collider collider, Color color)
    {
        ShapeDebugViewer.LogPosition(hitPoint, Color.green, 0.06f, "FadeCast");
        ShapeDebugViewer.LogBounds(collider.bounds, color * FarFadeAlpha, "FadeCast");
    }
}

/// <summary>
/// Per-object visibility state. Attach to any object with a Renderer to enable fading.
/// Single responsibility: handle fade logic for one object (when called).
/// </summary>
public class ObjectFade : MonoBehaviour
{
    public static readonly HashSet<ObjectFade> AllInstances = new();

    private const float FADE_THRESHOLD = 0.9f;

    private const float DISTANCE_FADE_START = 4f;
    private const float DISTANCE_FADE_END = 1.5f;

    private Renderer[] renderers;
    private Light[] childLights;
    private float[] childLightIntensities;
    private float currentLightScale = 1f;
    private bool shouldFade = false;
    private float fadeTargetAlpha = 0.15f;
    private bool wallControlled = false;
    private float wallControlledCeiling = 1f;
    private bool isWall;

    // Caches
    private bool isWallMounted;
    private float topY;
    private LanriNia.PelnoRoObj dfObj;

    [SerializeField] private GameObject attachedObject;

    private void Awake()
    {
        AllInstances.Add(this);
        renderers = GetComponentsInChildren<Renderer>();
        // Pre-instantiate materials so ShaderGraph writes go to a per-instance copy
        // rather than warning in edit mode against the shared asset.
        foreach (Renderer r in renderers)
        {
            if (r.sharedMaterial != null)
            {
                // Touching .material creates the per-instance copy now, so later fades never touch
                // the shared asset.
                _ = r.material;
            }
        }
        childLights = GetComponentsInChildren<Light>();
        childLightIntensities = new float[childLights.Length];
        for (int i = 0; i < childLights.Length; i++)
        {
            childLightIntensities[i] = childLights[i].intensity;
        }
        isWall = gameObject.CompareTag("Wall");

        // Cache for O(1) queries in hot path
        dfObj = GetComponentInParent<LanriNia.PelnoRoObj>();
        if (dfObj != null)
        {
            var room = GetComponentInParent<UnityRoom>();
            var mounting = dfObj.Mounting;
            isWallMounted = mounting.IsWallMounted();

            // A negative PlacedOnWallIndex means the object is not placed on a wall, so no
            // attached wall is looked up.
            if (isWallMounted && room != null && dfObj.PlacedOnWallIndex >= 0)
            {
                attachedObject = room.GetWallObject(dfObj.PlacedOnWallIndex);
            }
        }

        // This stores the world top y at Awake; it is compared to world thresholds
        // and not refreshed if the object moves.
        topY = gameObject.Bounds().max.y;
    }

    private void OnEnable()
    {
        float initialAlpha = 1f;
        // Walls snap straight to opaque; other objects ease back in.
        if (isWall)
        {
            foreach (Renderer r in renderers)
            {
                r.SetFade(initialAlpha);
            }
        }
        else
        {
            foreach (Renderer r in renderers)
            {
                r.ApproachDesiredFade(initialAlpha);
            }
        }
        ApplyLightScale(initialAlpha);
    }

    private bool IsInteractionTarget
    {
        get
        {
            var interactTarget = Gameplay.GameFramework.GameState.InteractTarget;
            if (interactTarget == null) return false;
            // Check self or any parent/child hierarchy containment.
            // Child components (PelnoRoObj, this) must return true even when
            // GameState.InteractTarget is set to a parent LanriNiaObjInstance.
            return interactTarget == gameObject ||
                   transform.IsInSameHierarchy(interactTarget.transform) ||
                   (dfObj != null && dfObj == Gameplay.GameFramework.GameState.InteractTargetObj);
        }
    }

    private void Update()
    {
        // If this is the active interaction target, immediately cancel all fade-outs so it never fades.
        // Protected only while InteractTarget is set — releases naturally when interaction ends.
        if (IsInteractionTarget)
        {
            // Wall control is cleared too, so the target stays visible even behind a hidden wall.
            // The component disables itself once fully faded back in.
            wallControlled = false;
            wallControlledCeiling = 1f;
            shouldFade = false;
            bool stillAnimating = false;
            foreach (Renderer r in renderers)
            {
                if (r.ApproachDesiredFade(1f))
                    stillAnimating = true;
            }
            if (!stillAnimating)
            {
                enabled = false;
            }
            return;
        }

        float targetAlpha = wallControlled ? wallControlledCeiling : 1f;
        bool forceInstant = wallControlled || isWall;

        // A blocking request is ignored while wall-controlled; the wall ceiling wins.
        if (shouldFade && !wallControlled)
        {
            targetAlpha = fadeTargetAlpha;
        }

        if (shouldFade || wallControlled)
        {
            if (Camera.main != null)
            {
                Bounds bounds = gameObject.Bounds();
                Vector3 camPos = Camera.main.transform.position;
                Vector3 toBounds = bounds.ClosestPoint(camPos) - camPos;
                float dist = toBounds.magnitude;

                // A negative dot means the nearest bounds point is behind the camera, so the
                // object is hidden outright rather than eased.
                if (Vector3.Dot(Camera.main.transform.forward, toBounds) < 0f)
                {
                    targetAlpha = 0f;
                    forceInstant = true;
                }
                else if (dist < DISTANCE_FADE_START)
                {
                    // InverseLerp runs from 4 down to 1.5, so distT is 0 at 4 units and 1 at 1.5
                    // or closer. Example: at 2.75 units distT is 0.5 and a 0.6 target becomes 0.3.
                    float distT = Mathf.InverseLerp(DISTANCE_FADE_START, DISTANCE_FADE_END, dist);
                    targetAlpha = Mathf.Lerp(targetAlpha, 0f, distT);
                }
            }
        }

        if (isWall)
        {
            // Walls are either opaque or hidden, never partly transparent; 0.5 is the cut point.
            targetAlpha = targetAlpha > 0.5f ? 1f : 0f;
        }

        bool anyStillAnimating = false;

        if (forceInstant)
        {
            foreach (Renderer r in renderers)
            {
                r.SetFade(targetAlpha);
                // Instant mode keeps the component enabled every frame, so it never disables
                // itself while wall-controlled or on a wall.
                anyStillAnimating = true;
            }
        }
        else
        {
            foreach (Renderer r in renderers)
            {
                if (r.ApproachDesiredFade(targetAlpha))
                    anyStillAnimating = true;
            }
        }

        float currentAlpha = (forceInstant || renderers.Length == 0) ? targetAlpha : renderers[0].GetCurrentAlpha();
        ApplyLightScale(currentAlpha);

        if (!shouldFade && !wallControlled && !anyStillAnimating)
        {
            enabled = false;
        }

        // Reset last so the fade lapses one frame after FadeManager stops calling MarkBlocking;
        // the object then eases back to 1 and disables itself.
        shouldFade = false;
    }

    private void ApplyLightScale(float scale)
    {
        // FadeInstant can run before Awake, so the lights are collected lazily here.
        if (childLights == null)
        {
            childLights = GetComponentsInChildren<Light>();
            childLightIntensities = new float[childLights.Length];
            for (int i = 0; i < childLights.Length; i++)
            {
                childLightIntensities[i] = childLights[i].intensity;
            }
        }

        if (childLights.Length == 0) return;
        // Skips repeat writes. The scale is applied to the intensities captured at Awake, not to
        // the current ones.
        if (Mathf.Approximately(scale, currentLightScale)) return;

        for (int i = 0; i < childLights.Length; i++)
        {
            if (childLights[i] != null)
            {
                childLights[i].intensity = childLightIntensities[i] * scale;
            }
        }
        currentLightScale = scale;
    }

    public bool IsWallControlled => wallControlled;

    public bool IsFadedOut =>
        enabled && renderers?.Length > 0 &&
        renderers.All(r => r.GetCurrentAlpha() < FADE_THRESHOLD);

    /// <summary>
    /// Suppresses height-based occlusion fading when set. Object always renders at full alpha.
    /// PelnoRo sets this on all spawned objects; scene pre-placed objects remain affected by fade.
    /// </summary>
    public bool SuppressFade { get; set; }

    /// <summary>
    /// Mark this object for fading (smooth transition to target alpha).
    /// Called each frame from FadeManager when this object blocks the view.
    /// Skips if SuppressFade is set (PelnoRo spawned objects) or wall-controlled.
    /// </summary>
    public void MarkBlocking(float targetAlpha = 0.15f)
    {
        // Requests are ignored while wall-controlled, while fade is suppressed, or for the
        // interaction target.
        if (wallControlled || SuppressFade || IsInteractionTarget)
        {
            return;
        }

        shouldFade = true;
        fadeTargetAlpha = targetAlpha;
        enabled = true;
    }

    public void FadeInstant(float alpha)
    {
        // Skip if interaction target — caller should not overwrite alpha of the active interactable.
        if (IsInteractionTarget)
        {
            return;
        }

        if (renderers == null)
        {
            renderers = GetComponentsInChildren<Renderer>();
        }
        // Marks the object wall-controlled so Update keeps applying this alpha instantly until
        // released.
        wallControlled = true;
        wallControlledCeiling = alpha;
        enabled = true;
        foreach (Renderer r in renderers)
        {
            r.SetFade(alpha);
        }
        ApplyLightScale(alpha);
    }

    public void ReleaseWallControl()
    {
        wallControlled = false;
        wallControlledCeiling = 1f;
        shouldFade = false;
    }

    public void ReleaseWallControlInstant()
    {
        wallControlled = false;
        wallControlledCeiling = 1f;
        shouldFade = false;
        // This assumes Awake has run; renderers is null before that.
        foreach (Renderer r in renderers)
        {
            r.SetFade(1f);
        }
        ApplyLightScale(1f);
        enabled = false;
    }

    public bool IsWallMounted => isWallMounted;

	public float TopY => topY;

    public GameObject AttachedObject => attachedObject;

    public void SetAttachedWall(GameObject wallObject)
    {
        attachedObject = wallObject;
    }

    public Bounds GetCombinedRendererBounds()
    {
        if (renderers == null || renderers.Length == 0)
        {
            // With no renderers this returns a zero-size box at the pivot.
            return new Bounds(transform.position, Vector3.zero);
        }

        Bounds combined = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++)
        {
            combined.Encapsulate(renderers[i].bounds);
        }
        return combined;
    }

    private void OnDestroy()
    {
        AllInstances.Remove(this);
	}
}
