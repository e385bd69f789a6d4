// Stand-in for Unity.AI.Navigation (NavMeshSurface, NavMeshModifier): bakes the stand-in NavMesh's walkable grid over the surface volume.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }

    public partial class NavMeshSurface : MonoBehaviour
    {
        private NavMeshDataInstance m_Instance;

        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.Volume;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        public Vector3 center { get; set; } = new Vector3(0, 2, 0);
        public LayerMask layerMask { get; set; } = ~0;
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; } = 0.25f;
        public float agentRadius { get; set; } = 0.3f;
        public float agentHeight { get; set; } = 1.8f;
        public NavMeshData navMeshData { get; set; }

        public static List<NavMeshSurface> activeSurfaces => FindObjectsByType<NavMeshSurface>(FindObjectsSortMode.None).ToList();

        public void BuildNavMesh()
        {
            RemoveData();
            var basePos = transform != null ? transform.position : Vector3.zero;
            var c = basePos + center;
            var floorY = c.y - size.y / 2f;
            var area = new Bounds(new Vector3(c.x, floorY, c.z), new Vector3(size.x, 0, size.z));
            area.min = new Vector3(area.min.x, floorY, area.min.z);
            var data = new NavMeshData { name = name + " NavMesh" };
            var obstacles = FindObjectsByType<NavMeshObstacle>(FindObjectsSortMode.None)
                .Where(o => o.enabled && o.carving && o.gameObject.activeInHierarchy)
                .Select(o => new Bounds(o.transform.position + o.center, Vector3.Scale(o.size, o.transform.lossyScale))).ToList();
            var (blocked, ground) = NavMesh.BakeQueries(layerMask);
            data.Build(area, overrideVoxelSize ? voxelSize : 0.25f, b => obstacles.Any(o => o.Intersects(b)) || blocked(b), agentRadius, agentHeight, ground);
            navMeshData = data;
            AddData();
        }

        public AsyncOperation UpdateNavMesh(NavMeshData data) { BuildNavMesh(); return new AsyncOperation(); }

        public void AddData()
        {
            if (navMeshData != null) m_Instance = NavMesh.AddNavMeshData(navMeshData);
        }

        public void RemoveData()
        {
            m_Instance.Remove();
            m_Instance = default;
        }

        private void OnEnable() => AddData();
        private void OnDisable() => RemoveData();
    }

    public partial class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
        public bool overrideGenerateLinks { get; set; }
        public bool generateLinks { get; set; }
        public bool AffectsAgentType(int agentTypeID) => true;
    }
}
