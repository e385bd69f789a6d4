/*
 * Reads and rewrites materials on Unity renderers. It can pull a base-color texture out as a data
 * URI, switch materials to alpha blending, turn on emission, or replace materials with a custom
 * shader chosen by enum name. Texture discovery works the same way in two places: a fixed list of
 * property names is tried in order, then any texture property whose name contains base, albedo or
 * color. ApplyShader resolves the shader path from ShaderPaths and hands off to
 * ApplyShaderToMaterials, which copies textures, colors and surface values from each old material
 * onto a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Utils
{
    public static class MeshUtil
    {
        /// <summary>
        /// Candidate shader paths for ApplyShader. An enum value selects the first entry that ends
        /// in a slash plus its name, compared without case, so each enum name used must appear here
        /// as a final path segment.
        /// </summary>
        private static readonly List<string> ShaderPaths = new()
        {
            "Custom/Transparent",
            "Custom/Glowing",
            "Custom/Hologram",
            "Custom/Forcefield"
        };

        /// <summary>
        /// Finds the base-color texture under temp, copies it to a Texture2D and encodes it as a
        /// data URI. Past the first null check, temp is destroyed on every path, so callers hand it
        /// over and must not reuse it. Returns null when temp is null or when no texture or copy is
        /// obtained.
        /// </summary>
        public static async UniTask<string> ExtractTextureDataUri(string meshPath, GameObject temp)
        {
            if (temp == null) return null;
            var texture = FindBaseColorTexture(temp);
            if (texture == null)
            {
                if (temp != null)
                    UnityEngine.Object.Destroy(temp);
                return null;
            }
            // Duplicate and convert texture to Texture2D
            var texture2D = ImageProcessingUtils.DuplicateTexture(texture);
            if (texture2D == null)
            {
                if (temp != null)
                    UnityEngine.Object.Destroy(temp);
                return null;
            }
            string dataUri = ImageProcessingUtils.ToDataUri(texture2D, 85, true);
            // Cleanup
            UnityEngine.Object.Destroy(texture2D);
            if (temp != null)
                UnityEngine.Object.Destroy(temp);
            return dataUri;
        }

        /// <summary>
        /// Returns the first non-null texture from the first Renderer under obj, including inactive
        /// children, or null; obj must not be null. Named properties win in list order. Otherwise
        /// the first texture property whose lowercase name contains base, albedo or color is used,
        /// e.g. _AlbedoTex lowers to _albedotex and matches, while _DetailMask is skipped.
        /// </summary>
        public static Texture FindBaseColorTexture(GameObject obj)
        {
            var renderer = obj.GetComponentInChildren<Renderer>(true);
            // Reading renderer.material gives this renderer its own material instance, so the
            // lookup reads that instance.
            if (renderer == null || renderer.material == null) return null;
            var mat = renderer.material;
            string[] propertyNames = { "baseColorTexture", "_BaseMap", "_BaseColorMap", "_BaseColorTexture", "_MainTex" };
            foreach (string prop in propertyNames)
            {
                if (mat.HasProperty(prop))
                {
                    var tex = mat.GetTexture(prop);
                    if (tex != null) return tex;
                }
            }
            foreach (string prop in mat.GetTexturePropertyNames())
            {
                var tex = mat.GetTexture(prop);
                if (tex == null) continue;
                string propLower = prop.ToLowerInvariant();
                if (propLower.Contains("base") || propLower.Contains("albedo") || propLower.Contains("color"))
                    return tex;
            }
            return null;
        }

        /// <summary>
        /// Switches every material on obj and its children to alpha blending and sets the alpha of
        /// _Color and _BaseColor to the given value, leaving RGB unchanged; a null obj does
        /// nothing. _Surface and _Mode are each set only where they exist, so one call covers
        /// materials exposing either.
        /// </summary>
        public static void SetTransparent(GameObject obj, float alpha)
        {
            if (obj == null) return;
            var renderers = obj.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                // The elements are the renderer's own material instances, so edits to them take
                // effect without assigning the array back.
                var materials = r.materials;
                foreach (var mat in materials)
                {
                    if (mat.HasProperty("_Surface"))
                        mat.SetFloat("_Surface", 1);
                    if (mat.HasProperty("_Mode"))
                        mat.SetInt("_Mode", 3);
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    // With depth writes off, surfaces behind stay visible through blended ones;
                    // the Transparent render queue then draws these after opaque geometry.
                    mat.SetInt("_ZWrite", 0);
                    mat.DisableKeyword("_ALPHATEST_ON");
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    if (mat.HasProperty("_Color"))
                    {
                        Color c = mat.color;
                        c.a = alpha;
                        mat.color = c;
                    }
                    if (mat.HasProperty("_BaseColor"))
                    {
                        Color c = mat.GetColor("_BaseColor");
                        c.a = alpha;
                        mat.SetColor("_BaseColor", c);
                    }
                }
            }
        }

        /// <summary>
        /// Turns on emission for every material under obj, using color scaled by intensity. Color
        /// times float scales alpha too, so red (1,0,0,1) at 0.5 gives (0.5,0,0,0.5). Three
        /// property sets are checked independently, and a material exposing several gets all of
        /// them written.
        /// </summary>
        public static void SetEmissive(GameObject obj, Color color, float intensity = 0.5f)
        {
            if (obj == null) return;
            var renderers = obj.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                var materials = r.materials;
                foreach (var mat in materials)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    Color emissionColor = color * intensity;
                    if (mat.HasProperty("emissiveFactor"))
                    {
                        mat.SetColor("emissiveFactor", emissionColor);
                        // Where both slots exist, the base texture is reused as the emissive
                        // texture so the glow follows the surface pattern.
                        if (mat.HasProperty("baseColorTexture") && mat.HasProperty("emissiveTexture"))
                        {
                            Texture baseTex = mat.GetTexture("baseColorTexture");
                            if (baseTex != null)
                                mat.SetTexture("emissiveTexture", baseTex);
                        }
                    }
                    if (mat.HasProperty("_EmissionColor"))
                    {
                        mat.SetColor("_EmissionColor", emissionColor);
                        // A white map keeps the emission color uniform rather than masked by
                        // whatever map was there.
                        if (mat.HasProperty("_EmissionMap"))
                            mat.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                    }
                    if (mat.HasProperty("_EmissiveColor"))
                    {
                        mat.SetColor("_EmissiveColor", emissionColor);
                        if (mat.HasProperty("_EmissiveIntensity"))
                            mat.SetFloat("_EmissiveIntensity", intensity);
                    }
                }
            }
        }

        /// <summary>
        /// Extension that swaps every material on renderer for a new one built with the shader
        /// whose path ends in the enum value's name, e.g. a value named Hologram selects
        /// Custom/Hologram. Returns without change if renderer is null, no path matches, or
        /// ShaderCache.Find yields null.
        /// </summary>
        public static void ApplyShader<T>(this Renderer renderer, T shaderType, Color glowColor) where T : Enum
        {
            if (renderer == null) return;
            string shaderName = shaderType.ToString();
            string fullShaderPath = ShaderPaths.FirstOrDefault(path => path.EndsWith($"/{shaderName}", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(fullShaderPath)) return;
            Shader shader = ShaderCache.Find(fullShaderPath);
            if (shader == null) return;
            ApplyShaderToMaterials(renderer, shader, shaderName, glowColor);
        }

        /// <summary>
        /// Builds one new material per slot from shader and carries over the base, normal and
        /// metallic maps plus base color, smoothness and metallic values. It then sets every
        /// glow-related color slot the shader has. Null slots stay null, and the base texture
        /// search repeats FindBaseColorTexture's order.
        /// </summary>
        private static void ApplyShaderToMaterials(Renderer renderer, Shader shader, string shaderName, Color glowColor)
        {
            // Renderer.materials returns a new array, so replacements written into it reach the
            // renderer only through the assignment after the loop.
            Material[] originalMaterials = renderer.materials;
            for (int i = 0; i < originalMaterials.Length; i++)
            {
                if (originalMaterials[i] == null) continue;
                Texture mainTexture = null;
                string[] propertyNames = { "baseColorTexture", "_BaseMap", "_BaseColorMap", "_BaseColorTexture", "_MainTex" };
                foreach (string prop in propertyNames)
                {
                    if (originalMaterials[i].HasProperty(prop))
                    {
                        var tex = originalMaterials[i].GetTexture(prop);
                        if (tex != null)
                        {
                            mainTexture = tex;
                            break;
                        }
                    }
                }
                if (mainTexture == null)
                {
                    foreach (string prop in originalMaterials[i].GetTexturePropertyNames())
                    {
                        var tex = originalMaterials[i].GetTexture(prop);
                        if (tex == null) continue;
                        string propLower = prop.ToLowerInvariant();
                        if (propLower.Contains("base") || propLower.Contains("albedo") || propLower.Contains("color"))
                        {
                            mainTexture = tex;
                            break;
                        }
                    }
                }
                Texture normalTexture = null;
                string[] normalPropertyNames = { "normalTexture", "_BumpMap", "_NormalMap", "_DetailNormalMap" };
                foreach (string prop in normalPropertyNames)
                {
                    if (originalMaterials[i].HasProperty(prop))
                    {
                        var tex = originalMaterials[i].GetTexture(prop);
                        if (tex != null)
                        {
                            normalTexture = tex;
                            break;
                        }
                    }
                }
                Texture metallicGlossMap = null;
                string[] metallicGlossPropertyNames = { "metallicRoughnessTexture", "_MetallicGlossMap", "_MetallicMap", "_SpecGlossMap" };
                foreach (string prop in metallicGlossPropertyNames)
                {
                    if (originalMaterials[i].HasProperty(prop))
                    {
                        var tex = originalMaterials[i].GetTexture(prop);
                        if (tex != null)
                        {
                            metallicGlossMap = tex;
                            break;
                        }
                    }
                }
                // The new name appends the shader name, e.g. Body becomes Body_Glowing.
                Material mat = new(shader)
                {
                    name = originalMaterials[i].name + "_" + shaderName,
                    enableInstancing = true
                };
                if (mainTexture != null && mat.HasProperty("_BaseMap"))
                    mat.SetTexture("_BaseMap", mainTexture);
                if (normalTexture != null && mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", normalTexture);
                    mat.EnableKeyword("_NORMALMAP");
                    // Bump scale comes from _BumpScale, then normalScale, else 1.
                    if (originalMaterials[i].HasProperty("_BumpScale") && mat.HasProperty("_BumpScale"))
                        mat.SetFloat("_BumpScale", originalMaterials[i].GetFloat("_BumpScale"));
                    else if (originalMaterials[i].HasProperty("normalScale") && mat.HasProperty("_BumpScale"))
                        mat.SetFloat("_BumpScale", originalMaterials[i].GetFloat("normalScale"));
                    else
                        mat.SetFloat("_BumpScale", 1.0f);
                }
                if (metallicGlossMap != null && mat.HasProperty("_MetallicGlossMap"))
                {
                    mat.SetTexture("_MetallicGlossMap", metallicGlossMap);
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                }
                // Base color comes from the first of _BaseColor, _Color or baseColorFactor present
                // on the old material; if none is present, the shader's default stays.
                if (originalMaterials[i].HasProperty("_BaseColor") && mat.HasProperty("_BaseColor"))
                    mat.SetColor("_BaseColor", originalMaterials[i].GetColor("_BaseColor"));
                else if (originalMaterials[i].HasProperty("_Color") && mat.HasProperty("_BaseColor"))
                    mat.SetColor("_BaseColor", originalMaterials[i].GetColor("_Color"));
                else if (originalMaterials[i].HasProperty("baseColorFactor") && mat.HasProperty("_BaseColor"))
                    mat.SetColor("_BaseColor", originalMaterials[i].GetColor("baseColorFactor"));
                if (originalMaterials[i].HasProperty("_Smoothness") && mat.HasProperty("_Smoothness"))
                    mat.SetFloat("_Smoothness", originalMaterials[i].GetFloat("_Smoothness"));
                else if (originalMaterials[i].HasProperty("roughnessFactor") && mat.HasProperty("_Smoothness"))
                {
                    // Roughness is inverted into smoothness, e.g. 0.3 becomes 0.7.
                    float roughness = originalMaterials[i].GetFloat("roughnessFactor");
                    mat.SetFloat("_Smoothness", 1.0f - roughness);
                }
                if (originalMaterials[i].HasProperty("_Metallic") && mat.HasProperty("_Metallic"))
                    mat.SetFloat("_Metallic", originalMaterials[i].GetFloat("_Metallic"));
                else if (originalMaterials[i].HasProperty("metallicFactor") && mat.HasProperty("_Metallic"))
                    mat.SetFloat("_Metallic", originalMaterials[i].GetFloat("metallicFactor"));
                if (mat.HasProperty("_EmissionColor"))
                    mat.SetColor("_EmissionColor", glowColor);
                // The second emission color is glowColor moved 30% toward white, e.g. red
                // (1,0,0,1) becomes (1,0.3,0.3,1).
                if (mat.HasProperty("_EmissionColor2"))
                    mat.SetColor("_EmissionColor2", Color.Lerp(glowColor, Color.white, 0.3f));
                if (mat.HasProperty("_RimColor"))
                    mat.SetColor("_RimColor", glowColor);
                if (mat.HasProperty("_OutlineColor"))
                    mat.SetColor("_OutlineColor", glowColor);
                originalMaterials[i] = mat;
            }
            renderer.materials = originalMaterials;
        }
    }
}
