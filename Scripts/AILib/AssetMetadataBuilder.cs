/*
 * Builds the metadata record for a newly generated asset from optional caller fields plus the
 * current game's genre, merging all keyword sources into one list.
 */
using System.Collections.Generic;
using LanriNia;
using Backend;
using PelnoRo.Models;
using PelnoRo;

namespace AILib
{
    public static class AssetMetadataBuilder
    {
        /// <summary>
        /// Builds metadata for a newly generated asset, adding the current game's genre to the
        /// keywords.
        /// </summary>
        public static AssetMetadata BuildBase(
            string assetPath,
            string assetName = null,
            string category = null,
            MediaCategory? mediaCategory = null,
            string mediaType = null,
            string assetDescription = null,
            string prompt = null,
            List<string> keywords = null,
            string characterType = null)
        {
            var gameDefinition = AIGameDefinition.CurrentGame;
            // When there is no current game or it has no prompt, the chain yields null, so the
            // genre stays null and is passed on as null.
            string currentGenre = gameDefinition?.Prompt?.GameFictionGenre.DisplayName();
            var combinedKeywords = AssetLibraryProvider.BuildKeywords(keywords, prompt, category, assetName, currentGenre, characterType);

            // An explicit mediaType takes precedence for assetType. Without it, the default type
            // for mediaCategory is used, or null if neither is given. mimeType is always guessed
            // from the path.
            return new AssetMetadata
            {
                assetPath = assetPath,
                assetName = assetName,
                category = category,
                assetType = mediaType ?? (mediaCategory.HasValue ? SwitchboardConfig.DefaultMediaType(mediaCategory.Value) : null),
                mediaCategory = mediaCategory?.ToString(),
                assetDescription = assetDescription,
                genre = currentGenre,
                prompt = prompt,
                keywords = combinedKeywords,
                mimeType = FileUtils.GuessMediaType(assetPath),
                gamesUsedIn = 1  // new asset
            };
        }
    }
}
