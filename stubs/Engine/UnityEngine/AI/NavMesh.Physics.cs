// Stand-in wiring: the NavMesh bake walks on the stand-in physics colliders' upward faces and treats colliders above the floor as
// obstacles (walkers, triggers and the surface's own collider excluded). The sources are gathered once per bake.
using System;
using System.Linq;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        /// <summary>The bake's two questions over the scene's colliders on <paramref name="layerMask"/>: is a box blocked, and is
        /// there walkable ground under a point (within a step above or below it).</summary>
        internal static (Func<Bounds, bool> blocked, Func<Vector3, float, bool> ground) BakeQueries(int layerMask)
        {
            var sources = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c != null && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && Source(c))
                .Select(c => (collider: c, box: c.Box)).ToList();
            var solids = sources.Where(s => !(s.collider is MeshCollider { convex: false }) && s.collider.GetComponent<NavMeshSurface>() == null).ToList();
            bool Blocked(Bounds probe)
            {
                var q = OrientedBox.FromQuery(probe.center, probe.extents, Quaternion.identity);
                return solids.Any(s => s.box.Penetrates(q, 1e-4f));
            }
            bool Ground(Vector3 p, float step) => sources.Any(s =>
                s.collider.Cast(p + Vector3.up * step, Vector3.down, 0f, out var d, out var n) && d <= 2f * step && n.y > 0.5f);
            return (Blocked, Ground);
        }

        private static bool Source(Collider c) =>
            !c.isTrigger &&
            c.GetComponentInParent<NavMeshAgent>() == null &&
            !(c is CharacterController) &&
            c.GetComponentInParent<NavMeshModifier>() is not { ignoreFromBuild: true };
    }
}
