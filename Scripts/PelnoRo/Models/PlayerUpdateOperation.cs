namespace PelnoRo.Models
{
    /// <summary>The change a player update request asks the server for.</summary>
    public enum PlayerUpdateOperation
    {
        AddSubscriptionReceipt,
        AddPurchaseReceipt,
    }
}
