/*
 * Dev commands that seed or clear social relationships and notifications through FollowManager and
 * NotificationManager. Both add commands read a count through PromptCount, which returns 1–50 or 0
 * for cancelled or invalid input. They then call the same AddRandomFriendsDev, where true adds
 * mutual friends and false adds one-way followers. Every outcome is passed to Report, which logs
 * the message and shows a short floating text.
 */
using System;
using System.Threading.Tasks;
using Backend;
using UnityEngine;

/// <summary>
/// Internal-user test seeders for the Friends/Followers + Notifications system.
/// All no-op outside internal-user mode.
/// </summary>
[DevCommands]
public class FriendsDevCommands
{
    [DevCommand("Add Random Friends", "Notifications")]
    public static async Task AddRandomFriends()
    {
        int requested = await PromptCount("How many random friends to add? (1-50)", "5");
        // A count of 0 means the prompt was cancelled or invalid, so nothing is sent and nothing
        // is reported.
        if (requested <= 0) return;

        int added = await SingletonNoMono<FollowManager>.Obj.AddRandomFriendsDev(requested, true);
        // When zero are added, the fallback message is reported instead of a success.
        Report(added > 0
            ? $"<color=cyan>[Friends] Added {added} random friend(s) (mutual). Open Profile → People.</color>"
            : "[Friends] Added 0 (no other internal users found, or you're not an internal user).");
    }

    [DevCommand("Add Random Followers", "Notifications")]
    public static async Task AddRandomFollowers()
    {
        int requested = await PromptCount("How many random followers to add? (1-50)", "5");
        if (requested <= 0) return;

        int added = await SingletonNoMono<FollowManager>.Obj.AddRandomFriendsDev(requested, false);
        Report(added > 0
            ? $"<color=cyan>[Friends] Added {added} random follower(s) (one-way). Open Profile → People → Followers.</color>"
            : "[Friends] Added 0 (no other internal users found, or you're not an internal user).");
    }

    [DevCommand("Remove All Friends", "Notifications")]
    public static async Task RemoveAllFriends() =>
        Report(await SingletonNoMono<FollowManager>.Obj.RemoveAllFriendsDev()
            ? "<color=cyan>[Friends] Removed all relationships. Counters reset to 0.</color>"
            : "[Friends] Remove failed (are you an internal user?).");

    [DevCommand("Seed Test Notifications", "Notifications")]
    public static async Task SeedNotifications() =>
        Report(await SingletonNoMono<Backend.NotificationManager>.Obj.SeedTestNotificationsDev()
            ? "<color=cyan>[Notifications] Seeded 3 test notifications — check the bell in the library header.</color>"
            : "[Notifications] Seed failed (are you an internal user?).");

    // 0 = cancelled/invalid.
    private static async Task<int> PromptCount(string message, string defaultValue)
    {
        var input = await UIInterface.PopupInput(message, "Friends Dev", null, defaultValue);
        if (string.IsNullOrWhiteSpace(input.Item1)) return 0;
        // Non-numbers, zero and negatives log a warning and return 0.
        if (!int.TryParse(input.Item1.Trim(), out int n) || n <= 0)
        {
            Debug.LogWarning($"[Friends] '{input.Item1}' is not a positive number");
            return 0;
        }
        // For example, 80 becomes 50.
        return Mathf.Clamp(n, 1, 50);
    }

    private static void Report(string message)
    {
        Debug.Log(message);
        // The floating text depends on the message text. Any message containing "Added", including
        // the "Added 0" message, and the remove-success message show "Friends updated". The
        // remove-failure and both notification messages show "Friends dev".
        UIInterface.CreateFloatingText?.Invoke(message.Contains("Added") || message.Contains("Removed") ? "Friends updated" : "Friends dev",
                                               new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0f, true, 3f);
    }
}
