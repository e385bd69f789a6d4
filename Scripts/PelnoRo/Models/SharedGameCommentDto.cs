namespace PelnoRo.Models
{
    /// <summary>
    /// A comment as returned when it is posted on a shared game: the comment row plus the game it
    /// belongs to.
    /// </summary>
    [System.Serializable]
    public class SharedGameCommentDto : GameCommentDto
    {
        public string gameId { get; set; } = string.Empty;
    }
}
