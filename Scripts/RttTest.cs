/*
 * Renders a mesh into a low-detail render texture once and shows the result on a test quad, using
 * a command buffer and texture created in Start and released in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

internal class RttTest : MonoBehaviour
{
    public MeshFilter meshFilter;
    public MeshRenderer meshRenderer;
    public GameObject meshObject;
    public string meshName;
    public List<GameObject> walls;

    private CommandBuffer commandBuffer;
    private RenderTexture renderTexture;

    public bool doRender = true;


    public void Start()
    {
        commandBuffer = new CommandBuffer();
        renderTexture = RenderToTextureUtility.CreateLowDetailRtt();

        RenderToTextureUtility.SetupTestQuad("testRender", renderTexture);
    }


    public void Update()
    {
        if (doRender)
        {
            RenderToTextureUtility.RenderObjectToTarget(
                meshFilter.sharedMesh,
                meshRenderer.sharedMaterial,
                meshObject,
                meshName,
                walls,
                commandBuffer,
                renderTexture
            );
            // Clearing the flag limits rendering to a single frame; setting doRender back to true
            // in the inspector triggers one more render.
            doRender = false;
        }
    }


    private void OnDestroy()
    {
        commandBuffer?.Dispose();
        if (renderTexture != null)
        {
            // Release frees the texture's GPU memory, and Destroy then removes the texture object
            // itself.
            renderTexture.Release();
            UnityEngine.Object.Destroy(renderTexture);
        }
    }
}
