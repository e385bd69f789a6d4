namespace PelnoRo.Models
{
    [System.Serializable]
    public class CreateCheckoutSessionRequest
    {
        public string productId;
    }
}
