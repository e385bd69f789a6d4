using UnityEngine;

/// <summary>
/// Slot for the mobile app-store provider. StoreProductManager keeps a reference to it but never routes through it.
/// </summary>
public class MobilePurchaseProvider : MonoBehaviour
{
}
