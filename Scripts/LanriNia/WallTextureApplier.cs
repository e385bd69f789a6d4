/*
 * Builds materials from generated texture sets and attaches them to a room. Floor and ceiling
 * materials are created immediately with the URP Lit shader. Wall texturing is deferred into a
 * callback stored in WallTexturePending, which textures each wall renderer's material and sets
 * tiling from the wall's length and height. Facade walls use the facade set, or the wall set when
 * no facade set is given. Normal and height maps are bound only where the material exposes the
 * matching property.
 */
using System.Collections.Generic;
using System.Linq;
using LanriNia.Internal;
using Utils;
using static ImageDataExtensions;
using static TextUtils;

namespace LanriNia
{
    public static class WallTextureApplier
    {
        /// <summary>
        /// Floor and ceiling materials become null when their inputs are null. When wall is null,
        /// no callback is assigned and WallTexturePending keeps its previous value.
        /// </summary>
        public static void ApplyWallTextures(this UnityRoom room, WallTextureResult wall, WallTextureResult floor,
            WallTextureResult ceiling, WallTextureResult facade)
        {
            room.FloorMaterial = CreateMaterial(floor);
            room.CeilingMaterial = CreateMaterial(ceiling);
            if (wall == null)
                return;

            var facadeTex = facade ?? wall;
            // The lambda captures room, so it reads room.Walls and room.FacadeWalls when it is
            // invoked, not when it is assigned.
            room.WallTexturePending = () =>
            {
                ApplyToWalls(room.Walls, wall);
                ApplyToWalls(room.FacadeWalls, facadeTex);
            };
        }

        private static void ApplyToWalls(IEnumerable<RoomWall> walls, WallTextureResult textures)
        {
            foreach (var wall in walls)
            {
                if (wall.WallObject == null)
                    continue;

                // The 0.1 depth has no effect on tiling, which reads only the x and y values.
                var localWallDims = new UnityEngine.Vector3(
                    wall.Length,
                    wall.Height,
                    0.1f
                );

                ApplyMaterial(wall.WallObject, textures, localWallDims);
            }
        }

        private static UnityEngine.Material CreateMaterial(WallTextureResult textures)
        {
            if (textures == null)
                return null;

            var mat = new UnityEngine.Material(
                UnityEngine.Shader.Find("Universal Render Pipeline/Lit"));
            ApplyTexturesToMaterial(mat, textures);
            return mat;
        }

        private static void ApplyMaterial(UnityEngine.GameObject target, WallTextureResult textures,
            UnityEngine.Vector3 wallDimensions)
        {
            if (textures == null || target == null)
                return;

            var renderer = target.GetComponentInChildren<UnityEngine.Renderer>();
            if (renderer == null)
                return;

            // In Unity, reading renderer.material gives that renderer its own material instance,
            // so tiling one wall does not change others that share the source material.
            var mat = renderer.material;
            ApplyTexturesToMaterial(mat, textures);

            ApplyTilingForWall(mat, textures.MetersPerTile, wallDimensions);
        }

        private static void ApplyTilingForWall(UnityEngine.Material mat, float metersPerTile,
            UnityEngine.Vector3 wallDimensions)
        {
            // The clamps prevent division by zero and keep scales positive. For example, a 4 m by
            // 2.5 m wall with 2 m per tile gets tiling (2, 1.25).
            metersPerTile = UnityEngine.Mathf.Max(0.0001f, metersPerTile);
            var tiling = new UnityEngine.Vector2(
                UnityEngine.Mathf.Max(0.0001f, wallDimensions.x / metersPerTile),
                UnityEngine.Mathf.Max(0.0001f, wallDimensions.y / metersPerTile)
            );

            mat.mainTextureScale = tiling;
            // The normal and height maps get the same scale as the base color so their detail
            // lines up with it.
            if (mat.HasProperty("_BumpMap")) mat.SetTextureScale("_BumpMap", tiling);
            if (mat.HasProperty("_ParallaxMap")) mat.SetTextureScale("_ParallaxMap", tiling);
        }

        private static void ApplyTexturesToMaterial(UnityEngine.Material mat, WallTextureResult textures)
        {
            // Each texture uses Repeat wrapping so that tiling above 1 wraps the image instead of
            // stretching edge pixels. Normal and height textures are converted even when the
            // material lacks the matching property.
            if (textures.BaseColor != null)
            {
                var colorTex = textures.BaseColor.ToTexture2D();
                colorTex.wrapMode = UnityEngine.TextureWrapMode.Repeat;
                colorTex.filterMode = UnityEngine.FilterMode.Bilinear;
                mat.mainTexture = colorTex;
            }

            if (textures.Normal != null)
            {
                var normalTex = textures.Normal.ToTexture2D();
                normalTex.wrapMode = UnityEngine.TextureWrapMode.Repeat;
                normalTex.filterMode = UnityEngine.FilterMode.Bilinear;
                // Enabling the keyword selects the shader variant that samples the bound map.
                // Without it, the texture would be set but ignored.
                if (mat.HasProperty("_BumpMap"))
                {
                    mat.SetTexture("_BumpMap", normalTex);
                    mat.EnableKeyword("_NORMALMAP");
                }
            }

            if (textures.Height != null)
            {
                var heightTex = textures.Height.ToTexture2D();
                heightTex.wrapMode = UnityEngine.TextureWrapMode.Repeat;
                heightTex.filterMode = UnityEngine.FilterMode.Bilinear;
                if (mat.HasProperty("_ParallaxMap"))
                {
                    mat.SetTexture("_ParallaxMap", heightTex);
                    mat.EnableKeyword("_PARALLAXMAP");
                }
            }
        }
    }
}
