// Stand-in for the Singular attribution SDK: keeps the custom user id the game sets; sends nothing.
namespace Singular
{
    public partial class SingularSDK : UnityEngine.MonoBehaviour
    {
        public static string CustomUserId { get; private set; }

        public static void SetCustomUserId(string customUserId)
        {
            CustomUserId = customUserId;
        }
    }
}
