using System.IO;
using Gsplat;
using UnityEngine;

namespace Splats
{
    public partial class SplatTestController
    {
        /// <summary>
        /// Room-sized box at the origin, used for framing and the fly spawn while no splat (or an
        /// empty one) is loaded.
        /// </summary>
        static readonly Bounds DefaultWorldBounds = new Bounds(new Vector3(0f, 1.5f, 0f), new Vector3(10f, 3f, 10f));

        /// <summary>
        /// World-space box around the loaded splat: its local bounds carried through the splat
        /// transform (placement, rotation and scale from the calibration or semantics sidecar).
        /// </summary>
        Bounds CurrentWorldBounds()
        {
            if (currentAsset == null || splatRenderer == null || currentAsset.SplatCount == 0)
                return DefaultWorldBounds;
            Bounds local = currentAsset.Bounds;
            Transform t = splatRenderer.transform;
            var world = new Bounds(t.TransformPoint(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                world.Encapsulate(t.TransformPoint(corner));
            }
            return world;
        }

        /// <summary>What was loaded and where it was placed, for checking a world's fit.</summary>
        void LogSplatDiagnostics(GsplatAssetSpz asset)
        {
            if (!Log || asset == null)
                return;
            Transform t = splatRenderer.transform;
            Bounds world = CurrentWorldBounds();
            string placement = File.Exists(SplatCalibration.SidecarPath(currentSpzPath)) ? "calibration" : "semantics";
            DbgLog($"diagnostics: {asset.SplatCount:N0} splats, local bounds {asset.Bounds.center} ± {asset.Bounds.extents}; " +
                   $"placed by {placement} at {t.localPosition}, rotation {t.localRotation.eulerAngles}, scale {t.localScale}; " +
                   $"world bounds {world.center} ± {world.extents}");
        }
    }
}
