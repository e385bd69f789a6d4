/*
 * Groups an object's triangles, flattened onto the root's local XY plane, into connected pieces
 * and picks the piece with the largest projected area. Each projected corner is snapped to an
 * integer grid key, and a union-find joins the keys of every triangle, so triangles sharing a
 * welded corner end up under one root. Analyze returns every kept triangle together with the key
 * set of the winning piece; callers keep a triangle by checking its keys against that set. ToKey
 * is exposed so callers can build keys the same way.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CSG.Internal
{
    /// <summary>
    /// Triangle connectivity analysis for the radial ray silhouette.
    /// Vertices closer than <c>1 / precision</c> (world units) are treated as
    /// the same point, so disconnected static fixtures can be excluded.
    /// </summary>
    internal static class RadialRaySilhouetteConnectivity
    {
        /// <summary>
        /// One flattened triangle: its corners, the grid keys that were unioned for them, and its
        /// unsigned projected area, which is the weight used to pick the winning component.
        /// </summary>
        internal readonly struct ProjectedTri
        {
            public readonly Vector2 A;
            public readonly Vector2 B;
            public readonly Vector2 C;
            public readonly (int, int) KA;
            public readonly (int, int) KB;
            public readonly (int, int) KC;
            public readonly float Area;

            public ProjectedTri(
                Vector2 a, Vector2 b, Vector2 c,
                (int, int) ka, (int, int) kb, (int, int) kc,
                float area)
            {
                A = a;
                B = b;
                C = c;
                KA = ka;
                KB = kb;
                KC = kc;
                Area = area;
            }
        }

        /// <summary>
        /// Projects every renderable triangle onto XY, welds coincident vertices
        /// (precision grid), unions triangles sharing welded vertices, and selects
        /// the component with the greatest total area. Only triangles in that
        /// component are returned, so disconnected static fixtures no longer
        /// inflate the silhouette.
        /// </summary>
        internal static (List<ProjectedTri> tris, HashSet<(int, int)> component) Analyze(
            GameObject obj, float precision)
        {
            // 2048 is only a starting capacity; the list and dictionary grow as usual, and
            // UnionFind doubles its arrays when full.
            var projected = new List<ProjectedTri>(2048);
            var keyToNode = new Dictionary<(int, int), int>(2048);
            var uf = new UnionFind(2048);

            using (LanriNia.Internal.RoomGenTimer.Scope("Connectivity: project+union"))
            foreach (MeshFilter mf in obj.GetComponentsInChildren<MeshFilter>())
            {
                Mesh mesh = mf.sharedMesh;
                if (mesh == null) continue;
                Vector3[] verts = mesh.vertices;
                int[] tris = mesh.triangles;
                // Each vertex goes to world space through its own mesh's transform, then into the
                // root's local space, so child meshes share one frame before Z is dropped.
                Transform root = obj.transform;
                Transform t = mf.transform;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    Vector3 wa = t.TransformPoint(verts[tris[i]]);
                    Vector3 wb = t.TransformPoint(verts[tris[i + 1]]);
                    Vector3 wc = t.TransformPoint(verts[tris[i + 2]]);
                    Vector3 la = root.InverseTransformPoint(wa);
                    Vector3 lb = root.InverseTransformPoint(wb);
                    Vector3 lc = root.InverseTransformPoint(wc);
                    var a = new Vector2(la.x, la.y);
                    var b = new Vector2(lb.x, lb.y);
                    var c = new Vector2(lc.x, lc.y);
                    // Area is half the absolute 2D cross product; triangles seen nearly edge-on,
                    // under 0.0001, are skipped before any key is made, so they never create nodes
                    // or link components.
                    float area = Mathf.Abs(VectorUtils.Cross2D(a, b, c)) * 0.5f;
                    if (area < 0.0001f) continue;

                    // Keys are rounded scaled coordinates: with precision 40, the point (0.51,
                    // 0.24) becomes (20.4, 9.6) and keys to (20, 10).
                    var ka = ToKey(a, precision);
                    var kb = ToKey(b, precision);
                    var kc = ToKey(c, precision);
                    int na = GetOrCreate(keyToNode, uf, ka);
                    int nb = GetOrCreate(keyToNode, uf, kb);
                    int nc = GetOrCreate(keyToNode, uf, kc);
                    // Two unions are enough to put all three corners under one root.
                    uf.Union(na, nb);
                    uf.Union(nb, nc);
                    projected.Add(new ProjectedTri(a, b, c, ka, kb, kc, area));
                }
            }

            // No usable triangles: the empty list comes with an empty component set.
            if (projected.Count == 0)
                return (projected, new HashSet<(int, int)>());

            int winnerRoot;
            using (LanriNia.Internal.RoomGenTimer.Scope("Connectivity: aggregate+select"))
            {
                var rootArea = new Dictionary<int, float>();
                foreach (var tri in projected)
                {
                    // Any corner's root identifies the triangle's component, because its three
                    // corners were unioned; KA is used.
                    int root = uf.Find(keyToNode[tri.KA]);
                    rootArea.TryGetValue(root, out float cur);
                    rootArea[root] = cur + tri.Area;
                }

                winnerRoot = -1;
                float best = -1f;
                // The strict comparison means a tie keeps whichever component the dictionary
                // enumeration reached first.
                foreach (var kvp in rootArea)
                    if (kvp.Value > best) { best = kvp.Value; winnerRoot = kvp.Key; }

                // The result lists grid keys, not triangles, so a triangle belongs to the winner
                // exactly when its keys appear here.
                var component = new HashSet<(int, int)>();
                foreach (var kvp in keyToNode)
                    if (uf.Find(kvp.Value) == winnerRoot) component.Add(kvp.Key);

                return (projected, component);
            }
        }

        /// <summary>
        /// The grid step is 1 / precision, so points that round to the same integer pair on both
        /// axes share a key and therefore a union-find node.
        /// </summary>
        internal static (int, int) ToKey(Vector2 p, float precision)
            => (Mathf.RoundToInt(p.x * precision), Mathf.RoundToInt(p.y * precision));

        private static int GetOrCreate(
            Dictionary<(int, int), int> map, UnionFind uf, (int, int) key)
        {
            if (!map.TryGetValue(key, out int node))
            {
                node = uf.AddNode();
                map[key] = node;
            }
            return node;
        }

        /// <summary>
        /// Array-backed disjoint sets with union by rank and path halving; nodes are dense integers
        /// handed out in creation order by AddNode.
        /// </summary>
        private class UnionFind
        {
            private int[] parent;
            private int[] rank;
            private int count;

            public UnionFind(int capacity)
            {
                parent = new int[capacity];
                rank = new int[capacity];
            }

            public int AddNode()
            {
                // When the arrays are full, both are doubled together so parent and rank always
                // keep the same length.
                if (count == parent.Length)
                {
                    System.Array.Resize(ref parent, parent.Length * 2);
                    System.Array.Resize(ref rank, rank.Length * 2);
                }
                parent[count] = count;
                return count++;
            }

            public int Find(int x)
            {
                while (parent[x] != x)
                {
                    // Path halving: each node on the way up is relinked to its grandparent,
                    // shortening later Find calls.
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            public void Union(int a, int b)
            {
                a = Find(a);
                b = Find(b);
                if (a == b) return;
                // The root of lower rank is attached under the higher one; rank grows only when
                // two equal-rank roots merge.
                if (rank[a] < rank[b]) (a, b) = (b, a);
                parent[b] = a;
                if (rank[a] == rank[b]) rank[a]++;
            }
        }
    }
}
