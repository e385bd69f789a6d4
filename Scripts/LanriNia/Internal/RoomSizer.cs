/*
 * Sets room dimensions before the walls are built. When RoomArranger will restore the room from
 * cache and at least three saved wall vertices exist, the walls are rebuilt as a square with the
 * saved polygon's area. Otherwise width and depth are clamped to 7..14 and height to 3.2..4.5.
 * Width and depth are then raised to fit the footprints of objects meant for the room, and
 * AdjustWalls receives RoomDescription.Dimensions. Both paths finish by fitting the floor's
 * NavMeshSurface volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using LanriNia;
using Cysharp.Threading.Tasks;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Debug = UnityEngine.Debug;

namespace LanriNia.Internal
{
    // Handles room dimension calculation and adjustment
    public static class RoomSizer
    {
        /// <summary>
        /// The multipliers scale the square root of the total footprint into the smallest and
        /// largest wanted side; MaxRoomDimension caps width and depth.
        /// </summary>
        static readonly float MinRoomScaleMultiplier = 1.8f;
        static readonly float MaxRoomScaleMultiplier = 2f;
        private const float MaxRoomDimension = 14f;
        
        public static async UniTask CalculateAndApplyRoomDimensions(UnityRoom room, List<GameObject> objects, 
            List<Texture2D> roomPics, bool useLast, AIGameDefinition game)
        {
            if (RoomArranger.WillRestoreFromCache(room) && HasSavedWallVertices(game))
            {
                ApplySavedRoomGeometry(room, game);
                AdjustNavMeshCollectionVolume(room);
                return;
            }

            game.RoomDescription.ApproximateRoomWidth = Mathf.Clamp(game.RoomDescription.ApproximateRoomWidth, 7, MaxRoomDimension);
            game.RoomDescription.ApproximateRoomDepth = Mathf.Clamp(game.RoomDescription.ApproximateRoomDepth, 7, MaxRoomDimension);
            game.RoomDescription.ApproximateRoomHeight = Mathf.Clamp(game.RoomDescription.ApproximateRoomHeight, 3.2f, 4.5f);

            EnsureMinRoomScaleForObjects(objects, game);

            // All objects with a PelnoRoObj go to AdjustWalls, not only those that the sizing step
            // keeps through ShouldBePlacedInRoom.
            var placeableObjects = objects.Select(obj => obj.GetComponent<PelnoRoObj>())
                .Where(dfObj => dfObj != null);
            var dims = game.RoomDescription.Dimensions;
            room.AdjustWalls(new Vector3(dims[0], dims[1], dims[2]), game.RoomDescription.RoomShape, game, placeableObjects);

            AdjustNavMeshCollectionVolume(room);
        }

        private static bool HasSavedWallVertices(AIGameDefinition game) =>
            game?.RoomDescription?.WallVertices != null && game.RoomDescription.WallVertices.Length >= 3;

        private static void ApplySavedRoomGeometry(UnityRoom room, AIGameDefinition game)
        {
            var verts2 = game.RoomDescription.WallVertices.Select(v => new Vector2(v[0], v[1])).ToArray();
            float area = GeometryUtils.Area(verts2);
            // This is the side of a square with equal area: a polygon of area 36 gives 6 by 6, and
            // the 0.01 floor keeps the side at least 0.1. No objects are passed to AdjustWalls on
            // this path.
            float side = Mathf.Sqrt(Mathf.Max(area, 0.01f));
            var dims = new Vector3(side, game.RoomDescription.ApproximateRoomHeight, side);
            room.AdjustWalls(dims, game.RoomDescription.RoomShape, game, null);
        }

        private static void EnsureMinRoomScaleForObjects(List<GameObject> objects, AIGameDefinition game)
        {
            // Filter to only objects that should be placed in the room
            var placeableObjects = objects
                .Select(obj => obj.GetComponent<PelnoRoObj>())
                .Where(dfObj => dfObj?.AIVisualObject?.ShouldBePlacedInRoom == true)
                .ToList();
            
            if (placeableObjects.Count == 0)
                return;

            var totalObjectsArea = placeableObjects.Sum(dfObj => dfObj.Size.x * dfObj.Size.z);
            
            // Add space for required accessories
            var accessoryArea = EstimateAccessoryFootprint(placeableObjects);
            var totalArea = totalObjectsArea + accessoryArea;
            
            var maxObjDim = placeableObjects.Max(dfObj => Mathf.Max(dfObj.Size.x, dfObj.Size.z));

            // Example: a total area of 10 including accessories, with a largest object of 4 units,
            // gives minSide 5.69 and 7.2 from the object, so 7.2 is needed. maxSide is max(6.32,
            // 7.2) = 7.2, and width and depth both end at 7.2.
            var minSide = Mathf.Sqrt(totalArea) * MinRoomScaleMultiplier;
            var minSideFromSingleObj = maxObjDim * MinRoomScaleMultiplier;

            var minSideNeeded = Mathf.Max(minSide, minSideFromSingleObj);
            var maxSide = Mathf.Max(Mathf.Sqrt(totalArea) * MaxRoomScaleMultiplier, minSideNeeded);

            // The lower bound is not capped at 14, so a need above it wins, because Mathf.Clamp
            // returns the minimum for a value below it.
            game.RoomDescription.ApproximateRoomWidth = Mathf.Clamp(game.RoomDescription.ApproximateRoomWidth, 
                Mathf.Max(minSideNeeded, 7), 
                Mathf.Clamp(maxSide, 7, MaxRoomDimension));
            game.RoomDescription.ApproximateRoomDepth = Mathf.Clamp(game.RoomDescription.ApproximateRoomDepth,
                Mathf.Max(minSideNeeded, 7),
                Mathf.Clamp(maxSide, 7, MaxRoomDimension));
        }

        /// <summary>
        /// Each non-optional accessory required for an object's type adds 0.25 per listed side; one
        /// accessory on two sides adds 0.5.
        /// </summary>
        private static float EstimateAccessoryFootprint(List<PelnoRoObj> placeableObjects)
        {
            var extra = 0f;
            foreach (var obj in placeableObjects)
            {
                if (FurnitureRules.RequiredAccessories.TryGetValue(obj.AIVisualObject.ObjectType, out var rule))
                {
                    foreach (var acc in rule.RequiredAccessories)
                    {
                        if (!acc.Optional)
                        {
                            float perSide = 0.25f;
                            extra += acc.Sides.Length * perSide;
                        }
                    }
                }
            }
            return extra;
        }



        private static void AdjustNavMeshCollectionVolume(UnityRoom room)
        {
            var surface = room.Floor.GetComponent<NavMeshSurface>();
            Vector2[] floorVertices = room.GetFloorPolygon();

            float minX = floorVertices.Min(v => v.x);
            float maxX = floorVertices.Max(v => v.x);
            float minZ = floorVertices.Min(v => v.y);
            float maxZ = floorVertices.Max(v => v.y);

            // Here Vector2 y holds world z. The center is the middle of the floor polygon's
            // bounding box, raised to half height so the volume spans floor to ceiling, while its
            // size is room.Dimensions rather than the polygon's extent.
            var center = new Vector3((minX + maxX) / 2f, room.Dimensions.y / 2f, (minZ + maxZ) / 2f);
            
            surface.size = room.Dimensions;
            surface.center = center;
        }
    }
}
