/*
 * Dev Mode commands that raise notification and achievement events on demand. Most of them await a
 * PlayerManager dev call and treat a null player as failure. One flips a static cooldown flag on
 * DreamScoreToastService, and one starts or stops NotificationSync depending on whether it is
 * connected. The friend-activity command builds NotificationDocument values locally and passes
 * each one straight to NotificationManager.OnLiveNotification. The achievement commands pair each
 * server call with a matching AchievementToastService call.
 */
using System;
using System.Threading.Tasks;
using Backend;
using PelnoRo.Models;
using PelnoRo.Shared;
using UI.NewUI.DreamScoreToast;
using UnityEngine;

namespace UI.NewUI.Notifications
{
    /// <summary>
    /// Dev Mode commands for exercising the notifications system. They call the
    /// same server endpoints / hub / client handlers a real event would, so the
    /// full pipeline (bell badge → Notifications panel) updates.
    /// The server endpoints are limited to internal users.
    /// </summary>
    [DevCommands]
    public class NotificationDevCommands
    {
        [DevCommand("Give Likes/Comments/Plays", "Notifications")]
        public static async Task GiveEngagement()
        {
            // A null player is the only failure signal here, so the failure message has to name
            // both possible causes.
            var player = await Singleton<PlayerManager>.Obj.GiveEngagementDev();
            Debug.Log(player != null
                ? "<color=cyan>[Notifications] Simulated a like + comment + play on your latest game.</color>"
                : "[Notifications] Failed (internal users only, and you need at least one game).");
        }

        [DevCommand("Toggle Toast Wait Time", "Notifications")]
        public static void ToggleToastWaitTime()
        {
            // The chained assignment flips the flag and stores its new value in svc. True means
            // the cooldown is bypassed, which is why true prints "OFF".
            var svc = DreamScoreToastService.DevBypassCooldown = !DreamScoreToastService.DevBypassCooldown;
            Debug.Log(svc
                ? "<color=cyan>[Notifications] Toast wait time OFF — toasts now show immediately.</color>"
                : "<color=cyan>[Notifications] Toast wait time ON — normal batching/cooldown.</color>");
        }

        [DevCommand("Add Achievement", "Achievements")]
        public static async Task AddAchievement()
        {
            // Count before the grant, or 0 when there is no player or list. Later it is compared
            // with the returned player: for example, 5 before and 6 after logs the grant message,
            // while 5 before and 5 after logs the "all unlocked" message.
            int before = Singleton<PlayerManager>.Obj.CurrentPlayer?.unlockedAchievements?.Count ?? 0;
            // Runs before the await, so it receives the pre-grant player.
            AchievementToastService.PrepareSeenForDevGrant(
                Singleton<PlayerManager>.Obj.CurrentPlayer);
            var player = await Singleton<PlayerManager>.Obj.GrantAchievementDev();
            if (player == null)
            {
                Debug.Log("[Achievements] Failed (internal users only).");
                return;
            }

            Debug.Log((player.unlockedAchievements?.Count ?? 0) > before
                ? "<color=cyan>[Achievements] Granted the next achievement — watch for the unlock toast.</color>"
                : "<color=cyan>[Achievements] No achievement granted because all catalog achievements are already unlocked. Use Remove All Achievements first.</color>");
        }

        [DevCommand("Remove All Achievements", "Achievements")]
        public static async Task RemoveAllAchievements()
        {
            var player = await Singleton<PlayerManager>.Obj.ClearAchievementsDev();
            // This runs even when the clear call returned null.
            AchievementToastService.ResetSeenForDev();
            Debug.Log(player != null
                ? "<color=cyan>[Achievements] Cleared all unlocked achievements.</color>"
                : "[Achievements] Failed (internal users only).");
        }

        [DevCommand("Toast Friend Activity Types", "Notifications")]
        public static void ToastFriendActivityTypes()
        {
            var me   = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            var id   = me?.playerId;
            // Falls back through displayName, then name, then a fixed label. The level falls back
            // to 0 when there is no player.
            var name = me?.displayName ?? me?.name ?? "A Friend";
            var lvl  = me?.dreamLevel ?? 0;
            // Each document has count 1, so the row shows no "& N others", and it has a current
            // UTC time, so the row shows "just now".
            void Fire(string type, string gameName, string gameId, string title)
                => SingletonNoMono<NotificationManager>.Obj.OnLiveNotification(new NotificationDocument
                {
                    type = type, actorId = id, actorName = name, actorDreamLevel = lvl,
                    gameName = gameName, gameId = gameId, title = title,
                    count = 1, createdUtc = DateTime.UtcNow
                });
            Fire("FriendReachedEnding",      "Sample Game", "dev-sample", $"{name} reached an ending");
            Fire("FriendLikedGame",          "Sample Game", "dev-sample", $"{name} liked a game");
            // A game name with no gameId is rendered by NotificationRow as plain bold text, with
            // no cover and no row click.
            Fire("FriendUnlockedAchievement","Master Explorer", null,     $"{name} unlocked an achievement");
            // With no game name, the wording line holds only the verb.
            Fire("FriendLeveledUp",          null,          null,         $"{name} leveled up");
            Debug.Log("<color=cyan>[Notifications] Fired one local toast of each friend-activity type.</color>");
        }

        [DevCommand("Toggle Notification Hub (Online/Offline)", "Notifications")]
        public static async Task ToggleNotificationHub()
        {
            // The current connection state decides the direction, so repeated calls alternate
            // between stopping and starting.
            if (NotificationSync.IsConnected)
            {
                await NotificationSync.StopAsync();
                Debug.Log("<color=cyan>[Notifications] Hub OFFLINE — server will FCM instead of delivering live.</color>");
            }
            else
            {
                await NotificationSync.StartAsync();
                Debug.Log("<color=cyan>[Notifications] Hub ONLINE — live delivery + presence active; bell reconciled.</color>");
            }
        }
    }
}
