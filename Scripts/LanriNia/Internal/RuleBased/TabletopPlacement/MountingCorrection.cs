using UnityEngine;

namespace LanriNia.Internal.RuleBased.TabletopPlacement
{
    /// <summary>
    /// How an object is turned to rest on a surface for its mounting, and the size it then takes up.
    /// </summary>
    public static class MountingCorrection
    {
        /// <summary>
        /// Objects that lie on a surface are laid down on their longest side when they are taller than
        /// they are wide; upright and other mountings keep their orientation.
        /// </summary>
        public static (Quaternion rotation, Vector3 effectiveSize) Get(Vector3 size, ObjectMounting mounting)
        {
            if (mounting == ObjectMounting.OnSurface && size.y > Mathf.Max(size.x, size.z))
            {
                if (size.x >= size.z)
                    return (Quaternion.Euler(0f, 0f, 90f), new Vector3(size.y, size.x, size.z));
                return (Quaternion.Euler(90f, 0f, 0f), new Vector3(size.x, size.z, size.y));
            }
            return (Quaternion.identity, size);
        }
    }
}
