using UnityEngine;
using UnityEngine.UI;
using Utils;

/// <summary>
/// Generates a curved mesh surface for displaying UI in a 3D environment.
/// Supports cylindrical and spherical curvature with subdivision for smooth results.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(MeshRenderer))]
[RequireComponent(typeof(MeshCollider))]
public class CurvedUIMeshGenerator : MonoBehaviour
{
    [Header("Mesh Settings")]
    [Tooltip("Width of the curved surface")]
    [SerializeField] private float width = 10f;

    [Tooltip("Height of the curved surface")]
    [SerializeField] private float height = 6f;

    [Tooltip("Number of horizontal subdivisions (more = smoother curve)")]
    [SerializeField, Range(5, 100)] private int subdivisionsX = 30;

    [Tooltip("Number of vertical subdivisions")]
    [SerializeField, Range(5, 100)] private int subdivisionsY = 20;

    [Header("Curve Settings")]
    [Tooltip("Curve type")]
    [SerializeField] private CurveType curveType = CurveType.Cylindrical;

    [Tooltip("Curve radius (higher = gentler curve)")]
    [SerializeField] private float curveRadius = 10f;

    [Tooltip("Curve amount (0 = flat, 1 = full)")]
    [SerializeField, Range(0f, 1f)] private float curveAmount = 0.5f;

    [Header("Canvas Settings")]
    [Tooltip("Reference to the Canvas that will render on this surface")]
    [SerializeField] private Canvas targetCanvas;

    [Tooltip("Render texture resolution")]
    [SerializeField] private Vector2Int renderTextureResolution = new Vector2Int(1920, 1080);

    [Header("Interaction")]
    [Tooltip("Enable raycast interaction")]
    [SerializeField] private bool enableInteraction = true;

    // Component references
    private MeshFilter meshFilter;
    private MeshRenderer meshRenderer;
    private MeshCollider meshCollider;

    // Render setup
    private RenderTexture renderTexture;
    private Material surfaceMaterial;
    private RectTransform canvasRect;

    public enum CurveType
    {
        Cylindrical,
        Spherical
    }

    /// <summary>
    /// The Canvas assigned to this curved surface.
    /// </summary>
    public Canvas TargetCanvas => targetCanvas;

    /// <summary>
    /// The render texture resolution applied to the offscreen canvas camera.
    /// </summary>
    public Vector2Int RenderTextureResolution => renderTextureResolution;

    private void Awake()
    {
        // Get component references
        meshFilter = GetComponent<MeshFilter>();
        meshRenderer = GetComponent<MeshRenderer>();
        meshCollider = GetComponent<MeshCollider>();

        // Setup render texture
        SetupRenderTexture();

        // Generate the curved mesh
        GenerateCurvedMesh();

        // Setup material and render texture
        SetupMaterial();

        // Setup canvas
        SetupCanvas();
    }

    private void OnValidate()
    {
        // Regenerate mesh when values change in editor
        if (Application.isPlaying && meshFilter != null)
        {
            GenerateCurvedMesh();
        }
    }

    private void SetupRenderTexture()
    {
        // On a refresh, the texture that is already bound to the material and camera gets
        // released. Both are then pointed at the new one by SetupMaterial and SetupCanvas.
        if (renderTexture != null)
        {
            renderTexture.Release();
        }

        // The 24-bit depth buffer is requested together with the colour buffer, with ARGB32
        // keeping alpha so the clear colour stays transparent.
        renderTexture = new RenderTexture(renderTextureResolution.x, renderTextureResolution.y, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        renderTexture.filterMode = FilterMode.Bilinear;
        renderTexture.wrapMode = TextureWrapMode.Clamp;
        renderTexture.anisoLevel = 0;
        renderTexture.antiAliasing = 1;  // Keep MSAA off for flat, non-mip UI content
        renderTexture.useMipMap = false;
        renderTexture.autoGenerateMips = false;

        renderTexture.Create();
    }

    /// <summary>
    /// Generates a curved mesh based on the current curve settings.
    /// </summary>
    private void GenerateCurvedMesh()
    {
        // A new Mesh is created on every call, including each runtime setter and OnValidate.
        var mesh = new Mesh();
        mesh.name = "Curved UI Mesh";

        // Calculate total vertices
        int vertexCount = (subdivisionsX + 1) * (subdivisionsY + 1);

        // Generate vertices
        Vector3[] vertices = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];

        for (int y = 0; y <= subdivisionsY; y++)
        {
            for (int x = 0; x <= subdivisionsX; x++)
            {
                // Vertices are stored row by row, so (x, y) sits at y * (subdivisionsX + 1) + x;
                // the triangle loop below relies on this layout. With 30 by 20 subdivisions a row
                // holds 31 vertices and the mesh has 31 * 21 = 651.
                int index = y * (subdivisionsX + 1) + x;

                // Calculate UV (0 to 1)
                float u = x / (float)subdivisionsX;
                float v = y / (float)subdivisionsY;
                uvs[index] = new Vector2(u, v);

                // Calculate flat position (in XY plane)
                float flatX = (u - 0.5f) * width;
                float flatY = (v - 0.5f) * height;

                // Apply curve
                Vector3 curvedPos = ApplyCurve(flatX, flatY, curveType);
                vertices[index] = curvedPos;

                // Calculate normal (for proper lighting)
                normals[index] = CalculateNormal(flatX, flatY, curveType);
            }
        }

        // Generate triangles
        int[] triangles = new int[subdivisionsX * subdivisionsY * 6];
        int triIndex = 0;

        for (int y = 0; y < subdivisionsY; y++)
        {
            for (int x = 0; x < subdivisionsX; x++)
            {
                int startIndex = y * (subdivisionsX + 1) + x;

                // First triangle
                triangles[triIndex++] = startIndex;
                // The vertex one row up is startIndex + (subdivisionsX + 1), and its right
                // neighbour is startIndex + (subdivisionsX + 2). Keeping the winding order the
                // same in both triangles keeps every quad facing the same way.
                triangles[triIndex++] = startIndex + (subdivisionsX + 1);
                triangles[triIndex++] = startIndex + 1;

                // Second triangle
                triangles[triIndex++] = startIndex + 1;
                triangles[triIndex++] = startIndex + (subdivisionsX + 1);
                triangles[triIndex++] = startIndex + (subdivisionsX + 2);
            }
        }

        // Assign to mesh
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        mesh.normals = normals;

        mesh.RecalculateBounds();
        meshFilter.mesh = mesh;

        // Update collider
        if (enableInteraction && meshCollider != null)
        {
            // The collider is assigned only when interaction is on. Otherwise it keeps whatever
            // sharedMesh it had before.
            meshCollider.sharedMesh = mesh;
        }
    }

    /// <summary>
    /// Applies curvature to a flat position.
    /// </summary>
    private Vector3 ApplyCurve(float x, float y, CurveType type)
    {
        switch (type)
        {
            case CurveType.Cylindrical:
                return ApplyCylindricalCurve(x, y);

            case CurveType.Spherical:
                return ApplySphericalCurve(x, y);

            default:
                return new Vector3(x, y, 0);
        }
    }

    /// <summary>
    /// Applies cylindrical curvature (curves around vertical axis).
    /// </summary>
    private Vector3 ApplyCylindricalCurve(float x, float y)
    {
        // Calculate angle from X position
        float angle = (x / curveRadius) * curveAmount;

        // - At center (x=0, angle=0): position = (0, y, 0)
        // - At edges: curves toward -Z axis
        float curvedX = Mathf.Sin(angle) * curveRadius;
        // 1 - cos keeps the centre at z = 0 and pushes the edges back. For angle 0.25 and radius
        // 10, the edge sits at x ≈ 2.47 and z ≈ -0.31.
        float curvedZ = -(1f - Mathf.Cos(angle)) * curveRadius;  // Negative moves toward -Z (away from camera)

        return new Vector3(curvedX, y, curvedZ);
    }

    /// <summary>
    /// Applies spherical curvature (curves in both X and Y axis).
    /// </summary>
    private Vector3 ApplySphericalCurve(float x, float y)
    {
        // Calculate angles from position
        float angleX = (x / curveRadius) * curveAmount;
        float angleY = (y / curveRadius) * curveAmount;

        // At center (x=0, y=0, angles=0): position = (0, 0, 0)
        float cosX = Mathf.Cos(angleX);
        float sinX = Mathf.Sin(angleX);
        float cosY = Mathf.Cos(angleY);
        float sinY = Mathf.Sin(angleY);

        // Calculate 3D position on sphere surface (curving toward -Z, away from camera)
        float curvedX = sinX * cosY * curveRadius;
        float curvedY = sinY * curveRadius;
        // Because cosX * cosY is 1 only at the centre, every other vertex lies behind the z = 0
        // plane. Here y is bent by sinY, so height is reduced the same way width is.
        float curvedZ = -(1f - cosX * cosY) * curveRadius;  // Negative moves toward -Z (away from camera)

        return new Vector3(curvedX, curvedY, curvedZ);
    }

    /// <summary>
    /// Calculates the surface normal for proper lighting.
    /// </summary>
    private Vector3 CalculateNormal(float x, float y, CurveType type)
    {
        // Get curved position
        Vector3 curvedPos = ApplyCurve(x, y, type);

        switch (type)
        {
            case CurveType.Cylindrical:
                // Direction of the curved position in the horizontal plane
                Vector3 horizontalDirection = new Vector3(curvedPos.x, 0, curvedPos.z).normalized;
                return horizontalDirection;

            case CurveType.Spherical:
                // Direction of the curved position
                Vector3 positionDirection = curvedPos.normalized;
                return positionDirection;

            default:
                return Vector3.forward;
        }
    }

    /// <summary>
    /// Sets up the material to display the render texture.
    /// </summary>
    private void SetupMaterial()
    {
        // Create material if not provided
        if (surfaceMaterial == null)
        {
            // Try to find a custom curved UI shader
            Shader curvedShader = Utils.ShaderCache.Find("UI/CurvedUISurface");

            if (curvedShader != null)
            {
                surfaceMaterial = new Material(curvedShader);
            }
            else
            {
                Debug.LogWarning("CurvedUIMeshGenerator: Could not find 'UI/CurvedUISurface' shader. Falling back to Unlit/Texture.");
                // Fallback to simple unlit shader
                surfaceMaterial = new Material(Shader.Find("Unlit/Texture"));
            }
        }

        // Apply render texture
        surfaceMaterial.mainTexture = renderTexture;

        // Apply material to mesh
        meshRenderer.material = surfaceMaterial;
    }

    /// <summary>
    /// Sets up the canvas for camera space rendering with offscreen rendering to texture.
    /// </summary>
    private void SetupCanvas()
    {
        // An explicitly assigned canvas takes priority. Only if none is set does the first Canvas
        // in the children get used.
        if (targetCanvas == null)
        {
            // Try to find canvas as child
            targetCanvas = GetComponentInChildren<Canvas>();
        }

        if (targetCanvas != null)
        {
            // Check if canvas already has a camera
            Camera canvasCamera = GetOrCreateCanvasCamera();

            // Render to texture setup
            canvasCamera.targetTexture = renderTexture;

            // Setup canvas render mode
            targetCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            targetCanvas.worldCamera = canvasCamera;
            targetCanvas.planeDistance = 10f;  // Render at distance 10 for better depth
            targetCanvas.targetDisplay = 0;     // Main display (doesn't affect RT rendering)

            // Ensure canvas has CanvasScaler for proper resolution
            if (targetCanvas.GetComponent<CanvasScaler>() == null)
            {
                var scaler = targetCanvas.gameObject.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                scaler.scaleFactor = 1f;  // 1:1 pixel mapping
                scaler.referencePixelsPerUnit = 100f;
            }

            // Position canvas properly in 3D space
            canvasRect = targetCanvas.GetComponent<RectTransform>();
            if (canvasRect != null)
            {
                // Position at plane distance for UI rendering
                canvasRect.localPosition = new Vector3(0, 0, targetCanvas.planeDistance);
                canvasRect.localRotation = Quaternion.identity;
                canvasRect.localScale = Vector3.one;
            }

            // Enable the extra shader channels on the canvas (TexCoord1/2, Normal, Tangent)
            targetCanvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1
                | AdditionalCanvasShaderChannels.TexCoord2
                | AdditionalCanvasShaderChannels.Normal
                | AdditionalCanvasShaderChannels.Tangent;

            // Force canvas update
            Canvas.ForceUpdateCanvases();
        }
    }

    /// <summary>
    /// Gets existing or creates a new camera for rendering the canvas to texture.
    /// </summary>
    private Camera GetOrCreateCanvasCamera()
    {
        // Check for existing camera as direct child
        Transform cameraChild = transform.Find("CanvasCamera");
        Camera canvasCamera = cameraChild?.GetComponent<Camera>();

        if (canvasCamera == null)
        {
            // Create camera as child
            GameObject cameraObj = new GameObject("CanvasCamera");
            cameraObj.transform.SetParent(transform);
            cameraObj.transform.localPosition = Vector3.zero;
            cameraObj.transform.localRotation = Quaternion.identity;

            canvasCamera = cameraObj.AddComponent<Camera>();

            // Configure for offscreen rendering
            canvasCamera.clearFlags = CameraClearFlags.SolidColor;
            canvasCamera.backgroundColor = new Color(0, 0, 0, 0);  // Transparent black

            // Use orthographic projection
            canvasCamera.orthographic = true;
            canvasCamera.orthographicSize = 100;

            // The aspect is set by hand from the texture size. For 1920 by 1080 that is about
            // 1.78.
            canvasCamera.aspect = (float)renderTextureResolution.x / renderTextureResolution.y;
            canvasCamera.nearClipPlane = 0.1f;
            canvasCamera.farClipPlane = 100f;
            // A lower depth renders earlier, so the texture is filled before the main camera draws
            // the surface.
            canvasCamera.depth = -100;  // Render before main camera

            // Critical: Only see UI layer
            canvasCamera.cullingMask = 1 << LayerMask.NameToLayer("UI");

            // Configure for RT rendering
            canvasCamera.enabled = true;
            canvasCamera.targetDisplay = 7;  // Use only a spare display index that avoids conflicts

            // Performance settings
            canvasCamera.useOcclusionCulling = false;
            canvasCamera.allowHDR = false;
            canvasCamera.allowMSAA = false;
            canvasCamera.allowDynamicResolution = false;
        }
        else
        {
            // Camera already exists, ensure its aspect is correct
            canvasCamera.aspect = (float)renderTextureResolution.x / renderTextureResolution.y;
        }

        return canvasCamera;
    }

    /// <summary>
    /// Updates the curve amount at runtime.
    /// </summary>
    public void SetCurveAmount(float amount)
    {
        // The setters clamp to the same ranges the inspector allows, so values from code stay
        // within 0 to 1, at least 0.1, and 5 to 100.
        curveAmount = Mathf.Clamp01(amount);
        GenerateCurvedMesh();
    }

    /// <summary>
    /// Updates the curve radius at runtime.
    /// </summary>
    public void SetCurveRadius(float radius)
    {
        // The 0.1 floor keeps the division by curveRadius finite.
        curveRadius = Mathf.Max(0.1f, radius);
        GenerateCurvedMesh();
    }

    /// <summary>
    /// Changes the curve type at runtime.
    /// </summary>
    public void SetCurveType(CurveType type)
    {
        curveType = type;
        GenerateCurvedMesh();
    }

    /// <summary>
    /// Updates subdivisions at runtime.
    /// </summary>
    public void SetSubdivisions(int x, int y)
    {
        subdivisionsX = Mathf.Clamp(x, 5, 100);
        subdivisionsY = Mathf.Clamp(y, 5, 100);
        GenerateCurvedMesh();
    }

    /// <summary>
    /// Refreshes the render texture and material (useful after changing resolution).
    /// </summary>
    public void RefreshSetup()
    {
        // Order matters here: the texture is created first, then bound to the material and to the
        // camera.
        SetupRenderTexture();
        SetupMaterial();
        SetupCanvas();
    }

    private void OnDestroy()
    {
        // Clean up render texture
        if (renderTexture != null)
        {
            renderTexture.Release();
        }

        // Clean up material
        if (surfaceMaterial != null)
        {
            // Destroy is deferred and only valid in play mode. Outside play mode, DestroyImmediate
            // is required.
            if (Application.isPlaying)
            {
                Destroy(surfaceMaterial);
            }
            else
            {
                DestroyImmediate(surfaceMaterial);
            }
        }

    }
}
