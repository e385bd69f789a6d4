using Backend;
using UnityEngine.UIElements;

namespace UI.NewUI.Notifications
{
    /// <summary>
    /// The bell button + unseen dot, plus the panel it opens. The dot shows
    /// presence only: visible when there's something unseen, hidden when
    /// there's nothing new; the count label stays blank.
    /// </summary>
    public static class NotificationBellView
    {
        public static void Bind(UnityEngine.UIElements.VisualElement root)
        {
            var btn      = root.Q("notif-bell");
            var dot      = root.Q("notif-bell-dot");
            var dotLabel = root.Q<UnityEngine.UIElements.Label>("notif-bell-count");

            // Each click calls Show again; the bell itself does not guard against opening the
            // panel twice.
            btn.RegisterCallback<ClickEvent>(_ => NotificationsPanel.Show(root));

            void RefreshDot()
            {
                // Any positive count shows the dot. Zero, including after everything is marked
                // seen, hides it.
                int unseen = SingletonNoMono<NotificationManager>.Obj.UnseenCount;
                dot.style.display = unseen > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // No count is shown (see summary).
                if (dotLabel != null) dotLabel.text = string.Empty;
            }

            // Live updates: every change is signalled through
            // OnNotificationsChanged, so the badge refreshes instantly.
            SingletonNoMono<NotificationManager>.Obj.OnNotificationsChanged += RefreshDot;
            // Unsubscribes when the button leaves its panel. Without this the manager keeps the
            // closure, and the root it captures, alive after the document is torn down.
            btn.RegisterCallback<DetachFromPanelEvent>(_ => SingletonNoMono<NotificationManager>.Obj.OnNotificationsChanged -= RefreshDot);

            // Initial sync, since the event only fires on later changes.
            RefreshDot();
        }
    }
}
