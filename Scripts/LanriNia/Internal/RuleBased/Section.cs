using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// A free rectangle of floor (XZ footprint, floor to ceiling) that objects can be placed into.
    /// </summary>
    public class Section
    {
        public Bounds Bounds;
        /// <summary>Whether an object may be placed in the middle of this section.</summary>
        public bool AllowCenter;
        /// <summary>The section that spans the whole room; it is never cut.</summary>
        public bool IsFullRoom;

        public Section(Bounds bounds, bool allowCenter = true, bool isFullRoom = false)
        {
            Bounds = bounds;
            AllowCenter = allowCenter;
            IsFullRoom = isFullRoom;
        }

        public Vector3 size => Bounds.size;
        public Vector3 center => Bounds.center;
        public float Area() => Bounds.size.x * Bounds.size.z;

        public override string ToString() => $"Section {Bounds.center:F1} {Bounds.size.x:F1}x{Bounds.size.z:F1}{(IsFullRoom ? " (room)" : "")}";
    }
}
