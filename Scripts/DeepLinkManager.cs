using PelnoRo.Models;

/// <summary>
/// Links into the game from outside: the share link that opens a game for whoever follows it.
/// </summary>
public static class DeepLinkManager
{
    public static string GetShareUrlForGame(string gameId) => DeepLinkUtils.GetShareUrlForGame(gameId);
}
