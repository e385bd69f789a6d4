using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Renders one object, with the walls around it, into a small render texture from a camera
/// placed in front of the object and framing its bounds.
/// </summary>
internal static class RenderToTextureUtility
{
    private const int LowDetailSize = 256;
    private const float FieldOfView = 30f;

    /// <summary>A square low-resolution colour target with a depth buffer.</summary>
    public static RenderTexture CreateLowDetailRtt()
    {
        var rt = new RenderTexture(LowDetailSize, LowDetailSize, 16) { name = "LowDetailRtt" };
        rt.Create();
        return rt;
    }

    /// <summary>A quad in the scene showing the render texture, to look at the result.</summary>
    public static GameObject SetupTestQuad(string name, RenderTexture renderTexture)
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = name;
        quad.GetComponent<Renderer>().material = new Material(Shader.Find("Unlit/Texture")) { mainTexture = renderTexture };
        return quad;
    }

    /// <summary>
    /// Clears the target, frames the mesh's world bounds from its front and draws the mesh and
    /// every wall that has a mesh, through the command buffer.
    /// </summary>
    public static void RenderObjectToTarget(Mesh mesh, Material material, GameObject meshObject, string meshName,
                                            List<GameObject> walls, CommandBuffer commandBuffer, RenderTexture target)
    {
        commandBuffer.Clear();
        commandBuffer.name = "RenderToTexture " + meshName;
        commandBuffer.SetRenderTarget(target);
        commandBuffer.ClearRenderTarget(true, true, Color.clear);

        Matrix4x4 model = meshObject.transform.localToWorldMatrix;
        Bounds local = mesh.bounds;
        var world = new Bounds(model.MultiplyPoint3x4(local.center), Vector3.zero);
        Vector3 e = local.extents;
        for (int i = 0; i < 8; i++)
            world.Encapsulate(model.MultiplyPoint3x4(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));

        float radius = Mathf.Max(world.extents.magnitude, 0.01f);
        float distance = radius / Mathf.Sin(FieldOfView * 0.5f * Mathf.Deg2Rad);
        Vector3 forward = meshObject.transform.forward;
        Vector3 eye = world.center + forward * distance;
        Quaternion look = Quaternion.LookRotation(-forward, Vector3.up);
        Matrix4x4 view = Matrix4x4.TRS(eye, look, new Vector3(1f, 1f, -1f)).inverse;
        Matrix4x4 projection = Matrix4x4.Perspective(FieldOfView, (float)target.width / target.height, distance * 0.01f, distance + radius * 2f);
        commandBuffer.SetViewProjectionMatrices(view, projection);

        commandBuffer.DrawMesh(mesh, model, material);
        if (walls != null)
            foreach (var wall in walls)
            {
                if (wall == null) continue;
                var filter = wall.GetComponent<MeshFilter>();
                var renderer = wall.GetComponent<Renderer>();
                if (filter != null && filter.sharedMesh != null && renderer != null)
                    commandBuffer.DrawMesh(filter.sharedMesh, wall.transform.localToWorldMatrix, renderer.sharedMaterial);
            }

        Graphics.ExecuteCommandBuffer(commandBuffer);
    }
}
