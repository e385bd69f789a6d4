/*
 * Keeps one SignalR connection to the notification hub and turns its messages into main-thread
 * events. StartAsync disposes any earlier connection, builds a new one that reconnects
 * automatically, wires its handlers, then starts it. A failed start is only logged, so the hub
 * stays assigned but IsConnected is false. Incoming JSON becomes a NotificationDocument on the
 * hub's thread before it is raised.
 */
using System;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using PelnoRo.Models;
using UnityEngine;

namespace PelnoRo.Shared
{
    /// <summary>
    /// Live notifications for the signed-in player over the backend's notification hub. Arrivals are raised on the main
    /// thread through <see cref="NotificationArrived"/>; the notification list itself is fetched by its consumers.
    /// </summary>
    public static class NotificationSync
    {
        public const string HubPath = "/hubs/notifications";

        private static HubConnection hub;

        public static event Action<NotificationDocument> NotificationArrived;
        public static event Action Reconnected;

        public static bool IsConnected => hub != null && hub.State == HubConnectionState.Connected;

        public static async UniTask StartAsync()
        {
            // Disposing first keeps an old connection from delivering duplicate events alongside
            // the new one.
            if (hub != null) await StopAsync();

            var url = BackendAuthProvider.Obj.ApiBaseUrl + HubPath;
            hub = new HubConnectionBuilder()
                .WithUrl(url, opts =>
                {
                    // This runs on each connect attempt, reconnects included, so every attempt
                    // gets a current token.
                    opts.AccessTokenProvider = async () => await BackendAuthProvider.Obj.AcquireTokenAsync();
                })
                .WithAutomaticReconnect()
                .Build();

            hub.On<string>("NotificationArrived", json =>
            {
                NotificationDocument doc;
                try { doc = JsonConvert.DeserializeObject<NotificationDocument>(json); }
                catch (JsonException e)
                {
                    Debug.LogWarning("[NotificationSync] Unreadable notification: " + e.Message);
                    return;
                }
                // Hub callbacks run off Unity's main thread; Post defers the event to the player
                // loop so listeners can touch Unity objects.
                UniTask.Post(() => NotificationArrived?.Invoke(doc));
            });
            hub.Reconnected += _ =>
            {
                UniTask.Post(() => Reconnected?.Invoke());
                return Task.CompletedTask;
            };
            hub.Closed += error =>
            {
                if (error != null) Debug.LogWarning("[NotificationSync] Connection closed: " + error.Message);
                return Task.CompletedTask;
            };

            try
            {
                await hub.StartAsync();
                Debug.Log("[NotificationSync] Hub connected");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[NotificationSync] Could not connect: " + e.Message);
            }
        }

        public static async UniTask StopAsync()
        {
            // The field is cleared before disposal is awaited, so IsConnected turns false at once
            // and a concurrent StartAsync builds a fresh hub instead of reusing the closing one.
            var current = hub;
            hub = null;
            if (current != null) await current.DisposeAsync();
        }
    }
}
