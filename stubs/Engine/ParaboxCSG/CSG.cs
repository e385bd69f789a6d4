// Stand-in for Parabox CSG (pb_CSG): boolean operations on meshes by BSP trees (the classic csg.js algorithm).
// Inputs are the GameObjects' meshes in world space; the result mesh is in world space, one submesh per material.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Parabox.CSG
{
    public sealed class Model
    {
        public Mesh mesh;
        public List<Material> materials = new List<Material>();
        public Model(Mesh mesh, List<Material> materials) { this.mesh = mesh; this.materials = materials; }
        public static implicit operator Mesh(Model m) => m?.mesh;
    }

    public static class CSG
    {
        public const float epsilon = 0.00001f;

        public static Model Union(GameObject lhs, GameObject rhs) => Op(lhs, rhs, (a, b) => { a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.AllPolygons()); });
        public static Model Subtract(GameObject lhs, GameObject rhs) => Op(lhs, rhs, (a, b) => { a.Invert(); a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert(); a.Build(b.AllPolygons()); a.Invert(); });
        public static Model Intersect(GameObject lhs, GameObject rhs) => Op(lhs, rhs, (a, b) => { a.Invert(); b.ClipTo(a); b.Invert(); a.ClipTo(b); b.ClipTo(a); a.Build(b.AllPolygons()); a.Invert(); });

        private static Model Op(GameObject lhs, GameObject rhs, System.Action<Node, Node> op)
        {
            var materials = new List<Material>();
            var a = new Node(Polygons(lhs, materials));
            var b = new Node(Polygons(rhs, materials));
            op(a, b);
            return ToModel(a.AllPolygons(), materials);
        }

        private static List<Polygon> Polygons(GameObject go, List<Material> materials)
        {
            var result = new List<Polygon>();
            var filter = go != null ? go.GetComponent<MeshFilter>() : null;
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null) return result;
            var m = go.transform.localToWorldMatrix;
            var verts = mesh.vertices;
            var normals = mesh.normals;
            var uvs = mesh.uv;
            var mats = go.GetComponent<Renderer>()?.sharedMaterials ?? new Material[0];
            int subs = Mathf.Max(1, mesh.subMeshCount);
            for (int s = 0; s < subs; s++)
            {
                var mat = s < mats.Length ? mats[s] : null;
                int mi = materials.IndexOf(mat);
                if (mi < 0) { materials.Add(mat); mi = materials.Count - 1; }
                var tris = mesh.subMeshCount > 0 ? mesh.GetTriangles(s) : mesh.triangles;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var vs = new List<Vertex>(3);
                    for (int k = 0; k < 3; k++)
                    {
                        int v = tris[i + k];
                        vs.Add(new Vertex(m.MultiplyPoint3x4(verts[v]),
                            v < normals.Length ? m.MultiplyVector(normals[v]).normalized : Vector3.zero,
                            v < uvs.Length ? uvs[v] : Vector2.zero));
                    }
                    var p = Polygon.Create(vs, mi);
                    if (p != null) result.Add(p);
                }
            }
            return result;
        }

        private static Model ToModel(List<Polygon> polygons, List<Material> materials)
        {
            var positions = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>();
            var subs = materials.Select(_ => new List<int>()).ToList();
            foreach (var p in polygons)
            {
                int b = positions.Count;
                foreach (var v in p.Vertices)
                {
                    positions.Add(v.Position);
                    normals.Add(v.Normal == Vector3.zero ? p.Plane.Normal : v.Normal);
                    uvs.Add(v.UV);
                }
                for (int i = 1; i < p.Vertices.Count - 1; i++) subs[p.Material].AddRange(new[] { b, b + i, b + i + 1 });
            }
            var mesh = new Mesh { name = "CSG" };
            mesh.vertices = positions.ToArray();
            mesh.normals = normals.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds();
            return new Model(mesh, materials);
        }

        /// <summary>
        /// Only the position, the normal and the first UV channel are carried through the
        /// operation. Parabox CSG's vertex also keeps colour, tangent and the further UV channels,
        /// so meshes built here lack those attributes.
        /// </summary>
        private struct Vertex
        {
            public Vector3 Position, Normal; public Vector2 UV;
            public Vertex(Vector3 p, Vector3 n, Vector2 uv) { Position = p; Normal = n; UV = uv; }
            public Vertex Flipped() => new Vertex(Position, -Normal, UV);
            public Vertex Lerp(Vertex o, float t) => new Vertex(Vector3.Lerp(Position, o.Position, t), Vector3.Lerp(Normal, o.Normal, t), Vector2.Lerp(UV, o.UV, t));
        }

        private struct Plane
        {
            public Vector3 Normal; public float W;
            public bool Valid => Normal.sqrMagnitude > 0.5f;
            public static Plane From(Vector3 a, Vector3 b, Vector3 c)
            {
                var n = Vector3.Cross(b - a, c - a);
                return n.sqrMagnitude < 1e-12f ? default : new Plane { Normal = n.normalized, W = Vector3.Dot(n.normalized, a) };
            }
            public Plane Flipped() => new Plane { Normal = -Normal, W = -W };

            private const int Coplanar = 0, Front = 1, Back = 2, Spanning = 3;

            public void Split(Polygon polygon, List<Polygon> coplanarFront, List<Polygon> coplanarBack, List<Polygon> front, List<Polygon> back)
            {
                int type = 0;
                var types = new int[polygon.Vertices.Count];
                for (int i = 0; i < types.Length; i++)
                {
                    float t = Vector3.Dot(Normal, polygon.Vertices[i].Position) - W;
                    types[i] = t < -epsilon ? Back : t > epsilon ? Front : Coplanar;
                    type |= types[i];
                }
                switch (type)
                {
                    case Coplanar: (Vector3.Dot(Normal, polygon.Plane.Normal) > 0 ? coplanarFront : coplanarBack).Add(polygon); break;
                    case Front: front.Add(polygon); break;
                    case Back: back.Add(polygon); break;
                    default:
                        var f = new List<Vertex>(); var b = new List<Vertex>();
                        for (int i = 0; i < types.Length; i++)
                        {
                            int j = (i + 1) % types.Length;
                            int ti = types[i], tj = types[j];
                            var vi = polygon.Vertices[i]; var vj = polygon.Vertices[j];
                            if (ti != Back) f.Add(vi);
                            if (ti != Front) b.Add(vi);
                            if ((ti | tj) == Spanning)
                            {
                                float t = (W - Vector3.Dot(Normal, vi.Position)) / Vector3.Dot(Normal, vj.Position - vi.Position);
                                var v = vi.Lerp(vj, t);
                                f.Add(v); b.Add(v);
                            }
                        }
                        if (f.Count >= 3) { var p = Polygon.Create(f, polygon.Material, polygon.Plane); if (p != null) front.Add(p); }
                        if (b.Count >= 3) { var p = Polygon.Create(b, polygon.Material, polygon.Plane); if (p != null) back.Add(p); }
                        break;
                }
            }
        }

        private sealed class Polygon
        {
            public List<Vertex> Vertices; public Plane Plane; public int Material;
            public static Polygon Create(List<Vertex> vertices, int material, Plane? plane = null)
            {
                var pl = plane ?? Plane.From(vertices[0].Position, vertices[1].Position, vertices[2].Position);
                return pl.Valid ? new Polygon { Vertices = vertices, Plane = pl, Material = material } : null;
            }
            public void Flip() { Vertices.Reverse(); for (int i = 0; i < Vertices.Count; i++) Vertices[i] = Vertices[i].Flipped(); Plane = Plane.Flipped(); }
        }

        private sealed class Node
        {
            private Plane? plane; private Node front, back; private List<Polygon> polygons = new List<Polygon>();
            public Node(List<Polygon> list) { Build(list); }
            private Node() { }

            public void Invert()
            {
                foreach (var p in polygons) p.Flip();
                if (plane.HasValue) plane = plane.Value.Flipped();
                front?.Invert(); back?.Invert();
                (front, back) = (back, front);
            }

            private List<Polygon> ClipPolygons(List<Polygon> list)
            {
                if (!plane.HasValue) return list.ToList();
                var f = new List<Polygon>(); var b = new List<Polygon>();
                foreach (var p in list) plane.Value.Split(p, f, b, f, b);
                f = front != null ? front.ClipPolygons(f) : f;
                b = back != null ? back.ClipPolygons(b) : new List<Polygon>();
                f.AddRange(b);
                return f;
            }

            public void ClipTo(Node bsp)
            {
                polygons = bsp.ClipPolygons(polygons);
                front?.ClipTo(bsp); back?.ClipTo(bsp);
            }

            public List<Polygon> AllPolygons()
            {
                var list = polygons.ToList();
                if (front != null) list.AddRange(front.AllPolygons());
                if (back != null) list.AddRange(back.AllPolygons());
                return list;
            }

            public void Build(List<Polygon> list, int depth = 0)
            {
                if (list.Count == 0) return;
                plane ??= list[0].Plane;
                var f = new List<Polygon>(); var b = new List<Polygon>();
                foreach (var p in list) plane.Value.Split(p, polygons, polygons, f, b);
                if (depth > 2000) { polygons.AddRange(f); polygons.AddRange(b); return; }
                if (f.Count > 0) { front ??= new Node(); front.Build(f, depth + 1); }
                if (b.Count > 0) { back ??= new Node(); back.Build(b, depth + 1); }
            }
        }
    }
}
