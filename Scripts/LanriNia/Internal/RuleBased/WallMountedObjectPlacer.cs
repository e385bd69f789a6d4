using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Hangs wall-mounted objects on the room's walls: doors and windows first, then the rest by
    /// size, each into the widest free stretch of a wall (a wall that does not yet hold the same kind
    /// of object is preferred), facing into the room.
    /// </summary>
    public static class WallMountedObjectPlacer
    {
        /// <summary>Free wall kept at each wall end and beside each placed object.</summary>
        private const float Margin = 0.3f;
        private const float Gap = 0.2f;
        private const float EyeLevel = 1.6f;
        private const float WindowCenterHeight = 1.5f;
        private const float CeilingClearance = 0.1f;

        public static bool IsWallObject(PelnoRoObj o) =>
            o != null && o.AIVisualObject is { ShouldBePlacedInRoom: true } v &&
            (v.ObjectType.IsWallMounted() || v.ObjectMounting.IsWallMounted());

        public static async UniTask<WallPlacementState> PlaceObjects(UnityRoom room)
        {
            var openSpaces = new Dictionary<int, List<FloatRange>>();
            for (int i = 0; i < room.Walls.Count; i++)
                openSpaces[i] = room.Walls[i].Length > 2 * Margin
                    ? new List<FloatRange> { new FloatRange(Margin, room.Walls[i].Length - Margin) }
                    : new List<FloatRange>();
            var placedOnWalls = new Dictionary<ObjectType, Dictionary<int, List<float>>>();

            var toPlace = room.AllObjects.Where(IsWallObject)
                .OrderByDescending(o => o.AIVisualObject.ObjectType.IsWallEmbedded())
                .ThenByDescending(o => LocalSize(o).x)
                .ThenBy(o => o.Name)
                .ToList();

            foreach (var obj in toPlace)
            {
                var size = LocalSize(obj);
                var type = obj.AIVisualObject.ObjectType;
                var usedWalls = placedOnWalls.TryGetValue(type, out var byWall) ? byWall.Keys.ToHashSet() : new HashSet<int>();

                var candidate = Enumerable.Range(0, room.Walls.Count)
                    .SelectMany(w => openSpaces[w].Select(r => (wall: w, range: r)))
                    .Where(c => c.range.Length >= size.x)
                    .OrderBy(c => usedWalls.Contains(c.wall) ? 1 : 0)
                    .ThenByDescending(c => c.range.Length)
                    .Select(c => ((int wall, FloatRange range)?)c)
                    .FirstOrDefault();

                if (candidate == null || size.y > room.Dimensions.y - CeilingClearance)
                {
                    obj.Placed = false;
                    obj.PlacedOnWallIndex = -1;
                    obj.gameObject.SetActive(false);
                    continue;
                }

                var (wallIndex, range) = candidate.Value;
                float along = range.Center;
                Hang(room, obj, wallIndex, along, size);

                var spaces = openSpaces[wallIndex];
                spaces.Remove(range);
                var left = new FloatRange(range.Min, along - size.x / 2f - Gap);
                var right = new FloatRange(along + size.x / 2f + Gap, range.Max);
                if (left.Length > 0.01f) spaces.Add(left);
                if (right.Length > 0.01f) spaces.Add(right);

                if (!placedOnWalls.TryGetValue(type, out byWall)) placedOnWalls[type] = byWall = new Dictionary<int, List<float>>();
                if (!byWall.TryGetValue(wallIndex, out var positions)) byWall[wallIndex] = positions = new List<float>();
                positions.Add(along);
            }

            Physics.SyncTransforms();
            foreach (var obj in toPlace.Where(o => o.Placed))
                await PostPlacement(room, obj);

            return new WallPlacementState(openSpaces, placedOnWalls);
        }

        /// <summary>Puts <paramref name="obj"/> on wall <paramref name="wallIndex"/> at <paramref name="along"/> metres from its start.</summary>
        public static void Hang(UnityRoom room, PelnoRoObj obj, int wallIndex, float along, Vector3 size)
        {
            var wall = room.Walls[wallIndex];
            var type = obj.AIVisualObject.ObjectType;
            bool embedded = type.IsWallEmbedded();
            float centerY = embedded && type != ObjectType.Window
                ? size.y / 2f
                : type == ObjectType.Window ? WindowCenterHeight : EyeLevel;
            centerY = Mathf.Clamp(centerY, size.y / 2f, room.Dimensions.y - CeilingClearance - size.y / 2f);

            var p = wall.Start + wall.Direction * along + wall.Normal * (embedded ? 0f : size.z / 2f);
            var roomPos = room.transform.position;
            var rot = Quaternion.LookRotation(wall.Normal3D, Vector3.up);
            obj.transform.rotation = rot;
            obj.transform.position = new Vector3(roomPos.x + p.x, roomPos.y, roomPos.z + p.y);
            Physics.SyncTransforms();
            var b = obj.gameObject.Bounds();
            obj.transform.position += new Vector3(roomPos.x + p.x - b.center.x, roomPos.y + centerY - b.center.y, roomPos.z + p.y - b.center.z);

            obj.gameObject.SetActive(true);
            obj.Placed = true;
            obj.PlacedOnWallIndex = wallIndex;
            obj.PlacedOnCeiling = false;
        }

        /// <summary>Ties a placed wall object to its wall: it fades with the wall and has convex colliders.</summary>
        public static UniTask PostPlacement(UnityRoom room, PelnoRoObj obj)
        {
            var wallGO = room.GetWallObject(obj.PlacedOnWallIndex);
            if (wallGO == null) return UniTask.CompletedTask;
            if (!room.WallAssociatedObjects.TryGetValue(obj.PlacedOnWallIndex, out var list))
                room.WallAssociatedObjects[obj.PlacedOnWallIndex] = list = new List<PelnoRoObj>();
            if (!list.Contains(obj)) list.Add(obj);
            var fade = obj.GetComponentInChildren<ObjectFade>();
            if (fade != null) fade.SetAttachedWall(wallGO);
            foreach (var mc in obj.GetComponentsInChildren<MeshCollider>())
                mc.convex = true;
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// How deep the click collider of a wall object reaches into the room: its own depth plus a
        /// margin, at most a tenth of the room's smaller side.
        /// </summary>
        public static float ClickColliderDepth(UnityRoom room, PelnoRoObj obj)
        {
            float depth = LocalSize(obj).z + 0.3f;
            float limit = Mathf.Max(0.3f, Mathf.Min(room.Dimensions.x, room.Dimensions.z) * 0.1f);
            return Mathf.Clamp(depth, 0.3f, limit);
        }

        /// <summary>Size of the object unrotated: x along the wall, y up, z out of the wall.</summary>
        private static Vector3 LocalSize(PelnoRoObj obj)
        {
            var rot = obj.transform.rotation;
            obj.transform.rotation = Quaternion.identity;
            Physics.SyncTransforms();
            var size = obj.gameObject.Bounds().size;
            obj.transform.rotation = rot;
            return size;
        }
    }
}
