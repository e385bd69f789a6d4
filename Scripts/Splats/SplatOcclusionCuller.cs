using Gsplat;
using UnityEngine;

namespace Splats
{
    /// <summary>
    /// When the camera is outside the room, cuts away a wedge of splats between the room and the
    /// camera so the room stays visible: narrow at the room's edge, widening towards the camera and
    /// reaching just past it. The cut is a cutout prism in this object's local frame.
    /// </summary>
    internal class SplatOcclusionCuller : MonoBehaviour
    {
        private const float RoomProtectMargin = 3f;   // distance (m) past the room's XZ extents where culling starts
        private const float FloorProtectHeight = 1.5f; // height above the room's floor where the cut begins
        private const float SpreadAngleDeg = 35f;     // wedge half-angle
        private const float NearHalfWidth = 0.5f;     // wedge half-width at the room's edge
        private const float NearExtend = 1f;          // how far the wedge reaches past the camera
        private const float UpCullHeight = 1000f;     // effectively unbounded upwards
        private const float HysteresisMargin = 0.5f;  // (m) camera must retreat past the protect edge to start culling

        private GsplatRenderer splatRenderer;
        private GsplatCutout cutout;
        private Vector3 roomExtents;
        private bool culling;

        public void Setup(GsplatRenderer splatRenderer, Bounds roomBounds)
        {
            this.splatRenderer = splatRenderer;
            roomExtents = roomBounds.extents;

            // The cutout moves every frame; turning off bounds updates presumably avoids
            // recomputing bounds each move.
            splatRenderer.CutoutsUpdateBounds = false;

            var go = new GameObject("SplatOcclusionCutout");
            go.transform.SetParent(transform, false);
            cutout = go.AddComponent<GsplatCutout>();
            cutout.m_Type = GsplatCutout.Type.Box;
            // Inverted, the cutout removes the splats inside its prism instead of keeping only
            // them.
            cutout.m_Invert = true;
            cutout.m_Target = GsplatCutout.Target.Group;
            cutout.enabled = false;
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            // With no main camera the cut is cleared so splats are not left hidden at a stale
            // position.
            if (cam == null) { SetCulling(false); return; }

            var camLocal = transform.InverseTransformPoint(cam.transform.position);
            var camPlanar = new Vector2(camLocal.x, camLocal.z);
            var dist = camPlanar.magnitude;

            // A camera directly above the centre has no planar direction, so +X is used to keep
            // the division finite.
            var dir = dist > 1e-4f ? camPlanar / dist : Vector2.right;
            // Support distance of the room's XZ box along dir plus the margin, e.g. extents 2 and
            // 4 with dir (0.6, 0.8) give 1.2 + 3.2 + 3 = 7.4.
            var protect = Mathf.Abs(dir.x) * roomExtents.x
                        + Mathf.Abs(dir.y) * roomExtents.z
                        + RoomProtectMargin;
            // Culling starts only past protect + 0.5 but stops only back inside protect, so a
            // camera hovering on the edge does not toggle every frame.
            var threshold = protect + (culling ? 0f : HysteresisMargin);
            if (dist <= threshold) { SetCulling(false); return; }

            // The wedge runs from the protect edge towards the camera, widening with the spread angle.
            var perp = new Vector2(-dir.y, dir.x);
            var far = dist + NearExtend;
            // With protect 7.4 and camera at 10, far is 11 and the far half-width is 0.5 + 3.6 ×
            // tan 35° ≈ 3.02.
            var farHalfWidth = NearHalfWidth + (far - protect) * Mathf.Tan(SpreadAngleDeg * Mathf.Deg2Rad);
            var near = dir * protect;
            var farCenter = dir * far;

            // The corners run in a consistent winding around the trapezoid, which ConvexHalfPlanes
            // relies on to orient its planes.
            var region = new[]
            {
                near + perp * NearHalfWidth,
                near - perp * NearHalfWidth,
                farCenter - perp * farHalfWidth,
                farCenter + perp * farHalfWidth
            };
            cutout.m_PrismEdges = GeometryUtils.ConvexHalfPlanes(region);
            // The cut starts 1.5 m above the room's floor, so ground near the camera stays
            // visible.
            cutout.m_PrismYMin = -roomExtents.y + FloorProtectHeight;
            cutout.m_PrismYMax = -roomExtents.y + FloorProtectHeight + UpCullHeight;
            SetCulling(true);
        }

        private void SetCulling(bool on)
        {
            // ForceRefresh runs only on a real change, not every frame while the state holds.
            if (on == culling) return;
            culling = on;
            cutout.enabled = on;
            splatRenderer.ForceRefresh();
        }
    }
}
