// Stand-in for glTFast: loads a binary glTF (GLB) into the engine stand-in's objects — one child per mesh primitive
// with its Mesh (positions, normals, first UV set, indices) and a Material; skinned meshes get a SkinnedMeshRenderer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GLTFast
{
    public enum NameImportMethod { Original, OriginalUnique }
    public enum AnimationMethod { None, Legacy, Mecanim }

    public class ImportSettings
    {
        public NameImportMethod NodeNameMethod { get; set; } = NameImportMethod.Original;
        public AnimationMethod AnimationMethod { get; set; } = AnimationMethod.Legacy;
    }

    public interface IDeferAgent
    {
        bool ShouldDefer();
        Task BreakPoint();
    }

    /// <summary>Spreads work over frames; the stand-in parses in one go and only yields a frame between loads.</summary>
    public class TimeBudgetPerFrameDeferAgent : MonoBehaviour, IDeferAgent
    {
        /// <summary>
        /// In this stub the agent never defers and its break point completes at once. glTFast's
        /// TimeBudgetPerFrameDeferAgent asks to defer once the frame's time budget is spent, and
        /// then waits for the next frame.
        /// </summary>
        public bool ShouldDefer() => false;
        public Task BreakPoint() => Task.CompletedTask;
    }

    public interface IDownloadProvider { }

    public partial class GltfImport : IDisposable
    {
        JObject gltf;
        byte[] bin;
        public bool LoadingError { get; private set; }
        public bool LoadingDone { get; private set; }
        public Material[] Materials { get; private set; } = Array.Empty<Material>();

        /// <summary>
        /// Both arguments are ignored here, so no download provider or defer agent is ever used.
        /// glTFast fetches through the provider and paces its work with the agent.
        /// </summary>
        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null) { }

        public async Task<bool> Load(string url, ImportSettings importSettings = null)
        {
            try
            {
                var uri = new Uri(url, UriKind.RelativeOrAbsolute);
                // Only a local path or file URI is read, and only as GLB. glTFast also downloads
                // over HTTP and loads JSON .gltf files with external buffers.
                var path = uri.IsAbsoluteUri && uri.IsFile ? uri.LocalPath : url;
                return LoadBinary(await File.ReadAllBytesAsync(path), importSettings);
            }
            catch (Exception e) when (e is IOException || e is UriFormatException || e is UnauthorizedAccessException)
            {
                Debug.LogError($"[glTFast] {url}: {e.Message}");
                LoadingError = true;
                return false;
            }
        }

        public Task<bool> LoadGltfBinary(byte[] data, Uri uri = null, ImportSettings importSettings = null) => Task.FromResult(LoadBinary(data, importSettings));

        bool LoadBinary(byte[] data, ImportSettings importSettings)
        {
            LoadingDone = true;
            try
            {
                if (data == null || data.Length < 20 || BitConverter.ToUInt32(data, 0) != 0x46546C67) throw new InvalidDataException("not a GLB");
                int offset = 12;
                while (offset + 8 <= data.Length)
                {
                    int length = BitConverter.ToInt32(data, offset);
                    uint type = BitConverter.ToUInt32(data, offset + 4);
                    if (type == 0x4E4F534A) gltf = JObject.Parse(Encoding.UTF8.GetString(data, offset + 8, length));
                    else if (type == 0x004E4942) bin = data.Skip(offset + 8).Take(length).ToArray();
                    offset += 8 + length;
                }
                if (gltf == null) throw new InvalidDataException("GLB without JSON chunk");
                // Materials here use the Standard shader and carry only the glTF name, with no
                // colours or textures. glTFast builds each one from its glTF material's
                // properties.
                Materials = ((gltf["materials"] as JArray) ?? new JArray()).Select(m => new Material(Shader.Find("Standard")) { name = (string)m["name"] ?? "material" }).ToArray();
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is Newtonsoft.Json.JsonException || e is ArgumentException)
            {
                Debug.LogError("[glTFast] " + e.Message);
                LoadingError = true;
                return false;
            }
        }

        /// <summary>Builds the scene's nodes under <paramref name="parent"/>.</summary>
        public bool InstantiateMainScene(Transform parent)
        {
            if (gltf == null || LoadingError) return false;
            var nodes = gltf["nodes"] as JArray ?? new JArray();
            var scene = (gltf["scenes"] as JArray)?[(int?)gltf["scene"] ?? 0];
            var roots = (scene?["nodes"] as JArray)?.Select(n => (int)n) ?? Enumerable.Range(0, nodes.Count);
            foreach (var index in roots) Instantiate(index, nodes, parent);
            return true;
        }

        void Instantiate(int index, JArray nodes, Transform parent)
        {
            var node = (JObject)nodes[index];
            var go = new GameObject((string)node["name"] ?? "node" + index);
            go.transform.SetParent(parent, false);
            if (node["translation"] is JArray t) go.transform.localPosition = new Vector3(-(float)t[0], (float)t[1], (float)t[2]);
            if (node["scale"] is JArray s) go.transform.localScale = new Vector3((float)s[0], (float)s[1], (float)s[2]);
            if (node["rotation"] is JArray r) go.transform.localRotation = new Quaternion((float)r[0], -(float)r[1], -(float)r[2], (float)r[3]);
            if (node["mesh"] != null)
            {
                bool skinned = node["skin"] != null;
                var primitives = (JArray)gltf["meshes"][(int)node["mesh"]]["primitives"];
                for (int p = 0; p < primitives.Count; p++)
                {
                    var holder = primitives.Count == 1 ? go : new GameObject(go.name + "_" + p);
                    if (holder != go) holder.transform.SetParent(go.transform, false);
                    var mesh = BuildMesh((JObject)primitives[p]);
                    mesh.name = go.name;
                    int? mat = (int?)primitives[p]["material"];
                    var material = mat.HasValue && mat.Value < Materials.Length ? Materials[mat.Value] : new Material(Shader.Find("Standard"));
                    if (skinned)
                    {
                        // The renderer gets no bones, root bone or bind poses in this stub, unlike
                        // glTFast, which builds them from the node's skin.
                        var smr = holder.AddComponent<SkinnedMeshRenderer>();
                        smr.sharedMesh = mesh;
                        smr.sharedMaterial = material;
                    }
                    else
                    {
                        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                        holder.AddComponent<MeshRenderer>().sharedMaterial = material;
                    }
                }
            }
            foreach (var child in (node["children"] as JArray)?.Select(c => (int)c) ?? Enumerable.Empty<int>())
                Instantiate(child, nodes, go.transform);
        }

        Mesh BuildMesh(JObject primitive)
        {
            var attributes = (JObject)primitive["attributes"];
            var mesh = new Mesh();
            var positions = ReadFloats((int)attributes["POSITION"], 3);
            mesh.vertices = Enumerable.Range(0, positions.Length / 3).Select(i => new Vector3(-positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2])).ToArray();
            if (attributes["NORMAL"] != null)
            {
                var n = ReadFloats((int)attributes["NORMAL"], 3);
                mesh.normals = Enumerable.Range(0, n.Length / 3).Select(i => new Vector3(-n[i * 3], n[i * 3 + 1], n[i * 3 + 2])).ToArray();
            }
            if (attributes["TEXCOORD_0"] != null)
            {
                var uv = ReadFloats((int)attributes["TEXCOORD_0"], 2);
                mesh.uv = Enumerable.Range(0, uv.Length / 2).Select(i => new Vector2(uv[i * 2], 1f - uv[i * 2 + 1])).ToArray();
            }
            var indices = primitive["indices"] != null ? ReadIndices((int)primitive["indices"]) : Enumerable.Range(0, mesh.vertexCount).ToArray();
            // glTF winds counter-clockwise in a right-handed space; flipping X means reversing each triangle.
            for (int i = 0; i + 2 < indices.Length; i += 3) (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
            mesh.SetTriangles(indices, 0);
            if (attributes["NORMAL"] == null) mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        (byte[] data, int offset, int count, int stride, int componentType) View(int accessorIndex, int components)
        {
            var accessor = gltf["accessors"][accessorIndex];
            var view = gltf["bufferViews"][(int)accessor["bufferView"]];
            int componentType = (int)accessor["componentType"];
            int size = componentType switch { 5120 or 5121 => 1, 5122 or 5123 => 2, _ => 4 };
            int offset = ((int?)view["byteOffset"] ?? 0) + ((int?)accessor["byteOffset"] ?? 0);
            int stride = (int?)view["byteStride"] ?? size * components;
            return (bin, offset, (int)accessor["count"], stride, componentType);
        }

        float[] ReadFloats(int accessorIndex, int components)
        {
            var (data, offset, count, stride, _) = View(accessorIndex, components);
            var result = new float[count * components];
            for (int i = 0; i < count; i++)
                for (int c = 0; c < components; c++)
                    result[i * components + c] = BitConverter.ToSingle(data, offset + i * stride + c * 4);
            return result;
        }

        int[] ReadIndices(int accessorIndex)
        {
            var (data, offset, count, stride, type) = View(accessorIndex, 1);
            var result = new int[count];
            for (int i = 0; i < count; i++)
            {
                int at = offset + i * stride;
                result[i] = type switch { 5121 => data[at], 5123 => BitConverter.ToUInt16(data, at), _ => (int)BitConverter.ToUInt32(data, at) };
            }
            return result;
        }

        /// <summary>Frees the buffers kept only for instantiation.</summary>
        void DisposeRequiredForInstantiationData() => bin = null;

        public void Dispose()
        {
            gltf = null;
            bin = null;
        }
    }

    public abstract partial class GltfAssetBase : MonoBehaviour
    {
        public GltfImport Importer { get; protected set; }
        public ImportSettings ImportSettings { get; set; } = new ImportSettings();

        public Material GetMaterial(int index = 0) => Importer?.Materials.ElementAtOrDefault(index);

        /// <summary>
        /// This stub ignores materialGenerator and logger, while glTFast uses them to create
        /// materials and report messages.
        /// </summary>
        public virtual async Task<bool> Load(string gltfUrl, IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, object materialGenerator = null, object logger = null)
        {
            Importer = new GltfImport(downloadProvider, deferAgent);
            bool ok = await Importer.Load(gltfUrl, ImportSettings);
            if (ok) ok = Importer.InstantiateMainScene(transform);
            return ok;
        }
    }

    public partial class GltfAsset : GltfAssetBase
    {
        public string Url { get; set; }
        public bool LoadOnStartup { get; set; } = true;

        protected virtual async void Start()
        {
            if (LoadOnStartup && !string.IsNullOrEmpty(Url)) await Load(Url);
        }
    }
}

