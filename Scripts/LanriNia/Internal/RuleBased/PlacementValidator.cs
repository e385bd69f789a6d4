/*
 * Decides whether a candidate pose for a room object is kept, and gives a fallback that always
 * places it. TryPlace takes the pose through these steps in order: push away from walls, clamp
 * into the room bounds, check the room boundary, then check for collisions. It then commits by
 * moving obj between ctx.ToPlaceObjects and ctx.PlacedObjects and setting Placed. It undoes all of
 * this when ctx.PostPlacementValidator rejects the result. VerifyNavMeshConnectivity has that
 * validator's shape and undoes the list changes itself. ForcePlace sweeps shuffled grids through
 * TryGridSearch and shrinks the object between rounds. Physics.SyncTransforms follows transform
 * changes so that later OverlapBox queries see the new poses.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Utils;
using LanriNia;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Runtime gates that decide whether a candidate placement should commit:
    /// wall push-away, room boundary and collision checks,
    /// walker-path clearance via <see cref="Utils.NavMeshUtil"/>,
    /// and the last-resort force-grid sweep.
    /// </summary>
    internal static class PlacementValidator
    {
        /// <summary>
        /// Depth added to the edge-placement overlap box on its local forward side only. The box
        /// center also moves by half of this (0.35), so the back face stays where it was.
        /// </summary>
        private const float edgeBreathingRoom = 0.7f;

        /// <summary>
        /// Pushes <paramref name="bounds"/> away from every wall (anything with <see cref="ObjectTypeExtensions.IsWallEmbedded"/>) it overlaps.
        /// </summary>
        public static Bounds PushBoundsAwayFromWalls(global::UnityRoom room, Bounds bounds, global::LanriNia.PelnoRoObj? ownerObj = null)
        {
            Bounds result = bounds;
            // Objects without an AIVisualObject compare null to true and are skipped.
            foreach (global::LanriNia.PelnoRoObj wall in room.AllObjects.Where(x => x.AIVisualObject?.ObjectType.IsWallEmbedded() == true))
            {
                Bounds wallBounds = wall.gameObject.Bounds();
                Bounds before = result;
                // Each push starts from the previous result, so the final bounds depend on the
                // order of room.AllObjects.
                result = result.PushAwayFromBounds(wallBounds);
                // Logging happens only when an owner is given and the center actually moved.
                if (ownerObj != null && before.center != result.center)
                {
                    FloorPlacementDebug.PushedAwayFromWall(ownerObj, wall, wallBounds, result.center - before.center);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only after obj has been moved, committed to ctx and accepted by any
        /// post-placement validator. Each false return leaves obj's position and rotation as they
        /// were on entry.
        /// </summary>
        public static async UniTask<bool> TryPlace(
            PlacementContext ctx,
            global::LanriNia.PelnoRoObj obj,
            Bounds section,
            Vector3 pos,
            Quaternion rot,
            string placementContext,
            global::LanriNia.PelnoRoObj? ignoreObject = null,
            bool isEdgePlacement = false)
        {
            Vector3 origPos = obj.transform.position;
            Quaternion origRot = obj.transform.rotation;
            Bounds objBounds = obj.gameObject.Bounds();
            Bounds candidateBounds = objBounds.WithPosition(pos).Rotate(rot);
            bool walkOn = obj.AIVisualObject.ObjectType.CanWalkOn();
            // The wall push runs before the clamp into ctx.Room.Bounds, so the clamp has the last
            // word when the two disagree.
            candidateBounds = PushBoundsAwayFromWalls(ctx.Room, candidateBounds, obj);
            candidateBounds = candidateBounds.PushInsideBounds(ctx.Room.Bounds);
            // Testing a copy shrunk by 0.05 lets bounds that lie flush against the boundary after
            // the clamp still count as inside.
            if (!ctx.Room.IsBoundsInsideRoomBoundary(candidateBounds.Shrink(0.05f)))
            {
                await FloorPlacementDebug.PlacementAttempt(candidateBounds, obj.name, placementContext, FloorPlacementDebug.PlacementFailReason.OutsidePolygon);
                return false;
            }
            // Walk-on objects are tested only against other walk-on objects, by bounds
            // intersection and without physics. They can therefore overlap furniture.
            if (walkOn)
            {
                foreach (global::LanriNia.PelnoRoObj placedObj in ctx.PlacedObjects)
                {
                    if (placedObj.AIVisualObject?.ObjectType.CanWalkOn() != true) continue;
                    if (!candidateBounds.Intersects(placedObj.gameObject.Bounds())) continue;
                    await FloorPlacementDebug.Collision(candidateBounds, obj.name, placementContext, placedObj, placedObj.gameObject.name);
                    return false;
                }
            }
            obj.transform.rotation = rot;
            obj.transform.position = candidateBounds.center;
            // Only this first MeshCollider has its convex state saved and restored on the failure
            // paths.
            MeshCollider? floorCollider = obj.GetComponentInChildren<MeshCollider>(); // Needed for PhysicsOverlapBox
            bool originalConvexState = floorCollider?.convex ?? true;
            if (floorCollider != null) floorCollider.convex = true; // Needed for PhysicsOverlapBox
            Physics.SyncTransforms();
            if (!walkOn)
            {                
                // The size is measured before rotation, and OverlapBox orients the box with rot.
                // Example: size (1, 1, 0.5) becomes (1, 1, 1.2) for an edge placement, and the
                // center moves 0.35 forward, so the box spans local z from -0.25 to 0.95.
                Vector3 overlapSize = objBounds.size;
                Vector3 overlapCenter = obj.transform.position;
                if (isEdgePlacement)
                {
                    Vector3 awayWorld = Vector3.forward;
                    overlapSize += (awayWorld * edgeBreathingRoom);
                    overlapCenter += rot * awayWorld * 0.35f;
                }
                Collider[] colliders = Physics.OverlapBox(overlapCenter, overlapSize / 2f, rot);
                foreach (Collider col in colliders)
                {
                     // Ignore self
                    if (col.gameObject.HasParentOrSelf(obj.gameObject)) continue;

                    // Ignore the parent we are being snapped to (Wall or Fixture)
                    if (col.gameObject.HasParentOrSelf(ignoreObject?.gameObject)) continue;

                    // Ignore specific tagged objects
                    if (col.CompareTag("IgnorePlacement")) continue;

                    // Ignore walls
                    if (col.CompareTag("Wall")) continue;
                    
                    // Door clearance always blocks
                    global::LanriNia.PelnoRoObj? multiCollider = col.CompareTag("DoorClearance") ? null : col.GetComponentInParent<global::LanriNia.PelnoRoObj>();
                    // A DoorClearance hit has multiCollider set to null, so it skips these walk-on
                    // and wall-embedded exemptions and the scoop, and it blocks.
                    if (multiCollider?.AIVisualObject?.ObjectType.CanWalkOn() == true) continue;
                    if (multiCollider?.AIVisualObject?.ObjectType.IsWallEmbedded() == true) continue;

                    // For an edge placement, a blocking wall object that TryScoop can raise above
                    // the candidate is moved and no longer blocks.
                    if (isEdgePlacement && multiCollider != null && WallObjectScooper.TryScoop(multiCollider, candidateBounds, ctx.Room))
                    {                        
                        continue;
                    }

                    // The first blocking collider ends the check, and the earlier pose is
                    // restored.
                    string target = multiCollider?.gameObject.name ?? col.name;
                    await FloorPlacementDebug.Collision(candidateBounds, obj.name, placementContext, multiCollider, target);
                    if (floorCollider != null) floorCollider.convex = originalConvexState;
                    obj.transform.position = origPos;
                    obj.transform.rotation = origRot;
                    return false; 
                }
            }
                        
            if (walkOn)
            {
                // Object.Destroy takes effect at the end of the frame, so this collider still
                // exists for queries made during the current frame.
                Collider? destroyableCollider = obj.GetComponentInChildren<Collider>();
                if (destroyableCollider != null) UnityEngine.Object.Destroy(destroyableCollider);
            }

            if (isEdgePlacement)
            {
                // Compute the committed bounds from the transform set above.
                Bounds committedBounds = obj.gameObject.Bounds();
                // The probe extends the committed bounds 0.5 toward rot's back side, and upward by
                // 10% of the object's height. Example: an object 2 tall is probed 0.2 above its
                // top.
                float probeDistance = 0.5f;
                float probeLift = committedBounds.size.y * 0.10f;
                Vector3 probeDirection = rot * Vector3.back;

                Bounds probeBounds = committedBounds;
                probeBounds.Encapsulate(committedBounds.center + probeDirection * probeDistance);
                probeBounds.Encapsulate(new Vector3(
                    committedBounds.center.x,
                    committedBounds.max.y + probeLift,
                    committedBounds.center.z));

                // Only OnWall objects are considered. TryScoop also refuses wall-embedded and
                // fixture types, and raises any remaining wall object that the probe touches in
                // both XZ and Y.
                foreach (global::LanriNia.PelnoRoObj go in ctx.Room.AllObjects.Where(x => x.AIVisualObject?.ObjectMounting == ObjectMounting.OnWall))
                {
                    if (WallObjectScooper.BoundsOverlapXZ(probeBounds, go.gameObject.Bounds())
                        && WallObjectScooper.BoundsOverlapY(probeBounds, go.gameObject.Bounds()))
                        WallObjectScooper.TryScoop(go, committedBounds, ctx.Room);
                }
            }
            
            // Every MeshCollider on the committed object is made convex, not just the first one
            // found earlier.
            MeshCollider[] floorColliders = obj.GetComponentsInChildren<MeshCollider>(); // Needed for PhysicsOverlapBox
            foreach (MeshCollider col in floorColliders) col.convex = true; // Needed for PhysicsOverlapBox
            Physics.SyncTransforms();

            // The commit comes before the validator runs, so the validator sees obj among
            // PlacedObjects. The rejection branch reverses the list moves and the Placed flag.
            ctx.PlacedObjects.Add(obj);
            ctx.ToPlaceObjects.Remove(obj);
            obj.gameObject.GetComponent<global::LanriNia.PelnoRoObj>().Placed = true;

            if (ctx.PostPlacementValidator != null && !await ctx.PostPlacementValidator(ctx, obj))
            {
                ctx.PlacedObjects.Remove(obj);
                ctx.ToPlaceObjects.Add(obj);
                obj.gameObject.GetComponent<global::LanriNia.PelnoRoObj>().Placed = false;
                if (floorCollider != null) floorCollider.convex = originalConvexState;
                obj.transform.position = origPos;
                obj.transform.rotation = origRot;
                Physics.SyncTransforms();
                return false;
            }

            await FloorPlacementDebug.PlacementAttempt(candidateBounds, obj.name, placementContext, FloorPlacementDebug.PlacementFailReason.Success);
            return true;
        }
        
        /// <summary>
        /// Accepts obj when placing it did not raise the navmesh disconnected-region count above
        /// the count cached in ctx. On rejection it moves obj back to ToPlaceObjects and clears
        /// Placed, but leaves its transform as it is.
        /// </summary>
        public static async UniTask<bool> VerifyNavMeshConnectivity(PlacementContext ctx, global::LanriNia.PelnoRoObj obj)
        {
            if (obj.AIVisualObject.ObjectType.CanWalkOn())
                return true;

            await UniTask.Yield();

            int currentCount = Utils.NavMeshUtil.GetDisconnectedRegionCount();
            // Example: with a cached count of 2, a current count of 2 passes, and 1 passes and
            // lowers the cache to 1. A count of 3 fails and leaves the cache at 2. Walk-on objects
            // skip the count entirely.
            if (currentCount <= ctx.CachedDisconnectedRegionCount)
            {
                ctx.CachedDisconnectedRegionCount = currentCount;
                return true;
            }

            await FloorPlacementDebug.PlacementAttempt(obj.gameObject.Bounds(), obj.name, "NavMesh verify", FloorPlacementDebug.PlacementFailReason.BlocksNavMesh);
            ctx.PlacedObjects.Remove(obj);
            ctx.ToPlaceObjects.Add(obj);
            obj.Placed = false;
            return false;
        }

        /// <summary>
        /// Always returns true, because every path either succeeds in TryGridSearch or reaches the
        /// unchecked fallback. Any reduced scale is kept.
        /// </summary>
        public static bool ForcePlace(PlacementContext ctx, global::LanriNia.PelnoRoObj obj, float minScaleRatio = 0.5f)
        {
            Vector3 originalScale = obj.gameObject.transform.localScale;
            Bounds roomBounds = ctx.Room.Bounds;

            Quaternion[] allRotations = {
                Quaternion.identity,
                Quaternion.Euler(0, 90, 0),
                Quaternion.Euler(0, 180, 0),
                Quaternion.Euler(0, 270, 0)
            };

            // Edge-only means the type's rule lists at least one allowed placement and every one
            // of them is Edge. A missing type is looked up as ObjectType.Unknown.
            bool isEdgeOnly = FurnitureRules.RequiredAccessories.GetOrDefault(obj.AIVisualObject?.ObjectType ?? ObjectType.Unknown)?.AllowedPlacements is { Count: > 0 } allowed
                && allowed.All(p => p == FurnitureRules.FurnitureRule.PlacementRules.Edge);

            while (true)
            {
                Bounds objBounds = obj.gameObject.Bounds();
                // The step is half the larger footprint side, so a 2 by 1 footprint steps by 1.
                // Points run from the room's min plus the extents to its max minus the extents, at
                // y 0, and GroundToFloor lifts them later.
                float step = Mathf.Max(objBounds.size.x, objBounds.size.z) * 0.5f;

                var grid = new List<Vector3>();
                for (float x = roomBounds.min.x + objBounds.extents.x; x <= roomBounds.max.x - objBounds.extents.x; x += step)
                    for (float z = roomBounds.min.z + objBounds.extents.z; z <= roomBounds.max.z - objBounds.extents.z; z += step)
                        grid.Add(new Vector3(x, 0, z));

                // Near-wall points are tried first. The full grid that follows includes them
                // again.
                if (isEdgeOnly)
                {
                    // Edge-only: restrict to positions within ~1m of any wall, search those first
                    var edgePositions = grid.Where(p =>
                        p.x - roomBounds.min.x < 1.0f || roomBounds.max.x - p.x < 1.0f ||
                        p.z - roomBounds.min.z < 1.0f || roomBounds.max.z - p.z < 1.0f)
                        .Shuffle(RoomPlacementRandom.Rng).ToList();

                    if (TryGridSearch(ctx, obj, edgePositions, allRotations, roomBounds))
                        return true;
                }

                grid = grid.Shuffle(RoomPlacementRandom.Rng).ToList();

                if (TryGridSearch(ctx, obj, grid, allRotations, roomBounds))
                    return true;

                // The ratio uses the x scale only. With minScaleRatio 0.5 the ratios tried are 1,
                // 0.8, 0.64 and 0.512, and the next value, 0.41, breaks the loop.
                if (obj.gameObject.transform.localScale.x / originalScale.x * 0.8f < minScaleRatio)
                    break;

                obj.gameObject.transform.localScale *= 0.8f;
            }
            // The fallback puts obj at the room center with identity rotation and the last reduced
            // scale, without any overlap or boundary check.
            obj.transform.position = roomBounds.center.WithY(0f);
            obj.transform.rotation = Quaternion.identity;
            GroundToFloor(obj);
            ctx.PlacedObjects.Add(obj);
            ctx.ToPlaceObjects.Remove(obj);
            obj.Placed = true;
            MeshCollider[] floorColliders = obj.GetComponentsInChildren<MeshCollider>(); // Needed for PhysicsOverlapBox
            foreach (MeshCollider col in floorColliders) col.convex = true; // Needed for PhysicsOverlapBox
            FloorPlacementDebug.ForcePlaced(obj, obj.transform.position, true);
            return true;
        }

        /// <summary>
        /// Tries the four rotations in random order at each point. It accepts the first pose that
        /// is inside the room boundary and whose world-aligned overlap box hits nothing except obj
        /// itself, walk-on objects, or colliders tagged IgnorePlacement or Wall. On failure obj is
        /// left at the last pose it tried.
        /// </summary>
        private static bool TryGridSearch(PlacementContext ctx, global::LanriNia.PelnoRoObj obj, List<Vector3> positions, Quaternion[] rotations, Bounds roomBounds)
        {
            foreach (Vector3 pos in positions)
            {
                foreach (Quaternion rot in rotations.Shuffle(RoomPlacementRandom.Rng))
                {
                    obj.transform.position = pos;
                    obj.transform.rotation = rot;
                    GroundToFloor(obj);
                    Physics.SyncTransforms();
                    Bounds candidateBounds = obj.gameObject.Bounds();

                    if (!ctx.Room.IsBoundsInsideRoomBoundary(candidateBounds))
                        continue;

                    if (Physics.OverlapBox(candidateBounds.center, candidateBounds.size / 2, Quaternion.identity)
                        .Any(c => c.gameObject.HasParentOrSelf(obj.gameObject) == false
                            && c.GetComponentInParent<global::LanriNia.PelnoRoObj>()?.AIVisualObject?.ObjectType.CanWalkOn() != true
                            && !c.CompareTag("IgnorePlacement")
                            && !c.CompareTag("Wall")
                        )) continue;

                    ctx.PlacedObjects.Add(obj);
                    ctx.ToPlaceObjects.Remove(obj);
                    obj.Placed = true;
                    MeshCollider[] colliders = obj.GetComponentsInChildren<MeshCollider>(); 
                    foreach (var col in colliders) col.convex = true; 
                    FloorPlacementDebug.ForcePlaced(obj, obj.transform.position, false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only lifts objects: bounds with min.y at -0.3 are raised by 0.3, and objects above the
        /// floor are never lowered.
        /// </summary>
        private static void GroundToFloor(global::LanriNia.PelnoRoObj obj)
        {
            Bounds bnd = obj.gameObject.Bounds();
            if (bnd.min.y < 0f) obj.transform.position += Vector3.up * -bnd.min.y;
        }

    }
}
