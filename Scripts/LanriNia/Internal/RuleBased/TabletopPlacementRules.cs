using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Rules for placing objects ON surfaces (tables, counters, shelves).
    /// Integrates with TabletopPlacementLogic for object placement.
    /// Key difference from walls: no cabinet gap constraint, more flexible positioning.
    /// </summary>
    public static class TabletopPlacementRules
    {

        /// <summary>
        /// Configuration for how objects should be placed on tabletop surfaces.
        /// </summary>
        public class PlacementPreference
        {
            public SurfacePosition PreferredPosition = SurfacePosition.Center;
            public FacingDirection Facing = FacingDirection.Random;

            // Weight for position preference (higher = stronger preference)
            public float PositionWeight = 100f;
        }

        /// <summary>
        /// Where on the surface the object should be placed.
        /// </summary>
        public enum SurfacePosition
        {
            Center,    // Middle of surface (good for single-object focus like a lamp on a desk)
            Corner,    // Corner of surface (good for secondary items, keeps center clear)
            Edge       // Near edge (good for items needing access, like a books stack)
        }

        /// <summary>
        /// Which direction the object should face.
        /// </summary>
        public enum FacingDirection
        {
            Random,              // Any direction (default)
            TowardSurfaceCenter, // Facing toward surface center
            AwayFromSurfaceCenter // Facing away from surface center
        }

        // Constants for scoring calculations
        private static readonly float BackCornerBonus = 30f; // Bonus for corner positions on the surface's forward side
        private static readonly float CenterPenalty = 0.01f; // Penalty applied to center preference scoring

        /// <summary>
        /// Primary rules dictionary - maps object types to their surface placement preferences.
        /// Complex rules (like lights on surfaces) are in PredicateRules list instead.
        /// </summary>
        public static readonly Dictionary<ObjectType, PlacementPreference> Rules = new()
        {
        // Vases go in corners (decorative, keeps center clear)
        {
            ObjectType.Vase,
            new PlacementPreference
            {
                PreferredPosition = SurfacePosition.Corner,
                Facing = FacingDirection.TowardSurfaceCenter
            }
        },
        // Books near edge (accessibility)
        {
            ObjectType.Books,
            new PlacementPreference
            {
                PreferredPosition = SurfacePosition.Edge,
                Facing = FacingDirection.TowardSurfaceCenter,
                PositionWeight = 80f
            }
        }
    };

        /// <summary>
        /// Complex rules that require predicate evaluation.
        /// These check conditions that can't be expressed as simple ObjectType lookups.
        /// </summary>
        public static readonly List<(Func<ObjectType, ObjectMounting, bool> Predicate, PlacementPreference Preference)> PredicateRules =
        new()
        {
        // Lights placed on surfaces go in corners
        (Predicate: (type, mounting) => type.IsLight() && mounting.IsOnSurface(),
         Preference: new PlacementPreference
         {
             PreferredPosition = SurfacePosition.Corner,
             Facing = FacingDirection.TowardSurfaceCenter,
             PositionWeight = 150f
         })
    };

        /// <summary>
        /// Determines the placement preference for any object type.
        /// Checks predicate rules first (complex cases), then falls back to direct Rules lookup.
        /// </summary>
        public static PlacementPreference GetPreference(ObjectType objectType, ObjectMounting mounting)
        {
            // Check predicate rules first (complex cases)
            foreach (var (predicate, preference) in PredicateRules)
            {
                // The first matching predicate wins and its shared instance is returned, so list
                // order decides precedence and a caller that mutates the result changes the rule
                // for every later lookup.
                if (predicate(objectType, mounting))
                {
                    // Lights on surfaces reach here before the Rules lookup, so a light type added
                    // to Rules would never take effect while mounted on a surface.
                    return preference;
                }
            }

            // Fallback to direct dictionary lookup
            if (Rules.TryGetValue(objectType, out var directPreference))
            {
                // The returned preference is the dictionary's own instance, shared across calls.
                return directPreference;
            }

            // No specific rule - use default center placement
            return new PlacementPreference();
        }

        /// <summary>
        /// Scores a candidate position based on placement preferences.
        /// Considers both position preference (center, corner, edge) and facing direction.
        /// </summary>
        public static float ScorePosition(Vector3 testPosition, Bounds surfaceBounds, Transform surfaceTransform, PlacementPreference preference)
        {
            // Work in XZ plane (2D) for center/corner/edge calculations
            var center2D = new Vector2(surfaceBounds.center.x, surfaceBounds.center.z);
            // The Y component is dropped, so candidates at different heights over the same XZ
            // point score the same.
            var pos2D = new Vector2(testPosition.x, testPosition.z);
            var extents2D = new Vector2(surfaceBounds.extents.x, surfaceBounds.extents.z);

            // Normalize position to 0-1 range (0 = center, 1 = edge/corner)
            var normalizedPos = new Vector2(
                extents2D.x > 0.01f ? Mathf.Abs(pos2D.x - center2D.x) / extents2D.x : 0f,
                extents2D.y > 0.01f ? Mathf.Abs(pos2D.y - center2D.y) / extents2D.y : 0f
            );

            // 1. Position score
            // 0 = center penalty, 1 = edge/corner bonus
            var maxDistance = Mathf.Max(normalizedPos.x, normalizedPos.y);
            // For a candidate inside the bounds both values fall in 0 to 1, but a point outside
            // the bounds gives values above 1, which turns the Center score negative.
            var minDistance = Mathf.Min(normalizedPos.x, normalizedPos.y);

            // With half extents of 1 and an offset of (0.5, 1.0), the normalised position is (0.5,
            // 1.0), giving max 1.0 and min 0.5. Center scores 0, Edge scores the full weight, and
            // Corner scores 0.75 of the weight. Only an offset of (1, 1) gives Corner its full
            // weight.
            var positionScore = preference.PreferredPosition switch
            {
                SurfacePosition.Center => (1f - maxDistance) * preference.PositionWeight,
                SurfacePosition.Edge => maxDistance * preference.PositionWeight,
                SurfacePosition.Corner => ((maxDistance + minDistance) * 0.5f) * preference.PositionWeight,
                _ => 0f
            };

            // Apply NEGATIVE bonus (penalty) for center placement (center preference)
            var positionWeight = 1f - maxDistance; // 1 at center, 0 at edge/corner
            // The penalty is at most 0.01 at the exact centre, so it only breaks ties between
            // near-equal scores.
            positionScore -= (positionWeight * CenterPenalty);

            // Add bonus for corner preferring objects on the surface's forward side
            if (preference.PreferredPosition == SurfacePosition.Corner && surfaceTransform != null)
            {
                // Direction from surface center to object
                var fromCenter = (testPosition - surfaceBounds.center).WithY(0).normalized;
                // Surface forward direction
                var centerBack = surfaceTransform.forward;
                // Both vectors are flat and unit length when the transform is level, so the dot
                // product lies between -1 and 1. If the offset from the centre is zero, the
                // normalised vector is zero and no bonus is added.
                var alignmentToCenterBack = Vector3.Dot(fromCenter, centerBack);

                if (alignmentToCenterBack > 0)
                {
                    // The bonus of up to 30 sits on top of the weighted score, so for a Corner
                    // weight of 100 a forward corner can outrank the opposite corner by as much as
                    // 30.
                    positionScore += (alignmentToCenterBack * BackCornerBonus);
                }
            }

            return positionScore;
        }

        /// <summary>
        /// Calculates the rotation quaternion for an object based on placement preferences.
        /// </summary>
        public static Quaternion CalculateRotation(Vector3 objectPosition, Bounds surfaceBounds, PlacementPreference preference)
        {
            // Handle random facing immediately (no positional calculations needed)
            if (preference.Facing == FacingDirection.Random)
            {
                // This draws from the shared room RNG, so an added or removed draw here shifts
                // every later random choice in the same generation run.
                var randomYAngle = (float)(RoomPlacementRandom.Rng.NextDouble() * 360.0);
                return Quaternion.Euler(0f, randomYAngle, 0f);
            }

            // Calculate direction toward surface center
            // Project both positions to target Y plane for accurate direction calculation
            var surfaceCenterHorizontal = surfaceBounds.center.WithY(objectPosition.y);
            // The Y component is flattened so the resulting rotation is only about the vertical
            // axis, whatever the height difference between the object and the surface centre.
            var toCenter = (surfaceCenterHorizontal - objectPosition).WithY(0);

            // If object is already essentially at surface center, use random rotation
            if (toCenter.sqrMagnitude < 0.001f)
            {
                // LookRotation needs a non-zero direction. Within about 0.03 units of the centre
                // there is no meaningful facing, so a random yaw is used instead.
                var randomYAngle = (float)(RoomPlacementRandom.Rng.NextDouble() * 360.0);
                return Quaternion.Euler(0f, randomYAngle, 0f);
            }

            // Face toward or away from the surface center based on preference
            // Note: Default to only Y axis rotation for simplicity and realism in Tabletop placement.
            var facingDirection = preference.Facing == FacingDirection.TowardSurfaceCenter
                ? toCenter.normalized
                : -toCenter.normalized;

            // Any Facing value other than TowardSurfaceCenter, including values not in the enum,
            // faces away from the centre.
            return Quaternion.LookRotation(facingDirection, Vector3.up);
        }

    }
}
