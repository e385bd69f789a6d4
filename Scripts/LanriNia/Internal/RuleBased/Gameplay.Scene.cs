/*
 * Picks a position and rotation for an object inside room sections by trying placement kinds in
 * turn until PlacementValidator.TryPlace accepts one. DoPlace keeps only the sections the object
 * fits in and orders them largest first. It tries the center first for centerpieces, then each
 * placement rule the object's type allows. For each rule, TryPlacementType walks the sections and
 * hands the work to the center, corner or edge helper. Each helper builds candidate poses at floor
 * height and stops at the first accepted one. Random rotation comes from RoomPlacementRandom.Rng,
 * and candidate order comes from PlacementShuffle under ctx.RandomOrdering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanriNia.Internal.RuleBased;
using static BoundsExtensions;
using PelnoRo.Core.AILib;
using UnityEngine;
using UnityEngine.SceneManagement;
using LanriNia.Internal;
using PelnoRo.Core;
using Unity.AI.Navigation;
using UnityEngine.AI;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Bounds = UnityEngine.Bounds;
using Quaternion = UnityEngine.Quaternion;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;

namespace LanriNia.Internal.RuleBased
{
    internal static class PlacementStrategies
    {
        /// <summary>
        /// Considers every section in the context, with center placement allowed.
        /// </summary>
        public static async Task<(bool, Bounds)> DoPlace(PlacementContext ctx, PelnoRoObj obj)
        {
            return await DoPlace(ctx, obj, ctx.Sections);
        }

        public static async Task<(bool, Bounds)> DoPlace(PlacementContext ctx, PelnoRoObj obj, IEnumerable<Section> sectionsToConsider, bool suppressCenter = false)
        {
            var localBounds = obj.gameObject.Bounds();

            // When the object type has no entry, a default FurnitureRule supplies the allowed
            // placements.
            var rules = FurnitureRules.RequiredAccessories.GetOrDefault(obj.AIVisualObject.ObjectType) ?? new FurnitureRules.FurnitureRule();
            bool isCenterpiece = obj.AIVisualObject.IsCenterpiece;

            // The fit test uses the unrotated footprint, so a 2x1 object rules out a 1.5x3 section
            // even though a 90° turn would fit. Largest-area sections are tried first.
            var validSections = sectionsToConsider
                .Where(s => localBounds.size.x <= s.size.x && localBounds.size.z <= s.size.z)
                .OrderByDescending(x => x.Area())
                .ToList();

            // 1) If this object is a centerpiece, try center
            if (isCenterpiece && !suppressCenter)
            {
                // Passing true lets a centerpiece take the center even of sections whose
                // AllowCenter is false.
                var centerResult = await TryPlacementType(ctx, obj, localBounds, FurnitureRules.FurnitureRule.PlacementRules.Center, validSections, true);
                if (centerResult.success) return centerResult;
            }

            foreach (var rule in rules.AllowedPlacements)
            {
                if (suppressCenter && rule == FurnitureRules.FurnitureRule.PlacementRules.Center)
                    continue;
                // This skips a second center attempt, since the block above has already tried
                // center for the centerpiece.
                if (isCenterpiece && rule == FurnitureRules.FurnitureRule.PlacementRules.Center)
                    // already tried it above
                    continue;

                var result = await TryPlacementType(ctx, obj, localBounds, rule, validSections, false);
                if (result.success) return result;
            }

            Debug.LogWarning($"Couldn't place {obj.name}, shrinking to {obj.gameObject.transform.localScale.x} and retrying.");
            // The empty Bounds carries no meaning, so callers must check the flag before using it.
            return (false, new Bounds());
        }

        /// <summary>
        /// The rule is tried in each section in list order, and the first success returns that
        /// section's bounds. A failure in one section moves on to the next.
        /// </summary>
        private static async Task<(bool success, Bounds)> TryPlacementType(PlacementContext ctx, PelnoRoObj obj, Bounds localBounds, FurnitureRules.FurnitureRule.PlacementRules placementRule, List<Section> sectionList, bool allowCenterInFullRoom)
        {
            foreach (var section in sectionList)
            {
                var sectionBounds = section.Bounds;

                switch (placementRule)
                {
                    case FurnitureRules.FurnitureRule.PlacementRules.Center:
                        if (section.AllowCenter || allowCenterInFullRoom)
                        {
                            if (await TryCenterPlacement(ctx, sectionBounds, obj))
                                return (true, sectionBounds);
                        }

                        break;

                    case FurnitureRules.FurnitureRule.PlacementRules.Corner:
                    case FurnitureRules.FurnitureRule.PlacementRules.CornerRotated:
                        // A corner needs a section at least twice the object's size on both axes.
                        // For example, a 1x0.5 object needs a section of at least 2x1; smaller
                        // sections are skipped.
                        if (sectionBounds.size.x < localBounds.size.x * 2 || sectionBounds.size.z < localBounds.size.z * 2)
                            continue;

                        if (await TryCornerPlacement(ctx, sectionBounds, localBounds, obj, placementRule == FurnitureRules.FurnitureRule.PlacementRules.CornerRotated))
                            return (true, sectionBounds);

                        break;

                    case FurnitureRules.FurnitureRule.PlacementRules.Edge:
                        if (await TryEdgePlacement(ctx, sectionBounds, localBounds, obj))
                            return (true, sectionBounds);

                        break;
                }
            }

            return (false, new Bounds());
        }

        public static async Task<bool> TryCenterPlacement(PlacementContext ctx, Bounds section, PelnoRoObj obj)
        {
            var pos = section.center;
            // possibly pick from various 90° rotations
            var rotAngles = RoomPlacementRandom.Rng.Next(0, 4) * 90;
            // Next(0, 4) yields 0 to 3, giving a turn of 0, 90, 180 or 270 degrees about the up
            // axis.
            var rot = Quaternion.AngleAxis(rotAngles, Vector3.up);

            return await PlacementValidator.TryPlace(ctx, obj, section, pos.WithY(0), rot, $"Center, rot {rotAngles}°");
        }

        public static async Task<bool> TryCornerPlacement(PlacementContext ctx, Bounds section, Bounds localBounds, PelnoRoObj obj, bool rotateToFaceCenter)
        {
            foreach (var corner in PlacementRngExtensions.PlacementShuffle(EnumUtils.Entries<CornersXZ>(), ctx.RandomOrdering)) // pick which corner
            {
                // The corner's 2D x component scales half the section width on x. Its 2D y
                // component scales half the depth on world z.
                var cornerPos = section.center + 0.5f * new Vector3(
                    corner.ToVec3().x * section.size.x, 0,
                    corner.ToVec3().y * section.size.z);

                // Without facing the center, corners with a positive y component are turned 180
                // degrees and the others keep identity.
                var rotation = rotateToFaceCenter ? TransformUtils.Face(cornerPos, section.center) : corner.ToVec3().y > 0 ? Quaternion.Euler(0, 180, 0) : Quaternion.identity;

                // check the corner placement logic
                if (rotateToFaceCenter)
                {
                    // The rotated footprint, snapped to the corner and pushed into the section, is
                    // skipped if it still exceeds the section on x or z.
                    var rotBounds = localBounds.Rotate(rotation);
                    var finalBounds = rotBounds.WithPosition(cornerPos).PushInsideBounds(section);
                    if (finalBounds.size.x > section.size.x || finalBounds.size.z > section.size.z)
                        continue;
                }

                if (await PlacementValidator.TryPlace(ctx, obj, section, cornerPos.WithY(0), rotation, $"Corner {corner}, rot {rotation.eulerAngles.y:F0}°"))
                    return true;
            }

            return false;
        }

        public static async Task<bool> TryEdgePlacement(PlacementContext ctx, Bounds section, Bounds localBounds, PelnoRoObj obj)
        {
            var rule = FurnitureRules.RequiredAccessories.GetOrDefault(obj.AIVisualObject.ObjectType);
            // Rule lookup may give null here, which means no wall preference.
            bool preferWall = rule?.PreferRoomWallEdges ?? false;
            var edgeList = GetEdgesToConsider(section).ToList();
            var orderedEdges = OrderEdgesForWallPreference(edgeList, ctx.Room.Bounds, preferWall, ctx.RandomOrdering);

            foreach (var ray in orderedEdges)
            {
                // The object faces opposite the ray direction. It is moved inward by half its
                // rotated extent along that axis, so an object 0.6 deep sits with its center 0.3
                // from the edge.
                var rot = ray.Direction.Invert().ToQuaternion();
                float offsetDist = localBounds.Rotate(rot).size.AxisVal(ray.Direction.GetAxis()) / 2f;
                var pos = ray.Position + offsetDist * ray.Direction.Invert().ToVec3();

                // isEdgePlacement tells the validator this pose hugs a section edge.
                if (await PlacementValidator.TryPlace(ctx, obj, section, pos.WithY(0), rot, $"Edge {ray.Direction}, facing {ray.Direction.Invert()}", isEdgePlacement: true))
                    return true;
            }

            return false;
        }

        private static IEnumerable<DirectedRay> OrderEdgesForWallPreference(List<DirectedRay> all, Bounds roomBounds, bool preferWall, bool randomOrdering)
        {
            // Without a wall preference, or with no edges at all, the whole list is simply
            // shuffled.
            if (!preferWall || all.Count == 0)
            {
                // default random
                return PlacementRngExtensions.PlacementShuffle(all, randomOrdering);
            }

            // partition them
            bool IsWallPos(DirectedRay e)
            {
                // An edge counts as a room wall when it lies within 0.08 units of the room side
                // matching its direction. Right rays are tested against min z, Bottom against max
                // z, Left against min x and Top against max x.
                var p = e.Position;
                return e.Direction switch
                {
                    Direction.Right => Mathf.Abs(p.z - roomBounds.min.z) < 0.08f,
                    Direction.Bottom => Mathf.Abs(p.z - roomBounds.max.z) < 0.08f,
                    Direction.Left => Mathf.Abs(p.x - roomBounds.min.x) < 0.08f,
                    Direction.Top => Mathf.Abs(p.x - roomBounds.max.x) < 0.08f,
                    _ => false,
                };
            }

            var wallEdges = all.Where(IsWallPos).ToList();
            var nonWallEdges = all.Where(e => !IsWallPos(e)).ToList();

            var shuffledWalls = PlacementRngExtensions.PlacementShuffle(wallEdges, randomOrdering);
            var shuffledNonWalls = PlacementRngExtensions.PlacementShuffle(nonWallEdges, randomOrdering);

            // Every wall edge is tried before any non-wall edge. Shuffling happens only within
            // each group.
            return shuffledWalls.Concat(shuffledNonWalls);
        }

        public static IEnumerable<DirectedRay> GetEdgesToConsider(Bounds bounds)
        {
            // Rays sit at the section's floor height.
            float edgeY = bounds.min.y;
            // There are three points per side, giving twelve rays: all midpoints come first, then
            // the quarter points, then the three-quarter points. For x running from 0 to 4, that
            // gives x = 2, 1 and 3.
            float[] pcts = { 0.5f, 0.25f, 0.75f };
            foreach (var pct in pcts)
            {
                // The min-z side is labelled Right, max-z is Bottom, min-x is Left and max-x is
                // Top. These labels match the wall test above.
                yield return new DirectedRay(new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, pct), edgeY, bounds.min.z), Direction.Right);
                yield return new DirectedRay(new Vector3(Mathf.Lerp(bounds.min.x, bounds.max.x, pct), edgeY, bounds.max.z), Direction.Bottom);
                yield return new DirectedRay(new Vector3(bounds.min.x, edgeY, Mathf.Lerp(bounds.min.z, bounds.max.z, pct)), Direction.Left);
                yield return new DirectedRay(new Vector3(bounds.max.x, edgeY, Mathf.Lerp(bounds.min.z, bounds.max.z, pct)), Direction.Top);
            }
        }
    }
}
