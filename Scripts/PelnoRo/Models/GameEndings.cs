namespace PelnoRo.Models
{
    // P2.1 — Game Endings Manager

    /// <summary>
    /// A single ending earned by a player, returned from GET /api/endings/player.
    /// </summary>
    [System.Serializable]
    public class PlayerGameEndingDto
    {
        /// <summary>
        /// The empty-string defaults mean an instance whose fields were never set carries "" rather
        /// than null, so callers need no null checks on these strings.
        /// </summary>
        public string gameId       { get; set; } = string.Empty;
        public string gameTitle    { get; set; } = string.Empty;
        /// <summary>
        /// With endingCount as the total, a valid index falls in 1..endingCount.
        /// </summary>
        public int    endingIndex  { get; set; }  // 1-based
        public string endingTitle  { get; set; } = string.Empty;
        public int    endingCount  { get; set; }  // total endings the game has
        public System.DateTime dateEarned { get; set; }
    }

    /// <summary>
    /// Request body for POST /api/endings/record.
    /// </summary>
    [System.Serializable]
    public class RecordEndingRequest
    {
        /// <summary>
        /// This body has no gameId or player id field, so those have to reach the server some other
        /// way than through this object.
        /// </summary>
        public int    endingIndex    { get; set; }
        public int    endingCount    { get; set; }
        public string endingTitle    { get; set; } = string.Empty;
        public string gameTitle      { get; set; } = string.Empty;
        public int    dreamScoreBonus { get; set; }
    }

    /// <summary>
    /// Response from POST /api/endings/record.
    /// </summary>
    [System.Serializable]
    public class RecordEndingResponseDto
    {
        public string playerId        { get; set; } = string.Empty;
        public string docId           { get; set; } = string.Empty;
        public bool   isNewEarn       { get; set; }
        public int    newEndingCount  { get; set; }
        /// <summary>
        /// This is the only nullable member of the response, so read it with a null check.
        /// </summary>
        public string? reconcileError { get; set; }
    }

    /// <summary>
    /// Paged response for GET /api/endings/player (P2.2).
    /// </summary>
    [System.Serializable]
    public class PlayerEndingsPageDto
    {
        /// <summary>
        /// The list starts out empty, so a page with no results holds an empty list, not null.
        /// </summary>
        public System.Collections.Generic.List<PlayerGameEndingDto> endings { get; set; } = new System.Collections.Generic.List<PlayerGameEndingDto>();
    }

    /// <summary>
    /// One game's worth of earned endings, grouped for the Plot Device Shelf (P2.3).
    /// </summary>
    [System.Serializable]
    public class PlayerEndingsGameGroupDto
    {
        public string gameId { get; set; } = string.Empty;
        public string gameTitle { get; set; } = string.Empty;
        /// <summary>Full URL for the template's cover/badge image. Null when unavailable.</summary>
        public string? coverImageUrl { get; set; }
        /// <summary>Full URL for the game's ending badge spritesheet. Null when unavailable.</summary>
        public string? badgeSheetUrl { get; set; }
        /// <summary>Repo-relative asset path for the template cover.</summary>
        public string? coverImagePath { get; set; }
        /// <summary>Repo-relative asset path for the ending badge spritesheet.</summary>
        public string? badgeSheetPath { get; set; }
        /// <summary>
        /// This is kept apart from endings.Count, which counts only the entries listed here.
        /// </summary>
        public int endingCount { get; set; }
        public System.Collections.Generic.List<PlayerEarnedEndingDto> endings { get; set; } = new System.Collections.Generic.List<PlayerEarnedEndingDto>();
    }

    /// <summary>
    /// An individual ending earned by a player, within a grouped game entry.
    /// </summary>
    [System.Serializable]
    public class PlayerEarnedEndingDto
    {
        public int endingIndex { get; set; }
        public string endingTitle { get; set; } = string.Empty;
        public System.DateTime dateEarned { get; set; }
    }
}
