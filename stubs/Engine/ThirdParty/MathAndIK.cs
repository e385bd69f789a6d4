// Stand-ins for Unity.Mathematics (the math functions called), FinalIK's (RootMotion) trigonometric solver, and
// GraphicsFormatUtility.
using UnityEngine;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float a, float b, float t) => a + (b - a) * t;
        public static float abs(float x) => x < 0 ? -x : x;
        public static float sqrt(float x) => (float)System.Math.Sqrt(x);
        public const float PI = 3.14159265358979f;
    }
}

namespace RootMotion.FinalIK
{
    public partial class IKSolverTrigonometric
    {
        /// <summary>Two-bone IK: bends bone1→bone2→bone3 so bone3 reaches targetPosition, bending towards bendNormal.</summary>
        public static void Solve(Transform bone1, Transform bone2, Transform bone3, Vector3 targetPosition, Vector3 bendNormal, float weight)
        {
            if (weight <= 0f || bone1 == null || bone2 == null || bone3 == null) return;
            targetPosition = Vector3.Lerp(bone3.position, targetPosition, weight);
            var dir = targetPosition - bone1.position;
            float sqrMag = dir.sqrMagnitude;
            if (sqrMag == 0f) return;
            float len = Mathf.Sqrt(sqrMag);
            float a = (bone2.position - bone1.position).magnitude;
            float b = (bone3.position - bone2.position).magnitude;
            var bendDir = Vector3.Cross(dir, bendNormal);
            var toBend = GetDirectionToBendPoint(dir, len, bendDir, a * a, b * b);
            var q1 = Quaternion.FromToRotation(bone2.position - bone1.position, toBend);
            if (weight < 1f) q1 = Quaternion.Lerp(Quaternion.identity, q1, weight);
            bone1.rotation = q1 * bone1.rotation;
            var q2 = Quaternion.FromToRotation(bone3.position - bone2.position, targetPosition - bone2.position);
            if (weight < 1f) q2 = Quaternion.Lerp(Quaternion.identity, q2, weight);
            bone2.rotation = q2 * bone2.rotation;
        }

        private static Vector3 GetDirectionToBendPoint(Vector3 direction, float directionMag, Vector3 bendDirection, float sqrMag1, float sqrMag2)
        {
            float x = (directionMag * directionMag + (sqrMag1 - sqrMag2)) / 2f / directionMag;
            float y = Mathf.Sqrt(Mathf.Clamp(sqrMag1 - x * x, 0, Mathf.Infinity));
            if (direction == Vector3.zero) return Vector3.zero;
            return Quaternion.LookRotation(direction, bendDirection) * new Vector3(0f, y, x);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, RGBA_DXT5_SRGB = 90, RGBA_ASTC4X4_SRGB = 110 }
    public static class GraphicsFormatUtility
    {
        public static bool IsCompressedFormat(TextureFormat format) =>
            format.ToString().StartsWith("DXT") || format.ToString().StartsWith("BC") || format.ToString().StartsWith("ETC") ||
            format.ToString().StartsWith("EAC") || format.ToString().StartsWith("ASTC") || format.ToString().StartsWith("PVRTC");
        public static bool IsCompressedFormat(GraphicsFormat format) => format == GraphicsFormat.RGBA_DXT5_SRGB || format == GraphicsFormat.RGBA_ASTC4X4_SRGB;
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB) => GraphicsFormat.R8G8B8A8_SRGB;
    }
}
