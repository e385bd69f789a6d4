using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using PelnoRo.Models;
using UI.NewUI.DreamScoreToast;
using UI.NewUI.DreamScoreToast.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Notifications
{
    /// <summary>
    /// "Arrival" surface of the unified notifications system. Subscribes to
    /// <see cref="NotificationManager.OnNotificationArrived"/> and shows a brief sticky
    /// card through the dream-score toast queue. Types already covered by the
    /// dream-score toast are filtered out, and a GameGenerated arrival for a game the
    /// player is already previewing is skipped.
    ///
    /// Arrivals for a game the player is still awaiting are deferred until the ready
    /// toast is dismissed so the two cards never overlap.
    /// </summary>
    public static class NotificationArrivalToast
    {
        private const float AlertDisplayDuration = 6f;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Runs once after the first scene loads; the handler is never removed, so it lives for
            // the app session.
            SingletonNoMono<NotificationManager>.Obj.OnNotificationArrived += OnArrived;
        }

        private static void OnArrived(NotificationDocument n)
        {
            // These types already get their own dream-score toast, so showing them here would
            // duplicate the card.
            if (CoveredByDreamScoreToast.Contains(n.type)) return;
            // A player already previewing the generated game needs no card for it.
            if (IsAlreadyWatching(n)) return;
            // A game notice with no actor is treated as about the player's own game; while the
            // title screen awaits that game, the card waits until the ready toast is dismissed.
            if (!string.IsNullOrEmpty(n.gameId) && string.IsNullOrEmpty(n.actorId)
                && Singleton<TitleUI>.Obj != null && Singleton<TitleUI>.Obj.IsAwaitingPlayFor(n.gameId))
            {
                Singleton<TitleUI>.Obj.DeferReadyToast(() =>
                    DreamScoreToastService.ShowExternalCard(BuildCard(n), AlertDisplayDuration));
                return;
            }
            DreamScoreToastService.ShowExternalCard(BuildCard(n), AlertDisplayDuration);
        }

        private static bool IsAlreadyWatching(NotificationDocument n)
            => n.type == "GameGenerated"
               && Singleton<TitleUI>.Obj != null && Singleton<TitleUI>.Obj.IsPreviewingGame(n.gameId);

        // Sticky card with a close button and the shared notification row.
        private static VisualElement BuildCard(NotificationDocument n)
        {
            var card = new VisualElement();
            ToastCardChrome.ApplyBackground(card, ToastCardChrome.Width.Wide);
            card.AddToClassList("toast-ext-card");

            // The close button stops its click so it doesn't also reach the card.
            var closeButton = new VisualElement();
            closeButton.AddToClassList("toast-ext-close");
            closeButton.pickingMode = PickingMode.Position;
            ToastCardChrome.ApplyCloseIcon(closeButton);
            closeButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                card.RemoveFromHierarchy();
            });
            card.Add(closeButton);

            card.Add(NotificationRow.Build(n, () => card.RemoveFromHierarchy(), 1f));
            return card;
        }
        // Types already surfaced by the dream-score toast.
        private static readonly HashSet<string> CoveredByDreamScoreToast = new HashSet<string>
        {
            "GameLiked", "GameCommented", "GamePlayed"
        };
    }
}
