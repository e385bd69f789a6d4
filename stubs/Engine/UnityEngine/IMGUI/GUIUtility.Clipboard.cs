// Stand-in for UnityEngine.GUIUtility's clipboard: the system copy buffer kept in memory.
namespace UnityEngine
{
    public static partial class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
