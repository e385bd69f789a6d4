using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.AI;

namespace LanriNia.Internal.RuleBased
{
    /// <summary>
    /// Bakes the room's walkable area from the floor's NavMeshSurface once objects are in place and
    /// registers it so it is removed when the game exits.
    /// </summary>
    public static class DynamicNavMeshBuilder
    {
        public static void Build(UnityRoom room)
        {
            if (room?.Floor == null) return;
            var surface = room.Floor.GetComponent<NavMeshSurface>();
            if (surface == null) surface = room.Floor.AddComponent<NavMeshSurface>();
            Physics.SyncTransforms();
            surface.BuildNavMesh();
            surface.RemoveData();
            var instance = NavMesh.AddNavMeshData(surface.navMeshData);
            DynamicNavMeshRegistry.Register(surface.agentTypeID, instance);
        }
    }
}
