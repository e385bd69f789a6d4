namespace PelnoRo.Models
{
    [System.Serializable]
    public class CheckPurchaseStatusResponse
    {
        public PurchaseStatus status;
        /// <summary>
        /// True when the completed purchase turned VIP on for the player.
        /// </summary>
        public bool vipActivated;
    }
}
