// Stand-in for UnityEngine.Rendering.CommandBuffer: a recorded list of render commands that Graphics.ExecuteCommandBuffer
// replays in order. Target changes and clears act on the stand-in's render textures; mesh draws render nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer : IDisposable
    {
        internal readonly List<Action> m_Commands = new List<Action>();

        public string name { get; set; } = "";
        public int sizeInBytes => m_Commands.Count * 16;

        public void Clear() => m_Commands.Clear();
        public void SetRenderTarget(RenderTexture rt) => m_Commands.Add(() => RenderTexture.active = rt);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) =>
            m_Commands.Add(() => GL.Clear(clearDepth, clearColor, backgroundColor, depth));
        /// <summary>
        /// View and projection matrices and mesh or renderer draws record empty actions, so nothing
        /// is drawn, unlike Unity, which renders them into the active target.
        /// </summary>
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => m_Commands.Add(() => { });
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) => m_Commands.Add(() => { });
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => m_Commands.Add(() => { });
        public void Release() => m_Commands.Clear();
        public void Dispose() => Release();
    }
}

namespace UnityEngine
{
    public static partial class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer)
        {
            if (buffer == null) return;
            var previous = RenderTexture.active;
            foreach (var command in buffer.m_Commands) command();
            RenderTexture.active = previous;
        }
    }
}
