/*
 * Produces the texture set for one named surface. The room texture generator returns a base colour
 * image, which is saved with asset metadata. The tile size is either parsed from the answer's text
 * and saved to a JSON file or read back from that file. HeightFromColor turns colour into
 * luminance heights, and NormalFromHeight turns heights into a normal map; both run through
 * LoadOrGenerateDerived under the "_height" and "_normal" suffixes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AILib;
using Backend;
using Newtonsoft.Json;
using PelnoRo;
using PelnoRo.Models;

namespace LanriNia.Internal
{
    public static partial class WallTextureBuilder
    {
        /// <summary>
        /// Generates (or loads from the game's assets) one surface's base colour texture, derives its
        /// normal and height maps, and reads the tile size the model reported in its text part.
        /// Null when no image came back.
        /// </summary>
        private static async Task<WallTextureResult> GenerateSurfaceTexture(AIGameDefinition game, string surfaceName, string prompt, List<ImageData> roomPics, string label)
        {
            using var _ = GenerationTimingTracker.Track("Texture: " + surfaceName, "Assets");
            var assetPath = GamePersistenceUtils.BuildAssetPath("Images", $"Textures/{surfaceName}.jpg");
            var metaPath = GamePersistenceUtils.BuildAssetPath("Images", $"Textures/{surfaceName}.json");

            var images = await AISwitchboard.Obj.RoomTextureGenerator.GenerateImages(
                roomPics.Count > 0 ? roomPics : null, "Images", "Textures", 512, false, OutputData.Square, false,
                prompt, label, assetPath, "Texture", AILogType.Visual);
            // Takes the first image that has a texture; a null list, or one where no image has a
            // texture, leads to the null return below.
            var generated = images?.FirstOrDefault(i => i.Texture != null);
            if (generated?.Texture == null)
            {
                AIDebugLogger.Log($"<color=orange>[WallTexture] No texture came back for {surfaceName}</color>", AILogType.Warning);
                return null;
            }
            var image = generated.Value;

            if (image.ImageBytes != null && image.ImageBytes.Length > 0)
                DreamFile.Save(image.ImageBytes, AssetMetadataBuilder.BuildBase(assetPath, label, "Texture", MediaCategory.Texture, "Texture", label, prompt));

            // A fresh answer carries the tile size in its text part; a cached texture takes it from
            // the stored metadata file written when it was generated.
            var meta = new TextureMeta();
            // Text such as "about 3.5 m" gives 3.5 here, which replaces the default in meta and is
            // written to the JSON file at metaPath.
            if (TryParseMeters(image.Text, out float meters))
            {
                meta.metersPerTile = meters;
                DreamFile.Save(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(meta)), new AssetMetadata { assetPath = metaPath });
            }
            else
            {
                // A missing or empty file, or JSON that deserialises to null, leaves meta at its
                // default tile size.
                var (metaBytes, _) = await DreamFile.Load(metaPath);
                if (metaBytes != null && metaBytes.Length > 0)
                    meta = JsonConvert.DeserializeObject<TextureMeta>(Encoding.UTF8.GetString(metaBytes)) ?? meta;
            }

            var baseColor = image.Texture;
            var height = await LoadOrGenerateDerived(surfaceName, "_height", baseColor, HeightFromColor);
            // The normal generator recomputes heights from the base colour instead of using the
            // height map above, so it does not depend on that result.
            var normal = await LoadOrGenerateDerived(surfaceName, "_normal", baseColor, source => NormalFromHeight(HeightFromColor(source)));

            return new WallTextureResult
            {
                BaseColor = baseColor,
                Normal = normal,
                Height = height,
                MetersPerTile = meta.metersPerTile,
            };
        }

        /// <summary>The first positive number in the text, e.g. "4" or "about 3.5 m".</summary>
        private static bool TryParseMeters(string text, out float meters)
        {
            meters = 0f;
            if (!text.IsSet()) return false;
            // The pattern has no sign or comma, so "-2" yields 2 and "3,5" yields 3; a first
            // number of 0 makes the method return false.
            var m = Regex.Match(text, @"\d+(\.\d+)?");
            return m.Success && float.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out meters) && meters > 0f;
        }

        /// <summary>Grey-scale height map: the luminance of each pixel.</summary>
        private static ImageData HeightFromColor(ImageData source)
        {
            var result = new ImageData(source.width, source.height);
            var pixels = source.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                // Rec. 601 luma weights sum to 1, so white gives 1 and black gives 0; alpha is
                // forced to 1.
                float l = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                pixels[i] = new Color(l, l, l, 1f);
            }
            result.SetPixels(pixels);
            return result;
        }

        /// <summary>Tangent-space normal map from a height map (Sobel slopes, wrapping at the edges so it tiles).</summary>
        private static ImageData NormalFromHeight(ImageData heightMap, float strength = 2f)
        {
            int w = heightMap.width, h = heightMap.height;
            var heights = heightMap.GetPixels();
            // Wraps both coordinates to the opposite edge: with w = 512, x = -1 reads column 511
            // and x = 512 reads column 0. Only red is read, which holds the grey height.
            float H(int x, int y) => heights[((y % h + h) % h) * w + ((x % w + w) % w)].r;
            var normals = new Color[w * h];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // dx is the right column minus the left, and dy is the row below minus the row
                // above, with middle samples weighted 2; for heights in 0..1, each lies in -4..4.
                float dx = (H(x + 1, y - 1) + 2 * H(x + 1, y) + H(x + 1, y + 1)) - (H(x - 1, y - 1) + 2 * H(x - 1, y) + H(x - 1, y + 1));
                float dy = (H(x - 1, y + 1) + 2 * H(x, y + 1) + H(x + 1, y + 1)) - (H(x - 1, y - 1) + 2 * H(x, y - 1) + H(x + 1, y - 1));
                // Negated slopes tilt the normal away from rising height, and strength scales the
                // tilt.
                float nx = -dx * strength, ny = -dy * strength, nz = 1f;
                float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                // Packs each unit component from -1..1 into 0..1, so a flat area becomes (0.5,
                // 0.5, 1).
                normals[y * w + x] = new Color(nx / len * 0.5f + 0.5f, ny / len * 0.5f + 0.5f, nz / len * 0.5f + 0.5f, 1f);
            }
            var result = new ImageData(w, h);
            result.SetPixels(normals);
            return result;
        }
    }
}
