// Stand-in for NavMeshSurface's build setting minRegionArea (regions smaller than it are dropped by a bake).
namespace Unity.AI.Navigation
{
    public partial class NavMeshSurface
    {
        public float minRegionArea { get; set; } = 2f;
    }
}
