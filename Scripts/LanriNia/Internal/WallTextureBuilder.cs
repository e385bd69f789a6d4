/*
 * Produces tiling textures for a game's interior surfaces, and for an exterior facade when the
 * room is elevated, by building text prompts and handing them to GenerateSurfaceTexture. Interior
 * prompts may use the game's location inspiration images as references, while the facade prompt
 * never does. Each prompt asks for an image plus one number giving the real-world size of the area
 * shown. LoadOrGenerateDerived caches images derived from a source texture as JPG assets and
 * reuses a stored copy when one exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AILib;
using Backend;
using PelnoRo;
using PelnoRo.Models;
using Utils;

namespace LanriNia.Internal
{
    public static partial class WallTextureBuilder
    {
        /// <summary>
        /// The wall, floor and ceiling tasks, and the facade task when needed, are all created
        /// before the first await, so their work can overlap; awaiting in a fixed order only sets
        /// which result is read first. facade is null unless RoomDescription is set and IsElevated
        /// is true.
        /// </summary>
        public static async Task<(WallTextureResult wall, WallTextureResult floor, WallTextureResult ceiling, WallTextureResult facade)> Generate(AIGameDefinition game)
        {
            var wallTask = DoWall(game, "Wall");
            var floorTask = DoWall(game, "Floor");
            var ceilingTask = DoWall(game, "Ceiling");
            var facadeTask = (game.RoomDescription?.IsElevated ?? false) ? DoFacade(game) : null;
            var wall = await wallTask.Track("Texture: Wall");
            var floor = await floorTask.Track("Texture: Floor");
            var ceiling = await ceilingTask.Track("Texture: Ceiling");
            var facade = facadeTask != null ? await facadeTask.Track("Texture: Facade") : null;
            return (wall, floor, ceiling, facade);
        }

        private static Task<WallTextureResult> DoWall(AIGameDefinition game, string surfaceName)
        {
            // Only inspiration images flagged as containing locations and with a loaded image are
            // used; the list is rebuilt for each surface.
            var roomPics = game.Prompt.Inspiration.InspirationImages
                .Where(x => x.ContainsLocations && x.Image != null)
                .Select(x => x.Image)
                .ToList();
            var prompt = BuildInteriorPrompt(game, surfaceName, roomPics);
            return GenerateSurfaceTexture(game, surfaceName, prompt, roomPics, $"Tiling texture for {surfaceName.ToLower()}");
        }

        private static Task<WallTextureResult> DoFacade(AIGameDefinition game)
        {
            // The facade gets an empty reference list, so its prompt and generation see no room
            // pictures.
            var roomPics = new List<ImageData>();
            var prompt = BuildFacadePrompt(game);
            return GenerateSurfaceTexture(game, "Facade", prompt, roomPics, "Building exterior facade (one floor)");
        }

        private static string BuildInteriorPrompt(AIGameDefinition game, string surfaceName, List<ImageData> roomPics)
        {
            var sb = new StringBuilder();
            // With no reference images, both this clause and the following similarity sentence are
            // left out, so the prompt rests on genre and style alone.
            var viaReference = roomPics.Any() ? $", using the materials and colors of the {surfaceName.ToLower()} in the room picture" : "";
            sb.AppendLine($"Create a seamless tileable material texture for a {surfaceName.ToLower()} of a {game.Prompt.GameFictionGenre.DisplayName()} room{viaReference}.");
            if (roomPics.Any())
                sb.AppendLine($"The texture should be similar in color and material to the {surfaceName} in the given room pictures, but reimagined as a simple uniform tileable '{game.Prompt.GameFictionGenre.DisplayName()}' surface.");
            if (TextUtils.IsSet(game.Prompt.GameVisualStyle))
            {
                sb.AppendLine($"Render the texture in a '{game.Prompt.GameVisualStyle}' visual style.");
            }
            sb.AppendLine("Requirements:");
            sb.AppendLine("- This is a raw surface material (e.g. wood, stone, tile, concrete, carpet). The material fills the entire image with nothing else visible.");
            sb.AppendLine("- Perfectly seamless for tiling. The right edge must match the left edge, and the top edge must match the bottom edge. Uniform brightness everywhere.");
            sb.AppendLine("- Make the texture a simple, single material, single color, very little contrast, no complexity.");
            sb.AppendLine("- Make the texture read at 3.5-5 meters per tile, not too closeup.");
            sb.AppendLine("- Flat, orthographic, straight-on view; no tilt, no rotation, no corners");
            sb.AppendLine("- Albedo only: uniform, neutral lighting; no highlights, no shadows, no AO, no gloss/specular/metallic, no baked lighting");
            sb.AppendLine("- Tight crop of surface only; no borders, no edges, no baseboards, no ceiling/floor hints");
            sb.AppendLine("- No objects, furniture, people, characters, figures, or illustrations.");
            sb.AppendLine("- Patterns and materials only; no decorative imagery, no border on the edges.");
            sb.AppendLine("Return a multimodal response with exactly two parts:");
            sb.AppendLine("1) An image part containing the rendered texture.");
            // Asking for a text part next to the image lets one reply carry both the picture and
            // its scale in meters.
            sb.AppendLine("2) A text part containing only the width of the shown surface in meters as a single number (for example: 4).");
            sb.AppendLine("Do not return text without the image.");
            return sb.ToString();
        }

        private static string BuildFacadePrompt(AIGameDefinition game)
        {
            var sb = new StringBuilder();
            // The style clause is appended only when GameVisualStyle is set, placed before the
            // closing period.
            sb.AppendLine($"Create a seamless, tileable texture showing the exterior facade of a SINGLE floor of a tall {game.Prompt.GameFictionGenre.DisplayName()} building" + (TextUtils.IsSet(game.Prompt.GameVisualStyle) ? $" in a '{game.Prompt.GameVisualStyle}' visual style" : string.Empty) + ".");
            sb.AppendLine("Requirements:");
            sb.AppendLine("- Show one storey of the building's outer wall: the cladding/material plus its row of windows (or equivalent openings), as a flat architectural elevation.");
            sb.AppendLine("- Perfectly seamless for tiling in BOTH directions: the left edge matches the right edge (windows repeat horizontally) and the top edge matches the bottom edge so identical floors stack vertically into a multi-storey facade.");
            sb.AppendLine("- Flat, orthographic, straight-on elevation; no perspective, no tilt, no corners, no roofline.");
            sb.AppendLine("- Albedo only: uniform, neutral lighting; no highlights, no shadows, no AO, no reflections, no baked lighting, no sky reflection.");
            sb.AppendLine("- Exterior materials only (concrete, brick, glass, metal panel, stone). No interior, no furniture, no people, no signage text, no logos.");
            sb.AppendLine("- No sky, no ground, no roof, no street; the facade material fills the entire image.");
            sb.AppendLine("Return a multimodal response with exactly two parts:");
            sb.AppendLine("1) An image part containing the rendered facade.");
            // Unlike interior textures, the facade reports the height of one floor, the direction
            // in which its tiles stack.
            sb.AppendLine("2) A text part containing only the real-world height of one floor in meters as a single number (for example: 3.5).");
            sb.AppendLine("Do not return text without the image.");
            return sb.ToString();
        }

        /// <summary>
        /// Looks for Images/Textures/{filenameWithSurface}{suffix}.jpg, e.g. 'Hall_Wall' with
        /// suffix '_n' gives 'Textures/Hall_Wall_n.jpg'. A non-empty stored file is decoded and
        /// returned without running generator. Otherwise generator runs on source, and the result
        /// is saved as a JPG at quality 85 with texture metadata and returned.
        /// </summary>
        private async static Task<ImageData> LoadOrGenerateDerived(string filenameWithSurface, string suffix, ImageData source, Func<ImageData, ImageData> generator)
        {
            var derivedAssetPath = GamePersistenceUtils.BuildAssetPath("Images", $"Textures/{filenameWithSurface}{suffix}.jpg");
            // Only the first tuple element, the bytes, is read; null or empty bytes fall through
            // to generation.
            var derivedAssetBytes = (await DreamFile.Load(derivedAssetPath)).Item1;
            if (derivedAssetBytes != null && derivedAssetBytes.Length > 0)
            {
                return CoreServices.ImageProcessor.LoadFromBytes(derivedAssetBytes);
            }
            var derived = generator(source);
            DreamFile.Save(CoreServices.ImageProcessor.EncodeToJPG(derived, 85),
                    AssetMetadataBuilder.BuildBase(derivedAssetPath, $"{filenameWithSurface}{suffix}", "Texture", MediaCategory.Texture));
            return derived;
        }

        /// <summary>
        /// Holds the scale of one texture tile; metersPerTile starts at 1.0.
        /// </summary>
        private class TextureMeta
        {
            public float metersPerTile = 1.0f;
        }
    }
}
