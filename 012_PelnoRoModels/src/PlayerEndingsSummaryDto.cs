namespace PelnoRo.Models
{
    /// <summary>
    /// Response for GET /endings/summary: every ending the player earned, grouped by game.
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
