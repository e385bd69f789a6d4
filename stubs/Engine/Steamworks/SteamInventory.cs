// Stand-in for Steamworks.NET's SteamInventory and its callback structs. Steam is not running, so no call gets through.
namespace Steamworks
{
    public partial struct SteamInventoryRequestPricesResult_t
    {
        public EResult m_result;
        public string m_rgchCurrency;
    }

    public partial struct SteamInventoryStartPurchaseResult_t
    {
        public EResult m_result;
        public ulong m_ulOrderID;
        public ulong m_ulTransID;
    }

    public partial struct SteamInventoryResultReady_t
    {
        public SteamInventoryResult_t m_handle;
        public EResult m_result;
    }

    public partial struct MicroTxnAuthorizationResponse_t
    {
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }

    public static partial class SteamInventory
    {
        public static SteamAPICall_t RequestPrices() { InteropHelp.TestIfAvailableClient(); return SteamAPICall_t.Invalid; }

        public static SteamAPICall_t StartPurchase(SteamItemDef_t[] pArrayItemDefs, uint[] punArrayQuantity, uint unArrayLength)
        {
            InteropHelp.TestIfAvailableClient();
            return SteamAPICall_t.Invalid;
        }

        public static uint GetNumItemsWithPrices() { InteropHelp.TestIfAvailableClient(); return 0; }

        public static bool GetItemPrice(SteamItemDef_t iDefinition, out ulong pCurrentPrice, out ulong pBasePrice)
        {
            InteropHelp.TestIfAvailableClient();
            pCurrentPrice = 0;
            pBasePrice = 0;
            return false;
        }

        public static void DestroyResult(SteamInventoryResult_t resultHandle) => InteropHelp.TestIfAvailableClient();
    }
}
