using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AILib.Splats;
using Splats.Internal;
using Gsplat;
using UnityEngine;
using UnityEngine.Rendering;

namespace Splats
{
    /// <summary>
    /// The background scene's splat side: a 3DGS world (.spz) rendered around the room, plus an
    /// occlusion culler that hides the splats between an outside camera and the room so the room stays visible.
    /// </summary>
    public class SplatBackground : MonoBehaviour
    {
        /// <summary>How far the baked carve reaches below the room's floor plane.</summary>
        private const float FloorCarveDepth = 0.3f;

        private GsplatRenderer splatRenderer;

        /// <summary>The live background splat scene, if one has been created this run.</summary>
        public static SplatBackground Current { get; private set; }

        /// <summary>
        /// Create (or replace) the background splat: download + cache the named world's .spz and render it around
        /// the room. No-op without a world. Safe to call repeatedly - any previous background splat is replaced.
        /// </summary>
        /// <param name="folderRef">The named world folder.</param>
        /// <param name="roomBounds">The AABB of the room - the frame the world gets placed against and the volume the occlusion culler protects.</param>
        /// <param name="footprintWorldXZ">The room's footprint polygon in world XZ - the baked carve cuts the splat to this footprint.</param>
        /// <param name="wallThickness">The wall thickness - the carve footprint is offset by half of it.</param>
        public static async Task<SplatBackground> Create(string folderRef, Bounds roomBounds, Vector2[] footprintWorldXZ, float wallThickness)
        {
            if (string.IsNullOrEmpty(folderRef)) return null;
            if (!SupportedOnThisPlatform())
            {
                // Done before the cache fetch so an unsupported platform never downloads bytes it can't show.
                Debug.Log("[SplatBackground] Splat rendering unsupported on this graphics API - using the plain room.");
                return null;
            }
            // The cache call is awaited before Spawn, so Current may be replaced by another call
            // that finishes first; whichever spawns last wins.
            var spzPath = SplatWorldPaths.Spz(await SplatPersistence.EnsureWorldCachedAsync(folderRef));
            return Spawn(spzPath, roomBounds, footprintWorldXZ, wallThickness);
        }

        /// <summary>
        /// Render a splat straight from a local .spz file, bypassing the cache/download path. Same spawn
        /// contract as <see cref="Create"/>: the room's bounds plus its footprint and wall thickness for the baked carve.
        /// </summary>
        public static SplatBackground LoadLocal(string spzPath, Bounds roomBounds, Vector2[] footprintWorldXZ, float wallThickness)
        {
            if (!SupportedOnThisPlatform())
            {
                Debug.LogWarning("[SplatBackground] Splat rendering unsupported on this graphics API.");
                return null;
            }
            return Spawn(spzPath, roomBounds, footprintWorldXZ, wallThickness);
        }

        /// <summary>
        /// Create a background GameObject, Load() the splat into it, and make it <see cref="Current"/> -
        /// any previous one is destroyed, so repeated loads don't stack up splats.
        /// </summary>
        private static SplatBackground Spawn(string spzPath, Bounds roomBounds, Vector2[] footprintWorldXZ, float wallThickness)
        {
            if (!File.Exists(spzPath))
            {
                Debug.LogWarning($"[SplatBackground] No .spz found at {spzPath}.");
                return null;
            }

            // Destroy is deferred to the end of the frame, so the old OnDestroy runs after Current
            // is reassigned below and leaves the new instance in place.
            if (Current != null) Destroy(Current.gameObject);

            var go = new GameObject("SplatBackground");
            var background = go.AddComponent<SplatBackground>();
            background.Load(spzPath, roomBounds, footprintWorldXZ, wallThickness);
            Current = background;
            return background;
        }

        // Only clear Current if it still refers to this instance - a replacement may already have taken its place.
        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Load the .spz into this already-spawned object: renderer + asset, lower the splat by half the
        /// room height and move this object to the room's centre, bake the room carve, and add the
        /// occlusion culler.
        /// </summary>
        private void Load(string spzPath, Bounds roomBounds, Vector2[] footprintWorldXZ, float wallThickness)
        {
            var splatGo = new GameObject("Splat");
            splatGo.transform.SetParent(transform, false);
            splatRenderer = splatGo.AddComponent<GsplatRenderer>();
            var asset = SplatLoader.Load(splatRenderer, spzPath);

            // Sit the model's origin on the floor plane of the room.
            splatGo.transform.localPosition += Vector3.down * roomBounds.extents.y;
            // Setting the parent after the child offset keeps the splat half a room-height below
            // the centre, e.g. a 3 m room centred at y 1.5 puts the splat origin at world y 0.
            transform.position = roomBounds.center;

            // Both the bake and the occlusion cutout work in the local space of this transform.
            BakeRoomCarve(asset, roomBounds, footprintWorldXZ, wallThickness);
            gameObject.AddComponent<SplatOcclusionCuller>().Setup(splatRenderer, roomBounds);
        }

        /// <summary>
        /// Bake the room's volume into the splat data itself: every splat inside the prism spanned by the
        /// offset room footprint, from just below the floor up to the room's top, is removed.
        /// </summary>
        private void BakeRoomCarve(GsplatAssetSpz asset, Bounds roomBounds, Vector2[] footprintWorldXZ, float wallThickness)
        {
            // Fewer than three corners cannot enclose an area, so the splat is left uncarved
            // rather than filtered against an empty shape.
            if (footprintWorldXZ == null || footprintWorldXZ.Length < 3)
            {
                Debug.LogWarning("[SplatBackground] Room footprint has fewer than 3 corners - skipping carve.");
                return;
            }

            var center = roomBounds.center;
            // Heights are relative to the room centre; with a 3 m room, floor is -1.5 - 0.3 = -1.8
            // and ceiling is 1.5.
            var floorLocalY = (roomBounds.min.y - center.y) - FloorCarveDepth;
            var ceilingLocalY = roomBounds.max.y - center.y;

            // Offset the carve footprint by half the wall, then decompose into convex pieces so
            // membership is a plain half-plane test per splat.
            var carveRing = GeometryUtils.OffsetPolygon(footprintWorldXZ, wallThickness / 2f);
            var pieces = new List<Vector4[]>();
            foreach (var piece in GeometryUtils.ConvexDecomposition(carveRing))
                pieces.Add(GeometryUtils.ConvexHalfPlanes(ToLocalXZ(piece, center)));

            // One captured matrix takes each splat position from the spz's own coordinates into this
            // object's local frame for the whole filter.
            var root = splatRenderer.transform;
            // Only the child's local transform is used, since points must land in this object's
            // local frame, not world space.
            var toRoot = Matrix4x4.TRS(root.localPosition, root.localRotation, root.localScale);
            // The predicate keeps a splat when it returns true, so anything inside the prism is
            // dropped.
            asset.FilterSplats(p => !InsideRoomPrism(toRoot.MultiplyPoint3x4(p), pieces, floorLocalY, ceilingLocalY));
        }

        /// <summary>
        /// Whether a root-local point lies between the floor and ceiling heights and inside any of the
        /// convex footprint pieces.
        /// </summary>
        private static bool InsideRoomPrism(Vector3 rootLocal, List<Vector4[]> pieces, float floorY, float ceilingY)
        {
            // The floor and ceiling tests are inclusive: a splat exactly on either height counts
            // as inside.
            if (rootLocal.y < floorY || rootLocal.y > ceilingY) return false;
            foreach (var piece in pieces)
            {
                var inside = true;
                foreach (var h in piece)
                    if (h.x * rootLocal.x + h.y * rootLocal.z > h.z) { inside = false; break; }
                // Pieces are OR-ed, so a point is carved if any convex piece holds it.
                if (inside) return true;
            }
            return false;
        }

        /// <summary>A world-XZ ring re-based on the spawn's XZ origin - the local frame the bake's
        /// planes and every checked point live in.</summary>
        private static Vector2[] ToLocalXZ(Vector2[] worldXZ, Vector3 center)
        {
            // Only XZ is re-based; heights are already centre-relative via floorLocalY and
            // ceilingLocalY.
            var o = new Vector2(center.x, center.z);
            var result = new Vector2[worldXZ.Length];
            for (var i = 0; i < worldXZ.Length; i++) result[i] = worldXZ[i] - o;
            return result;
        }

        private static bool SupportedOnThisPlatform()
        {
            // Any API outside this list, including OpenGL, Direct3D11 and WebGPU, falls back to
            // the plain room.
            var api = SystemInfo.graphicsDeviceType;
            return api == GraphicsDeviceType.Direct3D12
                || api == GraphicsDeviceType.Vulkan
                || api == GraphicsDeviceType.Metal;
        }
    }
}
