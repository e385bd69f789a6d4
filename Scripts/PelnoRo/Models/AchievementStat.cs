namespace PelnoRo.Models
{
    /// <summary>The player statistic an achievement counts.</summary>
    public enum AchievementStat
    {
        GamesCreated,
        GamesCompleted,
        UniqueGamesPlayed,
        DistinctEndings,
        LikesReceived,
        CommentsReceived,
        UniquePlayersAttracted,
        DreamLevel,
    }
}
