namespace PelnoRo.Models
{
    /// <summary>
    /// Every ending the player earned, grouped by game (from GET /api/endings/player?grouped=true).
    /// </summary>
    [System.Serializable]
    public class PlayerEndingsSummaryDto
    {
        public int totalEndings { get; set; }
        /// <summary>
        /// Starts out empty, so a player with no endings gets an empty list, not null.
        /// </summary>
        public System.Collections.Generic.List<PlayerEndingsGameGroupDto> games { get; set; } = new System.Collections.Generic.List<PlayerEndingsGameGroupDto>();
    }
}
