/*
 * Serializable request naming a player, a credit amount and a reason.
 */
namespace PelnoRo.Models
{
    [System.Serializable]
    public class UpdateCreditsRequest
    {
        public string playerId;
        public int creditAmount;
        public string reason;
    }
}
