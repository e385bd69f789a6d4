// Stand-in for UnityEngine.Shader, Material and MaterialPropertyBlock: named shaders and property bags (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        /// <summary>
        /// Ids are counted up from 1 in the order names are first requested, and IdToName maps an
        /// id back by scanning this table; an id never handed out becomes "#" followed by the
        /// number.
        /// </summary>
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, float> s_GlobalFloats = new Dictionary<string, float>();
        private static readonly Dictionary<string, Vector4> s_GlobalVectors = new Dictionary<string, Vector4>();

        public bool isSupported => true;
        public int renderQueue { get; set; } = 2000;
        public static int globalMaximumLOD { get; set; } = int.MaxValue;
        public int maximumLOD { get; set; } = int.MaxValue;

        /// <summary>
        /// Any non-empty name yields a shader, created on first request and reused afterwards,
        /// unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (s_Found)
            {
                if (!s_Found.TryGetValue(name, out var s)) s_Found[name] = s = new Shader { name = name };
                return s;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out var id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_Ids) return s_Ids.FirstOrDefault(kv => kv.Value == id).Key ?? ("#" + id);
        }

        public static void SetGlobalFloat(string name, float value) => s_GlobalFloats[name] = value;
        public static void SetGlobalFloat(int id, float value) => SetGlobalFloat(IdToName(id), value);
        public static float GetGlobalFloat(string name) => s_GlobalFloats.TryGetValue(name, out var v) ? v : 0f;
        public static void SetGlobalVector(string name, Vector4 value) => s_GlobalVectors[name] = value;
        public static void SetGlobalVector(int id, Vector4 value) => SetGlobalVector(IdToName(id), value);
        public static void SetGlobalColor(string name, Color value) => s_GlobalVectors[name] = value;
        public static void SetGlobalColor(int id, Color value) => SetGlobalColor(IdToName(id), value);
        /// <summary>
        /// Global keywords are ignored in this stub, unlike Unity, which turns them on or off for
        /// all shaders.
        /// </summary>
        public static void EnableKeyword(string keyword) { }
        public static void DisableKeyword(string keyword) { }
        public static void WarmupAllShaders() { }
        /// <summary>
        /// These report no properties, unlike Unity, which reads the shader's declared properties.
        /// </summary>
        public int FindPropertyIndex(string propertyName) => -1;
        public int GetPropertyCount() => 0;
    }

    /// <summary>Values set by name on a material or property block.</summary>
    public abstract class PropertyBag
    {
        internal readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

        internal T Get<T>(string name, T fallback = default) => m_Values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        internal void Put(string name, object value) => m_Values[name] = value;
    }

    public partial class Material : Object
    {
        private readonly PropertyBagImpl m_Props = new PropertyBagImpl();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private sealed class PropertyBagImpl : PropertyBag { }

        public Shader shader { get; set; }
        /// <summary>
        /// The getter gives back -1 until it is set, unlike Unity, which then reports the shader's
        /// queue.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        /// <summary>
        /// This is fixed at 1 and SetPass always succeeds, unlike Unity, where both depend on the
        /// shader's passes.
        /// </summary>
        public int passCount => 1;
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.m_Props.m_Values) m_Props.m_Values[kv.Key] = kv.Value;
            foreach (var k in source.m_Keywords) m_Keywords.Add(k);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public string[] shaderKeywords { get => m_Keywords.ToArray(); set { m_Keywords.Clear(); if (value != null) foreach (var k in value) m_Keywords.Add(k); } }

        /// <summary>
        /// Once a shader is assigned, every name counts as present, unlike Unity, which checks the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(string name) => m_Props.m_Values.ContainsKey(name) || shader != null;
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public bool HasFloat(string name) => HasProperty(name);
        public bool HasFloat(int id) => HasProperty(id);
        public bool HasColor(string name) => HasProperty(name);
        public bool HasColor(int id) => HasProperty(id);
        public bool HasTexture(string name) => HasProperty(name);
        public bool HasTexture(int id) => HasProperty(id);
        public bool HasVector(string name) => HasProperty(name);
        public bool HasVector(int id) => HasProperty(id);
        public bool HasInt(string name) => HasProperty(name);

        public void SetFloat(string name, float value) => m_Props.Put(name, value);
        public void SetFloat(int id, float value) => SetFloat(Shader.IdToName(id), value);
        public float GetFloat(string name) => m_Props.Get(name, 0f);
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int id, int value) => SetFloat(id, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int id) => (int)GetFloat(id);
        public void SetInteger(string name, int value) => SetFloat(name, value);
        public void SetInteger(int id, int value) => SetFloat(id, value);
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_Props.Put(name, value);
        public void SetColor(int id, Color value) => SetColor(Shader.IdToName(id), value);
        public Color GetColor(string name) => m_Props.Get(name, Color.white);
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetVector(string name, Vector4 value) => m_Props.Put(name, value);
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IdToName(id), value);
        public Vector4 GetVector(string name) => m_Props.Get(name, Vector4.zero);
        public Vector4 GetVector(int id) => GetVector(Shader.IdToName(id));
        public void SetTexture(string name, Texture value) => m_Props.Put(name, value);
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdToName(id), value);
        public Texture GetTexture(string name) => m_Props.Get<Texture>(name);
        public Texture GetTexture(int id) => GetTexture(Shader.IdToName(id));
        /// <summary>
        /// Offset and scale sit under their own keys, so a vector set as name plus "_ST" does not
        /// change them, unlike Unity, which keeps both in that one vector.
        /// </summary>
        public void SetTextureOffset(string name, Vector2 value) => m_Props.Put(name + "_ST_offset", value);
        public void SetTextureOffset(int id, Vector2 value) => SetTextureOffset(Shader.IdToName(id), value);
        public Vector2 GetTextureOffset(string name) => m_Props.Get(name + "_ST_offset", Vector2.zero);
        public void SetTextureScale(string name, Vector2 value) => m_Props.Put(name + "_ST_scale", value);
        public void SetTextureScale(int id, Vector2 value) => SetTextureScale(Shader.IdToName(id), value);
        public Vector2 GetTextureScale(string name) => m_Props.Get(name + "_ST_scale", Vector2.one);
        public void SetFloatArray(string name, float[] values) => m_Props.Put(name, values);
        public void SetFloatArray(int id, float[] values) => SetFloatArray(Shader.IdToName(id), values);
        public void SetVectorArray(string name, Vector4[] values) => m_Props.Put(name, values);
        public void SetVectorArray(int id, Vector4[] values) => SetVectorArray(Shader.IdToName(id), values);
        public void SetColorArray(string name, Color[] values) => m_Props.Put(name, values);
        public void SetMatrix(string name, Matrix4x4 value) => m_Props.Put(name, value);
        public void SetMatrix(int id, Matrix4x4 value) => SetMatrix(Shader.IdToName(id), value);
        public void SetBuffer(string name, object buffer) => m_Props.Put(name, buffer);
        public void SetOverrideTag(string tag, string value) => m_Props.Put("tag:" + tag, value);
        /// <summary>
        /// Only tags set through SetOverrideTag are found, and searchFallbacks is ignored, unlike
        /// Unity, which also reads the shader's tags.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => m_Props.Get("tag:" + tag, defaultValue);
        public void SetShaderPassEnabled(string passName, bool enabled) { }
        public bool SetPass(int pass) => true;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var kv in mat.m_Props.m_Values) m_Props.m_Values[kv.Key] = kv.Value;
        }
        public string[] GetTexturePropertyNames() => m_Props.m_Values.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray();
        public void GetTexturePropertyNames(List<string> outNames) { outNames.Clear(); outNames.AddRange(GetTexturePropertyNames()); }
        public int[] GetTexturePropertyNameIDs() => GetTexturePropertyNames().Select(Shader.PropertyToID).ToArray();
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public sealed partial class MaterialPropertyBlock : PropertyBag
    {
        public bool isEmpty => m_Values.Count == 0;
        public void Clear() => m_Values.Clear();
        public void SetFloat(string name, float value) => Put(name, value);
        public void SetFloat(int id, float value) => Put(Shader.IdToName(id), value);
        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int id) => Get(Shader.IdToName(id), 0f);
        public void SetColor(string name, Color value) => Put(name, value);
        public void SetColor(int id, Color value) => Put(Shader.IdToName(id), value);
        public Color GetColor(string name) => Get(name, Color.white);
        public Color GetColor(int id) => Get(Shader.IdToName(id), Color.white);
        public void SetVector(string name, Vector4 value) => Put(name, value);
        public void SetVector(int id, Vector4 value) => Put(Shader.IdToName(id), value);
        public Vector4 GetVector(string name) => Get(name, Vector4.zero);
        public void SetTexture(string name, Texture value) => Put(name, value);
        public void SetTexture(int id, Texture value) => Put(Shader.IdToName(id), value);
        public Texture GetTexture(string name) => Get<Texture>(name);
        public void SetInt(string name, int value) => Put(name, (float)value);
        public void SetInt(int id, int value) => Put(Shader.IdToName(id), (float)value);
        public void SetMatrix(string name, Matrix4x4 value) => Put(name, value);
    }
}
