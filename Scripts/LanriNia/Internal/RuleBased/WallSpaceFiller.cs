/*
 * Puts copies of already hung, duplicatable wall decorations into the open stretches the wall pass
 * left. Sources are taken in name order, round-robin across all walls and stretches, with the
 * longest stretch of each wall first. Each copy is registered and hung at the stretch's center.
 * Its stretch is then split into the two remainders on either side, and the copy is recorded in
 * the placement state by type and wall.
 */
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Fills long bare stretches of wall left by the wall-mounted pass with copies of the room's
    /// duplicatable wall decorations, one copy per stretch, within each type's room limit.
    /// </summary>
    public static class WallSpaceFiller
    {
        /// <summary>A stretch shorter than this stays bare.</summary>
        private const float MinStretch = 2.5f;

        public static void Fill(UnityRoom room, WallPlacementState state)
        {
            if (state?.OpenSpaces == null) return;
            var sources = room.AllObjects
                .Where(o => o.Placed && o.PlacedOnWallIndex >= 0 && o.AIVisualObject != null &&
                            !o.AIVisualObject.ObjectType.IsWallEmbedded() &&
                            ObjectDuplicator.CanDuplicate(o.AIVisualObject))
                .OrderBy(o => o.Name)
                .ToList();
            if (sources.Count == 0) return;

            int next = 0;
            for (int wallIndex = 0; wallIndex < room.Walls.Count; wallIndex++)
            {
                if (!state.OpenSpaces.TryGetValue(wallIndex, out var spaces)) continue;
                // The stretches are copied to a list first because the loop replaces them in
                // spaces as it goes; the remainders are not revisited in this pass.
                foreach (var range in spaces.Where(r => r.Length >= MinStretch).OrderByDescending(r => r.Length).ToList())
                {
                    // The turn advances even when the copy is then skipped, so with sources A and
                    // B and three stretches the tries go A, B, A.
                    var source = sources[next++ % sources.Count];
                    var type = source.AIVisualObject.ObjectType;
                    int count = room.AllObjects.Count(o => o.Placed && o.AIVisualObject?.ObjectType == type);
                    if (count >= type.MaxTotalInRoom()) continue;
                    var size = source.gameObject.Bounds().size;
                    var along = source.transform.rotation * Vector3.right;
                    // Width along the wall is the bounds' size projected on the source's right
                    // axis; a source turned 90 degrees about Y gives its z size.
                    float width = Mathf.Abs(Vector3.Dot(size, new Vector3(Mathf.Abs(along.x), 0, Mathf.Abs(along.z))));
                    if (width > range.Length) continue;

                    var dup = ObjectDuplicator.CreateDuplicate(source, room, "wall");
                    if (dup == null) continue;
                    room.Register(dup);
                    WallMountedObjectPlacer.Hang(room, dup, wallIndex, range.Center, new Vector3(width, size.y, Mathf.Min(size.x, size.z)));
                    spaces.Remove(range);
                    spaces.Add(new FloatRange(range.Min, range.Center - width / 2f));
                    spaces.Add(new FloatRange(range.Center + width / 2f, range.Max));
                    WallMountedObjectPlacer.PostPlacement(room, dup);
                    if (!state.PlacedOnWalls.TryGetValue(type, out var byWall)) state.PlacedOnWalls[type] = byWall = new();
                    if (!byWall.TryGetValue(wallIndex, out var list)) byWall[wallIndex] = list = new();
                    list.Add(range.Center);
                }
            }
            Physics.SyncTransforms();
        }
    }
}
