// Stand-in for UnityMeshSimplifier: decimation by vertex clustering on a grid sized to the requested quality
// (a coarser method than the library's quadric error metric, with the same calls and results shape).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UnityMeshSimplifier
{
    public partial struct SimplificationOptions
    {
        public static readonly SimplificationOptions Default = new SimplificationOptions
        {
            PreserveBorderEdges = false, PreserveUVSeamEdges = false, PreserveUVFoldoverEdges = false,
            PreserveSurfaceCurvature = false, EnableSmartLink = true, VertexLinkDistance = double.Epsilon,
            MaxIterationCount = 100, Agressiveness = 7.0, ManualUVComponentCount = false, UVComponentCount = 2,
        };

        public bool PreserveBorderEdges;
        public bool PreserveUVSeamEdges;
        public bool PreserveUVFoldoverEdges;
        public bool PreserveSurfaceCurvature;
        public bool EnableSmartLink;
        public double VertexLinkDistance;
        public int MaxIterationCount;
        public double Agressiveness;
        public bool ManualUVComponentCount;
        public int UVComponentCount;
    }

    public partial class MeshSimplifier
    {
        Vector3[] vertices = Array.Empty<Vector3>();
        Vector2[] uv = Array.Empty<Vector2>();
        List<int[]> subMeshes = new List<int[]>();
        string sourceName;

        /// <summary>
        /// Stored but never read in this stub, so every option is ignored. UnityMeshSimplifier
        /// honours them, for example keeping border and UV seam edges when asked and stopping after
        /// MaxIterationCount passes.
        /// </summary>
        public SimplificationOptions SimplificationOptions { get; set; } = SimplificationOptions.Default;

        public void Initialize(Mesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            sourceName = mesh.name;
            vertices = mesh.vertices;
            uv = mesh.uv;
            subMeshes = Enumerable.Range(0, mesh.subMeshCount).Select(mesh.GetTriangles).ToList();
        }

        /// <summary>Keeps about <paramref name="quality"/> (0..1) of the triangles: vertices in one grid cell merge into one.</summary>
        public void SimplifyMesh(float quality)
        {
            quality = Mathf.Clamp01(quality);
            int triangles = subMeshes.Sum(s => s.Length) / 3;
            if (quality >= 1f || triangles == 0 || vertices.Length == 0) return;

            var bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
            float extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            if (extent <= 0f) return;
            // Triangle count scales roughly with the square of the grid resolution.
            int cells = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt(triangles * quality / 2f)));
            float cell = extent / cells;

            var cellIndex = new Dictionary<(int, int, int), int>();
            var remap = new int[vertices.Length];
            var newVertices = new List<Vector3>();
            var newUv = new List<Vector2>();
            var counts = new List<int>();
            for (int i = 0; i < vertices.Length; i++)
            {
                var p = vertices[i] - bounds.min;
                var key = ((int)(p.x / cell), (int)(p.y / cell), (int)(p.z / cell));
                if (!cellIndex.TryGetValue(key, out int index))
                {
                    index = newVertices.Count;
                    cellIndex[key] = index;
                    newVertices.Add(Vector3.zero);
                    newUv.Add(i < uv.Length ? uv[i] : Vector2.zero);
                    counts.Add(0);
                }
                newVertices[index] += vertices[i];
                counts[index]++;
                remap[i] = index;
            }
            for (int i = 0; i < newVertices.Count; i++) newVertices[i] /= counts[i];

            subMeshes = subMeshes.Select(tris =>
            {
                var kept = new List<int>();
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = remap[tris[t]], b = remap[tris[t + 1]], c = remap[tris[t + 2]];
                    if (a != b && b != c && a != c) kept.AddRange(new[] { a, b, c });
                }
                return kept.ToArray();
            }).ToList();
            vertices = newVertices.ToArray();
            uv = newUv.ToArray();
        }

        /// <summary>
        /// Only positions, the first UV set and the triangles survive in this stub, and normals are
        /// recomputed. UnityMeshSimplifier also carries normals, tangents, colors, bone weights and
        /// blend shapes over from the source mesh.
        /// </summary>
        public Mesh ToMesh()
        {
            var mesh = new Mesh { name = sourceName };
            mesh.vertices = vertices;
            if (uv.Length == vertices.Length) mesh.uv = uv;
            mesh.subMeshCount = subMeshes.Count;
            for (int i = 0; i < subMeshes.Count; i++) mesh.SetTriangles(subMeshes[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
