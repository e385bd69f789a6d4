using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;
using Debug = UnityEngine.Debug;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Rule-based system for placing objects on surfaces and walls
    /// </summary>
    public static class RuleBasedObjectPlacer
    {
        /// <summary>
        /// Main entry point for object placement
        /// </summary>
        public static async UniTask<List<string>> PlaceObjects(UnityRoom room, Vector3 roomSize)
        {
            using var _ = RoomGenTimer.Scope("RuleBasedObjectPlacer.PlaceObjects");

            // The shared RNG is reset first so that every random choice in this pass comes from
            // the same starting state.
            RoomPlacementRandom.ResetForPlacementPass();

            foreach (var obj in room.AllObjects)
            {
                // Everything is moved off-world before placing so leftover positions from an
                // earlier pass cannot block candidates.
                obj.gameObject.MoveOffWorld();
            }

            // Transforms are synced so physics queries in the next phase see the off-world moves.
            Physics.SyncTransforms();

            // Wall-mounted.
            WallPlacementState wallState;
            using (RoomGenTimer.Scope("WallMounted"))
            {
                wallState = await WallMountedObjectPlacer.PlaceObjects(room);
            }

            Physics.SyncTransforms();

            // Floor.
            using (RoomGenTimer.Scope("Floor"))
            {
                await FloorObjectPlacer.PlaceObjects(room);
            }

            // Tabletop.
            List<string> reparented;
            using (RoomGenTimer.Scope("Tabletop"))
            {
                reparented = await TabletopObjectPlacer.PlaceObjects(room);
            }

            using (RoomGenTimer.Scope("Ceiling"))
            {
                CeilingObjectPlacer.PlaceObjects(room);
            }

            // Must run before the NavMesh is built.
            using (RoomGenTimer.Scope("WallSpaceFiller"))
            {
                // Wall gaps are filled using the state returned by the wall-mounted phase, and
                // this must finish before the NavMesh build so the added pillars are carved out.
                WallSpaceFiller.Fill(room, wallState);
            }

            Physics.SyncTransforms();

            // NavMesh after all objects are at final positions (including WallSpaceFiller pillars).
            using (RoomGenTimer.Scope("NavMesh"))
            {
                DynamicNavMeshBuilder.Build(room);
            }

            using (RoomGenTimer.Scope("Characters"))
            {
                await CharacterPlacer.Apply(room);
            }

            // Must be after all objects are placed; uses the final room.Dimensions.y.
            EnsureCeilingClearsContent(room);

            // Runs last, after all placement and the NavMesh build.
            using (RoomGenTimer.Scope("SetAllCollidersNonConvex"))
            {
                SetAllCollidersNonConvex(room);
            }

            return reparented;
        }

        /// <summary>
        /// Must be called after all objects (including tabletop items) are placed.
        /// Raises the ceiling high enough so that the tallest object with
        /// <c>IsOnFloor == true</c> fits between the floor and the ceiling, and
        /// that ceiling-mounted objects have room to hang. Ceiling-mounted objects
        /// are moved up with the ceiling and pillars are refitted to the new height.
        /// </summary>
        static void EnsureCeilingClearsContent(UnityRoom room)
        {
            var placedObjects = room.AllObjects.Where(o => o.Placed && o.gameObject.activeSelf).ToList();
            // With nothing placed, the ceiling is left untouched.
            if (placedObjects.Count == 0) return;

            var maxObjectHeight = placedObjects
                .Where(o => o.IsOnFloor)
                .Select(o => o.gameObject.Bounds().max.y)
                .DefaultIfEmpty(0f)
                .Max();

            // Also check the height of PlacedOnCeiling objects. A pendant chandelier
            // hanging from the ceiling occupies vertical space downward; if the ceiling
            // is not high enough, it visibly clips into the floor objects below it.
            // Required height = 2.2 + tallest ceiling object + 0.3.
            var maxCeilingObjectHeight = placedObjects
                .Where(o => o.PlacedOnCeiling)
                .Select(o => o.gameObject.Bounds().size.y)
                .DefaultIfEmpty(0f)
                .Max();
            // For example, a 0.8 m chandelier needs 2.2 + 0.8 + 0.3 = 3.3 m of height.
            var ceilingObjectRequired = maxCeilingObjectHeight > 0f
                ? 2.2f + maxCeilingObjectHeight + 0.3f
                : 0f;

            // Floor content keeps 0.3 m of headroom, so a 2.5 m wardrobe needs at least 2.8 m.
            var requiredHeight = Mathf.Max(maxObjectHeight + 0.3f, ceilingObjectRequired);
            var oldHeight = room.Dimensions.y;
            room.RaiseCeiling(requiredHeight);
            // The real change is read back from room.Dimensions rather than assumed, so a zero
            // delta leaves ceiling items in place.
            var heightDelta = room.Dimensions.y - oldHeight;
            if (heightDelta > 0f)
            {
                // Move ceiling-attached objects up with the ceiling
                // (world-space shift by heightDelta).
                foreach (var obj in placedObjects.Where(o => o.PlacedOnCeiling))
                {
                    obj.transform.position += Vector3.up * heightDelta;
                }
            }

            // Pillars are refitted even when the height is unchanged, so they always match the
            // final room height.
            foreach (var cylEl in placedObjects.Where(o => o.AIVisualObject?.ObjectType == ObjectType.Pillar))
            {
                PillarFitter.FitToRoomHeight(cylEl, room.Dimensions.y);
            }
        }

        internal static void SetAllCollidersNonConvex(UnityRoom room)
        {
            var sw = RoomGenTimer.Enabled ? new Stopwatch() : null;
            foreach (var obj in room.AllObjects)
            {
                sw?.Restart();
                foreach (var mc in obj.GetComponentsInChildren<MeshCollider>())
                    mc.convex = false;
                if (sw != null)
                {
                    sw.Stop();
                    var ms = sw.Elapsed.TotalMilliseconds;
                    // Only objects taking 5 ms or more are recorded, which keeps the timing log
                    // short.
                    if (ms >= 5)
                        RoomGenTimer.Record("  mc.convex=false on " + obj.name, ms);
                }
            }
            // Transforms are synced after the collider changes so later physics queries use the
            // updated colliders.
            Physics.SyncTransforms();
        }
    }
}
