// Stand-in wiring: the NavMesh bake walks on the stand-in physics colliders' upward faces and treats colliders above the floor as
// obstacles (walkers, triggers and the surface's own collider excluded).
using System.Linq;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        static NavMesh()
        {
            ObstacleQuery = probe => Physics.OverlapBox(probe.center, probe.extents).Any(c => Source(c) && c.GetComponent<NavMeshSurface>() == null);
            GroundQuery = (p, step) => Physics.RaycastAll(p + Vector3.up * step, Vector3.down, 2f * step)
                .Any(h => h.normal.y > 0.5f && Source(h.collider));
        }

        private static bool Source(Collider c) =>
            !c.isTrigger &&
            c.GetComponentInParent<NavMeshAgent>() == null &&
            !(c is CharacterController) &&
            c.GetComponentInParent<NavMeshModifier>() is not { ignoreFromBuild: true };
    }
}
