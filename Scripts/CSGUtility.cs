using UnityEngine;
using CSG.Internal;
using LanriNia.Internal;

public static class CSGUtility
{
    /// <summary>
    /// Enum for silhouette mesh generation methods.
    /// </summary>
    public enum SilhouetteMethod
    {
        /// <summary>
        /// ConvexHull also serves as the first pass of the hybrid cut.
        /// </summary>
        ConvexHull,
        VoxelBased,
        RadialDecomposition,
        AlphaShape
    }

    /// <summary>
    /// Creates a hole in the wall by subtracting the hole shape from the wall using a silhouette-based approach.
    /// </summary>
    /// <param name="wallObject">The wall GameObject to cut the hole in.</param>
    /// <param name="holeObject">The GameObject representing the hole shape.</param>
    /// <param name="localOffset">Local offset to position the silhouette relative to the wall.</param>
    /// <param name="method">The method to use for generating the silhouette. Defaults to RadialDecomposition.</param>
    /// <param name="silhouetteInsetScale">For RadialDecomposition and AlphaShape: scales silhouette inward (0.95 = 95%) to prevent edge-touching which causes fragmentation. Default 0.98 (98%).</param>
    /// <returns>A new GameObject representing the wall with the hole, or null if the operation failed.</returns>
    public static GameObject CreateHoleInWall(GameObject wallObject, GameObject holeObject, Vector3 localOffset, SilhouetteMethod method = SilhouetteMethod.RadialDecomposition, float silhouetteInsetScale = 0.98f)
    {
        // A hole object of null is rejected before cloning, so nothing is left behind.
        if (wallObject == null)
        {
            Debug.LogError("CSGUtility.CreateHoleInWall: wallObject is null");
            return null;
        }

        if (holeObject == null)
        {
            Debug.LogError("CSGUtility.CreateHoleInWall: holeObject is null");
            return null;
        }

        // Clone the wall
        GameObject wallCopyObject = Object.Instantiate(wallObject);
        // The copy is returned; the original wall is never modified.
        wallCopyObject.name = wallObject.name + " (With Hole)";

        // Create a silhouette object from the hole shape
        GameObject holeShapeObject = CreateSilhouetteGameObject(holeObject, wallObject, method, silhouetteInsetScale);

        if (holeShapeObject == null)
        {
            Debug.LogError("Failed to create silhouette object for " + (holeObject?.name ?? "null holeObject"));
            Object.Destroy(wallCopyObject);
            return null;
        }

        // Position the silhouette to match the hole object
        Vector3 worldOffset = wallObject.transform.TransformPoint(localOffset);
        // The silhouette's world position comes from localOffset in the wall's space, not from the
        // hole object's position.
        holeShapeObject.transform.position = worldOffset;
        holeShapeObject.transform.rotation = holeObject.transform.rotation;

        // Get wall mesh
        MeshFilter wallMeshFilter = wallCopyObject.GetComponentInChildren<MeshFilter>();
        if (wallMeshFilter == null)
        {
            Debug.LogError("CSGUtility.CreateHoleInWall: No MeshFilter found in " + wallObject.name);
            Object.Destroy(wallCopyObject);
            Object.Destroy(holeShapeObject);
            return null;
        }

        GameObject actualWallObject = wallMeshFilter.gameObject;

        // Match materials on hole object
        MeshRenderer holeMeshRenderer = holeShapeObject.GetComponent<MeshRenderer>();
        // Giving the cutter the wall's materials keeps the faces it adds to the cut tied to the
        // wall's materials.
        holeMeshRenderer.sharedMaterials = actualWallObject.GetComponent<Renderer>().sharedMaterials;

        // Perform CSG subtraction
        var result = Parabox.CSG.CSG.Subtract(actualWallObject, holeShapeObject);
        
        // Validate the result
        if (!ValidateCSGResult(result, wallCopyObject, holeShapeObject))
        {
            // ValidateCSGResult has already destroyed the copy and the silhouette on failure.
            return null;
        }

        // The result mesh is in world space, so it is mapped back into the wall's space before
        // being set on its filter.
        wallMeshFilter.sharedMesh = ConvertToLocalSpace(result.mesh, actualWallObject.transform);

        // Set materials
        Renderer renderer = actualWallObject.GetComponent<Renderer>();
        if (result.materials != null && result.materials.Count > 0)
        {
            renderer.sharedMaterials = result.materials.ToArray();
        }

        // Clean up hole shape object
        Object.Destroy(holeShapeObject);

        // Objects removed with Destroy disappear only at the end of the frame.
        return wallCopyObject;
    }

    /// <summary>
    /// Creates a hole in the wall using a hybrid approach: fast ConvexHull for initial carving,
    /// then Voxel/RadialDecomposition for precise shape, and final union to eliminate overlaps.
    /// </summary>
    /// <param name="wallObject">The wall GameObject to cut the hole in.</param>
    /// <param name="holeObject">The GameObject representing the hole shape.</param>
    /// <param name="localOffset">Local offset to position the silhouette relative to the wall.</param>
    /// <param name="secondMethod">The second method to use after ConvexHull (Voxel or RadialDecomposition).</param>
    /// <param name="convexHullInsetScale">Scale factor for ConvexHull silhouette (default 1.0).</param>
    /// <param name="secondMethodInsetScale">Scale factor for second method silhouette (should be very high like 0.98 for precision).</param>
    /// <returns>A new GameObject representing the wall with the hole, or null if the operation failed.</returns>
    public static GameObject CreateHoleWithHybridUnion(GameObject wallObject, GameObject holeObject, Vector3 localOffset,
        SilhouetteMethod secondMethod = SilhouetteMethod.RadialDecomposition, float convexHullInsetScale = 1.0f, float secondMethodInsetScale = 0.98f)
    {
        if (wallObject == null)
        {
            Debug.LogError("CSGUtility.CreateHoleWithHybridUnion: wallObject is null");
            return null;
        }

        if (holeObject == null)
        {
            Debug.LogError("CSGUtility.CreateHoleWithHybridUnion: holeObject is null");
            return null;
        }

        // Handle edge cases: if secondMethod is ConvexHull, just use regular method
        if (secondMethod == SilhouetteMethod.ConvexHull)
        {
            // A hybrid with ConvexHull twice would produce the same cut twice, so the single-pass
            // path is used.
            return CreateHoleInWall(wallObject, holeObject, localOffset, SilhouetteMethod.ConvexHull, convexHullInsetScale);
        }

        // Step 1a: Create both silhouettes FIRST (before any instantiation)
        GameObject convexSilhouette;
        using (RoomGenTimer.Scope("ConvexHull silhouette"))
        {
            convexSilhouette = CreateSilhouetteGameObject(holeObject, wallObject, SilhouetteMethod.ConvexHull, convexHullInsetScale);
        }
        
        GameObject secondSilhouette;
        using (RoomGenTimer.Scope($"{secondMethod} silhouette"))
        {
            secondSilhouette = CreateSilhouetteGameObject(holeObject, wallObject, secondMethod, secondMethodInsetScale);
        }

        // If one silhouette fails, the other is destroyed and the single-method path runs, which
        // builds its own silhouette again.
        if (convexSilhouette == null && secondSilhouette == null)
        {
            Debug.LogError("CSGUtility.CreateHoleWithHybridUnion: Both silhouette methods failed");
            return null;
        }

        if (convexSilhouette == null)
        {
            Debug.LogWarning($"CSGUtility.CreateHoleWithHybridUnion: ConvexHull failed, using {secondMethod} only");
            Object.Destroy(secondSilhouette);
            return CreateHoleInWall(wallObject, holeObject, localOffset, secondMethod, secondMethodInsetScale);
        }

        if (secondSilhouette == null)
        {
            Debug.LogWarning($"CSGUtility.CreateHoleWithHybridUnion: {secondMethod} failed, using ConvexHull only");
            Object.Destroy(convexSilhouette);
            return CreateHoleInWall(wallObject, holeObject, localOffset, SilhouetteMethod.ConvexHull, convexHullInsetScale);
        }

        // Step 1b: Position silhouettes before instantiating walls
        Vector3 worldOffset = wallObject.transform.TransformPoint(localOffset);
        Quaternion holeRotation = holeObject.transform.rotation;

        convexSilhouette.transform.position = worldOffset;
        convexSilhouette.transform.rotation = holeRotation;
        secondSilhouette.transform.position = worldOffset;
        secondSilhouette.transform.rotation = holeRotation;

        // Step 1c: NOW instantiate walls
        GameObject wallCopy1 = Object.Instantiate(wallObject);
        GameObject wallCopy2 = Object.Instantiate(wallObject);
        wallCopy1.name = wallObject.name + " (ConvexHole)";
        wallCopy2.name = wallObject.name + $" ({secondMethod}Hole)";

        // Step 2: Get mesh filters
        MeshFilter meshFilter1 = wallCopy1.GetComponentInChildren<MeshFilter>();
        MeshFilter meshFilter2 = wallCopy2.GetComponentInChildren<MeshFilter>();

        if (meshFilter1 == null || meshFilter2 == null)
        {
            Debug.LogError("CSGUtility.CreateHoleWithHybridUnion: No MeshFilter found in wall");
            CleanupHybridObjects(wallCopy1, wallCopy2, convexSilhouette, secondSilhouette);
            return null;
        }

        GameObject actualWall1 = meshFilter1.gameObject;
        GameObject actualWall2 = meshFilter2.gameObject;

        // Copy materials to silhouettes for proper CSG
        Material[] wallMaterials = actualWall1.GetComponent<Renderer>().sharedMaterials;
        convexSilhouette.GetComponent<MeshRenderer>().sharedMaterials = wallMaterials;
        secondSilhouette.GetComponent<MeshRenderer>().sharedMaterials = wallMaterials;

        // Step 3: Perform initial hole cuts
        Parabox.CSG.Model result1;
        using (RoomGenTimer.Scope("CSG.Subtract ConvexHull"))
        {
            result1 = Parabox.CSG.CSG.Subtract(actualWall1, convexSilhouette);
        }

        if (result1?.mesh == null || result1.mesh.vertexCount == 0)
        {
            Debug.LogWarning("CSGUtility.CreateHoleWithHybridUnion: ConvexHull subtraction failed");
            CleanupHybridObjects(wallCopy1, wallCopy2, convexSilhouette, secondSilhouette);
            // The fallback starts over from the original wall with the second method.
            return CreateHoleInWall(wallObject, holeObject, localOffset, secondMethod, secondMethodInsetScale);
        }

        // Immediately update mesh to prevent inconsistent state
        meshFilter1.sharedMesh = result1.mesh;

        // On failure the validator destroys only wall1's mesh object and the convex silhouette;
        // wallCopy2 and the second silhouette remain in the scene.
        if (!ValidateCSGResult(result1, actualWall1, convexSilhouette))
        {
            return null;
        }

        meshFilter1.sharedMesh = ConvertToLocalSpace(result1.mesh, actualWall1.transform);

        // Set materials for wall1 result
        if (result1.materials != null && result1.materials.Count > 0)
        {
            actualWall1.GetComponent<Renderer>().sharedMaterials = result1.materials.ToArray();
        }

        // Perform initial cut on second wall
        Parabox.CSG.Model result2;
        using (RoomGenTimer.Scope($"CSG.Subtract {secondMethod}"))
        {
            result2 = Parabox.CSG.CSG.Subtract(actualWall2, secondSilhouette);
        }

        if (result2?.mesh == null || result2.mesh.vertexCount == 0)
        {
            Debug.LogWarning($"CSGUtility.CreateHoleWithHybridUnion: {secondMethod} subtraction failed");
            // The convex cut succeeded, so wallCopy1 is returned on its own while the rest is
            // cleaned up.
            CleanupHybridObjects(null, wallCopy2, convexSilhouette, secondSilhouette);
            wallCopy1.name = wallObject.name + " (With Hole)";
            return wallCopy1;
        }

        // Immediately update mesh to prevent inconsistent state
        meshFilter2.sharedMesh = result2.mesh;

        if (!ValidateCSGResult(result2, actualWall2, secondSilhouette))
        {
            return null;
        }

        meshFilter2.sharedMesh = ConvertToLocalSpace(result2.mesh, actualWall2.transform);

        // Set materials for wall2 result
        if (result2.materials != null && result2.materials.Count > 0)
        {
            actualWall2.GetComponent<Renderer>().sharedMaterials = result2.materials.ToArray();
        }

        // Step 4: Union the results to eliminate overlaps
        Parabox.CSG.Model unionResult;
        using (RoomGenTimer.Scope("CSG.Union"))
        {
            // Both walls hold local-space meshes here, and their transforms give the union its
            // world placement.
            unionResult = Parabox.CSG.CSG.Union(actualWall1, actualWall2);
        }

        if (unionResult?.mesh == null || unionResult.mesh.vertexCount == 0)
        {
            Debug.LogWarning($"CSGUtility.CreateHoleWithHybridUnion: Union failed, using {secondMethod} result");
            CleanupHybridObjects(wallCopy1, null, convexSilhouette, secondSilhouette);
            wallCopy2.name = wallObject.name + " (With Hole)";
            // If the union fails, the second method's result is returned instead of the convex
            // one.
            return wallCopy2;
        }

        // Set the union result, converted to the wall's local space
        meshFilter1.sharedMesh = ConvertToLocalSpace(unionResult.mesh, actualWall1.transform);
        wallCopy1.name = wallObject.name + " (With Hole)";

        Renderer renderer = actualWall1.GetComponent<Renderer>();
        if (unionResult.materials != null && unionResult.materials.Count > 0)
        {
            renderer.sharedMaterials = unionResult.materials.ToArray();
        }

        // Clean up temporary objects
        CleanupHybridObjects(null, wallCopy2, convexSilhouette, secondSilhouette);

        return wallCopy1;
    }

    /// <summary>
    /// Helper method to clean up temporary objects in hybrid union.
    /// </summary>
    private static void CleanupHybridObjects(GameObject wall1, GameObject wall2, GameObject silhouette1, GameObject silhouette2)
    {
        // DestroyImmediate runs first; the later Destroy calls see destroyed objects as null
        // through Unity's equality check and therefore skip them.
        if (wall1 != null)
        {
            Object.DestroyImmediate(wall1);
        }

        if (wall2 != null)
        {
            Object.DestroyImmediate(wall2);
        }

        if (silhouette1 != null)
        {
            Object.DestroyImmediate(silhouette1);
        }

        if (silhouette2 != null)
        {
            Object.DestroyImmediate(silhouette2);
        }

        if (wall1 != null)
        {
            Object.Destroy(wall1);
        }

        if (wall2 != null)
        {
            Object.Destroy(wall2);
        }

        if (silhouette1 != null)
        {
            Object.Destroy(silhouette1);
        }

        if (silhouette2 != null)
        {
            Object.Destroy(silhouette2);
        }
    }

    /// <summary>
    /// Creates a silhouette GameObject from a hole shape (internal helper).
    /// </summary>
    private static GameObject CreateSilhouetteGameObject(GameObject holeObject, GameObject wallObject, SilhouetteMethod method, float silhouetteInsetScale = 0.98f)
    {
        if (holeObject == null)
            return null;

        // Depth is computed before the mesh so that the extrusion spans the whole wall.
        float extrudeDepth = CalculateExtrudeDepthFromWall(wallObject, holeObject);

        Mesh silhouetteMesh = SilhouetteFactory.CreateSilhouetteMesh(holeObject, method, extrudeDepth, silhouetteInsetScale);
        if (silhouetteMesh == null)
            return null;

        GameObject obj = new GameObject("Silhouette");
        MeshFilter meshFilter = obj.AddComponent<MeshFilter>();
        meshFilter.mesh = silhouetteMesh;

        MeshRenderer meshRenderer = obj.AddComponent<MeshRenderer>();
        obj.transform.position = holeObject.transform.position;
        obj.transform.rotation = holeObject.transform.rotation;
        // Z scale is forced to 1 so the hole's own depth scale does not shorten the computed
        // extrusion depth.
        obj.transform.localScale = new Vector3(holeObject.transform.localScale.x, holeObject.transform.localScale.y, 1.0f);

        return obj;
    }

    /// <summary>
    /// Calculates sufficient extrude depth to ensure the hole passes through the entire wall.
    /// Uses the wall's actual thickness (minimum dimension) and adds generous margin.
    /// Ensures the hole always extends to both sides of the wall.
    /// </summary>
    private static float CalculateExtrudeDepthFromWall(GameObject wallObject, GameObject holeObject)
    {
        // Try to get wall bounds first
        if (wallObject != null)
        {
            MeshFilter wallMeshFilter = wallObject.GetComponentInChildren<MeshFilter>();
            if (wallMeshFilter != null && wallMeshFilter.sharedMesh != null)
            {
                // Local bounds times the absolute lossy scale approximates world size and ignores
                // rotation.
                Bounds wallBounds = wallMeshFilter.sharedMesh.bounds;
                Vector3 wallScale = wallMeshFilter.transform.lossyScale;
                
                // Calculate world space dimensions
                float wallScaledWidth = wallBounds.size.x * Mathf.Abs(wallScale.x);
                float wallScaledHeight = wallBounds.size.y * Mathf.Abs(wallScale.y);
                float wallScaledDepth = wallBounds.size.z * Mathf.Abs(wallScale.z);
                
                // Find the minimum dimension (should be the wall's thickness)
                float wallThickness = Mathf.Min(wallScaledWidth, wallScaledHeight, wallScaledDepth);
                
                // Ensure minimum extrude depth is passing through both sides.
                if (wallThickness > 2.0f)
                {
                    // Used only when the wall is thicker than 2 units: for example, 3 units thick
                    // gives a depth of 6.
                    return wallThickness * 2.0f; // Twice the thickness to ensure coverage both ways
                }
            }
        }
        
        // Fallback: use hole bounds
        if (holeObject != null)
        {
            // For thin walls the hole's size decides: for example, a largest side of 1.2 gives
            // max(3.0, 2.0) = 3.0; the result is never below 2.
            Bounds holeBounds = BoundsUtils.Bounds(holeObject);
            float maxDim = Mathf.Max(Mathf.Max(holeBounds.size.x, holeBounds.size.y), holeBounds.size.z);
            // Use 2.5x hole size to ensure extrusion passes through hole
            return Mathf.Max(maxDim * 2.5f, 2.0f);
        }
        
        // Ultimate fallback
        return 2.5f;
    }

    /// <summary>
    /// Validates CSG result and cleans up on failure.
    /// </summary>
    private static bool ValidateCSGResult(Parabox.CSG.Model result, GameObject wallCopy, GameObject holeShapeObject)
    {
        // Every failure path destroys both objects passed in, so callers must not use them
        // afterwards.
        if (result == null)
        {
            Debug.LogError("CSG operation failed - CSG.Subtract returned null");
            Object.Destroy(wallCopy);
            Object.Destroy(holeShapeObject);
            return false;
        }

        Mesh subtractedMesh = result.mesh;
        if (subtractedMesh == null)
        {
            Debug.LogError("CSG operation failed - result.mesh is null");
            Object.Destroy(wallCopy);
            Object.Destroy(holeShapeObject);
            return false;
        }

        // An empty mesh also counts as failure.
        if (subtractedMesh.vertexCount == 0)
        {
            Debug.LogWarning("CSG operation produced empty mesh - this may indicate the hole completely removes the wall or degenerate geometry");
            Object.Destroy(wallCopy);
            Object.Destroy(holeShapeObject);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Converts a world-space mesh to local space relative to the target transform.
    /// </summary>
    private static Mesh ConvertToLocalSpace(Mesh worldMesh, Transform target)
    {
        // The copy leaves the CSG output mesh untouched.
        Mesh localMesh = Object.Instantiate(worldMesh);
        
        Vector3[] worldVertices = localMesh.vertices;
        Vector3[] localVertices = new Vector3[worldVertices.Length];
        
        for (int i = 0; i < worldVertices.Length; i++)
        {
            localVertices[i] = target.InverseTransformPoint(worldVertices[i]);
        }
        
        localMesh.vertices = localVertices;
        
        // Also fix normals
        if (localMesh.normals != null && localMesh.normals.Length > 0)
        {
            Vector3[] worldNormals = localMesh.normals;
            Vector3[] localNormals = new Vector3[worldNormals.Length];
            
            for (int i = 0; i < worldNormals.Length; i++)
            {
                // InverseTransformDirection ignores scale, so normals stay correct only under
                // uniform scale.
                localNormals[i] = target.InverseTransformDirection(worldNormals[i]);
            }
            
            localMesh.normals = localNormals;
        }
        
        // Bounds must be recalculated after the vertices move, or culling would use the old
        // world-space bounds.
        localMesh.RecalculateBounds();
        return localMesh;
    }
}
