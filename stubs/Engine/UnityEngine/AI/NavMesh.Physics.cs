// Stand-in wiring: the NavMesh bake treats the stand-in physics colliders as obstacles (walkers, triggers and walkable surfaces excluded).
using System.Linq;
using Unity.AI.Navigation;

namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        static NavMesh()
        {
            ObstacleQuery = probe => Physics.OverlapBox(probe.center, probe.extents).Any(c =>
                !c.isTrigger &&
                c.GetComponentInParent<NavMeshAgent>() == null &&
                !(c is CharacterController) &&
                c.GetComponent<NavMeshSurface>() == null &&
                c.GetComponentInParent<NavMeshModifier>() is not { ignoreFromBuild: true });
        }
    }
}
