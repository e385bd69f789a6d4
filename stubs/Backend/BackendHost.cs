// Stand-in for the game's server: the host. Starts the web app on 127.0.0.1, maps every area's routes and hubs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net;

namespace Backend
{
    public sealed class BackendHost : IAsyncDisposable
    {
        readonly WebApplication app;
        internal readonly State State;

        public string BaseUrl { get; private set; }
        public string DataDir => State.DataDir;

        BackendHost(WebApplication app, State state)
        {
            this.app = app;
            State = state;
        }

        /// <summary>Starts the stand-in on 127.0.0.1:<paramref name="port"/> (0 picks a free port) with its data in <paramref name="dataDir"/>.</summary>
        public static BackendHost Start(int port, string dataDir)
        {
            var host = Build(port, dataDir);
            host.app.StartAsync().GetAwaiter().GetResult();
            host.BaseUrl = host.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()
                .Addresses.First().Replace("localhost", "127.0.0.1").TrimEnd('/');
            host.State.BaseUrl = host.BaseUrl;
            return host;
        }

        static BackendHost Build(int port, string dataDir)
        {
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port);
                k.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
            });
            builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 512L * 1024 * 1024);
            builder.Services.AddSignalR(o => { o.MaximumReceiveMessageSize = 64L * 1024 * 1024; o.EnableDetailedErrors = true; });
            var state = new State(dataDir);
            builder.Services.AddSingleton(state);
            builder.Services.AddSingleton<IUserIdProvider, SubjectUserIdProvider>();

            var app = builder.Build();
            app.UseWebSockets();
            app.Use(async (ctx, next) =>
            {
                state.BaseUrl ??= $"{ctx.Request.Scheme}://{ctx.Request.Host}";
                try { await next(); }
                catch (BadRequestException e) when (!ctx.Response.HasStarted)
                {
                    await Web.Error(400, e.Message).ExecuteAsync(ctx);
                }
                catch (Exception e) when (!ctx.Response.HasStarted && e is not OperationCanceledException)
                {
                    await Web.Json(new Newtonsoft.Json.Linq.JObject { ["title"] = "Server error", ["detail"] = e.Message, ["status"] = 500 }, 500).ExecuteAsync(ctx);
                }
            });

            AiOutage.Use(app, state);
            ConfigRoutes.Map(app, state);
            AuthRoutes.Map(app, state);
            PlayerRoutes.Map(app, state);
            GameRoutes.Map(app, state);
            BlobRoutes.Map(app, state);
            SocialRoutes.Map(app, state);
            NotificationRoutes.Map(app, state);
            PaymentRoutes.Map(app, state);
            FeedbackRoutes.Map(app, state);
            GameplayRoutes.Map(app, state);
            GenerationRoutes.Map(app, state);
            OpenAIProxy.Map(app, state);
            GeminiProxy.Map(app, state);
            MeshProxies.Map(app, state);
            MediaProxies.Map(app, state);
            ProviderProxies.Map(app, state);
            app.MapHub<SwitchboardHub>("/hubs/switchboard");
            app.MapHub<RealtimeHub>("/hubs/realtime");
            app.MapHub<RealtimeHub>("/hubs/inference");
            app.MapHub<NotificationHub>("/hubs/notifications");

            var host = new BackendHost(app, state);
            state.Services = app.Services;
            return host;
        }

        /// <summary>Runs in the foreground until the process is stopped (the start command's part).</summary>
        public static void Run(int port, string dataDir)
        {
            var host = Start(port, dataDir);
            Console.WriteLine("Backend stand-in listening on " + host.BaseUrl);
            host.app.WaitForShutdownAsync().GetAwaiter().GetResult();
        }

        public async Task StopAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }

        public async ValueTask DisposeAsync() => await StopAsync();

        // ---- A test's own calls (the things only a test may do) ----

        /// <summary>Marks a checkout purchase paid, as the payment provider's webhook would; credits or VIP are granted.</summary>
        public bool MarkPurchasePaid(string purchaseId) => PaymentRoutes.MarkPaid(State, purchaseId);

        /// <summary>Expires every unpaid checkout session now (its lifetime ended unpaid); returns how many.</summary>
        public int ExpireCheckouts() => PaymentRoutes.ExpirePending(State);

        /// <summary>Grants a player free credits from the pool, as the server's pool does; the client shows and claims it.</summary>
        public void GrantPoolCredits(string playerId, int amount) => PoolGrants.Grant(State, playerId, amount);

        /// <summary>The AI providers' outage hits the next <paramref name="count"/> game generations (see AiOutage).</summary>
        public void FailGenerations(int count) => AiOutage.FailGenerations(State, count);

        /// <summary>Accepts a store transaction id, as the store's receipt check would; a later validate-purchase with it succeeds.</summary>
        public void AcceptStoreTransaction(string transactionId) => State.AcceptedTransactions[transactionId] = true;

        /// <summary>Sets a player's server-side flags (internal, switchboard editor) as an admin would.</summary>
        public void SetPlayerFlags(string playerId, bool isInternal, bool canEditSwitchboard) =>
            State.UpdatePlayer(playerId, p => { p["isInternal"] = isInternal; p["canEditSwitchboard"] = canEditSwitchboard; });

        /// <summary>The minimal GLB mesh the stand-in's mesh providers answer with.</summary>
        public static byte[] PlaceholderMesh(string name) => Media.Glb(name);

        public Task SetMaintenanceAsync(bool active, string message) =>
            State.Hub<SwitchboardHub>().Clients.All.SendAsync("MaintenanceChanged", active, message);

        public Task SendMaintenanceWarningAsync(string message) =>
            State.Hub<SwitchboardHub>().Clients.All.SendAsync("MaintenanceWarning", message);

        public Task PushConfigRefreshAsync() => State.Hub<SwitchboardHub>().Clients.All.SendAsync("RefreshConfig");

        /// <summary>Adds a notification for a player, as another player's action would.</summary>
        public Task NotifyAsync(string recipientId, string type, string title, string body) =>
            NotificationRoutes.Add(State, recipientId, type, title, body, null, null, null, 0);
    }
}
