using System.IO;
using AILib.Splats;
using Splats.Internal;
using UnityEngine;

namespace Splats
{
    /// <summary>
    /// A world's placement sidecar: the scale and floor offset applied when its .spz loads.
    /// </summary>
    internal static class SplatSemantics
    {
        /// <summary>
        /// On-disk shape: <c>{world}.semantics.json</c> beside the .spz.
        /// </summary>
        [System.Serializable]
        public struct Data
        {
            /// <summary>
            /// Uniform scale applied to the splat when the .spz loads.
            /// </summary>
            public float metric_scale_factor;

            /// <summary>
            /// Vertical offset applied to the splat when the .spz loads.
            /// </summary>
            public float ground_plane_offset;
        }

        /// <summary>
        /// Load the world's sidecar, or create it from the saved world info (scale 1 and offset 0
        /// where the info gives none) and write it beside the .spz.
        /// </summary>
        public static Data LoadOrCreate(string spzPath)
        {
            var path = SidecarPath(spzPath);
            // An existing file is trusted as written apart from the scale check; the world info is
            // not consulted again.
            if (File.Exists(path)) return Sanitise(JsonUtility.FromJson<Data>(File.ReadAllText(path)));

            var info = SplatResponseParser.ParseSavedFile(SplatWorldPaths.Info(Path.GetDirectoryName(spzPath)));
            var data = Sanitise(new Data
            {
                metric_scale_factor = info?.MetricScaleFactor ?? 1f,
                ground_plane_offset = info?.GroundPlaneOffset ?? 0f
            });
            // The sidecar is written even when built from defaults, so later edits to the info
            // file no longer affect this world.
            File.WriteAllText(path, JsonUtility.ToJson(data, true));
            return data;
        }

        /// <summary>
        /// A zero or negative scale would collapse or invert the world, so it is replaced by 1.
        /// </summary>
        private static Data Sanitise(Data d)
        {
            // Only the scale is checked; any offset, including negative, is kept.
            if (d.metric_scale_factor <= 0f)
            {
                d.metric_scale_factor = 1f;
            }
            return d;
        }

        private static string SidecarPath(string spzPath) =>
            Path.ChangeExtension(spzPath, ".semantics.json");
    }
}
