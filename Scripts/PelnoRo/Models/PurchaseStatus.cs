namespace PelnoRo.Models
{
    /// <summary>
    /// State of a web checkout purchase as the backend reports it. Pending until the checkout is paid or ends.
    /// </summary>
    public enum PurchaseStatus
    {
        Pending,
        Completed,
        Failed,
        Cancelled,
        Expired,
    }
}
