// Stand-in for UnityEngine.Rendering.GraphicsSettings: no render pipeline asset is set (nothing is rendered).
namespace UnityEngine.Rendering
{
    public abstract partial class RenderPipelineAsset : ScriptableObject
    {
    }

    public static partial class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}
