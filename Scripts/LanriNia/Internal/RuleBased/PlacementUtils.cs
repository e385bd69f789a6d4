using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LanriNia;
using Utils;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Ordering helpers for rule-based object placement
    /// </summary>
    public static class PlacementUtils
    {
        public static IOrderedEnumerable<PelnoRoObj> OrderByPlacementPriority(IEnumerable<PelnoRoObj> objects)
        {
            // Centerpieces come before chairs, then the order is by Index, with larger volume
            // first only to break ties within the same Index.
            return objects
                .OrderByDescending(obj => obj.AIVisualObject.IsCenterpiece)          // 1) Centerpieces first
                .ThenByDescending(obj => obj.AIVisualObject.ObjectType == ObjectType.Chair)  // 2) Chairs next
                .ThenBy(obj => obj.Index)                                             // 3) Original AI placement order
                .ThenByDescending(obj => obj.gameObject.Bounds().Volume());            // 4) Largest volume within same index
        }
    }
}
