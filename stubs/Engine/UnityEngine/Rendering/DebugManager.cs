// Stand-in for the render pipeline's DebugManager: holds whether its runtime debug UI is enabled (there is none to show).
namespace UnityEngine.Rendering
{
    public sealed partial class DebugManager
    {
        public static DebugManager instance { get; } = new DebugManager();
        public bool enableRuntimeUI { get; set; } = true;
    }
}
