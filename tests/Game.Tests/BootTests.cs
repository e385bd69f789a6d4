/*
 * Checks start-up and session behaviour of backend sign-in and of the realtime transport, each
 * test with its own backend or fake server. The boot tests create only the sign-in roots and wait,
 * with a real-time timeout, for one event from BasicBackendAuthConnection. They count that event
 * and LoginFailed through handlers that are removed before the counts are asserted. Other tests
 * drive BackendAuthProvider directly and edit its token cache file, or boot the whole main scene.
 * RealtimeRelay is a small HTTP and WebSocket server that expires its first session, so the
 * transport's reconnect-and-retry path can be counted from the server side.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using AILib.Internal;
using Backend;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    public class BootTests
    {

        [Fact]
        public void VersionWithNoBackendStopsTheStartWithVersionMismatch()
        {
            var backendDir = TempDir();
            // Listing this build's version as retired makes the client's version check fail
            // against this backend.
            File.WriteAllText(Path.Combine(backendDir, "retired-versions.txt"), Application.version + "\n");
            using var backend = new Disposer(BackendHost.Start(0, backendDir));
            OutsideHosts.BackendUrl = backend.Host.BaseUrl;
            // A fresh data folder keeps any session saved by other tests out of this start.
            Application.DataRoot = TempDir();

            int mismatches = 0, failures = 0;
            Action onMismatch = () => mismatches++;
            Action<string> onFailed = _ => failures++;
            BasicBackendAuthConnection.VersionMismatch += onMismatch;
            BasicBackendAuthConnection.LoginFailed += onFailed;
            try
            {
                OnLoop(async () =>
                {
                    SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(BackendAuthProvider)), SceneLoader.Root(typeof(BasicBackendAuthConnection)) });
                    await UniTask.WaitUntil(() => mismatches > 0).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                    return 0;
                });
            }
            finally
            {
                BasicBackendAuthConnection.VersionMismatch -= onMismatch;
                BasicBackendAuthConnection.LoginFailed -= onFailed;
            }
            // Exactly one mismatch and no login failure: the start stops at the version check
            // instead of also reporting a failed sign-in.
            Assert.Equal(1, mismatches);
            Assert.Equal(0, failures);
        }

        [Fact]
        public void StartWithoutBackendReportsItUnreachableAndGoesNoFurther()
        {
            // Binding port 0 lets the OS pick a free port. Stopping the listener right away leaves
            // nothing listening there, so connections to this URL are refused.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            OutsideHosts.BackendUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            Application.DataRoot = TempDir();

            int unreachable = 0, failures = 0;
            Action onUnreachable = () => unreachable++;
            Action<string> onFailed = _ => failures++;
            BasicBackendAuthConnection.BackendUnreachable += onUnreachable;
            BasicBackendAuthConnection.LoginFailed += onFailed;
            try
            {
                OnLoop(async () =>
                {
                    SceneLoader.CreateRoots(new[] { SceneLoader.Root(typeof(BackendAuthProvider)), SceneLoader.Root(typeof(BasicBackendAuthConnection)) });
                    await UniTask.WaitUntil(() => unreachable > 0).Timeout(TimeSpan.FromSeconds(20), DelayType.Realtime);
                    return 0;
                });
            }
            finally
            {
                BasicBackendAuthConnection.BackendUnreachable -= onUnreachable;
                BasicBackendAuthConnection.LoginFailed -= onFailed;
            }
            // One unreachable report and no login failure show that the start gives up without
            // attempting sign-in.
            Assert.Equal(1, unreachable);
            Assert.Equal(0, failures);
        }

        [Fact]
        public void TokenIsRefreshedOnlyWithinTwoMinutesOfExpiry()
        {
            using var backend = new Disposer(StartBackend());
            Browser.Install();
            // The test edits expires_on in this cache file to steer the provider's next refresh
            // decision.
            var cache = Path.Combine(Application.persistentDataPath, BackendAuthSettings.CacheFileName);

            var (beforeLogin, signedIn, fresh, refreshed) = OnLoop(async () =>
            {
                var auth = new GameObject("auth", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                Assert.Equal(RemoteConfigResult.Success, await auth.InitializeAsync());
                // Before any login there is no token, so this must return null.
                var none = await auth.TryAcquireTokenAsync();
                bool ok = await auth.InteractiveLoginAsync();
                var first = await auth.TryAcquireTokenAsync();

                // Four minutes left: still fresh. One minute left: inside the skew, so it is refreshed.
                var cached = JObject.Parse(File.ReadAllText(cache));
                cached["expires_on"] = DateTimeOffset.UtcNow.AddMinutes(4);
                File.WriteAllText(cache, cached.ToString());
                // InitializeAsync is called again after each edit so the provider picks up the
                // changed expiry from the file.
                await auth.InitializeAsync();
                var stillFirst = await auth.TryAcquireTokenAsync();
                cached["expires_on"] = DateTimeOffset.UtcNow.AddMinutes(1);
                File.WriteAllText(cache, cached.ToString());
                await auth.InitializeAsync();
                var second = await auth.TryAcquireTokenAsync();
                // first is reported only if the interactive login succeeded, so a failed login
                // shows up as a null signedIn.
                return (none, ok ? first : null, stillFirst, second);
            });

            Assert.Null(beforeLogin);
            Assert.NotNull(signedIn);
            Assert.Equal(signedIn, fresh);
            Assert.NotNull(refreshed);
            Assert.NotEqual(signedIn, refreshed);
            // The cached expiry must now lie more than 30 minutes ahead, which shows the refresh
            // replaced the near-expired entry.
            Assert.True((DateTimeOffset)JObject.Parse(File.ReadAllText(cache))["expires_on"] > DateTimeOffset.UtcNow.AddMinutes(30));
        }

        [Fact]
        public void StartWithSavedSessionSignsInAndReachesAiReady()
        {
            using var backend = new Disposer(StartBackend());
            HostServicesInstaller.Install();

            bool ready = false;
            Action onReady = () => ready = true;
            // This permanent subscription is removed explicitly through Handlers in the finally
            // block so that it cannot fire in later tests.
            AIManager.AiReady.SubscribePermanent(onReady);
            try
            {
                var (player, switchboard, speech) = OnLoop(async () =>
                {
                    // A previous run's sign-in leaves the session in the data folder.
                    var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                    await earlier.InitializeAsync();
                    Assert.True(await earlier.InteractiveLoginAsync());
                    // Destroying the earlier provider leaves only the session it saved, so the
                    // main scene has to sign in from that session.
                    UnityEngine.Object.Destroy(earlier.gameObject);

                    var roots = SceneLoader.CreateRoots(Program.MainScene);
                    // Allows 60 seconds of real time for the whole main scene to boot, sign in and
                    // raise AiReady.
                    await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                    // Captured before TakeDown destroys the scene's objects; the null checks run
                    // after the loop returns.
                    var loaded = (PlayerManager.Obj.CurrentPlayer, AIManager.Obj.Switchboard, AIManager.Obj.AzureSpeechClient);

                    await TakeDown(roots);
                    return loaded;
                });
                Assert.NotNull(player);
                Assert.NotNull(switchboard);
                Assert.NotNull(speech);
                Assert.True(AIManager.Init.Initialized);
            }
            finally { AIManager.AiReady.Handlers -= onReady; }
        }

        [Fact]
        public void ExpiredRealtimeSessionReconnectsAndRetriesTheRequestOnce()
        {
            // The relay serves both the backend URL lookup and the realtime socket. Its first
            // session answers every response request with session_expired.
            using var server = new RealtimeRelay();
            OutsideHosts.BackendUrl = server.Url;
            Application.DataRoot = TempDir();

            var text = OnLoop(async () =>
            {
                new GameObject("auth", typeof(BackendAuthProvider));
                Assert.Equal(RemoteConfigResult.Success, await BackendAuthProvider.Obj.InitializeAsync());
                var transport = new RealTimeTransport(new RealTimeToolRegistry(), new RealTimeLoggingConfig(), () => null, _ => { });
                await transport.Connect("gpt-realtime", "openai", RealTimeContext.Game, useDirect: true);
                var response = await transport.Send("hello");
                await transport.Disconnect();
                return response.Text;
            });

            // Trace: request 1 on session 1 gets the expiry error, so the transport opens session
            // 2 and resends, and request 2 is answered with "answer 2". Two connections and two
            // requests mean exactly one reconnect and one retry.
            Assert.Equal("answer 2", text);
            Assert.Equal(2, server.Connections);
            Assert.Equal(2, server.ResponseRequests);
        }

        /// <summary>
        /// Lets a using declaration stop the backend synchronously when the test ends, even after a
        /// failed assertion.
        /// </summary>
        sealed class Disposer : IDisposable
        {
            public readonly BackendHost Host;
            public Disposer(BackendHost host) { Host = host; }
            public void Dispose() => Host.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>A realtime relay whose first session expires at its first response request.</summary>
        sealed class RealtimeRelay : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public readonly string Url;
            public int Connections, ResponseRequests;

            public RealtimeRelay()
            {
                // The same port probe as above: the OS picks a free port, which is released again
                // so HttpListener can take it.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Url = $"http://127.0.0.1:{port}";
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                // Serving runs in the background. Dispose closes the listener, which makes
                // GetContextAsync throw and the loop return.
                Task.Run(Serve);
            }

            async Task Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // Requests to this path get the relay's own URL as the body, so whatever the
                    // client resolves from it still points back here.
                    if (ctx.Request.Url.AbsolutePath == "/public/backend-url")
                    {
                        var body = Encoding.UTF8.GetBytes(Url);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    else if (ctx.Request.IsWebSocketRequest) _ = Task.Run(() => Session(ctx));
                    else { ctx.Response.StatusCode = 404; ctx.Response.Close(); }
                }
            }

            async Task Session(HttpListenerContext ctx)
            {
                var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                // Sessions can overlap, so the counters use Interlocked. The first session gets
                // number 1 and is the one that expires.
                int session = Interlocked.Increment(ref Connections);
                await Send(ws, new JObject { ["type"] = "session.created", ["session"] = new JObject { ["id"] = "sess_" + session } });
                var buffer = new byte[65536];
                // A WebSocketException from a dropped client ends the session quietly.
                try
                {
                    while (ws.State == WebSocketState.Open)
                    {
                        var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        var evt = JObject.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count));
                        if ((string)evt["type"] == "session.update") await Send(ws, new JObject { ["type"] = "session.updated" });
                        // Only response.create counts as a request. A session.update is
                        // acknowledged with session.updated, and other events are skipped.
                        if ((string)evt["type"] != "response.create") continue;
                        int n = Interlocked.Increment(ref ResponseRequests);
                        if (session == 1)
                        {
                            await Send(ws, new JObject { ["type"] = "error", ["error"] = new JObject { ["code"] = "session_expired", ["message"] = "expired", ["type"] = "invalid_request_error" } });
                            continue;
                        }
                        // n counts requests across all sessions, so after one expired request the
                        // answer reads "answer 2".
                        await Send(ws, new JObject { ["type"] = "response.output_item.done", ["item"] = new JObject { ["type"] = "message", ["content"] = new JArray(new JObject { ["text"] = "answer " + n }) } });
                        await Send(ws, new JObject { ["type"] = "response.done", ["response"] = new JObject { ["id"] = "resp_" + n } });
                    }
                }
                catch (WebSocketException) { }
            }

            /// <summary>
            /// Each event goes out as one compact JSON text frame with end-of-message set.
            /// </summary>
            static Task Send(WebSocket ws, JObject evt) =>
                ws.SendAsync(Encoding.UTF8.GetBytes(evt.ToString(Newtonsoft.Json.Formatting.None)), WebSocketMessageType.Text, true, CancellationToken.None);

            public void Dispose() => listener.Close();
        }
    }
}
