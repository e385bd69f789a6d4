/*
 * Places tabletop objects onto already placed surfaces in the current room, either one item on
 * request or a whole room in a batch. Both paths make surface mesh colliders non-convex and then
 * score every candidate surface through FindBestPlacement. They commit the winner through
 * CommitPlacement, which moves the object and records it in the surface's ObjectsOnSurface list.
 * In a batch, important story objects that fit nowhere fall back to the floor, and other objects
 * that fit nowhere are deactivated. The batch path holds one shared debug session, so
 * FindBestPlacement must not acquire its own while InPlacementBatch is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LanriNia.Internal.RuleBased;

public static class TabletopObjectPlacer
{
    /// <summary>
    /// Read from the config on every access, so toggling the option takes effect on the next call.
    /// </summary>
    private static bool debug => GameConfig.Obj.DebugOpts.TabletopObjectPlacer;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void RegisterPlacementFunction()
    {
        // Runs at SubsystemRegistration, before any scene loads, so callers of
        // GameTools.PlaceItemOnSurfaceFunc reach this placer from the start.
        GameTools.PlaceItemOnSurfaceFunc = PlaceItemOnSurface;
    }

    public static async UniTask<bool> PlaceItemOnSurface(PelnoRoObj item, PelnoRoObj preferredSurface, bool force = false)
    {
        // Makes physics queries inside the scorer see transforms changed since the last physics
        // step.
        Physics.SyncTransforms();

        var room = Singleton<RoomManager>.Obj.CurrentRoom;
        var surfaceName = preferredSurface?.AIVisualObject?.Name;

        // Any placed object of a known type may act as a surface here, not only tabletop surfaces;
        // the preferred surface is matched by name and only receives a score boost.
        var existingObjects = room.AllObjects
            .Where(obj => obj.AIObjectType != AIObjectType.UnkownOrMisc && obj.Placed)
            .ToList();

        var player = Singleton<RoomManager>.Obj.Player;
        var playerPos = player?.transform.position;

        SetSurfaceCollidersConvex(existingObjects, false);

        try
        {
            var bestPlacement = await FindBestPlacement(item, existingObjects, playerPos, room, surfaceName);

            // Force mode: fall back to preferred surface at default position
            if (bestPlacement == null && force && preferredSurface != null)
            {
                var b = preferredSurface.gameObject.Bounds();
                var pos = new Vector3(b.center.x, b.max.y, b.center.z);
                // With force set and no scored spot, the item goes to the top centre of the
                // preferred surface's bounds with a random quarter-turn (Next(0, 4) gives 0 to 3,
                // so 0, 90, 180 or 270 degrees). The float.MinValue score marks it as unscored.
                bestPlacement = (preferredSurface, pos, Quaternion.Euler(0, RoomPlacementRandom.Rng.Next(0, 4) * 90, 0), float.MinValue);
            }

            if (bestPlacement == null) return false;

            CommitPlacement(item, bestPlacement.Value, room);
            return true;
        }
        finally
        {
            SetSurfaceCollidersConvex(existingObjects, false);
        }
    }

    public static async UniTask<List<string>> PlaceObjects(UnityRoom room)
    {
        var reparented = new List<string>();

        Physics.SyncTransforms();

        if (debug)
        {
            // InPlacementBatch stops FindBestPlacement from acquiring and releasing its own
            // session for each object; the finally block below clears it.
            PlacementDebugState.DebugDisabledByUser = false;
            PlacementDebugState.InPlacementBatch = true;
            PlacementDebugState.AcquireDebugSession();
        }

        try
        {
        // Collects the parent names that any object refers to, so those objects also count as
        // surfaces even when they are not tabletop types.
        var aiTargetNames = room.AllObjects
            .Select(x => x.AIVisualObject?.ParentObject)
            .Where(n => n.IsSet())
            .ToHashSet();

        // Added objects (already placed) that serve as valid surfaces for tabletop placement.
        var surfaces = room.AllObjects
            .Where(obj => obj.Placed && (IsTableTopSurface(obj) || aiTargetNames.Contains(obj.AIVisualObject?.Name)))
            .OrderBy(x => IsTableTopSurface(x) ? x.AIVisualObject.ObjectType.TableTopPriority() : 3)
            .ThenByDescending(x => x.gameObject.Bounds().Footprint())
            .ToList();

        // Unplaced tabletop objects to be placed onto surfaces.
        var toPlace = room.AllObjects
            .Where(x => x.AIVisualObject is { ShouldBePlacedInRoom: true } && x.AIVisualObject.ObjectMounting.IsOnSurface() && !x.AIVisualObject.ObjectType.IsCeilingMounted())
            .OrderByDescending(x => x.IsInStory && x.Index == 0)
            .ThenByDescending(x => x.AIStory != null && x.Index == 0)
            .ThenByDescending(x => x.gameObject.Bounds().Footprint())
            .ToList();

        SetSurfaceCollidersConvex(surfaces, false);

        foreach (var obj in toPlace)
        {
            // Each placement is awaited in turn, because CommitPlacement changes ObjectsOnSurface
            // and physics state that the next object's scoring reads.
            await PlaceTabletopObject(obj, (string)obj.AIVisualObject?.ParentObject, surfaces, room, reparented);
        }

        SetSurfaceCollidersConvex(surfaces, true);
        }
        finally
        {
            if (debug)
            {
                ShapeDebugViewer.Clear();
                PlacementDebugState.InPlacementBatch = false;
                PlacementDebugState.ReleaseDebugSession();
            }
        }

        return reparented;
    }

    private static async UniTask<bool> PlaceTabletopObject(PelnoRoObj obj, string preferredMountName, List<PelnoRoObj> surfaces, UnityRoom room, List<string> reparented)
    {
        // A light never goes onto a surface that already holds a light.
        var isLight = obj.AIVisualObject?.ObjectType.IsLight() ?? false;
        // ObjectsOnSurface includes objects committed earlier in the same batch, so a second light
        // skips a surface that was given a light moments before.
        var candidateSurfaces = surfaces
            .Where(s => !isLight || !s.ObjectsOnSurface.Any(o => o.AIVisualObject?.ObjectType.IsLight() ?? false))
            .ToList();

        var player = Singleton<RoomManager>.Obj.Player;
        var placement = await FindBestPlacement(obj, candidateSurfaces, player?.transform.position, room, preferredMountName);

        if (placement != null)
        {
            CommitPlacement(obj, placement.Value, room, reparented);
            return true;
        }

        // Fallback for important story objects: place on the floor instead of being skipped
        if (IsImportantStoryObject(obj))
        {
            if (TryPlaceOnFloor(obj, room, reparented))
                return true;

            Debug.LogWarning($"No surface or floor fallback found for important story object {obj.Name}");
        }

        // An object that fits nowhere is marked unplaced and hidden rather than left at its old
        // position.
        obj.Placed = false;
        obj.gameObject.SetActive(false);
        return false;
    }

    private static async UniTask<(PelnoRoObj surface, Vector3 pos, Quaternion rot, float score)?> FindBestPlacement(PelnoRoObj obj, List<PelnoRoObj> surfaces, Vector3? playerPos, UnityRoom room, string preferredMountName)
    {
        // Holds every placement tied at the best score so far, so one is chosen among equals at
        // random.
        var bestPlacements = new List<(PelnoRoObj, Vector3, Quaternion, float)>();
        var bestScore = float.MinValue;
        var size = obj.gameObject.LocalScaledBounds().size;
        var mount = obj.AIVisualObject?.ObjectMounting ?? ObjectMounting.OnSurface;
        // Here the corrected size only shapes the debug preview box.
        var effectiveSize = TabletopPlacement.MountingCorrection.Get(size, mount).effectiveSize;

        var manageDebugSession = debug && !PlacementDebugState.InPlacementBatch;

        if (manageDebugSession)
        {
            PlacementDebugState.AcquireDebugSession();
        }

        try
        {
            if (debug)
            {
                PlacementDebugState.ResetForNewObject(obj.Name, $"Mount: {preferredMountName ?? "none"}");
                ShapeDebugViewer.Clear();
            }

            // The preferred mount is scored first, then the least crowded surfaces. Because tied
            // scores are all kept, this order mainly affects the debug surface index.
            var sortedSurfaces = surfaces
                .OrderByDescending(s => !string.IsNullOrEmpty(preferredMountName) && s.AIVisualObject?.Name == preferredMountName)
                .ThenBy(x => x.ObjectsOnSurface.Count)
                .ToList();

            if (debug)
            {
                PlacementDebugState.SurfaceCount = sortedSurfaces.Count;
                PlacementDebugState.SurfaceIndex = 0;
            }

            for (var si = 0; si < sortedSurfaces.Count; si++)
            {
                var surface = sortedSurfaces[si];
                if (debug)
                    PlacementDebugState.SurfaceIndex = si + 1;

                var (found, localPos, rot, score) = await TabletopPlacement.SurfaceScorer.ScorePlacement(surface, obj, playerPos, room);
                if (!found) continue;

                var mountBonus = (!string.IsNullOrEmpty(preferredMountName)
                    && surface.AIVisualObject?.Name == preferredMountName)
                    ? TabletopPlacement.PlacementConstants.PreferredMountBoost
                    : 0f;

                var finalScore = score + mountBonus;
                // A strictly higher score drops the earlier ties. Example: scores 4, 6, 6, 5 leave
                // the two 6s in the list, and one of them is picked at random.
                if (finalScore > bestScore)
                {
                    bestScore = finalScore;
                    bestPlacements.Clear();

                    if (debug)
                    {
                        var boostTag = mountBonus > 0 ? " +mount" : "";
                        PlacementDebugState.BestSoFarVisual = (
                            new Bounds(localPos + Vector3.up * effectiveSize.y * 0.5f, effectiveSize),
                            rot,
                            $"Best: {finalScore:F1}{boostTag} on {surface.AIVisualObject?.Name}");
                        PlacementDebugState.BestScore = finalScore;
                        PlacementDebugState.BestSurfaceName = surface.AIVisualObject?.Name;
                    }
                }

                if (finalScore >= bestScore)
                    bestPlacements.Add((surface, localPos, rot, finalScore));
            }

            return bestPlacements.Any() ? bestPlacements.PickRandom(RoomPlacementRandom.Rng) : ((PelnoRoObj, Vector3, Quaternion, float)?)null;
        }
        finally
        {
            if (manageDebugSession)
                PlacementDebugState.ReleaseDebugSession();
        }
    }

    private static void CommitPlacement(PelnoRoObj obj, (PelnoRoObj surface, Vector3 pos, Quaternion rot, float score) placement, UnityRoom room, List<string> reparented = null)
    {
        var (surface, pos, rot, _) = placement;
        var mount = obj.AIVisualObject?.ObjectMounting ?? ObjectMounting.OnSurface;

        var objBounds = obj.gameObject.LocalScaledBounds();
        var effectiveSize = TabletopPlacement.MountingCorrection.Get(objBounds.size, mount).effectiveSize;
        // The scorer returns a point on the surface, so the centre is raised by half the effective
        // height to rest the bottom of the bounds on it.
        var adjustedPos = pos + Vector3.up * effectiveSize.y * 0.5f;
        var targetBounds = objBounds.WithPosition(adjustedPos).Rotate(rot);
        // Only the centre of the bounds after the wall push is used; the rotation stays as scored.
        var newPos = PlacementValidator.PushBoundsAwayFromWalls(room, targetBounds).center;

        obj.transform.position = newPos;
        obj.transform.rotation = rot;
        obj.gameObject.SetActive(true);
        obj.Placed = true;

        foreach (var col in obj.GetComponentsInChildren<MeshCollider>())
            col.convex = false;

        surface.ObjectsOnSurface.Add(obj);

        if (obj.AIVisualObject != null)
        {
            // The old parent is read before being overwritten so the change can be detected.
            var oldParent = obj.AIVisualObject.ParentObject.IsSet() ? (string)obj.AIVisualObject.ParentObject : null;
            obj.AIVisualObject.ParentObject = surface.Name;

            // Case is ignored, so a move from "Desk" to "desk" is not reported as reparented.
            if (reparented != null && !string.Equals(oldParent, surface.Name, StringComparison.OrdinalIgnoreCase))
                reparented.Add(obj.AIVisualObject.Name);
        }

        // Syncs after the move so the next object's overlap queries see this object at its new
        // position.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Toggles every MeshCollider under each surface, then syncs so physics queries use the new
    /// collider shapes.
    /// </summary>
    private static void SetSurfaceCollidersConvex(List<PelnoRoObj> surfaces, bool convex)
    {
        foreach (var surface in surfaces)
            foreach (var col in surface.GetComponentsInChildren<MeshCollider>())
                col.convex = convex;
        Physics.SyncTransforms();
    }

    private static bool IsImportantStoryObject(PelnoRoObj obj)
    {
        return obj.Index == 0 && obj.IsInStory;
    }

    private static bool TryPlaceOnFloor(PelnoRoObj obj, UnityRoom room, List<string> reparented)
    {
        var bounds = obj.gameObject.LocalScaledBounds();
        var roomBounds = room.Bounds;
        var rotations = new[]
        {
            Quaternion.identity,
            Quaternion.Euler(0, 90, 0),
            Quaternion.Euler(0, 180, 0),
            Quaternion.Euler(0, 270, 0)
        };

        // Puts the centre of the bounds half the object's height above the room floor, so it
        // stands on the floor.
        var y = roomBounds.min.y + bounds.extents.y;
        // The grid step is the smaller horizontal side, at least 0.25. Example: a 0.1 by 0.4
        // object gets 0.25, and a 1.2 by 0.8 object gets 0.8.
        var gridCellSize = Mathf.Max(0.25f, Mathf.Min(bounds.size.x, bounds.size.z));

        // Cells and rotations are shuffled with the shared placement RNG, so the first free spot
        // found varies between rooms.
        foreach (var center in roomBounds.XZGridCenters(gridCellSize).Select(p => p.WithY(y)).Shuffle(RoomPlacementRandom.Rng))
        {
            foreach (var rot in rotations.Shuffle(RoomPlacementRandom.Rng))
            {
                var candidateBounds = bounds.WithPosition(center).Rotate(rot);
                candidateBounds = PlacementValidator.PushBoundsAwayFromWalls(room, candidateBounds);
                candidateBounds = candidateBounds.PushInsideBounds(roomBounds);

                // Shrinking by 0.05 gives a small tolerance at the room boundary.
                if (!room.IsBoundsInsideRoomBoundary(candidateBounds.Shrink(0.05f)))
                    continue;

                // Collisions with the object itself, walkable object types, and colliders tagged
                // IgnorePlacement or Wall do not block a spot.
                var overlaps = Physics.OverlapBox(
                    candidateBounds.center,
                    candidateBounds.extents,
                    Quaternion.identity
                ).Any(c => !c.gameObject.HasParentOrSelf(obj.gameObject) &&
                          !(c.GetComponentInParent<PelnoRoObj>()?.AIVisualObject?.ObjectType.CanWalkOn() ?? false) &&
                          !c.CompareTag("IgnorePlacement") && !c.CompareTag("Wall"));

                if (!overlaps)
                {
                    CommitFloorFallback(obj, candidateBounds.center, rot, reparented);
                    return true;
                }
            }
        }

        // All attempts overlap — forced placement at room center with identity rotation
        CommitFloorFallback(obj, roomBounds.center.WithY(y), Quaternion.identity, reparented);
        return true;
    }

    private static void CommitFloorFallback(PelnoRoObj obj, Vector3 position, Quaternion rotation, List<string> reparented = null)
    {
        obj.transform.SetPositionAndRotation(position, rotation);
        obj.gameObject.SetActive(true);
        obj.Placed = true;

        // This is checked before ParentObject is cleared, so only objects that had a parent are
        // reported as reparented.
        var wasChild = obj.AIVisualObject.ParentObject.IsSet();
        // The object is switched to floor mounting so later code treats it as floor-standing.
        obj.AIVisualObject.ObjectMounting = ObjectMounting.FloorCentered;
        obj.AIVisualObject.ParentObject = null;

        if (reparented != null && wasChild)
            reparented.Add(obj.AIVisualObject.Name);

        // Floor-placed objects get convex colliders, unlike the non-convex colliders set in
        // CommitPlacement.
        foreach (var col in obj.GetComponentsInChildren<MeshCollider>())
            col.convex = true;

        Physics.SyncTransforms();
    }

    /// <summary>
    /// Only objects with a TableTopPriority of 0 or more qualify; a null AIVisualObject makes the
    /// comparison false.
    /// </summary>
    internal static bool IsTableTopSurface(PelnoRoObj obj) => obj.AIVisualObject?.ObjectType.TableTopPriority() > -1;
}
