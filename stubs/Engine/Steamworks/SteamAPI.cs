// Stand-in for Steamworks.NET: the Steam client is not running here, so SteamAPI.Init answers false and every
// Steam interface call throws as the real wrapper does when Steam is not initialised.
using System;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultBusy = 10,
        k_EResultCancelled = 52,
        k_EResultTimeout = 16,
    }

    public static partial class SteamAPI
    {
        /// <summary>False: there is no Steam client to attach to.</summary>
        public static bool IsSteamRunning() => false;
        public static bool Init() => false;
        public static bool RestartAppIfNecessary(AppId_t unOwnAppID) => false;
        public static void RunCallbacks() { }
        public static void Shutdown() { }
    }

    internal static class InteropHelp
    {
        public static void TestIfAvailableClient() =>
            throw new InvalidOperationException("Steamworks is not initialized.");
    }

    public partial struct AppId_t
    {
        public static readonly AppId_t Invalid = new AppId_t(0);
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
    }

    public partial struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }

    public partial struct SteamAPICall_t
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
    }

    public partial struct SteamItemDef_t
    {
        public int m_SteamItemDef;
        public SteamItemDef_t(int value) { m_SteamItemDef = value; }
    }

    public partial struct SteamInventoryResult_t
    {
        public static readonly SteamInventoryResult_t Invalid = new SteamInventoryResult_t(-1);
        public int m_SteamInventoryResult;
        public SteamInventoryResult_t(int value) { m_SteamInventoryResult = value; }
    }

    public static partial class SteamUser
    {
        public static CSteamID GetSteamID() { InteropHelp.TestIfAvailableClient(); return default; }
    }
}
