using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// The free floor rectangles of a room. Placing an object cuts every rectangle it overlaps into
    /// the (overlapping) rectangles left on each side of it.
    /// </summary>
    public class Sections : IEnumerable<Section>
    {
        public List<Section> SectionList = new List<Section>();

        /// <summary>
        /// The whole room as one section, plus the room split into <paramref name="count"/> equal parts
        /// along <paramref name="axis"/> (parts thinner than <paramref name="minSize"/> are dropped).
        /// </summary>
        public static Sections FromSplit(Bounds room, Axis axis, int count, float minSize)
        {
            var result = new Sections();
            result.SectionList.Add(new Section(room, allowCenter: true, isFullRoom: true));
            if (count < 2) return result;
            bool alongX = axis != Axis.Z;
            float total = alongX ? room.size.x : room.size.z;
            float part = total / count;
            if (part < minSize) return result;
            for (int i = 0; i < count; i++)
            {
                var c = room.center;
                var s = room.size;
                if (alongX) { c.x = room.min.x + part * (i + 0.5f); s.x = part; }
                else { c.z = room.min.z + part * (i + 0.5f); s.z = part; }
                result.SectionList.Add(new Section(new Bounds(c, s), allowCenter: true));
            }
            return result;
        }

        /// <summary>
        /// Removes the footprint of <paramref name="occupied"/> from every section it overlaps (the
        /// full-room section excepted). Each cut section is replaced by the up to four maximal
        /// rectangles beside the footprint that are at least <paramref name="minDimension"/> on both
        /// sides; rectangles inside another section are dropped.
        /// </summary>
        public void SubtractAndCreateOverlappingXZ(Bounds occupied, float minDimension)
        {
            if (occupied.size == Vector3.zero) return;
            var next = new List<Section>();
            foreach (var s in SectionList)
            {
                var b = s.Bounds;
                bool overlaps = b.min.x < occupied.max.x && b.max.x > occupied.min.x && b.min.z < occupied.max.z && b.max.z > occupied.min.z;
                if (s.IsFullRoom || !overlaps) { next.Add(s); continue; }
                void Piece(float minX, float maxX, float minZ, float maxZ)
                {
                    if (maxX - minX < minDimension || maxZ - minZ < minDimension) return;
                    var c = new Vector3((minX + maxX) / 2f, b.center.y, (minZ + maxZ) / 2f);
                    next.Add(new Section(new Bounds(c, new Vector3(maxX - minX, b.size.y, maxZ - minZ)), allowCenter: false));
                }
                Piece(b.min.x, Mathf.Min(b.max.x, occupied.min.x), b.min.z, b.max.z);
                Piece(Mathf.Max(b.min.x, occupied.max.x), b.max.x, b.min.z, b.max.z);
                Piece(b.min.x, b.max.x, b.min.z, Mathf.Min(b.max.z, occupied.min.z));
                Piece(b.min.x, b.max.x, Mathf.Max(b.min.z, occupied.max.z), b.max.z);
            }
            var pieces = next.Where(s => !s.IsFullRoom).ToList();
            var kept = new List<Section>();
            for (int i = 0; i < pieces.Count; i++)
            {
                bool redundant = false;
                for (int j = 0; j < pieces.Count && !redundant; j++)
                    if (i != j && Contains(pieces[j].Bounds, pieces[i].Bounds) && (!Contains(pieces[i].Bounds, pieces[j].Bounds) || j < i))
                        redundant = true;
                if (!redundant) kept.Add(pieces[i]);
            }
            SectionList = next.Where(s => s.IsFullRoom).Concat(kept).ToList();
        }

        private static bool Contains(Bounds outer, Bounds inner) =>
            inner.min.x >= outer.min.x - 1e-4f && inner.max.x <= outer.max.x + 1e-4f && inner.min.z >= outer.min.z - 1e-4f && inner.max.z <= outer.max.z + 1e-4f;

        public IEnumerator<Section> GetEnumerator() => SectionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
