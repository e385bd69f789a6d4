/*
 * Serializable result holding two counts: games remaining and the per-player limit.
 */
namespace PelnoRo.Models
{
    [System.Serializable]
    public class GameCreationLimitResult
    {
        public int GamesRemaining { get; set; }
        public int GamesPerPlayerLimit { get; set; }
    }
}
