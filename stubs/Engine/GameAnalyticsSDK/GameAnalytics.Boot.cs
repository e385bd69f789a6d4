// Stand-in for the GameAnalytics SDK's start-up calls: keeps the user id, custom dimension and initialized state;
// sends nothing.
namespace GameAnalyticsSDK
{
    public partial class GameAnalytics : UnityEngine.MonoBehaviour
    {
        public static string CustomId { get; private set; }
        public static string CustomDimension01 { get; private set; }
        public static bool Initialized { get; private set; }

        public static void SetCustomId(string customId) => CustomId = customId;

        public static void Initialize()
        {
            Initialized = true;
            UnityEngine.Debug.Log($"[GameAnalytics] Initialized (user {CustomId})");
        }

        public static void SetCustomDimension01(string customDimension) => CustomDimension01 = customDimension;
    }
}
