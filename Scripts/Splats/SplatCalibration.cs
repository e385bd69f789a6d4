using System.IO;
using UnityEngine;

namespace Splats
{
    /// <summary>
    /// A world's calibration sidecar: where the character stands in the splat, saved relative to
    /// the splat. Loading fits the splat so that spot lands on the room's origin, upright and at
    /// unit scale.
    /// </summary>
    public static class SplatCalibration
    {
        /// <summary>
        /// On-disk shape: <c>{world}.calibration.json</c> beside the .spz.
        /// </summary>
        [System.Serializable]
        public struct Pose
        {
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 scale;
        }

        public static string SidecarPath(string spzPath) =>
            Path.ChangeExtension(spzPath, ".calibration.json");

        /// <summary>
        /// Reads the sidecar; false when there is none or it cannot be read.
        /// </summary>
        public static bool TryLoad(string spzPath, out Pose pose)
        {
            pose = default;
            var path = SidecarPath(spzPath);
            if (!File.Exists(path)) return false;
            try
            {
                pose = JsonUtility.FromJson<Pose>(File.ReadAllText(path));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"[SplatCalibration] Unreadable calibration '{path}': {e.Message}");
                return false;
            }
            // A zero scale axis cannot be inverted, so such a file counts as missing.
            if (pose.scale.x == 0f || pose.scale.y == 0f || pose.scale.z == 0f) return false;
            if (pose.rotation.x == 0f && pose.rotation.y == 0f && pose.rotation.z == 0f && pose.rotation.w == 0f)
                pose.rotation = Quaternion.identity;
            return true;
        }

        /// <summary>
        /// The splat's local transform that undoes the pose: the calibrated spot ends at the
        /// origin with identity rotation and unit scale.
        /// </summary>
        public static (Vector3 position, Quaternion rotation, Vector3 scale) SplatFitTransform(Pose pose)
        {
            var scale = Div(Vector3.one, pose.scale);
            var rotation = Quaternion.Inverse(pose.rotation);
            var position = -(rotation * Vector3.Scale(scale, pose.position));
            return (position, rotation, scale);
        }

        /// <summary>
        /// Per-axis a / b.
        /// </summary>
        public static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
    }
}
