// Stand-in for UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer, SkinnedMeshRenderer and LineRenderer: meshes
// hold their vertex data; renderer bounds come from the mesh and the transform. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Vector2[] m_Uv2 = Array.Empty<Vector2>();
        private Color[] m_Colors = Array.Empty<Color>();
        private readonly List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };

        public Mesh() { }

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = value ?? Array.Empty<Vector3>(); }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = value ?? Array.Empty<Vector3>(); }
        public Vector4[] tangents { get => (Vector4[])m_Tangents.Clone(); set => m_Tangents = value ?? Array.Empty<Vector4>(); }
        public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = value ?? Array.Empty<Vector2>(); }
        public Vector2[] uv2 { get => (Vector2[])m_Uv2.Clone(); set => m_Uv2 = value ?? Array.Empty<Vector2>(); }
        public Color[] colors { get => (Color[])m_Colors.Clone(); set => m_Colors = value ?? Array.Empty<Color>(); }
        public Color32[] colors32 { get => m_Colors.Select(c => (Color32)c).ToArray(); set => m_Colors = value?.Select(c => (Color)c).ToArray() ?? Array.Empty<Color>(); }
        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            // Unity recalculates bounds when triangles are assigned, but this setter leaves bounds
            // unchanged; only SetTriangles or RecalculateBounds update them here.
            set { m_SubMeshes.Clear(); m_SubMeshes.Add(value ?? Array.Empty<int>()); }
        }
        public int vertexCount => m_Vertices.Length;
        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set { while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>()); while (m_SubMeshes.Count > Math.Max(1, value)) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); }
        }
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true, even after UploadMeshData(true), which in Unity makes the mesh unreadable.
        /// </summary>
        public bool isReadable => true;
        public Rendering.IndexFormat indexFormat { get; set; }
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        public int blendShapeCount => 0;

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>(); m_Normals = Array.Empty<Vector3>(); m_Tangents = Array.Empty<Vector4>();
            m_Uv = Array.Empty<Vector2>(); m_Uv2 = Array.Empty<Vector2>(); m_Colors = Array.Empty<Color>();
            m_SubMeshes.Clear(); m_SubMeshes.Add(Array.Empty<int>());
            bounds = default;
        }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> outVertices) { outVertices.Clear(); outVertices.AddRange(m_Vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> outNormals) { outNormals.Clear(); outNormals.AddRange(m_Normals); }
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs?.ToArray(); else if (channel == 1) uv2 = uvs?.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; else if (channel == 1) uv2 = uvs; }
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs?.Select(v => (Vector2)v).ToList());
        public void GetUVs(int channel, List<Vector2> outUVs) { outUVs.Clear(); outUVs.AddRange(channel == 0 ? m_Uv : channel == 1 ? m_Uv2 : Array.Empty<Vector2>()); }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshes[submesh] = triangles ?? Array.Empty<int>();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        /// <summary>
        /// The topology is discarded and GetTopology always answers Triangles, while Unity keeps
        /// the topology given for each submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetTriangles(indices, submesh, true);
        public int[] GetTriangles(int submesh) => submesh >= 0 && submesh < m_SubMeshes.Count ? (int[])m_SubMeshes[submesh].Clone() : Array.Empty<int>();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public uint GetIndexCount(int submesh) => (uint)GetTriangles(submesh).Length;
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++) b.Encapsulate(m_Vertices[i]);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            var tris = triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var face = Vector3.Cross(m_Vertices[tris[i + 1]] - m_Vertices[tris[i]], m_Vertices[tris[i + 2]] - m_Vertices[tris[i]]);
                n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        /// <summary>
        /// Fills zero vectors, whereas Unity computes tangents from positions, normals and UVs.
        /// </summary>
        public void RecalculateTangents() { m_Tangents = new Vector4[m_Vertices.Length]; }
        public void Optimize() { }
        public void OptimizeIndexBuffers() { }
        public void OptimizeReorderVertexBuffer() { }
        public void MarkDynamic() { }
        public void MarkModified() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>
        /// Keeps only positions, normals and the first UV channel, and drops tangents, colors and
        /// uv2, which Unity keeps. Normals or UVs survive only if every source mesh supplied them
        /// for all its vertices.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>(); var subs = new List<List<int>>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int offset = verts.Count;
                var m = useMatrices ? ci.transform : Matrix4x4.identity;
                verts.AddRange(ci.mesh.m_Vertices.Select(v => m.MultiplyPoint3x4(v)));
                norms.AddRange(ci.mesh.m_Normals.Select(v => m.MultiplyVector(v).normalized));
                uvs.AddRange(ci.mesh.m_Uv);
                var tri = ci.mesh.GetTriangles(Math.Max(0, ci.subMeshIndex)).Select(t => t + offset).ToList();
                if (mergeSubMeshes) { if (subs.Count == 0) subs.Add(new List<int>()); subs[0].AddRange(tri); }
                else subs.Add(tri);
            }
            Clear();
            m_Vertices = verts.ToArray();
            m_Normals = norms.Count == verts.Count ? norms.ToArray() : Array.Empty<Vector3>();
            m_Uv = uvs.Count == verts.Count ? uvs.ToArray() : Array.Empty<Vector2>();
            m_SubMeshes.Clear();
            if (subs.Count == 0) subs.Add(new List<int>());
            foreach (var s in subs) m_SubMeshes.Add(s.ToArray());
            RecalculateBounds();
        }

        internal Mesh Copy()
        {
            var m = new Mesh { name = name };
            m.m_Vertices = (Vector3[])m_Vertices.Clone(); m.m_Normals = (Vector3[])m_Normals.Clone(); m.m_Tangents = (Vector4[])m_Tangents.Clone();
            m.m_Uv = (Vector2[])m_Uv.Clone(); m.m_Uv2 = (Vector2[])m_Uv2.Clone(); m.m_Colors = (Color[])m_Colors.Clone();
            m.m_SubMeshes.Clear(); foreach (var s in m_SubMeshes) m.m_SubMeshes.Add((int[])s.Clone());
            m.bounds = bounds;
            return m;
        }

        /// <summary>
        /// Every primitive is the same eight-corner box: stretched to height 2 for capsule and
        /// cylinder, flattened for plane and quad, with the plane scaled to 10 by 10. Unity builds
        /// real spheres, capsules and cylinders, and its quad lies in the XY plane, not XZ as here.
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            float h = 0.5f;
            var v = new List<Vector3>();
            foreach (var x in new[] { -h, h }) foreach (var y in new[] { -h, h }) foreach (var z in new[] { -h, h }) v.Add(new Vector3(x, type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? y * 2f : type == PrimitiveType.Plane || type == PrimitiveType.Quad ? 0f : y, z));
            m.m_Vertices = v.ToArray();
            m.m_SubMeshes[0] = new[] { 0, 1, 3, 0, 3, 2, 4, 6, 7, 4, 7, 5, 0, 4, 5, 0, 5, 1, 2, 3, 7, 2, 7, 6, 0, 2, 6, 0, 6, 4, 1, 5, 7, 1, 7, 3 };
            if (type == PrimitiveType.Plane) m.m_Vertices = m.m_Vertices.Select(p => new Vector3(p.x * 10f, 0, p.z * 10f)).ToArray();
            m.RecalculateBounds();
            return m;
        }
    }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private bool m_Instanced;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Instanced = false; } }
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && !m_Instanced) { m_Mesh = m_Mesh.Copy(); m_Instanced = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instanced = true; }
        }
    }

    public partial class Renderer : Component
    {
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        private bool m_Instanced;
        [SerializeField] private bool m_Enabled = true;
        private MaterialPropertyBlock m_Block;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Checks only the enabled and active state, while Unity reports whether any camera
        /// actually renders the object.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public bool forceRenderingOff { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => sharedMaterials = value == null ? Array.Empty<Material>() : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set { m_Materials = value ?? Array.Empty<Material>(); m_Instanced = false; } }
        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set => materials = value == null ? Array.Empty<Material>() : new[] { value };
        }
        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    m_Materials = m_Materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_Instanced = true;
                }
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = value ?? Array.Empty<Material>(); m_Instanced = true; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(m_Materials); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }
        public void SetSharedMaterials(List<Material> m) => sharedMaterials = m?.ToArray();
        public void SetMaterials(List<Material> m) => materials = m?.ToArray();
        public void SetPropertyBlock(MaterialPropertyBlock properties) => m_Block = properties;
        /// <summary>
        /// The material index is ignored and one block is kept for the whole renderer, while Unity
        /// keeps a block for each material.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => m_Block = properties;
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (var kv in m_Block.m_Values) dest.m_Values[kv.Key] = kv.Value;
        }
        public bool HasPropertyBlock() => m_Block != null && !m_Block.isEmpty;

        protected virtual Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>World axis-aligned box around the mesh bounds under the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
            set { }
        }
        public Bounds localBounds { get => BoundsMesh?.bounds ?? default; set { } }

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var ext = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        protected override Mesh BoundsMesh => sharedMesh;
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>
        /// Copies the rest pose without applying the bones, while Unity bakes the currently skinned
        /// pose. Assigning triangles also merges the source submeshes into one.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) return;
            mesh.Clear();
            if (sharedMesh == null) return;
            var src = sharedMesh.Copy();
            mesh.vertices = src.vertices;
            mesh.normals = src.normals;
            mesh.uv = src.uv;
            mesh.triangles = src.triangles;
            mesh.RecalculateBounds();
        }
        /// <summary>
        /// Blend shapes are not stored, so weights always read 0, unlike Unity.
        /// </summary>
        public float GetBlendShapeWeight(int index) => 0f;
        public void SetBlendShapeWeight(int index, float value) { }
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = Array.Empty<Vector3>();
        public int positionCount { get => m_Positions.Length; set => Array.Resize(ref m_Positions, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { m_Positions = (Vector3[])positions.Clone(); }
        public int GetPositions(Vector3[] positions) { Array.Copy(m_Positions, positions, Math.Min(positions.Length, m_Positions.Length)); return m_Positions.Length; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
