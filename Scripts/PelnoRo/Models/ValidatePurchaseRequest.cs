namespace PelnoRo.Models
{
    [System.Serializable]
    public class ValidatePurchaseRequest
    {
        /// <summary>
        /// Store-specific validation is driven by store together with transactionId.
        /// </summary>
        public PlayerUpdateOperation operationType;
        /// <summary>
        /// Product ids come in differing formats for each store.
        /// </summary>
        public string productId;        // e.g. "m_Credits50", "credits_1000"
        public string transactionId;    // platform transaction ID
        public string store;            // "steam", "googleplay", "appstore", "stripe"
    }
}
