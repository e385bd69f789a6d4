/*
 * Rebuilds imported materials (glTF-style or built-in property names) as URP Lit materials, fades
 * renderers by alpha or through a dither shader, and builds HDR emission maps from the bright,
 * near-grey pixels of base textures. Conversion fills each target property from an ordered list of
 * source names. The alpha fade edits a renderer's shared materials in place and switches blend
 * state only when alpha crosses 1. It also records first-seen emission and _Alpha values per
 * material instance ID, so repeated fades scale from those values instead of compounding. Dither
 * fading swaps in cloned materials per renderer and restores the stored originals once visibility
 * reaches 1.
 */
using UnityEngine;

using System.Collections.Generic;

using System.Linq;



namespace Utils

{

    public static class MaterialUtils

    {

        private static Shader _urpLitShader;

        private static Shader _ditherFadeShader;



        /// <summary>
        /// Shader.Find runs on first access and its result is cached; while the lookup yields null,
        /// the next access searches again.
        /// </summary>
        private static Shader URPLitShader =>

            _urpLitShader ??= Shader.Find("Universal Render Pipeline/Lit");



        private static Shader DitherFadeShader =>

            _ditherFadeShader ??= Shader.Find("Custom/DitherFade");



        #region Conversion Helpers



        /// <summary>
        /// Returns a new material and leaves the source untouched. Null input yields null, and a
        /// missing URP Lit shader yields null after logging an error.
        /// </summary>
        public static Material ConvertToURPLit(Material sourceMaterial)

        {

            if (sourceMaterial == null) return null;

            if (URPLitShader == null)

            {

                Debug.LogError("URP Lit shader not found. Make sure URP is installed.");

                return null;

            }



            var materialData = new Material(URPLitShader)

            {

                name = sourceMaterial.name + "_URPLit",

                enableInstancing = true

            };



            CopyMaterialProperties(sourceMaterial, materialData);

            return materialData;

        }



        /// <summary>
        /// Walks every renderer, inactive children included, and returns true as soon as one
        /// non-null material exposes none of the three emission color names. A null object, or
        /// materials that all have one, give false.
        /// </summary>
        public static bool MaterialsNeedEmissionConversion(GameObject obj)

        {

            if (obj == null) return false;

            var renderers = obj.GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)

            foreach (var mat in renderer.sharedMaterials)

            {

                if (mat == null) continue;

                if (!mat.HasProperty("_EmissionColor") && !mat.HasProperty("emissiveFactor") &&

                    !mat.HasProperty("_EmissiveColor"))

                    return true;

            }



            return false;

        }



        /// <summary>
        /// Replaces each non-null slot with a freshly created URP Lit copy and keeps the old
        /// material where conversion returns null. The array is assigned back so the renderer picks
        /// up the replaced slots.
        /// </summary>
        public static void ConvertAllMaterialsToURPLit(GameObject obj)

        {

            if (obj == null) return;



            var renderers = obj.GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)

            {

                var materials = renderer.sharedMaterials;

                for (var i = 0; i < materials.Length; i++)

                {

                    if (materials[i] == null) continue;



                    var urpMat = ConvertToURPLit(materials[i]);

                    if (urpMat != null) materials[i] = urpMat;

                }



                renderer.sharedMaterials = materials;

            }

        }



        /// <summary>
        /// Each Copy* call tries its source names left to right and writes the first match into the
        /// URP name, so glTF names win when a material has both kinds. Target names the new shader
        /// lacks are skipped.
        /// </summary>
        private static void CopyMaterialProperties(Material source, Material target)

        {

            // Copy textures

            CopyTexture(source, target,

                new[] { "baseColorTexture", "_MainTex", "_BaseMap", "_BaseColorMap", "_AlbedoMap" }, "_BaseMap");



            CopyTexture(source, target, new[] { "normalTexture", "_BumpMap", "_NormalMap", "_DetailNormalMap" },

                "_BumpMap");

            CopyTexture(source, target,

                new[] { "metallicRoughnessTexture", "_MetallicGlossMap", "_MetallicMap", "_SpecGlossMap" },

                "_MetallicGlossMap");

            CopyTexture(source, target, new[] { "occlusionTexture", "_OcclusionMap", "_AOMap" }, "_OcclusionMap");

            CopyTexture(source, target, new[] { "emissiveTexture", "_EmissionMap", "_EmissiveMap" }, "_EmissionMap");

            CopyTexture(source, target, new[] { "_DetailMask" }, "_DetailMask");



            // Copy colors

            CopyColor(source, target, new[] { "baseColorFactor", "_Color", "_BaseColor", "_MainColor" }, "_BaseColor");

            CopyColor(source, target, new[] { "emissiveFactor", "_EmissionColor", "_EmissiveColor" }, "_EmissionColor");

            CopyColor(source, target, new[] { "_SpecColor", "_SpecularColor" }, "_SpecColor");



            // Copy floats

            CopyFloat(source, target, new[] { "metallicFactor", "_Metallic", "_MetallicScale" }, "_Metallic");



            // glTF roughness is inverted into URP smoothness, e.g. roughnessFactor 0.3 gives
            // _Smoothness 0.7. The smoothness name list is consulted only when no roughness
            // exists.
            if (source.HasProperty("roughnessFactor"))

            {

                var roughness = source.GetFloat("roughnessFactor");

                target.SetFloat("_Smoothness", 1f - roughness);

            }

            else
            {

                CopyFloat(source, target, new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" }, "_Smoothness");

            }



            CopyFloat(source, target, new[] { "normalScale", "_BumpScale", "_NormalScale" }, "_BumpScale");

            CopyFloat(source, target, new[] { "occlusionStrength", "_OcclusionStrength" }, "_OcclusionStrength");



            // Handle emission

            if (HasEmission(source))

            {

                // Emission is enabled only when the source has the keyword or a non-black emission
                // color, so a black emission color leaves it off.
                target.EnableKeyword("_EMISSION");

                target.globalIlluminationFlags = source.globalIlluminationFlags;

            }



            // The queue is copied as is; the transparency branches below set blend state but leave
            // the queue alone.
            target.renderQueue = source.renderQueue;



            // Handle transparency

            if (source.HasProperty("_Surface"))

            {

                var surface = source.GetFloat("_Surface");

                target.SetFloat("_Surface", surface);

                // Any positive _Surface counts as transparent and gets straight alpha blending
                // (SrcAlpha, OneMinusSrcAlpha) with depth writes off. A zero is copied, but no
                // blend state is written.
                if (surface > 0)

                {

                    target.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);

                    target.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

                    target.SetInt("_ZWrite", 0);

                    target.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

                }

            }

            else if (source.renderQueue >= 3000)

            {

                // Sources without _Surface are judged by queue, where 3000 is the Transparent
                // queue value; e.g. a legacy material at queue 3000 becomes a URP transparent
                // surface.
                target.SetFloat("_Surface", 1f);

                target.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);

                target.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);

                target.SetInt("_ZWrite", 0);

                target.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");

            }



            CopyFloat(source, target, new[] { "alphaCutoff", "_Cutoff", "_AlphaCutoff" }, "_Cutoff");

        }



        /// <summary>
        /// A source property that exists but holds no texture does not end the search, so the next
        /// candidate is tried. Tiling scale and offset travel with the chosen texture.
        /// </summary>
        private static void CopyTexture(Material source, Material target, string[] sourceProps, string targetProp)

        {

            if (!target.HasProperty(targetProp)) return;

            foreach (var prop in sourceProps)

                if (source.HasProperty(prop))

                {

                    var tex = source.GetTexture(prop);

                    if (tex != null)

                    {

                        target.SetTexture(targetProp, tex);

                        target.SetTextureScale(targetProp, source.GetTextureScale(prop));

                        target.SetTextureOffset(targetProp, source.GetTextureOffset(prop));

                        return;

                    }
                }
        }



        /// <summary>
        /// Unlike textures, the first existing color is copied even when it is black, and that ends
        /// the search.
        /// </summary>
        private static void CopyColor(Material source, Material target, string[] sourceProps, string targetProp)

        {

            if (!target.HasProperty(targetProp)) return;

            foreach (var prop in sourceProps)

                if (source.HasProperty(prop))

                {

                    target.SetColor(targetProp, source.GetColor(prop));

                    return;

                }
        }



        private static void CopyFloat(Material source, Material target, string[] sourceProps, string targetProp)

        {

            if (!target.HasProperty(targetProp)) return;

            foreach (var prop in sourceProps)

                if (source.HasProperty(prop))

                {

                    target.SetFloat(targetProp, source.GetFloat(prop));

                    return;

                }
        }



        /// <summary>
        /// True when the keyword is on or any emission color property has a positive red, green or
        /// blue channel; alpha is ignored.
        /// </summary>
        private static bool HasEmission(Material mat)

        {

            if (mat.IsKeywordEnabled("_EMISSION")) return true;

            var emissionProps = new[] { "emissiveFactor", "_EmissionColor", "_EmissiveColor" };

            foreach (var prop in emissionProps)

                if (mat.HasProperty(prop))

                {

                    var emission = mat.GetColor(prop);

                    if (emission.r > 0 || emission.g > 0 || emission.b > 0) return true;

                }



            return false;
        }



        /// <summary>
        /// Searches in three tiers. First comes the first known name present, then the first
        /// texture property whose lowercase name contains base, albedo or color (e.g.
        /// "_TintColorTex"). Last comes the first texture property of any name, or null when there
        /// is none.
        /// </summary>
        public static string FindBaseMapProperty(Material mat)
        {
            string[] knownBaseProps =
            {
                "baseColorTexture", "_BaseMap", "_BaseColorMap", "_BaseColorTexture", "_MainTex"
            };


            foreach (var k in knownBaseProps)
                if (mat.HasProperty(k))
                    return k;


            var propNames = mat.GetTexturePropertyNames();
            foreach (var p in propNames)
            {
                var lower = p.ToLowerInvariant();
                if (lower.Contains("base") || lower.Contains("albedo") || lower.Contains("color"))
                    return p;
            }


            return (propNames != null && propNames.Length > 0) ? propNames[0] : null;
        }



        #endregion



        #region Public Fade API



        // Returns the lowest base color alpha across the renderer's materials
        public static float GetCurrentAlpha(this Renderer renderer)
        {
            // Materials without a recognized base color property count as fully opaque (1). A null
            // renderer, a null array or no non-null materials also yield 1.
            return renderer?.sharedMaterials?
                .Where(mat => mat != null)
                .Select(mat =>
                {
                    var prop = FindBaseColorProperty(mat);
                    return prop == null ? 1f : mat.GetColor(prop).a;
                })
                .DefaultIfEmpty(1f)
                .Min() ?? 1f;
        }



        /// <summary>
        /// Edits the shared materials, so every renderer using the same material fades along with
        /// this one.
        /// </summary>
        public static void SetFade(this Renderer renderer, float alpha)
        {
            if (renderer == null) return;

            foreach (var mat in renderer.sharedMaterials)
                if (mat != null)
                    ApplyAlphaFade(mat, alpha);
        }



        private static void ApplyAlphaFade(Material mat, float alpha)
        {
            // Try to find any alpha-capable base color property
            var prop = FindBaseColorProperty(mat);
            // Without a base color, the fade falls back to scaling emission and any _Alpha
            // property, and blend state is left unchanged.
            if (prop == null)
            {
                // Try to at least tint emission if no base color
                ApplyEmissionFade(mat, alpha);
                ApplyAlphaPropertyFade(mat, alpha);
                return;
            }

            var color = mat.GetColor(prop);
            // Opacity is sampled before the write, so the mode switch fires only on a crossing.
            // E.g. 1 to 0.5 switches to transparent, 0.5 to 0.3 does nothing, and 0.3 to 1
            // switches back.
            var wasOpaque = Mathf.Approximately(color.a, 1f);

            color.a = alpha;
            mat.SetColor(prop, color);

            ApplyEmissionFade(mat, alpha);
            ApplyAlphaPropertyFade(mat, alpha);

            var isOpaque = Mathf.Approximately(alpha, 1f);
            if (wasOpaque != isOpaque)
                SetMaterialRenderingMode(mat, isOpaque);
        }

        /// <summary>
        /// Keyed by material instance ID. Holds the emission color seen on the first fade, so later
        /// fades multiply that base and not an already dimmed value.
        /// </summary>
        private static readonly Dictionary<int, Color> OriginalEmission = new Dictionary<int, Color>();

        private static readonly string[] EmissionPropertyCandidates =
            { "_EmissionColor", "emissiveFactor", "_EmissiveColor" };

        /// <summary>
        /// The same scheme for the _Alpha float: the value first read is the base that every later
        /// fade multiplies.
        /// </summary>
        private static readonly Dictionary<int, float> OriginalAlpha = new Dictionary<int, float>();

        private static void ApplyEmissionFade(Material mat, float alpha)
        {
            var prop = FindEmissionProperty(mat);
            if (prop == null) return;


            var id = mat.GetInstanceID();
            // A near-black emission (largest channel at most 0.001) is neither recorded nor
            // changed, so such materials never enter the dictionary. ApproachDesiredFade relies on
            // that absence to stop counting them as still fading.
            if (!OriginalEmission.TryGetValue(id, out var original))
            {
                original = mat.GetColor(prop);
                if (original.maxColorComponent <= 0.001f)
                    return;
                OriginalEmission[id] = original;
            }


            // Example: recorded emission (2, 1, 0) at alpha 0.25 becomes (0.5, 0.25, 0);
            // multiplying a Color by a float scales its alpha too.
            mat.SetColor(prop, original * alpha);
        }


        /// <summary>
        /// Candidates are checked in the fixed order of EmissionPropertyCandidates, which differs
        /// from the order used by HasEmission and the conversion lists.
        /// </summary>
        private static string FindEmissionProperty(Material mat)
        {
            foreach (var candidate in EmissionPropertyCandidates)
                if (mat.HasProperty(candidate))
                    return candidate;


            return null;
        }


        private static void ApplyAlphaPropertyFade(Material mat, float alpha)
        {
            if (!mat.HasProperty("_Alpha")) return;


            var id = mat.GetInstanceID();
            // Unlike emission, any _Alpha value is recorded, zero included, and a recorded zero
            // keeps the property at zero for every later fade.
            if (!OriginalAlpha.TryGetValue(id, out var original))
            {
                original = mat.GetFloat("_Alpha");
                OriginalAlpha[id] = original;
            }


            mat.SetFloat("_Alpha", original * alpha);
        }


        /// <summary>
        /// Opaque mode restores One/Zero blending, depth writes and the Geometry queue (2000).
        /// Transparent mode uses premultiplied blending (One, OneMinusSrcAlpha) with
        /// _ALPHAPREMULTIPLY_ON and the Transparent queue (3000). _Surface is written only when
        /// present, while blend, depth, keyword and tag settings are written either way.
        /// </summary>
        public static void SetMaterialRenderingMode(Material material, bool isOpaque)
        {
            if (material == null) return;

            if (isOpaque)
            {
                if (material.HasProperty("_Surface"))
                    material.SetFloat("_Surface", 0f);

                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                material.SetInt("_ZWrite", 1);
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                material.SetOverrideTag("RenderType", "Opaque");
            }
            else
            {
                if (material.HasProperty("_Surface"))
                    material.SetFloat("_Surface", 1f);

                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetInt("_ZWrite", 0);
                material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_ALPHAPREMULTIPLY_ON");
                material.SetOverrideTag("RenderType", "Transparent");
            }
        }


        /// <summary>
        /// Returns baseColorFactor for the glTF shader graph and _BaseColor otherwise. A glTF graph
        /// material lacking baseColorFactor returns null even if it has _BaseColor. Materials
        /// exposing only _Color also return null, so they fade through emission or _Alpha alone.
        /// </summary>
        private static string FindBaseColorProperty(Material mat)

        {
            // GLTF/Graph-based shaders: base color is usually the "baseColorFactor" property

            if (mat.shader.name == "Shader Graphs/glTF-pbrMetallicRoughness")
                return mat.HasProperty("baseColorFactor") ? "baseColorFactor" : null;


            // URP/Lit shaders: base color is "_BaseColor"

            if (mat.HasProperty("_BaseColor"))

                return "_BaseColor";


            return null;
        }



        // Set dither fade with multiple variants
        public static void SetDitherFade(this Renderer renderer, float visibility)

        {
            if (renderer == null) return;


            // Without the dither shader this degrades to the plain alpha fade, blend mode
            // switching included.
            if (DitherFadeShader == null)
            {
                foreach (var mat in renderer.sharedMaterials)
                    if (mat != null)
                        ApplyAlphaFade(mat, visibility);

                return;
            }


            // Dither state is keyed by renderer instance ID, whereas alpha fade state is keyed per
            // material.
            var id = renderer.GetInstanceID();

            // Apply fully visible - clean up and restore originals
            if (visibility >= 1f)

            {
                // Visibility at or above 1 puts the stored originals back and destroys the clones;
                // a renderer that was never dithered is left as is.
                RestoreFromDither(renderer, id);

                return;
            }


            // Create dithered materials on first use
            if (!DitherActiveMaterials.TryGetValue(id, out var ditherMats))

            {
                // The clone set is built once per renderer and reused by later calls. Null slots
                // stay null, so clone indexes keep matching the originals.
                var originals = renderer.sharedMaterials;

                ditherMats = new Material[originals.Length];


                for (var i = 0; i < originals.Length; i++)
                {
                    if (originals[i] == null) continue;


                    var ditherMat = new Material(DitherFadeShader)
                    {
                        name = originals[i].name + "_Dither"
                    };


                    // The clone receives the same mapped properties a URP Lit conversion would.
                    // The normal map keyword is then enabled only when a normal texture came
                    // across.
                    CopyMaterialProperties(originals[i], ditherMat);


                    // Enable normal map if source uses it
                    if (ditherMat.GetTexture("_BumpMap") != null)
                        ditherMat.EnableKeyword("_NORMALMAP");


                    ditherMats[i] = ditherMat;
                }


                // Originals are stored before the swap so they can be handed back later. Both
                // dictionaries gain the key together, which RestoreFromDither relies on when it
                // indexes the originals without a check.
                DitherOriginalMaterials[id] = originals;
                DitherActiveMaterials[id] = ditherMats;
                renderer.sharedMaterials = ditherMats;
            }


            // Set fade amount on all dithered materials
            var fade = Mathf.Clamp01(visibility);
            // Visibility below 0 is clamped to 0. The value is written to every clone on each
            // call, including the call that created them.
            foreach (var ditherMat in ditherMats)
                if (ditherMat != null)
                    ditherMat.SetFloat(FadeAmountID, fade);
        }



        /// <summary>
        /// Does nothing unless the renderer has an active clone set.
        /// </summary>
        private static void RestoreFromDither(Renderer renderer, int id)

        {
            if (!DitherActiveMaterials.TryGetValue(id, out var ditherMats)) return;


            renderer.sharedMaterials = DitherOriginalMaterials[id];


            // The clones are destroyed once the originals are reassigned. Both entries are then
            // removed, so a later fade below 1 builds a fresh clone set.
            foreach (var mat in ditherMats)
                if (mat != null)
                    Object.Destroy(mat);


            DitherActiveMaterials.Remove(id);
            DitherOriginalMaterials.Remove(id);
        }



        // Moves each material's alpha one step towards the desired value; returns true while still fading
        public static bool ApproachDesiredFade(this Renderer renderer, float desiredAlpha, float distancePerSec = 4f)
        {
            // Each step moves at most distancePerSec times the frame delta. E.g. 4 per second at
            // 60 fps moves about 0.067 per call, so a full 1-to-0 fade takes about 15 calls (0.25
            // s). A null or destroyed renderer reports done.
            if (!renderer)
                return false;

            var isNotDone = false;
            foreach (var mat in renderer.sharedMaterials)
            {
                if (mat == null) continue;
                var prop = FindBaseColorProperty(mat);
                if (prop == null)
                {
                    var emissionProp = FindEmissionProperty(mat);
                    if (emissionProp == null)
                        continue;

                    var id = mat.GetInstanceID();
                    // Emission-only materials have no alpha to read, so progress is the ratio of
                    // current to recorded emission, starting at 1 when nothing is recorded yet.
                    var currentScale = OriginalEmission.ContainsKey(id) ? CurrentEmissionScale(mat) : 1f;
                    if (Mathf.Approximately(currentScale, desiredAlpha))
                        continue;

                    var nextScale = Mathf.MoveTowards(currentScale, desiredAlpha, distancePerSec * Time.deltaTime);
                    ApplyEmissionFade(mat, nextScale);
                    // If ApplyEmissionFade declined to record a near-black emission, nothing
                    // changes, so the material is not counted as still fading. Otherwise every
                    // call would see scale 1 again and return true.
                    if (!OriginalEmission.ContainsKey(id))
                        continue;
                    isNotDone = true;
                    continue;
                }

                var color = mat.GetColor(prop);
                var a = color.a;


                // Materials already approximately at the target add nothing, and once all of them
                // are there the method returns false.
                if (Mathf.Approximately(a, desiredAlpha))
                    continue;

                var nextA = Mathf.MoveTowards(a, desiredAlpha, distancePerSec * Time.deltaTime);
                var newColor = color;
                newColor.a = nextA;
                mat.SetColor(prop, newColor);

                ApplyEmissionFade(mat, nextA);
                ApplyAlphaPropertyFade(mat, nextA);

                // The same crossing rule as ApplyAlphaFade applies: blend state changes only when
                // this step enters or leaves exactly opaque.
                var wasOpaque = Mathf.Approximately(a, 1f);
                var isOpaque = Mathf.Approximately(nextA, 1f);
                if (wasOpaque != isOpaque)
                    SetMaterialRenderingMode(mat, isOpaque);

                isNotDone = true;
            }


            return isNotDone;
        }


        /// <summary>
        /// Example: a recorded largest channel of 2 and a current largest channel of 1 give 0.5. A
        /// missing property, a missing record or a near-black record give 1.
        /// </summary>
        private static float CurrentEmissionScale(Material mat)
        {
            var prop = FindEmissionProperty(mat);
            if (prop == null) return 1f;


            var id = mat.GetInstanceID();
            if (!OriginalEmission.TryGetValue(id, out var original)) return 1f;


            var orig = original.maxColorComponent;
            if (orig <= 0.001f) return 1f;


            var current = mat.GetColor(prop).maxColorComponent;
            return current / orig;
        }



        /// <summary>
        /// Every non-null material gets the emission keyword and realtime emissive GI, even when no
        /// map can be built. Textures and colors are assigned only when the base texture is a
        /// Texture2D and a map was produced.
        /// </summary>
        public static void SetEmissiveWhiteOnly(GameObject obj, float intensity = 1f, float brightnessThreshold = 0.8f)
        {
            if (obj == null) return;


            var renderers = obj.GetComponentsInChildren<Renderer>(true);

            foreach (var renderer in renderers)

            foreach (var material in renderer.sharedMaterials)

            {
                if (material == null) continue;

                material.EnableKeyword("_EMISSION");

                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;


                // Example: intensity 2 gives (2, 2, 2, 2), an HDR white that multiplies the
                // emission map.
                var whiteEmission = Color.white * intensity;


                if (GetBaseColorTexture(material) is Texture2D optionalBaseTexture)

                {
                    var whiteEmissionMap = CreateWhiteOnlyEmissionMap(optionalBaseTexture, brightnessThreshold);

                    if (whiteEmissionMap != null)

                    {
                        if (material.HasProperty("_EmissionMap"))

                        {
                            material.SetTexture("_EmissionMap", whiteEmissionMap);

                            material.SetColor("_EmissionColor", whiteEmission);
                        }


                        // glTF-style materials receive the same map and color under their own
                        // names, and both blocks may run on one material.
                        if (material.HasProperty("emissiveTexture"))

                        {
                            material.SetTexture("emissiveTexture", whiteEmissionMap);

                            material.SetColor("emissiveFactor", whiteEmission);
                        }


                        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", whiteEmission);
                    }
                }
            }
        }



        /// <summary>
        /// Uses a different order from FindBaseMapProperty, with _BaseMap first, and skips
        /// properties that exist but are empty.
        /// </summary>
        private static Texture GetBaseColorTexture(Material material)

        {
            string[] possibleProps = { "_BaseMap", "baseColorTexture", "_MainTex", "_BaseColorMap", "_BaseColorTexture" };

            foreach (var prop in possibleProps)

                if (material.HasProperty(prop))

                {
                    var tex = material.GetTexture(prop);

                    if (tex != null) return tex;
                }


            return null;
        }



        private static Texture2D CreateWhiteOnlyEmissionMap(Texture2D sourceTexture, float brightnessThreshold)

        {
            if (sourceTexture == null) return null;


            var readableTexture = MakeTextureReadable(sourceTexture);

            if (readableTexture == null) return null;


            // RGBAFloat holds the boosted values above 1 that the brightening produces; mipmaps
            // are requested.
            var emissionTexture = new Texture2D(readableTexture.width, readableTexture.height, TextureFormat.RGBAFloat,
                true)
            {
                name = sourceTexture.name + "_EmissionWhite_HDR"
            };


            var sourcePixels = readableTexture.GetPixels();

            var emissionPixels = new Color[sourcePixels.Length];

            var whitePixelCount = 0;


            for (var i = 0; i < sourcePixels.Length; i++)

            {
                var pixel = sourcePixels[i];

                // Luma uses the standard 0.299/0.587/0.114 weights. Saturation is the channel
                // spread over the brightest channel, forced to 0 for near-black pixels.
                var luminance = 0.299f * pixel.r + 0.587f * pixel.g + 0.114f * pixel.b;


                var max = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b));

                var min = Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));

                var saturation = max > 0.001f ? (max - min) / max : 0f;


                // Example at threshold 0.8: pixel (0.9, 0.9, 0.85) has luminance 0.894 and
                // saturation 0.056, so it passes. InverseLerp gives 0.47 with square root 0.69, so
                // the pixel is scaled by about 4.43 to roughly (3.99, 3.99, 3.77). Colored or dark
                // pixels become black.
                if (luminance >= brightnessThreshold && saturation <= 0.2f)

                {
                    var intensity = Mathf.Pow(Mathf.InverseLerp(brightnessThreshold, 1f, luminance), 0.5f);

                    emissionPixels[i] = pixel * (1f + intensity * 5f);

                    whitePixelCount++;
                }
                else
                {
                    emissionPixels[i] = Color.black;
                }
            }


            emissionTexture.SetPixels(emissionPixels);

            // Apply uploads the pixels to the GPU and rebuilds the requested mipmaps.
            emissionTexture.Apply();


            return emissionTexture;
        }



        private static Texture2D MakeTextureReadable(Texture2D source)

        {
            if (source == null) return null;


            // GetPixel throws on textures without CPU read access, so this probe decides between
            // returning the source itself and making a GPU copy.
            try

            {
                source.GetPixel(0, 0);

                return source;
            }

            catch

            {
            }


            // The copy path blits into a temporary linear ARGB32 render texture, then reads it
            // back through RenderTexture.active.
            var renderTexture = RenderTexture.GetTemporary(source.width, source.height, 0,

                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);


            Graphics.Blit(source, renderTexture);


            // The previously active render texture is restored and the temporary is released, so
            // the surrounding render state is left as it was.
            var previousActive = RenderTexture.active;

            RenderTexture.active = renderTexture;


            var readableTexture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true);

            readableTexture.ReadPixels(new Rect(0, 0, renderTexture.width, renderTexture.height), 0, 0);

            readableTexture.Apply();


            RenderTexture.active = previousActive;

            RenderTexture.ReleaseTemporary(renderTexture);


            return readableTexture;
        }



        #endregion


        #region Dither Fade Support



        /// <summary>
        /// Per renderer instance ID, these hold the arrays to restore and the clone arrays
        /// currently assigned; entries are added and removed together.
        /// </summary>
        private static readonly Dictionary<int, Material[]> DitherOriginalMaterials = new Dictionary<int, Material[]>();

        private static readonly Dictionary<int, Material[]> DitherActiveMaterials = new Dictionary<int, Material[]>();

        /// <summary>
        /// The property ID is computed once, so the fade writes on each call avoid string lookups.
        /// </summary>
        private static readonly int FadeAmountID = Shader.PropertyToID("_FadeAmount");



        #endregion
    }
}
