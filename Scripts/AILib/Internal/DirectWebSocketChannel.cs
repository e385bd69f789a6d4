/*
 * Connects to the backend relay over a ClientWebSocket and carries JSON text messages both ways.
 * StartAsync fetches a bearer token, opens a fresh socket and starts a receive loop bound to that
 * socket and a cancellation source. SendAsync writes through a one-slot semaphore and throws while
 * the socket is not Open, so callers must await StartAsync first. StopAsync cancels the loop
 * before the close handshake, and DisconnectAsync also disposes and drops the socket. Incoming
 * messages and the loop's end reach callers only through the OnMessage, OnError and OnClosed
 * events.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace AILib.Internal
{
    /// <summary>
    /// Realtime channel over a plain WebSocket to the backend's realtime relay, for when the SignalR hub is not
    /// wanted (<see cref="OpenAIRealTimeClient.USEDIRECT"/>). Same event protocol as <see cref="SignalRChannel"/>: one JSON
    /// event per text message in both directions. No automatic reconnect: the transport restarts it.
    /// </summary>
    public class DirectWebSocketChannel : IRealTimeChannel
    {
        /// <summary>
        /// Appended to ApiBaseUrl by RelayUri.
        /// </summary>
        public const string RelayPath = "/realtime/ws";

        /// <summary>
        /// Replaced on every StartAsync. It is null before the first start and after
        /// DisconnectAsync, and that makes IsConnected false.
        /// </summary>
        ClientWebSocket socket;
        /// <summary>
        /// Cancelled by StopAsync so that the receive loop ends without raising OnClosed.
        /// </summary>
        CancellationTokenSource receiveCts;
        /// <summary>
        /// ClientWebSocket allows only one send in progress at a time, so concurrent SendAsync
        /// calls queue on this one-slot semaphore.
        /// </summary>
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public bool IsConnected => socket != null && socket.State == WebSocketState.Open;
        public string Model { get; }

        public event Action<string> OnMessage;
        public event Action<string> OnError;
        public event Action<Exception> OnClosed;
        public event Action<Exception> OnReconnecting;
        public event Action<string> OnReconnected;

        public DirectWebSocketChannel() : this("gpt-realtime") { }

        public DirectWebSocketChannel(string model)
        {
            Model = model;
        }

        /// <summary>
        /// A base that ends in a slash loses it before RelayPath is appended, so no double slash
        /// appears. An https base becomes wss, and any other scheme, such as http, becomes ws.
        /// </summary>
        static Uri RelayUri()
        {
            var baseUrl = BackendAuthProvider.Obj.ApiBaseUrl.TrimEnd('/');
            var b = new UriBuilder(baseUrl + RelayPath);
            b.Scheme = b.Scheme == "https" ? "wss" : "ws";
            return b.Uri;
        }

        /// <summary>Nothing to build for a plain socket; <see cref="StartAsync"/> opens it.</summary>
        public UniTask ConnectAsync() => UniTask.CompletedTask;

        /// <summary>
        /// The token is fetched before anything else changes, so a failing token request leaves the
        /// previous socket as it was. If the connect fails or times out, the exception reaches the
        /// caller, and receiveCts and the loop are never set up.
        /// </summary>
        public async UniTask StartAsync()
        {
            var token = await BackendAuthProvider.Obj.AcquireTokenAsync();
            // Any earlier socket is disposed before it is replaced, so each call leaves only one
            // live socket held in the field.
            socket?.Dispose();
            socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            await socket.ConnectAsync(RelayUri(), CancellationToken.None).WithTimeout();
            receiveCts = new CancellationTokenSource();
            // The loop takes this socket and token as arguments instead of reading the fields, so
            // it stays on the instance it started with. Forget runs it unawaited, and StartAsync
            // returns as soon as the socket is connected.
            ReceiveLoop(socket, receiveCts.Token).Forget();
        }

        async UniTaskVoid ReceiveLoop(ClientWebSocket ws, CancellationToken ct)
        {
            // One 64 KiB buffer is reused for every frame. A longer message arrives in several
            // receives and is gathered in the MemoryStream until EndOfMessage.
            var buffer = new byte[64 * 1024];
            Exception closeError = null;
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // The using declaration disposes the stream at the end of each outer
                    // iteration, so every message starts from an empty stream.
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A Close frame stops collecting at once, and the same check after the
                        // inner loop then leaves the outer loop.
                        if (result.MessageType == WebSocketMessageType.Close) break;
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close) break;
                    // Only text messages are decoded as UTF-8 and raised. Binary messages are
                    // assembled and then dropped.
                    if (result.MessageType == WebSocketMessageType.Text)
                        OnMessage?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // Any failure other than cancellation is reported through OnError and is then
                // passed on to OnClosed below.
                closeError = e;
                OnError?.Invoke("[Direct] Receive error: " + e.Message);
            }
            // OnClosed gets null after a Close frame or when the socket leaves Open, and it gets
            // the exception after an error. It is skipped once the token is cancelled, as after
            // StopAsync, and the cancellation catch returns before this line.
            if (!ct.IsCancellationRequested) OnClosed?.Invoke(closeError);
        }

        public async UniTask SendAsync(string json)
        {
            // Each json string goes out as one complete text message with endOfMessage set, which
            // keeps the one-event-per-message protocol.
            if (!IsConnected) throw new InvalidOperationException("Direct channel is not connected (invalid state)");
            var bytes = Encoding.UTF8.GetBytes(json);
            // The semaphore is released in finally, so a failed send does not block the sends
            // queued after it.
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally { sendLock.Release(); }
        }

        public async UniTask StopAsync()
        {
            // Cancelling first makes the receive loop exit by the cancellation path, so stopping
            // raises no OnClosed. The close handshake is tried only on an Open socket, and a
            // WebSocketException during it is ignored. The socket object is kept until
            // DisconnectAsync.
            receiveCts?.Cancel();
            if (socket != null && socket.State == WebSocketState.Open)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", CancellationToken.None); }
                catch (WebSocketException) { }
            }
        }

        /// <summary>
        /// After StopAsync the socket is disposed and cleared, so IsConnected reads false and the
        /// next StartAsync builds a new socket.
        /// </summary>
        public async UniTask DisconnectAsync()
        {
            await StopAsync();
            socket?.Dispose();
            socket = null;
        }
    }
}
