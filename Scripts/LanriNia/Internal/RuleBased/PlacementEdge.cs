using System;
using System.Linq;
using UnityEngine;
using LanriNia;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Represents an edge on an object where other objects can be placed
    /// </summary>
    public class PlacementEdge
    {
        /// <summary>
        /// Source object this edge belongs to
        /// </summary>
        public PelnoRoObj SourceObject { get; }
        
        /// <summary>
        /// Type of edge (front, back, left, right, top)
        /// </summary>
        public EdgeType Type { get; }
        
        /// <summary>
        /// Direction vector from the object
        /// </summary>
        public Vector3 Direction { get; set; }
        
        /// <summary>
        /// Whether this edge is actively tracked for placement
        /// </summary>
        public bool IsActive { get; set; } = true;
        
        /// <summary>
        /// Edge-specific custom position requirements (optional)
        /// </summary>
        public Vector3? Position { get; set; }
        
        /// <summary>
        /// Object types that can be placed on this edge
        /// </summary>
        public ObjectType[] AcceptedTypes { get; }
        
        /// <summary>
        /// Object currently occupying this edge, if any
        /// </summary>
        public PelnoRoObj OccupiedBy { get; set; }
        
        /// <summary>
        /// Create a new placement edge
        /// </summary>
        public PlacementEdge(PelnoRoObj source, EdgeType type, ObjectType[] acceptedTypes)
        {
            SourceObject = source;
            Type = type;
            // Direction is fixed from the source transform at construction, so rotating the source
            // later leaves it stale until it is reassigned through the setter.
            Direction = GetDirectionForEdgeType(type, source);
            AcceptedTypes = acceptedTypes;
        }
        
        /// <summary>
        /// Check if this edge is occupied
        /// </summary>
        public bool IsOccupied => OccupiedBy != null;
        
        /// <summary>
        /// Check if this edge accepts a particular object type
        /// </summary>
        public bool AcceptsType(ObjectType type)
        {
            // AcceptedTypes must be non-null; a null array throws here and in GetPriorityFor.
            return AcceptedTypes.Contains(type);
        }
        
        /// <summary>
        /// Get priority value for this edge with a particular object type
        /// </summary>
        public int GetPriorityFor(ObjectType type)
        {
            // Earlier entries in AcceptedTypes rank higher: with three accepted types, the first
            // scores 3, the last 1, and an unlisted type 0.
            int index = Array.IndexOf(AcceptedTypes, type);
            if (index < 0)
            {
                return 0;
            }
            
            return AcceptedTypes.Length - index;
        }
        
        /// <summary>
        /// Get the direction vector for a particular edge type
        /// </summary>
        private Vector3 GetDirectionForEdgeType(EdgeType type, PelnoRoObj source)
        {
            Transform transform = source.transform;
            
            switch (type)
            {
                case EdgeType.Front:
                    return transform.forward;
                case EdgeType.Back:
                    return -transform.forward;
                case EdgeType.Left:
                    return -transform.right;
                case EdgeType.Right:
                    return transform.right;
                // Top and any other edge type get world forward rather than a direction relative
                // to the source.
                default:
                    return Vector3.forward;
            }
        }
    }

    /// <summary>
    /// Configuration for an edge to be activated
    /// </summary>
    public struct EdgeDefinition
    {
        public EdgeType Type { get; set; }
        public ObjectType[] AcceptedTypes { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// Condition may be null, which the constructor allows by default.
        /// </summary>
        public Func<PelnoRoObj, bool> Condition { get; set; }
        
        public EdgeDefinition(EdgeType type, ObjectType[] acceptedTypes, bool isActive = true, Func<PelnoRoObj, bool> condition = null)
        {
            Type = type;
            AcceptedTypes = acceptedTypes;
            IsActive = isActive;
            Condition = condition;
        }
    }
} 
