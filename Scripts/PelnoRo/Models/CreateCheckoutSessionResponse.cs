namespace PelnoRo.Models
{
    [System.Serializable]
    public class CreateCheckoutSessionResponse
    {
        /// <summary>
        /// The hosted checkout page, opened in the browser.
        /// </summary>
        public string checkoutUrl;
        /// <summary>
        /// Polled through payments/stripe/purchase-status/{purchaseId}.
        /// </summary>
        public string purchaseId;
    }
}
