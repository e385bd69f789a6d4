/// <summary>
/// A store that sells the catalogue's products. StoreProductManager routes every purchase and price query through
/// the one provider it chose at start-up.
/// </summary>
public interface IPurchaseProvider
{
    bool IsInitialized { get; }
    void Purchase(string productId);
    /// <summary>Display price in the store's currency, or null while no price is known.</summary>
    string GetLocalizedPrice(string productId);
    /// <summary>Numeric price; 0 means no price is known.</summary>
    decimal GetLocalizedPriceDecimal(string productId);
    void RestorePurchases();
}
