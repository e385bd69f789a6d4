/*
 * Wraps one SignalR hub connection as an IRealTimeChannel for a given model. ConnectAsync only
 * builds the hub from the game-id URL and routes its lifecycle callbacks and its GetResponse and
 * Error messages into the channel's events; StartAsync must follow to open it. SendAsync calls the
 * server's SendEvent method, restarting the connection and retrying when a failure looks
 * connection-related. Every method shares the hub field, which stays null until ConnectAsync runs.
 */
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace AILib.Internal
{
    public class SignalRChannel : IRealTimeChannel
    {
        readonly RealTimeLoggingConfig loggingConfig;
        readonly System.Func<string> getGameId;
        readonly string model;
        readonly string service;
        readonly RealTimeContext context;
        /// <summary>
        /// Null until ConnectAsync runs; SendAsync, StartAsync and StopAsync use it without a
        /// check, so calling them first throws NullReferenceException.
        /// </summary>
        HubConnection hub;

        public bool IsConnected => hub != null && hub.State == HubConnectionState.Connected;
        public string Model => model;

        public event System.Action<string> OnMessage;
        public event System.Action<string> OnError;
        public event System.Action<System.Exception> OnClosed;
        public event System.Action<System.Exception> OnReconnecting;
        public event System.Action<string> OnReconnected;

        public SignalRChannel(string model, string service, RealTimeContext context, RealTimeLoggingConfig loggingConfig, System.Func<string> getGameId)
        {
            this.model = model;
            this.service = service;
            this.context = context;
            this.loggingConfig = loggingConfig;
            this.getGameId = getGameId;
        }

        public async UniTask ConnectAsync()
        {
            var url = AILibConfig.ResolveSignalRUrl(getGameId?.Invoke());

            // Build hub connection with automatic reconnect
            var builder = new HubConnectionBuilder()
                .WithUrl(url, opts =>
                {
                    // Inject a fresh ID token on each (re)connect.
                    opts.AccessTokenProvider = async () => await BackendAuthProvider.Obj.AcquireTokenAsync();
                })
                .WithAutomaticReconnect(new[]
                {
                    System.TimeSpan.Zero,
                    System.TimeSpan.FromSeconds(1),
                    System.TimeSpan.FromSeconds(5),
                    System.TimeSpan.FromSeconds(10),
                    System.TimeSpan.FromSeconds(30)
                });

            // Configure logging if enabled
            builder.ConfigureLogging(logging =>
            {
                // Evaluated while the hub is built, so changing LogSignalR afterwards does not
                // affect an existing hub.
                if (loggingConfig.LogSignalR)
                {
                    logging.SetMinimumLevel(LogLevel.Debug);
                }
            });

            hub = builder.Build();

            // Wire up connection lifecycle events
            hub.Closed += error =>
            {
                // Raised when the connection ends for good, including after the last automatic
                // retry (the one 30 seconds in) fails; error is null for a clean stop.
                OnClosed?.Invoke(error);
                return System.Threading.Tasks.Task.CompletedTask;
            };

            hub.Reconnecting += error =>
            {
                OnReconnecting?.Invoke(error);
                return System.Threading.Tasks.Task.CompletedTask;
            };

            hub.Reconnected += connectionId =>
            {
                OnReconnected?.Invoke(connectionId);
                return System.Threading.Tasks.Task.CompletedTask;
            };

            // Wire up server-to-client message handler
            hub.On<string>(RealTimeConstants.GetResponseFunctionName, json =>
            {
                OnMessage?.Invoke(json);
            });

            // Handle connection errors
            hub.On<string>("Error", err =>
            {
                // Errors the server sends as an Error message reach callers through OnError with a
                // prefix, not as exceptions.
                OnError?.Invoke("[Hub Error] " + err);
            });

            // StartAsync is intentionally separate so callers can subscribe to OnReconnected
            // before the first connection attempt (e.g. to post-mark auto-connect channels).
        }

        public async UniTask DisconnectAsync()
        {
            if (hub != null)
            {
                // Doing nothing when ConnectAsync never ran lets teardown call this
                // unconditionally.
                await TaskUtils.WithTimeout(hub.DisposeAsync().AsTask());
            }
        }

        public async UniTask SendAsync(string json)
        {
            // Up to ten attempts; only failures that IsConnectionError accepts are retried, and
            // any other exception leaves on its first occurrence.
            var maxAttempts = 10;
            var attempt = 0;

            while (attempt < maxAttempts)
            {
                try
                {
                    // Check connection state before sending
                    if (hub.State != HubConnectionState.Connected)
                    {
                        UnityEngine.Debug.LogWarning($"[Channel] Hub not connected (state: {hub.State}), reconnecting...");
                        // If this reconnect fails, the failure is caught below like a send failure
                        // and can be retried when it counts as a connection error.
                        await ReconnectAsync();
                    }

                    // Call server method "SendEvent" with our JSON string
                    await hub.InvokeAsync("SendEvent", json);
                    break; // Success
                }
                catch (System.Exception ex) when (IsConnectionError(ex))
                {
                    OnError?.Invoke("[Channel] Error: SignalR method error: " + ex.Message);

                    // Backoff grows by 500 ms per attempt: 500 ms after the first failure, 4500 ms
                    // after the ninth; the tenth failure is rethrown. An exception from
                    // ReconnectAsync here escapes SendAsync directly, because a throw inside a
                    // catch block is not caught by the same try.
                    if (attempt < maxAttempts - 1)
                    {
                        // Linear backoff
                        var delayMs = 500 * (attempt + 1);
                        UnityEngine.Debug.LogWarning($"[Channel] Connection error on attempt {attempt + 1}/{maxAttempts}, retrying in {delayMs}ms...");
                        await UniTask.Delay(delayMs);

                        await ReconnectAsync();
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (Microsoft.AspNetCore.SignalR.HubException ex)
                {
                    // A HubException whose text does not match IsConnectionError lands here and is
                    // reported and rethrown without a retry; other exception types propagate with
                    // no OnError call.
                    OnError?.Invoke("SignalR method error: " + ex.Message);
                    throw;
                }

                attempt++;
            }
        }

        /// <summary>
        /// Forces a fresh connection by stopping the hub unless it is already Disconnected, pausing
        /// 200 ms, then starting it again; failures are logged and rethrown to SendAsync.
        /// </summary>
        async UniTask ReconnectAsync()
        {
            try
            {
                if (hub.State != HubConnectionState.Disconnected)
                {
                    await hub.StopAsync();
                    await UniTask.Delay(200);
                }

                await TaskUtils.WithTimeout(hub.StartAsync());
            }
            catch (System.Exception ex)
            {
                UnityEngine.Debug.LogError("[Channel] Failed to reconnect: " + ex.Message);
                throw;
            }
        }

        static bool IsConnectionError(System.Exception ex)
        {
            // ToString includes inner exceptions and the stack trace, so the substrings match
            // anywhere in the chain; the type test also accepts InvalidOperationException
            // subclasses such as ObjectDisposedException.
            var msg = ex.ToString();
            return msg.Contains("WebSocketException") || 
                   msg.Contains("invalid state") || 
                   msg.Contains("Aborted") ||
                   ex is System.InvalidOperationException;
        }

        public async UniTask StartAsync()
        {
            await TaskUtils.WithTimeout(hub.StartAsync());
        }

        public async UniTask StopAsync()
        {
            await hub.StopAsync();
        }
    }
}
