using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;
using UnityMeshSimplifier;

namespace AILib.Utils
{
    /// <summary>
    /// Runtime mesh decimation via the Unity Mesh Simplifier library.
    /// </summary>
    public static class MeshDecimationUtils
    {
        public static readonly bool Enabled = true;

        /// <summary>Cap applied to non-character geometry meshes (world, weapons, gear).</summary>
        public const int ObjectRenderTriangleCap = 10_000;

        /// <summary>Cap applied to player character/equipment meshes.</summary>
        public const int CharacterRenderTriangleCap = 50_000;

        /// <summary>
        /// Cap applied to collision meshes. Colliders need far less detail than render geometry,
        /// and physics mesh cost is per-triangle.
        /// </summary>
        public const int CollisionTriangleCap = 100;

        /// <summary>Maximum decimation passes per mesh before accepting the result.</summary>
        private const int MaxPasses = 5;

        /// <summary>
        /// A pass that removes less than this fraction of the triangles is treated as converged
        /// and decimation stops, so insensitive meshes don't grind through all passes.
        /// </summary>
        private const float MinPassProgress = 0.05f;

        /// <summary>Total triangle count of a mesh, summed across submeshes.</summary>
        public static int TriangleCount(Mesh mesh)
        {
            // Index counts are summed in a long so that very large meshes with many submeshes
            // cannot overflow before the division by 3.
            long indexCount = 0;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                indexCount += mesh.GetIndexCount(sub);
            }
            return (int)(indexCount / 3);
        }

        /// <summary>
        /// Decimates <paramref name="source"/> until it has at most <paramref name="triangleCap"/> triangles.
        /// Returns the source untouched when it is already under the cap or when Enabled is false.
        /// Simplification runs on a thread-pool thread so the main thread never hitches; the caller's
        /// await resumes on the main thread, which Unity requires for mesh assignment.
        /// The source is never destroyed.
        /// </summary>
        public static async UniTask<Mesh> DecimateToCap(
            Mesh source,
            int triangleCap,
            bool preserveSurface = true)
        {
            if (!Enabled)
            {
                return source;
            }

            Mesh current = source;
            int pass = 0;

            while (pass < MaxPasses)
            {
                int currentTris = TriangleCount(current);
                if (currentTris <= triangleCap)
                {
                    break;
                }

                var simplifier = new MeshSimplifier();
                simplifier.Initialize(current);
                // Surface preservation applies only to the first pass. Later passes drop the edge
                // constraints so a mesh that stalled under them can still shrink.
                simplifier.SimplificationOptions = MakeOptions(preserveSurface && pass == 0);

                // Approximate target-count simplification with the quality knob; later passes
                // only run while the previous one was still above the cap.
                float quality = Mathf.Clamp01((float)triangleCap / currentTris);

                await UniTask.RunOnThreadPool(() => simplifier.SimplifyMesh(quality),
                    cancellationToken: CancellationToken.None);
                // ToMesh, Destroy and the later mesh edits touch Unity objects, so they must run
                // after returning to the main thread.
                await UniTask.SwitchToMainThread();

                Mesh next = simplifier.ToMesh();
                // Only intermediate meshes made by earlier passes are destroyed. The caller's
                // source mesh is never destroyed.
                if (current != source)
                {
                    Object.Destroy(current);
                }

                int nextTris = TriangleCount(next);
                current = next;
                // A pass that leaves more than 95% of the triangles ends the loop, for example
                // 19,500 left out of 20,000. Its result is kept even if it is still above the cap.
                if (nextTris > currentTris * (1f - MinPassProgress))
                {
                    break;
                }
                pass++;
            }

            // The source is returned unchanged, with no rename or log, when no pass ran.
            if (current == source)
            {
                return source;
            }

            // Bounds are recomputed because the vertex set has changed.
            current.RecalculateBounds();
            current.name = $"{source.name}_d{triangleCap}";
            Debug.Log($"[MeshDecimation] '{source.name}': {TriangleCount(source):n0} → {TriangleCount(current):n0} tris (cap {triangleCap:n0})");
            return current;
        }

        private static SimplificationOptions MakeOptions(bool preserveSurface)
        {
            SimplificationOptions options = SimplificationOptions.Default;
            options.PreserveBorderEdges = preserveSurface;
            options.PreserveUVSeamEdges = preserveSurface;
            options.PreserveUVFoldoverEdges = preserveSurface;
            // Preserve mode uses the smallest positive distance. Otherwise 0.0001 is used.
            options.VertexLinkDistance = preserveSurface ? double.Epsilon : 0.0001;
            return options;
        }
    }
}
