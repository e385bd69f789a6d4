using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using PelnoRo.Shared;

namespace Backend
{
    /// <summary>
    /// The player's notifications: the list, the unseen count behind the bell dot, seen marks and
    /// live arrivals from the notification hub.
    /// </summary>
    public class NotificationManager : SingletonNoMono<NotificationManager>
    {
        /// <summary>Fires for each notification that arrives live (hub or local).</summary>
        public event Action<NotificationDocument> OnNotificationArrived;

        /// <summary>Fires whenever the list or the unseen count may have changed.</summary>
        public event Action OnNotificationsChanged;

        public int UnseenCount { get; private set; }

        public NotificationManager()
        {
            // Live arrivals come from the notification hub; after a reconnect the count is read again.
            NotificationSync.NotificationArrived += OnLiveNotification;
            NotificationSync.Reconnected += () => RefreshUnseenCount().Forget();
        }

        /// <summary>The newest <paramref name="take"/> notifications; empty when the request fails.</summary>
        public async UniTask<List<NotificationDocument>> GetNotifications(int take = 100)
        {
            var items = await BackendUtils.GetAsync<List<NotificationDocument>>($"notifications?take={take}")
                        ?? new List<NotificationDocument>();
            int unseen = 0;
            foreach (var n in items)
                if (!n.seen) unseen++;
            // The page may be shorter than the full list, so the count only grows from it.
            SetUnseen(Math.Max(unseen, UnseenCount));
            return items;
        }

        /// <summary>Reads the unseen count from the server.</summary>
        public async UniTask RefreshUnseenCount()
        {
            var result = await BackendUtils.GetAsync<CountResult>("notifications/unseen-count");
            if (result != null) SetUnseen(result.count);
        }

        /// <summary>Marks every notification seen; the dot clears at once.</summary>
        public async UniTask MarkSeen()
        {
            SetUnseen(0);
            await BackendUtils.PostWithResultAsync<object>("notifications/seen");
        }

        public async UniTask ClearAll()
        {
            SetUnseen(0);
            await BackendUtils.DeleteAsync("notifications");
            OnNotificationsChanged?.Invoke();
        }

        /// <summary>A notification pushed live (by the hub, or locally by dev tools).</summary>
        public void OnLiveNotification(NotificationDocument notification)
        {
            if (notification == null) return;
            if (!notification.seen) UnseenCount++;
            OnNotificationArrived?.Invoke(notification);
            OnNotificationsChanged?.Invoke();
        }

        /// <summary>Internal users only: has the server add a few test notifications for the player.</summary>
        public async Task<bool> SeedTestNotificationsDev()
        {
            var (success, _) = await BackendUtils.PostWithResultAsync<object>("notifications/dev/seed");
            if (success) await RefreshUnseenCount();
            return success;
        }

        private void SetUnseen(int count)
        {
            if (count == UnseenCount) return;
            UnseenCount = count;
            OnNotificationsChanged?.Invoke();
        }

        private class CountResult
        {
            public int count { get; set; }
        }
    }
}
