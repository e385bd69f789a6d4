using AILib.Splats;
using Gsplat;
using UnityEngine;

namespace Splats
{
    /// <summary>
    /// Loads a cached world's .spz into a <see cref="GsplatRenderer"/> and places it.
    /// </summary>
    public static class SplatLoader
    {
        /// <summary>
        /// Load <paramref name="spzPath"/> into <paramref name="renderer"/> as a new
        /// GsplatAssetSpz, replacing - and releasing - whatever asset it had before.
        /// </summary>
        public static GsplatAssetSpz Load(GsplatRenderer renderer, string spzPath)
        {
            var asset = ScriptableObject.CreateInstance<GsplatAssetSpz>();
            // Loading happens before the old asset is released, so a throwing load leaves the
            // renderer's previous asset attached.
            asset.LoadFromSpz(spzPath, SourceCoordinates.Splat, progress: null);

            if (renderer.GsplatAsset != null)
                Object.Destroy(renderer.GsplatAsset);
            renderer.GsplatAsset = asset;
            Place(renderer.transform, spzPath);
            return asset;
        }

        /// <summary>
        /// Frame the decoded world: a calibration beside the .spz gives the full placement;
        /// otherwise the world's semantics sidecar gives a uniform scale and a height-only offset.
        /// </summary>
        private static void Place(Transform t, string spzPath)
        {
            // A calibration takes precedence and fully replaces the scale and pose; the sidecar is
            // not read or created then.
            if (SplatCalibration.TryLoad(spzPath, out var pose))
            {
                var (position, rotation, scale) = SplatCalibration.SplatFitTransform(pose);
                t.localScale = scale;
                t.SetLocalPositionAndRotation(position, rotation);
                return;
            }

            // This may write a new sidecar beside the .spz on first load.
            var semantics = SplatSemantics.LoadOrCreate(spzPath);
            t.localScale = Vector3.one * semantics.metric_scale_factor;
            // Rotation is reset to identity, so any pose left from an earlier calibrated load does
            // not carry over.
            t.SetLocalPositionAndRotation(
                new Vector3(0, semantics.ground_plane_offset, 0), Quaternion.identity);
        }
    }
}
