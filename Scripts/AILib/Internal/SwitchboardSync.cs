/*
 * Holds one static hub connection used only for signalling; config itself is fetched over HTTP
 * from switchboard/client-config by FetchAndApplyConfig, which fires ConfigReceived only when the
 * re-serialized config differs from the last one. StartAsync must run first, and the RefreshConfig
 * handler and 60-second loop are set up only after its initial fetch succeeds. StopAsync cancels
 * the loop, disposes the hub and forgets the last config.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Microsoft.AspNetCore.SignalR.Client;
using UnityEngine;

namespace AILib.Internal
{
    /// <summary>
    /// Manages a SignalR connection to the backend Switchboard hub.
    /// Pulls config (SwitchboardConfig JSON) on connect, on every RefreshConfig signal
    /// and periodically, then fires ConfigReceived for any interested caller.
    ///
    /// This is the foundation for all remote-config concerns in the client — callers subscribe
    /// to ConfigReceived rather than managing their own connections.
    ///
    /// Lifecycle events subscribe before StartAsync so nothing is missed.
    /// </summary>
    public static class SwitchboardSync
    {
        private static bool LogEnabled => GameConfig.Obj.DebugOpts.Switchboard;
        static void Log(string msg) { if (LogEnabled) Debug.Log("<color=#ADD8E6>[Switchboard]</color> " + msg); }
        private const int PeriodicClientConfigRefreshSeconds = 60;

        /// <summary>
        /// Null before StartAsync and after StopAsync; the periodic loop checks this to stop
        /// pulling.
        /// </summary>
        private static HubConnection hub;

        // ── Public entry point ────────────────────────────────────────────────────

        public static async UniTask StartAsync()
        {
            var url = BackendAuthProvider.Obj.ApiBaseUrl + "/hubs/switchboard";

            hub = new HubConnectionBuilder()
                .WithUrl(url, opts =>
                {
                    // Inject a fresh ID token on each (re)connect.
                    opts.AccessTokenProvider = async () => await BackendAuthProvider.Obj.AcquireTokenAsync();
                })
                .WithAutomaticReconnect()
                .Build();

            // With the default automatic-reconnect policy, SignalR retries after 0, 2, 10 and 30
            // seconds and raises Closed only once those all fail or the hub is stopped.
            hub.Closed += OnClosed;
            hub.Reconnected += OnReconnected;

            hub.On<bool, string>("MaintenanceChanged", (active, msg) =>
            {
                MaintenanceChangedEvent?.Invoke(active, msg);
            });

            hub.On<string>("MaintenanceWarning", msg =>
            {
                MaintenanceWarningEvent?.Invoke(msg);
            });

            await hub.StartAsync();
            Log($"Hub connected (state: {hub.State})");

            // Passing true lets a failed first fetch escape StartAsync, leaving the hub connected
            // but with no RefreshConfig handler and no polling loop.
            await FetchAndApplyConfig(true);

            // On each push signal from the server, re-pull fresh config
            hub.On("RefreshConfig", () =>
            {
                // Not awaited, so the hub callback returns immediately while the fetch continues
                // on its own.
                Log("<b>RefreshConfig signal received</b> from server");
                FetchAndApplyConfig().Forget();
            });

            // Cancels and disposes any loop left by an earlier StartAsync so that two polling
            // loops do not run at once.
            periodicCts?.Cancel();
            periodicCts?.Dispose();
            periodicCts = new CancellationTokenSource();
            RunPeriodicConfigPull(periodicCts.Token).Forget();
        }

        private static async UniTaskVoid RunPeriodicConfigPull(CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The wait comes first, so the first periodic pull happens 60 seconds after
                    // start; cancelling during the wait throws OperationCanceledException, which
                    // ends the loop quietly.
                    await UniTask.Delay(TimeSpan.FromSeconds(PeriodicClientConfigRefreshSeconds), cancellationToken: ct);
                    if (hub == null || ct.IsCancellationRequested) break;
                    await FetchAndApplyConfig();
                }
            }
            catch (OperationCanceledException) { }
        }

        // ── Config ───────────────────────────────────────────────────────────────

        public static event Action<SwitchboardConfig> ConfigReceived;

        private static string lastJson;
        private static CancellationTokenSource periodicCts;

        /// <summary>Pulls config once and notifies listeners.</summary>
        public static async UniTask RefreshFromServerAsync(bool throwOnFailure = false)
        {
            await FetchAndApplyConfig(throwOnFailure);
        }

        /// <summary>
        /// Pulls remote config — if the JSON is identical to the last one received, nothing fires.
        /// </summary>
        private static async UniTask FetchAndApplyConfig(bool throwOnFailure = false)
        {
            try
            {
                // Hub callbacks and the polling loop can resume off the Unity main thread, so this
                // switch makes the request start on the main thread.
                await UniTask.SwitchToMainThread();
                var response = await BackendUtils.GetAsync<string>("switchboard/client-config", false);
                if (string.IsNullOrEmpty(response))
                {
                    throw new Exception("Empty response from switchboard/client-config endpoint.");
                }

                // Round-tripping through FromJson and ToJson means the comparison uses the
                // re-serialized form rather than the raw response text.
                var config = SwitchboardConfigExtensions.FromJson(response);
                var json = config.ToJson();

                if (json == lastJson)
                {
                    return;
                }
                // Stored before listeners run, so if a listener throws, later pulls do not deliver
                // the same config again.
                lastJson = json;

                Log($"<b><color=#6e6>New config applied</color></b> (json length: {json.Length})");
                ConfigReceived?.Invoke(config);
            }
            catch (Exception ex)
            {
                // Only StartAsync's first fetch and RefreshFromServerAsync(true) propagate
                // failures; the push, reconnect and polling paths only log a warning.
                if (throwOnFailure) throw;
                Debug.LogWarning("[SwitchboardSync] Failed to fetch config: " + ex.Message);
            }
        }

        // ── Lifecycle events ──────────────────────────────────────────────────────

        public static event Action<bool, string> MaintenanceChangedEvent;
        public static event Action<string> MaintenanceWarningEvent;
        public static event Action HubReconnectedEvent;

        static Task OnClosed(Exception error)
        {
            Debug.LogWarning("[SwitchboardSync] <color=#e66>Connection CLOSED</color>" +
                (error != null ? $": {error.Message}" : " (clean)"));
            return Task.CompletedTask;
        }

        static Task OnReconnected(string connectionId)
        {
            Log($"<color=#6e6>Reconnected</color> (id: {connectionId}) — fetching config");
            // Not awaited, so HubReconnectedEvent fires without waiting for the refetched config.
            FetchAndApplyConfig().Forget();
            HubReconnectedEvent?.Invoke();
            return Task.CompletedTask;
        }

        // ── Shutdown ──────────────────────────────────────────────────────────────

        public static async UniTask StopAsync()
        {
            if (periodicCts != null)
            {
                periodicCts.Cancel();
                periodicCts.Dispose();
                periodicCts = null;
            }

            if (hub != null)
            {
                await hub.DisposeAsync();
                hub = null;
                // Clearing lastJson makes the first fetch after a restart fire ConfigReceived even
                // when the config is unchanged.
                lastJson = null;
            }
        }
    }
}
