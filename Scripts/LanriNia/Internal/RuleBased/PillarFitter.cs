/*
 * Derives one uniform scale from the pillar's world-bounds height and the room height, and skips
 * pillars already within Tolerance. Upscaling is capped at MaxUpscale, for example a 1.5 m pillar
 * in a 3.6 m room gets min(2.4, 2) = 2, while downscaling has no cap. The scale multiplies the
 * first child MeshRenderer's local scale, and the pillar is then shifted so its lowest bound sits
 * at y = 0.
 */
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Scales pillar meshes to match room height, then bottom-aligns them.
    /// </summary>
    internal static class PillarFitter
    {
        private const float MaxUpscale = 2f;
        private const float Tolerance = 0.02f;

        public static void FitToRoomHeight(PelnoRoObj pillar, float interiorHeight)
        {
            var mesh = pillar.GetComponentInChildren<MeshRenderer>();
            float nativeHeight = pillar.gameObject.Bounds().size.y;

            if (Mathf.Abs(nativeHeight - interiorHeight) <= Tolerance)
                return;

            float scale = Mathf.Min(interiorHeight / nativeHeight, MaxUpscale);
            mesh.transform.localScale *= scale;

            Physics.SyncTransforms();
            var scaled = pillar.gameObject.Bounds();
            pillar.transform.position += Vector3.up * -scaled.min.y;

            Physics.SyncTransforms();
        }
    }
}
