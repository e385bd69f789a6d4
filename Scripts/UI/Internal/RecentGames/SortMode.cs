/*
 * Three ways to order the recent-games list: newest, most liked, most played.
 */
namespace UI.Internal.RecentGames
{
    internal enum SortMode
    {
        Newest,
        MostLiked,
        MostPlayed
    }
}
