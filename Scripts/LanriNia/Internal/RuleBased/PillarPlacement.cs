/*
 * Takes the Pillar-type objects from the context's to-place set and places them pair by pair
 * through PlacementValidator.TryPlace. Their heights are fitted and their transforms snapshotted
 * first. When a pair fails, every pillar placed in this pass gets its snapshot restored and moves
 * from PlacedObjects back to ToPlaceObjects. The snapshots hold position and rotation only, so the
 * height scaling survives a rollback. At the end, pillars not in PlacedObjects are removed from
 * ToPlaceObjects and deactivated.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Pillars always come in pairs. Pairs are spaced equally along the long axis,
    /// offset a quarter of the short axis from the centreline.
    /// Atomic: if any store/validate fails, all placed pillars this pass are rolled back.
    /// </summary>
    internal static class PillarPlacement
    {
        private const float shortAxisFraction = 0.25f;

        public static async UniTask PlacePillars(PlacementContext ctx)
        {
            var pillars = ctx.ToPlaceObjects
                .Where(o => o && o.AIVisualObject != null && o.AIVisualObject.ObjectType == ObjectType.Pillar)
                .ToList();

            // With fewer than two pillars nothing is paired, so the lone pillar, unless already in
            // PlacedObjects, is hidden straight away.
            if (pillars.Count < 2) { HideUnplaced(ctx, pillars); return; }

            // Integer division drops an odd pillar. For example, 5 pillars give 2 pairs, and the
            // fifth is never tried and is hidden at the end.
            int numPairs = pillars.Count / 2;
            var bounds = ctx.Room.Bounds;
            // A square room counts as long in X, because ties go to X.
            bool longIsX = bounds.size.x >= bounds.size.z;

            // Fit height first
            var paired = pillars.Take(numPairs * 2).ToList();
            foreach (var pillar in paired)
                PillarFitter.FitToRoomHeight(pillar, ctx.Room.Dimensions.y);

            Physics.SyncTransforms();

            // Snapshot positions and rotations for rollback
            List<System.ValueTuple<PelnoRoObj, Vector3, Quaternion>> snapshots = paired
                .Select(p => (p, p.transform.position, p.transform.rotation))
                .ToList();

            var placedThisPass = new List<PelnoRoObj>();

            for (int pair = 0; pair < numPairs; pair++)
            {
                var pillarA = paired[pair * 2];
                var pillarB = paired[pair * 2 + 1];

                var (posA, posB) = ComputePairPositions(bounds, longIsX, pair, numPairs);

                bool aOk = await PlacementValidator.TryPlace(ctx, pillarA, ctx.Room.Bounds,
                    posA, Quaternion.identity, $"Pillar pair {pair + 1}A");
                if (aOk) placedThisPass.Add(pillarA);

                // Short-circuiting means B is only tried when A succeeded; a failed A leaves B
                // untouched.
                bool bOk = aOk && await PlacementValidator.TryPlace(ctx, pillarB, ctx.Room.Bounds,
                    posB, Quaternion.identity, $"Pillar pair {pair + 1}B");
                if (bOk) placedThisPass.Add(pillarB);

                if (!aOk || !bOk)
                {
                    // Rollback covers every pillar in placedThisPass: the A of the failing pair
                    // and all earlier pairs that succeeded. A partial set of pairs is never kept.
                    Rollback(ctx, snapshots, placedThisPass);
                    HideUnplaced(ctx, pillars);
                    return;
                }
            }

            HideUnplaced(ctx, pillars);
        }

        private static (Vector3 a, Vector3 b) ComputePairPositions(Bounds bounds, bool longIsX, int pairIndex, int numPairs)
        {
            // Spaces pairs evenly without touching the ends. For numPairs = 2, t is 1/3 and 2/3.
            float t = (pairIndex + 1f) / (numPairs + 1f);

            float longAxisLength = longIsX ? bounds.size.x : bounds.size.z;
            float shortAxisLength = longIsX ? bounds.size.z : bounds.size.x;

            float longPos = (longIsX ? bounds.min.x : bounds.min.z) + longAxisLength * t;
            float centre = longIsX ? bounds.center.z : bounds.center.x;
            // Worked example: a room 8 by 4 with min.x 0 has long axis X and an offset of 4 × 0.25
            // = 1. Pair 1 of 2 sits at x ≈ 2.67, at z = centre.z − 1 and centre.z + 1. y is 0 in
            // both returned points.
            float offset = shortAxisLength * shortAxisFraction;

            if (!longIsX)
                return (new Vector3(centre - offset, 0f, longPos),
                        new Vector3(centre + offset, 0f, longPos));

            return (new Vector3(longPos, 0f, centre - offset),
                    new Vector3(longPos, 0f, centre + offset));
        }

        private static void Rollback(PlacementContext ctx,
            List<System.ValueTuple<PelnoRoObj, Vector3, Quaternion>> snapshots,
            List<PelnoRoObj> placedThisPass)
        {
            foreach (var (p, pos, rot) in snapshots)
            {
                // Pillars that were not placed in this pass keep their current transform and set
                // membership.
                if (!placedThisPass.Contains(p)) continue;

                ctx.PlacedObjects.Remove(p);
                ctx.ToPlaceObjects.Add(p);
                p.Placed = false;
                p.transform.position = pos;
                p.transform.rotation = rot;
            }
            // Syncs so that later physics queries see the restored transforms.
            Physics.SyncTransforms();
        }

        private static void HideUnplaced(PlacementContext ctx, List<PelnoRoObj> pillars)
        {
            foreach (var p in pillars)
            {
                // The Unity null check also skips destroyed pillars; only those absent from
                // PlacedObjects are taken out of ToPlaceObjects and deactivated.
                if (!p || ctx.PlacedObjects.Contains(p)) continue;
                ctx.ToPlaceObjects.Remove(p);
                if (p.gameObject) p.gameObject.SetActive(false);
            }
        }
    }
}
