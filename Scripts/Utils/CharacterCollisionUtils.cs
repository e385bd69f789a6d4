using System.Linq;
using UnityEngine;

namespace Utils
{
    /// <summary>Keeps characters out of furniture and walls.</summary>
    public static class CharacterCollisionUtils
    {
        /// <summary>
        /// The smallest move on the floor plane that takes the character's capsule out of every solid
        /// collider it overlaps (zero when it overlaps nothing).
        /// </summary>
        public static Vector3 ComputeDepenetrationOffset(CharacterController controller)
        {
            if (controller == null) return Vector3.zero;
            var self = controller.bounds;
            var offset = Vector3.zero;
            var overlaps = Physics.OverlapBox(self.center, self.extents * 0.98f)
                .Where(c => c != controller && !c.isTrigger && !c.transform.IsChildOf(controller.transform) && !c.CompareTag("Floor"));
            foreach (var c in overlaps)
            {
                var b = c.bounds;
                var moved = new Bounds(self.center + offset, self.size);
                if (!moved.Intersects(b)) continue;
                float right = b.max.x - moved.min.x, left = moved.max.x - b.min.x;
                float fwd = b.max.z - moved.min.z, back = moved.max.z - b.min.z;
                float m = Mathf.Min(Mathf.Min(right, left), Mathf.Min(fwd, back));
                if (m <= 0f) continue;
                if (m == right) offset.x += right;
                else if (m == left) offset.x -= left;
                else if (m == fwd) offset.z += fwd;
                else offset.z -= back;
            }
            return offset;
        }
    }
}
