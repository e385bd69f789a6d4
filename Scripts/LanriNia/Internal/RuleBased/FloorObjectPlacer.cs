/*
 * Places a room's ceiling and floor objects. CeilingObjectPlacer gathers ceiling items, keeps only
 * one when the room has pillars, spreads them on a ring around the floor centroid, sets their
 * height flush with the ceiling, and hides any that overlap a pillar. FloorObjectPlacer runs an
 * ordered pipeline over one shared PlacementContext: reclassify floor and tabletop items by size,
 * place pillars, place the rest by priority while updating the free sections, then run corner,
 * forced-unique, empty-space and corner-duplicate passes. A debug session is acquired at the start
 * and released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AILib;
using LanriNia;
using Cysharp.Threading.Tasks;
using UnityEngine;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Bounds = UnityEngine.Bounds;

namespace LanriNia.Internal.RuleBased
{
    public static class CeilingObjectPlacer
    {
        public static void PlaceObjects(UnityRoom room)
        {
            // Picks objects that have a visual, are not wall mounted, and are either flagged as
            // ceiling mounted or of a ceiling-mounted type.
            var ceilingObjects = room.AllObjects
                .Where(x => x.AIVisualObject != null &&
                            !x.AIVisualObject.ObjectType.IsWallMounted() &&
                            (x.AIVisualObject.ObjectMounting == ObjectMounting.Ceiling || x.AIVisualObject.ObjectType.IsCeilingMounted()))
                .ToList();

            // Objects matched only by type get their mounting set to Ceiling, so the flag agrees
            // with the type from here on.
            foreach (var obj in ceilingObjects.Where(x => x.AIVisualObject.ObjectMounting != ObjectMounting.Ceiling))
                obj.AIVisualObject.ObjectMounting = ObjectMounting.Ceiling;

            // The early return comes after normalization, so mounting flags are still corrected
            // when nothing is placed.
            if (ceilingObjects.Count == 0) return;

            // If pillars exist, keep only the first ceiling object and hide the rest.
            var pillars = room.AllObjects.Where(x =>
                x.Placed && x.gameObject.activeSelf && x.AIVisualObject?.ObjectType == ObjectType.Pillar).ToList();
            // With pillars present, only the first ceiling object in AllObjects order is kept. The
            // others are deactivated and dropped from the list, so one ring position is computed
            // per remaining object.
            if (pillars.Count > 0 && ceilingObjects.Count > 1)
            {
                foreach (var extra in ceilingObjects.Skip(1))
                    Hide(extra);
                ceilingObjects = ceilingObjects.Take(1).ToList();
            }

            // This is null when the room has no ceiling or the ceiling has no child renderer.
            // CalculateFlushY then falls back to the room height.
            Bounds? ceilingBounds = room.Ceiling?.GetComponentInChildren<Renderer>()?.bounds;
            // The list is non-empty here, so count is at least 1 and the ring division never
            // divides by zero.
            var positions = DistributePositions(room, ceilingObjects.Count);

            for (int i = 0; i < ceilingObjects.Count; i++)
            {
                var obj = ceilingObjects[i];
                Vector3 targetPos = positions[i];
                // Each object's current bounds are read before it moves. Only the pivot-to-top
                // offset matters, and that offset does not change when the object is moved.
                float flushY = CalculateFlushY(obj, ceilingBounds, room.Dimensions.y);
                // The Y of the distributed position is always 0 and is replaced by the flush
                // height.
                obj.transform.position = new Vector3(targetPos.x, flushY, targetPos.z);
                obj.Placed = true;
                obj.PlacedOnCeiling = true;
            }

            // Sync transforms so Renderer.bounds is current before overlap checks.
            Physics.SyncTransforms();
            
            // Hide any object that overlaps a placed pillar in the XZ plane.
            foreach (var overlapping in ceilingObjects
                .Where(o => o.gameObject.activeSelf && pillars.Any(p => OverlapsXZ(o, p)))
                .ToList())
                Hide(overlapping);
        }

        private static void Hide(PelnoRoObj obj)
        {
            obj.Placed = false; obj.PlacedOnCeiling = false; obj.gameObject.SetActive(false);
        }

        /// <summary>
        /// The intervals use strict inequalities, so bounds that only touch at an edge do not count
        /// as overlapping. Y is ignored, which lets a ceiling item high above a pillar still count.
        /// </summary>
        private static bool OverlapsXZ(PelnoRoObj a, PelnoRoObj b)
        {
            Bounds ba = a.gameObject.Bounds(), bb = b.gameObject.Bounds();
            return ba.min.x < bb.max.x && ba.max.x > bb.min.x &&
                   ba.min.z < bb.max.z && ba.max.z > bb.min.z;
        }

        /// <summary>
        /// Example with a ceiling renderer: ceiling min y is 3.0, the pivot is at 2.5 and the
        /// bounds top is at 2.7. The offset is 0.2, so the pivot goes to 2.8 and the top sits at
        /// 3.0. Without a ceiling: room height 3 and object height 0.4 give 2.8, which treats the
        /// pivot as the vertical center.
        /// </summary>
        private static float CalculateFlushY(PelnoRoObj obj, Bounds? ceilingBounds, float roomHeight)
        {
            Bounds objBounds = obj.gameObject.Bounds();
            if (ceilingBounds.HasValue)
            {
                float objOffset = objBounds.max.y - obj.transform.position.y;
                return ceilingBounds.Value.min.y - objOffset;
            }
            return roomHeight - objBounds.size.y * 0.5f;
        }

        /// <summary>
        /// One object goes at the centroid. More objects go at equal angles on a circle whose
        /// radius is half the centroid-to-edge distance. For example, count 4 gives offsets along
        /// +x, +z, -x and -z.
        /// </summary>
        private static Vector3[] DistributePositions(UnityRoom room, int count)
        {
            var center = room.GetPolygonCentroid();
            if (count == 1)
                return new[] { center };

            var polygon = room.GetFloorPolygon();
            float maxEdgeDist = GeometryUtils.DistanceToPolygonEdge(new Vector2(center.x, center.z), polygon);
            float ringRadius = maxEdgeDist * 0.5f;

            var positions = new Vector3[count];
            for (int i = 0; i < count; i++)
            {
                float angle = 2f * Mathf.PI * i / count;
                float px = center.x + Mathf.Cos(angle) * ringRadius;
                float pz = center.z + Mathf.Sin(angle) * ringRadius;
                positions[i] = new Vector3(px, 0, pz);
            }
            return positions;
        }
    }

    public static class FloorObjectPlacer
    {
        /// <summary>
        /// Passed to PlacementContext. It is never assigned here, so it keeps its default of false.
        /// </summary>
        static bool randomOrdering;

        // For small objects: height < this AND each footprint side (x, z) <= this
        const float smallObjectMaxHeight = 1.0f;
        const float smallObjectMaxFootprint = 0.5f;

        // For large objects: height >= this OR both footprint sides (x, z) > this
        const float largeObjectMinHeight = 1.5f;
        const float largeObjectMinFootprint = 1.5f;

        /// <summary>
        /// Read on each access, so the config is checked every time it is used.
        /// </summary>
        static bool debug => GameConfig.Obj.DebugOpts.FloorObjectPlacer;

        /// <summary>
        /// Acquires the debug session only when debugging is on. The matching finally block
        /// releases it under the same condition.
        /// </summary>
        public static async UniTask PlaceObjects(UnityRoom room)
        {
            if (debug)
            {
                PlacementDebugState.DebugDisabledByUser = false;
                PlacementDebugState.InPlacementBatch = true;
                PlacementDebugState.AcquireDebugSession();
            }

            try
            {
            // Splits the room bounds along X into two sections. Each placement shrinks these, and
            // whatever is left becomes room.UnusedSections.
            var sections = Sections.FromSplit(room.Bounds, Axis.X, 2, 1f);
            await FloorPlacementDebug.RenderSections(sections, room.Bounds);

            // Runs before the to-place set is built, so that set's floor-mounting filter sees the
            // reclassified mountings.
            ConvertSmallObjectsToTabletop(room);

            var placedObjects = new HashSet<PelnoRoObj>();
            var toPlaceObjects = new HashSet<PelnoRoObj>(
                room.AllObjects.Where(x => x.AIVisualObject is { ShouldBePlacedInRoom: true } &&
                                           x.Mounting == ObjectMounting.Floor &&
                                           !x.AIVisualObject.ObjectType.IsWallMounted() &&
                                           !x.AIVisualObject.ObjectType.IsCeilingMounted()));

            // Every placement made through this context is checked for NavMesh connectivity
            // afterwards.
            var ctx = new PlacementContext(room, sections, placedObjects, toPlaceObjects, randomOrdering)
            {
                PostPlacementValidator = PlacementValidator.VerifyNavMeshConnectivity
            };

            // Pillars are placed first, so later objects avoid them. Any pillar placed here is
            // skipped in the main loop through placedObjects.
            await PillarPlacement.PlacePillars(ctx);

            // Types with a priority of -1 stay out of the main pass but remain in toPlaceObjects
            // for the later passes.
            var placeable = toPlaceObjects.Where(x => x.AIVisualObject.ObjectType.PlacementPriority() > -1);
            var orderedList = PlacementUtils.OrderByPlacementPriority(placeable).ToList();
            FloorPlacementDebug.PlacementOrder(orderedList);

            int placementIndex = 0;
            var fullyRejectedProfiles = new HashSet<string>();

            foreach (var obj in orderedList)
            {
                // The index is 1-based and is used only for progress reporting.
                int idx = ++placementIndex;
                // Objects already placed, for example by the pillar pass or as another object's
                // accessory, are skipped.
                if (placedObjects.Contains(obj)) { FloorPlacementDebug.Skipped(obj, idx, orderedList.Count); continue; }

                if (debug)
                    PlacementDebugState.ResetForNewObject(obj.Name, $"{obj.AIVisualObject?.ObjectType}");

                // Skip remaining copies of profiles that were structurally rejected.
                string profileKey = obj.AIVisualObject?.Name;
                // Only copies with Index above 0 are skipped. Each skipped copy lowers the
                // profile's CountInRoom, so the count tracks what was actually attempted.
                if (obj.Index > 0 && profileKey != null && fullyRejectedProfiles.Contains(profileKey))
                {
                    FloorPlacementDebug.SkippedDueToPreviousRejection(obj, idx, orderedList.Count);
                    obj.AIVisualObject.CountInRoom--;
                    continue;
                }

                var (copies, bounds) = await Place(ctx, obj);
                FloorPlacementDebug.PlacementResult(obj, copies.Count > 0, idx, orderedList.Count);

                // Track profiles where all copies were structurally rejected
                if (copies.Count == 0 && profileKey != null)
                {
                    // When the debug user skipped the remaining steps, a failure is not recorded
                    // as a structural rejection. Later copies of that profile are still tried.
                    if (!debug || !PlacementDebugState.SkipRemainingDebugSteps)
                        fullyRejectedProfiles.Add(profileKey);
                }

                Bounds placedBounds = copies.Select(x => x.gameObject).GetOverallBounds();
                // Updates the shared sections with the space just used, so later objects and the
                // final UnusedSections account for it.
                sections.SubtractAndCreateOverlappingXZ(placedBounds, 1f);
                if (copies.Count > 0) await FloorPlacementDebug.RenderSections(sections, placedBounds);
            }

            FloorPlacementDebug.MainPassComplete(placedObjects.Count, toPlaceObjects.Count);

            // Corners are tried in enum order, and the first one that accepts the object wins.
            var cornerOrdering = EnumUtils.Entries<DirectionsWithCornersXZ>();
            // The implicit bool uses Unity's null check, which drops destroyed objects.
            var cornerObjects = toPlaceObjects.Where(x => x &&
                x.AIVisualObject.ObjectType.IsCornerPlacement()).ToList();
            FloorPlacementDebug.CornerPassStart(cornerObjects.Count);
            foreach (var obj in cornerObjects)
            {
                bool cornerPlaced = false;
                foreach (var corner in cornerOrdering)
                {
                    if (await PlaceDirect(ctx, obj, corner))
                    {
                        FloorPlacementDebug.CornerResult(obj, true, corner);
                        cornerPlaced = true;
                        break;
                    }
                }
                if (!cornerPlaced)
                    FloorPlacementDebug.CornerResult(obj, false, default);
            }

            // Objects with Index 0 that are still unplaced are force placed with 0.5 as the
            // argument, then given accessories within the whole room bounds.
            var unplacedUniques = toPlaceObjects.Where(x => x &&
                x.Index == 0 && !placedObjects.Contains(x)).ToList();
            foreach (var obj in unplacedUniques)
            {
                Debug.LogWarning($"[FloorObjectPlacer] Unique '{obj.name}' unplaced after main+corner — force placing.");
                if (PlacementValidator.ForcePlace(ctx, obj, 0.5f))
                {
                    var placed = await AccessoryPlacer.PlaceAccessories(ctx, ctx.Room.Bounds, obj);
                    // A table that gets no accessories and is not in the story is removed again,
                    // so an empty table is not left standing.
                    if (obj.AIVisualObject.ObjectType.IsTable() && placed.Count == 0 && !obj.IsInStory)
                    {
                        placedObjects.Remove(obj);
                        obj.Placed = false;
                        obj.gameObject.SetActive(false);
                    }
                }
            }
            var stillUnplaced = unplacedUniques.Count(x => !placedObjects.Contains(x));
            if (unplacedUniques.Count > 0)
                Debug.Log($"[FloorObjectPlacer] Unique-first pass: {stillUnplaced} of {unplacedUniques.Count} still unplaced after force-place.");

            await EmptySpaceFiller.Fill(ctx);

            await CornerFillPass(ctx);

            // Every live object still in the to-place set is deactivated at the end of the
            // pipeline.
            foreach (var obj in toPlaceObjects.Where(x => x))
                obj.gameObject.SetActive(false);

            FloorPlacementDebug.FinalSummary(placedObjects.Count, toPlaceObjects);
            room.UnusedSections = sections;
            }
            finally
            {
                if (debug) { PlacementDebugState.InPlacementBatch = false; PlacementDebugState.ReleaseDebugSession(); }
            }
        }

        /// <summary>
        /// Retries placement, shrinking the scale by 0.8 after each failure until the next step
        /// would fall below the minimum. With Index 0 the minimum is 0.75, so the tries are at
        /// scale 1.0 and 0.8, since 0.64 is too small. With Index above 0 the minimum is 1.0, so
        /// only one try is made.
        /// </summary>
        static async UniTask<(List<PelnoRoObj> copies, Bounds bounds)> Place(PlacementContext ctx, PelnoRoObj obj)
        {
            Vector3 originalScale = obj.gameObject.transform.localScale;
            bool isUnique = obj.Index > 0;
            float minScaleRequired = isUnique ? 1.0f : 0.75f;
            const float shrinkFactor = 0.8f;

            while (true)
            {
                var (placed, placedBounds) = await PlacementStrategies.DoPlace(ctx, obj);

                if (placed)
                {
                    var accessories = await AccessoryPlacer.PlaceAccessories(ctx, placedBounds, obj);
                    // The returned list holds the accessories plus the object itself, so a
                    // non-empty list means success.
                    return (accessories.Append(obj).ToList(), placedBounds);
                }

                // If an object with the same GameObject name is already placed, CountInRoom drops
                // by one and no retry is made.
                if (ctx.PlacedObjects.Any(p => p.gameObject.name == obj.gameObject.name))
                {
                    obj.AIVisualObject.CountInRoom--;
                    return ([], default);
                }

                // Only the X ratio is checked, because scaling is always uniform here.
                float currentMaxScale = obj.gameObject.transform.localScale.x / originalScale.x;
                if (currentMaxScale * shrinkFactor < minScaleRequired)
                {
                    // Story objects with Index 0 go back to their original scale before being
                    // force placed. The room bounds stand in as their placed bounds.
                    if (!isUnique && obj.IsInStory)
                    {
                        obj.gameObject.transform.localScale = originalScale;
                        if (PlacementValidator.ForcePlace(ctx, obj, 0.5f))
                            return ([obj], ctx.Room.Bounds);
                    }

                    Debug.LogWarning($"Failed to place {obj.name} - would shrink below {minScaleRequired:P0} threshold.");
                    return ([], default);
                }

                obj.gameObject.transform.localScale *= shrinkFactor;
            }
        }

        /// <summary>
        /// Targets the room-bounds corner at floor height, rotated by the inverted corner
        /// direction, and passes the outcome of TryPlace through.
        /// </summary>
        static async UniTask<bool> PlaceDirect(
            PlacementContext ctx, PelnoRoObj obj, DirectionsWithCornersXZ corner)
        {
            Vector3 pos = ctx.Room.Bounds.Corner(corner);
            return await PlacementValidator.TryPlace(
                ctx,
                obj,
                ctx.Room.Bounds,
                pos.WithY(0),
                corner.Invert().ToQuaternion(),
                placementContext: $"Room corner {corner}");
        }

        /// <summary>
        /// Makes two passes, and the second can undo the first. An object that is 0.9 tall and 0.4
        /// by 0.4 becomes tabletop, but it returns to floor if it has no parent set and is not in
        /// the story. Operator precedence groups that last condition as parent-unset AND
        /// not-in-story. Story objects with Index 0 skip the footprint limit, though not the height
        /// limit.
        /// </summary>
        static void ConvertSmallObjectsToTabletop(UnityRoom room)
        {
            // Convert small floor objects to tabletop items.
            foreach (var obj in room.AllObjects.Where(x =>
                x.AIVisualObject != null &&
                x.Mounting == ObjectMounting.Floor &&
                x.AIVisualObject.ObjectType.CanBeOnTable() &&
                !x.AIVisualObject.ObjectType.IsCeilingMounted() &&
                !x.AIVisualObject.ShouldTouchFloor))
            {
                var size = obj.gameObject.Bounds().size;
                bool isStoryUnique = obj.IsInStory && obj.Index == 0;
                if (size.y < smallObjectMaxHeight && (isStoryUnique || (size.x <= smallObjectMaxFootprint && size.z <= smallObjectMaxFootprint)))
                {
                    obj.AIVisualObject.ObjectMounting = ObjectMounting.OnSurface;
                    FloorPlacementDebug.ConvertedToTabletop(obj, size);
                }
            }

            // Convert tabletop items that are actually large or not clearly small back to floor
            foreach (var obj in room.AllObjects.Where(x =>
                x.AIVisualObject != null &&
                x.Mounting.IsOnSurface()))
            {
                var size = obj.gameObject.Bounds().size;
                // An item counts as large when its height is at least 1.5 or both footprint sides
                // exceed 1.5. Exactly one side above 1.5 is not enough.
                if (size.y >= largeObjectMinHeight || 
                    (size.x > largeObjectMinFootprint && size.z > largeObjectMinFootprint) ||
                    !obj.AIVisualObject.ParentObject.IsSet() && !obj.IsInStory)
                {
                    obj.AIVisualObject.ObjectMounting = ObjectMounting.Floor;
                    FloorPlacementDebug.ConvertedToFloor(obj, size);
                }
            }
        }

        /// <summary>
        /// Visits the four corners clockwise from the top left. A corner counts as occupied when
        /// any placed object's pivot is within 1.5 units of the corner point, measured in 3D.
        /// </summary>
        static async UniTask CornerFillPass(PlacementContext ctx)
        {
            var corners = new[]
            {
                DirectionsWithCornersXZ.TopLeft,
                DirectionsWithCornersXZ.TopRight,
                DirectionsWithCornersXZ.BottomRight,
                DirectionsWithCornersXZ.BottomLeft,
            };

            int filled = 0;
            foreach (var corner in corners)
            {
                var cornerPos = ctx.Room.Bounds.Corner(corner);
                bool hasObj = ctx.PlacedObjects.Any(p =>
                    p && Vector3.Distance(p.transform.position, cornerPos) < 1.5f);
                if (hasObj) continue;

                // The source is chosen at random from placed corner-type objects with Index 0 that
                // can still be duplicated under their type's room maximum.
                var source = ctx.PlacedObjects
                    .Where(x => x && x.AIVisualObject != null &&
                                x.AIVisualObject.ObjectType.IsCornerPlacement() &&
                                x.Index == 0 && ObjectDuplicator.CanDuplicate(x.AIVisualObject) &&
                                x.AIVisualObject.CountInRoom < x.AIVisualObject.ObjectType.MaxTotalInRoom())
                    .OrderBy(_ => RoomPlacementRandom.Rng.Next()).FirstOrDefault();
                if (source == null) continue;

                var dup = ObjectDuplicator.CreateDuplicate(source, ctx.Room, "corner");
                if (dup == null) continue;

                // The duplicate joins the to-place set before the attempt. On failure it is
                // removed and destroyed, so no stray copy is left behind.
                ctx.ToPlaceObjects.Add(dup);
                var result = await PlaceDirect(ctx, dup, corner);
                if (result)
                {
                    filled++;
                    Debug.Log($"[CornerFill] Placed {dup.Name} ({source.AIVisualObject.ObjectType}) in {corner}");
                }
                else
                {
                    ctx.ToPlaceObjects.Remove(dup);
                    ObjectDuplicator.DestroyDuplicate(dup, ctx.Room);
                }
            }
            if (filled > 0) Debug.Log($"[CornerFill] Filled {filled}/4 empty corners");
        }
    }
}
