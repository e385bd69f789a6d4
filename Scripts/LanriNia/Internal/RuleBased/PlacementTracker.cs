using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using LanriNia;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Tracks occupied positions and object relationships
    /// </summary>
    public class PlacementTracker
    {
        // Track all placed object bounds
        private readonly List<Bounds> allPlacedBounds = new();
        /// <summary>
        /// Maps each tracked GameObject to its current bounds so that a re-add or removal can find
        /// the exact entry in allPlacedBounds.
        /// </summary>
        private readonly Dictionary<GameObject, Bounds> objectToBounds = new();
        
        // Track objects on each surface
        private readonly Dictionary<GameObject, List<Bounds>> surfaceObjects = new();
        
        // Track objects on each wall
        private readonly Dictionary<Wall, List<Bounds>> wallObjects = new();
        
        /// <summary>
        /// Check if an object can be placed without overlapping any other objects
        /// </summary>
        public bool CanPlaceObject(Bounds objectBounds)
        {
            // This is a full 3D test, so objects stacked at different heights do not block each
            // other here.
            return !objectBounds.IntersectsWithAny(allPlacedBounds);
        }
        
        /// <summary>
        /// Check if an object can be placed without overlapping any other objects in XZ plane (ignoring Y-axis)
        /// </summary>
        public bool CanPlaceObjectXZ(Bounds objectBounds)
        {
            // Create a 2D bounds that ignores the Y component
            Bounds xzBounds = new Bounds(
                new Vector3(objectBounds.center.x, 0, objectBounds.center.z),
                new Vector3(objectBounds.size.x, 0.1f, objectBounds.size.z)
            );
            
            // Check against all placed bounds, also in XZ plane
            foreach (var placedBounds in allPlacedBounds)
            {
                // Both boxes are flattened to y = 0 with a height of 0.1, so any XZ overlap counts
                // as a collision whatever the heights are.
                Bounds placedXZBounds = new Bounds(
                    new Vector3(placedBounds.center.x, 0, placedBounds.center.z),
                    new Vector3(placedBounds.size.x, 0.1f, placedBounds.size.z)
                );
                
                if (xzBounds.Intersects(placedXZBounds))
                {
                    return false;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Add an object to the list of placed objects
        /// </summary>
        public void AddPlacedObject(Bounds bounds)
        {
            // Bounds added this way have no owner in objectToBounds, so only the Bounds overload
            // of RemovePlacedObject can drop them later.
            allPlacedBounds.Add(bounds);
        }
        
        public void AddPlacedObject(GameObject obj, Bounds bounds)
        {

            // Re-adding the same object replaces its old bounds rather than leaving a duplicate in
            // the global list.
            if (objectToBounds.TryGetValue(obj, out var oldBounds))
            {
                allPlacedBounds.Remove(oldBounds);
            }
            allPlacedBounds.Add(bounds);
            objectToBounds[obj] = bounds; // Always update!
        }
        

        /// <summary>
        /// Get the number of placed objects
        /// </summary>
        public int GetPlacedObjectCount()
        {
            return allPlacedBounds.Count;
        }
        
        /// <summary>
        /// Remove an object from tracking
        /// </summary>
        public void RemovePlacedObject(GameObject obj)
        {
            if (objectToBounds.TryGetValue(obj, out var bounds))
            {
                // List.Remove drops only the first equal entry, so if an untracked duplicate with
                // identical bounds exists, the one removed may be either.
                allPlacedBounds.Remove(bounds);
                objectToBounds.Remove(obj);
                RemoveFromSurfaceAndWallLists(bounds);
            }
        }

        private void RemoveFromSurfaceAndWallLists(Bounds bounds)
        {
            foreach (var list in surfaceObjects.Values.Concat(wallObjects.Values))
            {
                if (list.Remove(bounds))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Remove an object from tracking
        /// </summary>
        public void RemovePlacedObject(Bounds bounds)
        {
            // Try to find and remove the exact bounds object first
            if (allPlacedBounds.Remove(bounds))
            {
                RemoveFromSurfaceAndWallLists(bounds);
                // Also remove from objectToBounds if it exists there
                var gameObject = objectToBounds.FirstOrDefault(kvp => kvp.Value.Equals(bounds)).Key;
                if (gameObject != null)
                {
                    objectToBounds.Remove(gameObject);
                }
                return;
            }
            
            // If exact match not found, try to find by comparing center and size
            for (int i = allPlacedBounds.Count - 1; i >= 0; i--)
            {
                var existing = allPlacedBounds[i];
                // Bounds equality is by value, so this fallback matches the same boxes as the
                // exact Remove above and only runs when that found nothing.
                if (existing.center == bounds.center && existing.size == bounds.size)
                {
                    allPlacedBounds.RemoveAt(i);
                    
                    // Also remove from objectToBounds if it exists there
                    var gameObject = objectToBounds.FirstOrDefault(kvp => kvp.Value.Equals(existing)).Key;
                    if (gameObject != null)
                    {
                        objectToBounds.Remove(gameObject);
                    }
                    break;
                }
            }
        }
        
        /// <summary>
        /// Check if an object can be placed on a surface without overlapping other objects
        /// </summary>
        public bool CanPlaceOnSurface(GameObject surface, Bounds objectBounds)
        {
            // Only objects on the same surface are checked; the global list is not consulted here.
            var existingBounds = GetSurfaceObjects(surface);
            return !objectBounds.IntersectsWithAny(existingBounds);
        }
        
        /// <summary>
        /// Add an object to a surface's tracked objects
        /// </summary>
        public void AddSurfaceObject(GameObject surface, Bounds bounds)
        {
            if (!surfaceObjects.ContainsKey(surface))
            {
                surfaceObjects[surface] = new List<Bounds>();
            }
            
            surfaceObjects[surface].Add(bounds);
            // Surface items also go into the global list, so CanPlaceObject sees them as well.
            AddPlacedObject(bounds);
        }
        
        public void AddSurfaceObject(GameObject surface, GameObject obj, Bounds bounds)
        {
            if (!surfaceObjects.ContainsKey(surface))
            {
                surfaceObjects[surface] = new List<Bounds>();
            }
            
            surfaceObjects[surface].Add(bounds);
            AddPlacedObject(obj, bounds);
        }

        /// <summary>
        /// Check if an object can be placed on a wall without overlapping other objects
        /// </summary>
        public bool CanPlaceOnWall(Wall wall, Bounds objectBounds)
        {
            // Only bounds already on this wall are compared; objects on other walls or the floor
            // are ignored.
            var existingBounds = GetWallObjects(wall);
            return !objectBounds.IntersectsWithAny(existingBounds);
        }
        
        /// <summary>
        /// Add an object to a wall's tracked objects
        /// </summary>
        public void AddWallObject(Wall wall, Bounds bounds)
        {
            if (!wallObjects.ContainsKey(wall))
            {
                wallObjects[wall] = new List<Bounds>();
            }
            
            wallObjects[wall].Add(bounds);
            AddPlacedObject(bounds);
        }
        
        public void AddWallObject(Wall wall, GameObject obj, Bounds bounds)
        {
            if (!wallObjects.ContainsKey(wall))
            {
                wallObjects[wall] = new List<Bounds>();
            }
            
            wallObjects[wall].Add(bounds);
            AddPlacedObject(obj, bounds);
        }
        
        /// <summary>
        /// Get the bounds of all objects on a surface
        /// </summary>
        public List<Bounds> GetSurfaceObjects(GameObject surface)
        {
            // An unknown surface gets a fresh empty list that is not stored, so adding to the
            // returned list does not register anything.
            return surfaceObjects.GetValueOrDefault(surface, new List<Bounds>());
        }
        
        /// <summary>
        /// Get the bounds of all objects on a wall
        /// </summary>
        public List<Bounds> GetWallObjects(Wall wall)
        {
            return wallObjects.GetValueOrDefault(wall, new List<Bounds>());
        }
    }
} 
