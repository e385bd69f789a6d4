/*
 * Reads the current game's genre, id and title from AIGameDefinition.CurrentGame and builds asset
 * paths of the form gameId/category/fileName from them.
 */
using System;
using AILib;
using PelnoRo;

namespace Backend
{
    public static class GamePersistenceUtils
    {
        public static (string genre, string gameId, string name) GetCurrentGamePersistenceParams()
        {
            var gameDef = AIGameDefinition.CurrentGame;
            // Each part is null when the current game or any link on its path is null.
            return (
                gameDef?.Prompt?.GameFictionGenre.DisplayName(),
                gameDef?.GameId,
                gameDef?.StoryBrief?.StoryTitle
            );
        }

        public static string BuildAssetPath(string category, string fileName)
        {
            return BuildAssetPath(category, fileName, GetCurrentGamePersistenceParams().gameId);
        }

        public static string BuildAssetPath(string category, string fileName, string gameId)
        {
            // Example: ("Cover Image", "a.jpg", "g1") gives "g1/Cover Image/a.jpg"; a null or
            // empty id throws instead of producing a path with no game folder.
            if (string.IsNullOrEmpty(gameId))
            {
                throw new InvalidOperationException(
                    $"Cannot build asset path: GameId is not set. Ensure AIGameDefinition.CurrentGame has a valid GameId before generating assets.");
            }
            return $"{gameId}/{category}/{fileName}";
        }
    }
}
