/*
 * Adapts PelnoRo's IMeshProcessor to Unity rendering. RenderAnglesAsync writes the GLB bytes to a
 * uniquely named temporary file and loads it into a GameObject through AILib.MeshLoader. It then
 * picks a render style from the requested angle count, encodes each texture to PNG and destroys
 * the Unity objects. A finally block deletes the temporary file on every exit path. RotateGlb
 * forwards directly to PelnoRo.MeshOrientationFixer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using Bounds = PelnoRo.Bounds;
using Vector3 = PelnoRo.Vector3;

/// <summary>
/// Implements PelnoRo.IMeshProcessor using Unity-specific mesh operations.
/// Delegates to AILib.MeshLoader, MeshOrientationFixer, CompositeRenders, etc.
/// </summary>
internal class UnityMeshProcessorBridge : IMeshProcessor
{
    public Bounds GetBounds(byte[] glbBytes)
    {
        CoreServices.Logger?.LogWarning("[UnityMeshProcessor] GetBounds from raw bytes — returning unit bounds");
        return new Bounds { center = Vector3.zero, size = Vector3.one };
    }

    /// <summary>
    /// The GUID in "N" format is 32 hex digits, so concurrent calls write to different files.
    /// </summary>
    public async Task<byte[][]> RenderAnglesAsync(byte[] glbBytes, MeshRenderSettings settings, CancellationToken ct = default)
    {
        // 1. Write GLB to a temp file (MeshLoader requires a file path)
        string tempPath = Path.Combine(Application.temporaryCachePath, $"render_temp_{Guid.NewGuid():N}.glb");
        try
        {
            File.WriteAllBytes(tempPath, glbBytes);

            // 2. Load via AILib.MeshLoader
            GameObject loaded = await AILib.MeshLoader.Do("_temp", "_render", "", tempPath);
            if (loaded == null)
            {
                // A failed load yields an empty array rather than null; the finally block still
                // removes the file.
                return Array.Empty<byte[]>();
            }

            // 3. Route to LanriNia composite render based on angle count
            byte[][] results;
            // The style is chosen by angle count: 8 or more gives one perspective composite PNG,
            // exactly 1 gives one isometric PNG, and any other value, including 0, takes the
            // side-view branch.
            if (settings.AngleCount >= 8)
            {
                // 8+ angles → perspective grid composite
                Texture2D composite = LanriNia.Internal.CompositeRenders.GetPerspectiveCompositeRenders(
                    tempPath, loaded, settings.ElevationAngle);
                results = new[] { composite.EncodeToPNG() };
                // Each texture is destroyed once its PNG bytes have been taken, because the byte
                // array is all that is returned.
                UnityEngine.Object.Destroy(composite);
            }
            else if (settings.AngleCount == 1)
            {
                // Single iso view at 45° around the Y axis
                Texture2D composite = LanriNia.Internal.CompositeRenders.GetIsometricRender(
                    loaded, settings.ElevationAngle, 45f, settings.Width);
                results = new[] { composite.EncodeToPNG() };
                UnityEngine.Object.Destroy(composite);
            }
            else
            {
                // 2-7 angles → individual side views at 15° elevation
                Texture2D[] views = LanriNia.Internal.CompositeRenders.GetIndividualSideViews(loaded, 15f);
                results = new byte[views.Length][];
                for (int i = 0; i < views.Length; i++)
                {
                    results[i] = views[i].EncodeToPNG();
                    UnityEngine.Object.Destroy(views[i]);
                }
            }

            UnityEngine.Object.Destroy(loaded);
            return results;
        }
        finally
        {
            // Runs after a normal return, the empty-array return, or an exception.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public Vector3 GetScaledSize(byte[] glbBytes, Vector3 scale)
    {
        CoreServices.Logger?.LogWarning("[UnityMeshProcessor] GetScaledSize from bytes — returning scale");
        return scale;
    }

    public void RotateGlb(string filePath, float yAxisDegrees)
    {
        PelnoRo.MeshOrientationFixer.RotateGlb(filePath, yAxisDegrees);
    }
}
