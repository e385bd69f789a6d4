using System;
using System.Collections.Generic;
using Gameplay.Controllers.Internal;
using UnityEngine;
using Utils;

using Debug = UnityEngine.Debug;

using Managers;

namespace Gameplay.Controllers.Internal.Sitting
{
    /// <summary>
    /// Static state survives between calls and is keyed by GameObject reference, so a destroyed
    /// furniture object stays in both maps until ClearAllCache or a domain reload.
    /// </summary>
    internal static class SittingPositionCalculator
    {
        /// <summary>
        /// Trimmed from each end of the projected half-width before slots are placed, so characters
        /// don't sit on the arms.
        /// </summary>
        private const float ARMREST_BUFFER      = 0.15f;
        private const float MIN_SITTABLE_WIDTH  = 0.30f;
        private const float SEAT_DEPTH_FROM_FRONT = 0.21f;
        /// <summary>
        /// A thin sphere so the cast behaves like a ray but still registers hits on edges of thin
        /// seat meshes.
        /// </summary>
        private const float SPHERECAST_RADIUS = 0.01f;
        private const float STOOL_HEIGHT_OFFSET = 0.05f;
        private const float DEFAULT_SEAT_HEIGHT = 0.45f;

        private const float DEBUG_DISPLAY_TIME  = 15f;
        private const float DEBUG_LABEL_OFFSET  = 0.1f;
        private const float DEBUG_LINE_LENGTH   = 0.5f;
        private const float DEBUG_SPHERE_RADIUS = 0.03f;

        /// <summary>
        /// Cache surface heights keyed by furniture root — one raycast per furniture, not
        /// per character. Heights don't change between sits.
        /// </summary>
        private static Dictionary<GameObject, float> _cachedSeatHeights = new();

        /// <summary>
        /// Slot indices already taken, per furniture. Locked in by
        /// <see cref="FindSittingPosition"/>, released by <see cref="ReleaseSlot"/>, so
        /// a second character doesn't land in the same spot.
        /// </summary>
        private static Dictionary<GameObject, HashSet<int>> _occupiedSlots = new();

        /// <summary>
        /// Resets static maps when the domain is not reloaded on entering play mode, so
        /// reservations from a previous session don't carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFields()
        {
            _cachedSeatHeights = new();
            _occupiedSlots = new();
        }

        public struct SittingResult
        {
            public Vector3 position;
            public Vector3 lookDirection;
            public int slotIndex;
        }

        /// <summary>
        /// Picks a sitting spot for a seat-able piece of furniture, with one slot for
        /// single-seat furniture (an armchair) and up to two for a sofa. Characters end
        /// up in the nearest free slot.
        /// </summary>
        public static SittingResult? FindSittingPosition(
            GameObject furniture, ObjectType objectType, Component character, Vector3 characterPosition)
        {
            if (furniture == null || character == null)
                return null;

            var bounds        = furniture.Bounds();
            var flatForward   = FlattenedForward(furniture.transform);
            var candidates    = BuildSlots(bounds, flatForward, objectType);

            _occupiedSlots.TryGetValue(furniture, out var occupied);

            int bestIndex   = -1;
            float bestDistance = float.MaxValue;

            for (int i = 0; i < candidates.Count; i++)
            {
                // Slot indices come from BuildSlots order, so they stay stable only while the
                // bounds, forward and object type give the same slot count.
                if (occupied != null && occupied.Contains(i)) continue;

                float distance = Vector3.Distance(characterPosition, candidates[i]);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    bestIndex = i;
                }
            }

            // All seats taken — let the caller pick somewhere else.
            if (bestIndex < 0)
                return null;

            // The height is cached per furniture, so every slot on it gets the height measured at
            // whichever slot was chosen first.
            float seatHeight = GetSeatHeight(furniture, candidates[bestIndex], bounds, objectType);
            var ground = AxisExtensions.WithY(candidates[bestIndex], seatHeight);

            // The slot is reserved before returning, so every non-null result must later be
            // matched by ReleaseSlot or the seat stays taken.
            if (!_occupiedSlots.ContainsKey(furniture))
                _occupiedSlots[furniture] = new();
            _occupiedSlots[furniture].Add(bestIndex);

            var result = new SittingResult
            {
                position      = ground,
                lookDirection = flatForward,
                slotIndex     = bestIndex,
            };

            if (GameConfig.Obj.DebugOpts.Sitting)
                VisualizeChairDebug(furniture, bounds, result, candidates, seatHeight);

            return result;
        }

        /// <summary>Frees a seat once its occupant has stood up.</summary>
        public static void ReleaseSlot(GameObject furniture, int slotIndex)
        {
            // Releasing an index that was never reserved, or on unknown furniture, does nothing.
            if (furniture != null && _occupiedSlots.TryGetValue(furniture, out var slots))
                slots.Remove(slotIndex);
        }

        /// <summary>True if there's still a free slot on this furniture.</summary>
        public static bool HasSpaceFor(GameObject furniture, ObjectType objectType)
        {
            if (furniture == null)
                return false;

            var bounds     = furniture.Bounds();
            var flatForward = FlattenedForward(furniture.transform);
            // Rebuilds the slots just to count them, so capacity is 1 or 2 and tracks the current
            // bounds.
            int capacity   = BuildSlots(bounds, flatForward, objectType).Count;

            _occupiedSlots.TryGetValue(furniture, out var occupied);
            return occupied == null || capacity > occupied.Count;
        }

        /// <summary>Drops cached seat heights and slot reservations. For editor helpers.</summary>
        public static void ClearAllCache()
        {
            _cachedSeatHeights.Clear();
            _occupiedSlots.Clear();
        }

        /// <summary>
        /// Candidate sitting points on a surface's XZ plane, at world height zero (callers set Y after).
        /// <para>
        /// Single-seat furniture gets one candidate, set back from the front edge. Multi-seat
        /// furniture gets two candidates, or one when the usable width is under 0.6m.
        /// </para>
        /// </summary>
        private static List<Vector3> BuildSlots(Bounds bounds, Vector3 forward, ObjectType objectType)
        {
            // Half the box depth along a flat forward: with extents (0.4, _, 0.3) and forward +Z
            // this gives 0.3, so the front edge sits at center + 0.3 along forward.
            float halfDepthAlongForward = Mathf.Abs(bounds.extents.x * forward.x) +
                                          Mathf.Abs(bounds.extents.z * forward.z);

            // Moves from the bounds center to the front edge, then back 0.21m into the seat.
            Vector3 center = bounds.center + forward * halfDepthAlongForward - forward * SEAT_DEPTH_FROM_FRONT;
            // Y is cleared here; GetSeatHeight supplies the real height afterwards.
            center.y = 0f;

            if (objectType.IsSmallSeating())
                return new List<Vector3> { center }; // One entry point on single-seat surfaces only.

            // Slots run along the horizontal perpendicular to the furniture's forward.
            Vector3 sideways   = Vector3.Cross(Vector3.up, forward).normalized;
            // Usable half-width after the armrest trim: a 1.8m sofa has a 0.9 half-width, minus
            // 0.15 gives 0.75.
            float width        = ProjectedHalfWidth(bounds, sideways) - ARMREST_BUFFER;

            // Needs at least 0.3m of usable half-width, i.e. 0.6m in total, for two seats.
            if (width * 2f < 0.6f)
                return new List<Vector3> { center }; // One entry point, too narrow for two characters.

            // Each slot sits halfway out along the usable half-width: with 0.75 the slots are
            // 0.375m either side of center.
            return new List<Vector3>
            {
                center - sideways * width * 0.5f, // Left.
                center + sideways * width * 0.5f, // Right.
            };
        }

        /// <summary>
        /// Half-size of the bounds box measured along `direction`.
        /// </summary>
        private static float ProjectedHalfWidth(Bounds bounds, Vector3 direction)
        {
            var e = bounds.extents;
            // Same projection as halfDepthAlongForward; only X and Z count because the direction
            // is horizontal.
            return Mathf.Abs(e.x * direction.x) + Mathf.Abs(e.z * direction.z);
        }

        /// <summary>
        /// World-space seat top at `slotXZ`:
        /// <list type="number">
        /// <item><description>Drops a sphere cast from above the box to see what's below the slot.</description></item>
        /// <item><description>Reads y from a non-convex <see cref="MeshCollider"/> — convex ones are just swept hulls, not real surfaces.</description></item>
        /// <item><description>Falls back to <c>bounds.min.y + DEFAULT_SEAT_HEIGHT</c> when no real hit is found.</description></item>
        /// </list>
        /// Stool: shortcut — sit just below the top face, no raycast.
        /// </summary>
        private static float GetSeatHeight(GameObject furniture, Vector3 slotXZ, Bounds bounds, ObjectType objectType)
        {
            // The first result per furniture wins for the rest of the session, including fallback
            // values.
            if (_cachedSeatHeights.TryGetValue(furniture, out float cached))
                return cached;

            if (objectType == ObjectType.Stool)
            {
                float stoolY = bounds.max.y - STOOL_HEIGHT_OFFSET;
                _cachedSeatHeights[furniture] = stoolY;
                return stoolY;
            }

            // Starts 0.30m above the top of the bounds so the sphere begins outside every collider
            // of the furniture.
            Vector3 origin        = new(slotXZ.x, bounds.max.y + MIN_SITTABLE_WIDTH, slotXZ.z);
            // Reaches 0.2m past the bottom of the bounds: 0.30m above plus bounds height, minus
            // the 0.30m start offset, plus 0.5.
            float castDistance    = bounds.size.y + 0.5f; // Bounds height plus clearance above and below.

            int castLayer = (int)LayerUtils.ExcludeAllExceptWall;

            var castHits         = Physics.SphereCastAll(origin, SPHERECAST_RADIUS, Vector3.down, castDistance, castLayer);
            RaycastHit? meshHit  = null;
            RaycastHit? convexHit = null;

            foreach (var h in castHits)
            {
                // Hits on anything other than this furniture or its children are ignored, so
                // nearby objects can't set the seat height.
                if (!TransformUtils.HasParentOrSelf(h.collider.gameObject, furniture))
                    continue;

                if (h.collider is MeshCollider { convex: false })
                {
                    if (!meshHit.HasValue || h.distance < meshHit.Value.distance)
                        meshHit = h;
                }
                else
                {
                    if (!convexHit.HasValue || h.distance < convexHit.Value.distance)
                        convexHit = h;
                }
            }

            // A non-mesh or convex collider above the seat surface is reported as an error
            // and ignored for seating.
            if (convexHit.HasValue && (!meshHit.HasValue || convexHit.Value.distance < meshHit.Value.distance))
            {
                Debug.LogError($"[Sitting] '{furniture.name}' has a non-mesh/convex collider " +
                    $"({convexHit.Value.collider.GetType().Name} on '{convexHit.Value.collider.name}') " +
                    $"above its seat surface at y={convexHit.Value.point.y:F2}. Floor+wall furniture shouldn't carry " +
                    "a full-bounds collider — ignored for seating.");
            }

            if (meshHit.HasValue)
            {
                if (GameConfig.Obj.DebugOpts.Sitting)
                    VisualizeSpherecast(origin, castDistance, meshHit, true);

                _cachedSeatHeights[furniture] = meshHit.Value.point.y;
                return meshHit.Value.point.y;
            }

            if (GameConfig.Obj.DebugOpts.Sitting)
                VisualizeSpherecast(origin, castDistance, convexHit, false);

            // Bookcases get a higher fallback seat than the default.
            float fallback = objectType == ObjectType.Bookcase
                ? bounds.min.y + 0.7f
                : bounds.min.y + DEFAULT_SEAT_HEIGHT;

            _cachedSeatHeights[furniture] = fallback;
            return fallback;
        }

        /// <summary>
        /// Which way the character will face when they sit — the furniture's own forward,
        /// flattened. Returns world forward when the furniture's forward is vertical.
        /// </summary>
        private static Vector3 FlattenedForward(Transform t)
        {
            var lookDirection = new Vector3(t.forward.x, 0f, t.forward.z);
            // Threshold on the squared length: a flattened forward shorter than 0.01 is treated as
            // vertical.
            return lookDirection.sqrMagnitude > 0.0001f ? lookDirection.normalized : Vector3.forward;
        }

        private static void VisualizeChairDebug(
            GameObject furniture, Bounds bounds, SittingResult result, List<Vector3> slots, float seatHeight)
        {
            ShapeDebugViewer.ClearByLabel("SittingDebug");
            ShapeDebugViewer.LogBounds(bounds, Color.white, "", null, null, DEBUG_DISPLAY_TIME);
            ShapeDebugViewer.LogText(bounds.max + Vector3.up * DEBUG_LABEL_OFFSET, furniture.name, "SittingDebug", DEBUG_DISPLAY_TIME);
            ShapeDebugViewer.LogRect(
                new Rect(bounds.min.x, bounds.min.z, bounds.size.x, bounds.size.z),
                seatHeight, new Color(0f, 1f, 1f, 0.15f), "", DEBUG_DISPLAY_TIME
            );

            ShapeDebugViewer.LogText(new Vector3(bounds.center.x, seatHeight + DEBUG_LABEL_OFFSET, bounds.center.z),
            $"seat height {seatHeight:F2}", "SittingDebug", DEBUG_DISPLAY_TIME);

            for (int i = 0; i < slots.Count; i++)
            {
                Vector3 dot = slots[i].WithY(seatHeight);
                bool isChosen = i == result.slotIndex;
                ShapeDebugViewer.LogPosition(dot, isChosen ? Color.green : Color.cyan, isChosen ? 0.06f : 0.04f, "", DEBUG_DISPLAY_TIME);
                ShapeDebugViewer.LogText(
                    dot + Vector3.up * DEBUG_LABEL_OFFSET,
                    isChosen ? $"slot {i} (chosen)" : $"slot {i}", "SittingDebug", DEBUG_DISPLAY_TIME
                );
            }

            ShapeDebugViewer.LogTransform(
                result.position,
                Quaternion.LookRotation(result.lookDirection),
                Color.magenta,
                "",
                DEBUG_LINE_LENGTH,
                DEBUG_SPHERE_RADIUS,
                false,
                DEBUG_DISPLAY_TIME
            );

            ShapeDebugViewer.LogText(result.position + result.lookDirection.normalized * DEBUG_LINE_LENGTH + Vector3.up * DEBUG_LABEL_OFFSET,
            "face direction", "SittingDebug", DEBUG_DISPLAY_TIME);
        }

        private static void VisualizeSpherecast(Vector3 origin, float castDistance, RaycastHit? hit, bool accepted)
        {
            var color   = accepted ? Color.green : Color.red;
            var hits    = hit.HasValue ? new[] { hit.Value } : Array.Empty<RaycastHit>();

            ShapeDebugViewer.LogSphereCast(origin, Vector3.down * castDistance, SPHERECAST_RADIUS, hits, color, "SittingDebug", DEBUG_DISPLAY_TIME);

            if (hit.HasValue)
            {
                string label = accepted
                    ? $"seat hit {hit.Value.point.y:F2} ({hit.Value.collider.name})"
                    : $"rejected {hit.Value.point.y:F2} ({hit.Value.collider.name})";
                ShapeDebugViewer.LogText(hit.Value.point + Vector3.up * DEBUG_LABEL_OFFSET, label, "SittingDebug", DEBUG_DISPLAY_TIME);
            }
            else
                ShapeDebugViewer.LogText(origin, "spherecast miss", "SittingDebug", DEBUG_DISPLAY_TIME);
        }
    }
}
