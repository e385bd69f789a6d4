/*
 * Builds the shareable web link for a game by adding the game's id as a query parameter. It also
 * exposes a custom scheme name.
 */
using System;

namespace PelnoRo.Models
{
    public static class DeepLinkUtils
    {
        public const string ShareUrlBase = "https://www.gamelinks.example/deeplink";
        public const string CustomScheme = "pelnoro";

        public static string GetShareUrlForGame(string gameId)
        {
            // EscapeDataString percent-encodes the id, so 'a b&c' becomes 'a%20b%26c'. A null id
            // throws ArgumentNullException.
            return $"{ShareUrlBase}?sharedgame={Uri.EscapeDataString(gameId)}";
        }
    }
}
