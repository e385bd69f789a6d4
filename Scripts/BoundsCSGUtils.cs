/*
 * Cuts an expanded region out of a list of boxes on the XZ plane, in place. Each box that overlaps
 * the region in both X and Z is removed and replaced by up to four slabs, one for each side that
 * sticks out. Every slab keeps the box's full height and its full extent along the other axis, and
 * it overhangs both of its ends by 0.05.
 */
using System.Collections.Generic;
using UnityEngine;

public static class BoundsCSGUtils
{
    public static void SubtractAndCreateOverlappingXZ(
        this List<Bounds> sections,
        Bounds fullBounds,
        float margin = 0.5f)
    {
        // Expand adds margin to the total size, which is half the margin per face, so the default
        // 0.5 moves each face out by 0.25.
        fullBounds.Expand(margin);

        // Iterating backwards means RemoveAt(i) and appending slabs at the end never shift
        // unvisited indices, and the appended slabs are never re-tested.
        for (int i = sections.Count - 1; i >= 0; i--)
        {
            var sectionBounds = sections[i];

            bool overlapX = sectionBounds.min.x < fullBounds.max.x && 
                            sectionBounds.max.x > fullBounds.min.x;
            bool overlapZ = sectionBounds.min.z < fullBounds.max.z && 
                            sectionBounds.max.z > fullBounds.min.z;

            // The comparisons are strict, so boxes that only touch the region's edge are kept
            // unchanged; Y overlap is not tested.
            if (!overlapX || !overlapZ) continue;

            sections.RemoveAt(i);

            var newSections = new List<Bounds>();

            // Left
            if (sectionBounds.min.x < fullBounds.min.x)
            {
                // For a section spanning x 0 to 10 and a region spanning x 4 to 6, size.x is 4.1
                // and the center is 2.0, so the slab spans -0.05 to 4.05.
                var size = new Vector3(
                    fullBounds.min.x - sectionBounds.min.x + 0.1f,
                    sectionBounds.size.y,
                    sectionBounds.size.z);

                // Slabs thinner than 1 in X or Z are dropped, and a survivor must also have a
                // BoundsUtils.Footprint above 1.
                if (size is { x: >= 1f, z: >= 1f })
                {
                    var center = new Vector3(
                        sectionBounds.min.x + size.x / 2f - 0.05f,
                        sectionBounds.center.y,
                        sectionBounds.center.z);

                    var b = new Bounds(center, size);
                    if (BoundsUtils.Footprint(b) > 1f)
                        newSections.Add(b);
                }
            }

            // Right
            if (sectionBounds.max.x > fullBounds.max.x)
            {
                var size = new Vector3(
                    sectionBounds.max.x - fullBounds.max.x + 0.1f,
                    sectionBounds.size.y,
                    sectionBounds.size.z);

                if (size is { x: >= 1f, z: >= 1f })
                {
                    var center = new Vector3(
                        fullBounds.max.x + size.x / 2f - 0.05f,
                        sectionBounds.center.y,
                        sectionBounds.center.z);

                    var b = new Bounds(center, size);
                    if (BoundsUtils.Footprint(b) > 1f)
                        newSections.Add(b);
                }
            }

            // Front
            if (sectionBounds.min.z < fullBounds.min.z)
            {
                var size = new Vector3(
                    sectionBounds.size.x,
                    sectionBounds.size.y,
                    fullBounds.min.z - sectionBounds.min.z + 0.1f);

                if (size is { x: >= 1f, z: >= 1f })
                {
                    var center = new Vector3(
                        sectionBounds.center.x,
                        sectionBounds.center.y,
                        sectionBounds.min.z + size.z / 2f - 0.05f);

                    var b = new Bounds(center, size);
                    if (BoundsUtils.Footprint(b) > 1f)
                        newSections.Add(b);
                }
            }

            // Back
            if (sectionBounds.max.z > fullBounds.max.z)
            {
                var size = new Vector3(
                    sectionBounds.size.x,
                    sectionBounds.size.y,
                    sectionBounds.max.z - fullBounds.max.z + 0.1f);

                if (size is { x: >= 1f, z: >= 1f })
                {
                    var center = new Vector3(
                        sectionBounds.center.x,
                        sectionBounds.center.y,
                        fullBounds.max.z + size.z / 2f - 0.05f);

                    var b = new Bounds(center, size);
                    if (BoundsUtils.Footprint(b) > 1f)
                        newSections.Add(b);
                }
            }

            sections.AddRange(newSections);
        }
    }
}
