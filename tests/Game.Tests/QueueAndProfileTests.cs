using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UI.NewUI.GenerationQueue;
using UnityEngine;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The generation queue panel and another player's profile, from the main scene as it starts signed in.</summary>
    public class QueueAndProfileTests : IClassFixture<QueueAndProfileTests.Started>
    {
        private readonly Started s;
        public QueueAndProfileTests(Started fixture) { s = fixture; }

        public sealed class Started : IDisposable
        {
            public readonly BackendHost Host;
            readonly List<GameObject> roots;

            public Started()
            {
                Host = StartBackend(("BACKEND_GENERATION", "on"), ("BACKEND_GENERATION_SECONDS", "300"));
                PlayerHost.RunInitializeMethods(typeof(GlobalControl).Assembly, RuntimeInitializeLoadType.BeforeSceneLoad);
                // Two games an earlier run queued on the server (with credits an admin gave), which the start picks up.
                var token = Token(Host, "player@localhost");
                var me = (string)Json(Send(Host, token, HttpMethod.Get, "players/me", null))["playerId"];
                Host.SetPlayerFlags(me, true, false);
                Assert.True(Send(Host, token, HttpMethod.Post, "players/credits", new JObject { ["creditAmount"] = 1000 }).IsSuccessStatusCode);
                Host.SetPlayerFlags(me, false, false);
                foreach (var title in new[] { "The Clock Shop", "The Night Ferry" })
                    Assert.NotNull(Json(Send(Host, token, HttpMethod.Post, "generation/start", new JObject { ["prompt"] = new JObject { ["GameTitle"] = title } }))["jobId"]);
                bool ready = false;
                Action onReady = () => ready = true;
                AIManager.AiReady.SubscribePermanent(onReady);
                try
                {
                    roots = OnLoop(async () =>
                    {
                        var earlier = new GameObject("earlier run", typeof(BackendAuthProvider)).GetComponent<BackendAuthProvider>();
                        await earlier.InitializeAsync();
                        Assert.True(await earlier.InteractiveLoginAsync());
                        UnityEngine.Object.Destroy(earlier.gameObject);
                        var made = SceneLoader.CreateRoots(Program.MainScene);
                        // The screens start hidden as on the program's first frame (BaseUI.Awake hides them only then), last shown first
                        // hidden, so that each restores the popup state it found.
                        static bool IsScreen(Type t) => t != null && (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(UI.BaseUI<>) || IsScreen(t.BaseType));
                        foreach (var screen in made.SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(true)).Where(c => IsScreen(c.GetType())).Reverse().ToList())
                            screen.gameObject.SetActive(false);
                        // No popup is open at the program's start (one an earlier test took down with its scene leaves the flag set,
                        // which hides the navigation bar).
                        UIInterface.IsPopupOpen = false;
                        // The queue panel and the bubble start after the scene loads, as the program's start makes them (an earlier
                        // test's are taken away with its generations).
                        foreach (var g in GenerationTracker.ActiveGenerations.ToList()) GenerationTracker.Remove(g.JobId);
                        foreach (var t in new[] { typeof(GenerationQueueUI), typeof(UI.NewUI.GenerationQueue.Bubble.GenerationBubbleWidgetUI) })
                        {
                            foreach (var old in UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None)) UnityEngine.Object.DestroyImmediate(((Component)old).gameObject);
                            t.GetMethod("Bootstrap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                            made.Add(((Component)UnityEngine.Object.FindObjectsByType(t, FindObjectsSortMode.None)[0]).gameObject);
                        }
                        await UniTask.WaitUntil(() => ready).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                        return made;
                    });
                }
                finally { AIManager.AiReady.Handlers -= onReady; }
            }

            public void Dispose()
            {
                OnLoop(async () =>
                {
                    // The queued games are cancelled, so that their polling ends with this backend.
                    foreach (var g in GenerationTracker.ActiveGenerations.ToList()) await GenerationTracker.CancelGeneration(g.JobId);
                    await TakeDown(roots);
                    return 0;
                });
                Host.StopAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Signs <paramref name="email"/> in through the OAuth routes; gives the access token.</summary>
        static string Token(BackendHost host, string email)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var redirect = "http://127.0.0.1/cb";
            var authorize = http.GetAsync($"{host.BaseUrl}/oauth/authorize?response_type=code&redirect_uri={Uri.EscapeDataString(redirect)}&login_hint={Uri.EscapeDataString(email)}").Result;
            var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location.Query)["code"];
            var token = JObject.Parse(http.PostAsync($"{host.BaseUrl}/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect,
            })).Result.Content.ReadAsStringAsync().Result);
            return (string)token["access_token"];
        }

        static JObject Json(HttpResponseMessage response) => JObject.Parse(response.Content.ReadAsStringAsync().Result);

        static HttpResponseMessage Send(BackendHost host, string token, HttpMethod method, string path, JToken body)
        {
            using var http = new HttpClient();
            var req = new HttpRequestMessage(method, $"{host.BaseUrl}/{path}") { Content = body == null ? null : new StringContent(body.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json") };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            return http.SendAsync(req).Result;
        }

        /// <summary>Clicks <paramref name="what"/> from the host console once it is shown.</summary>
        static async UniTask Click(string what) =>
            await UniTask.WaitUntil(() => Time.frameCount % 10 == 0 && HostUi.ClickElement(what).StartsWith("clicked")).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);

        /// <summary>The queue panel's block of the shown UI.</summary>
        static string Panel()
        {
            var shown = HostUi.Describe();
            shown = shown.Substring(shown.IndexOf("[GenerationQueueUI"));
            return shown.Substring(0, shown.IndexOf("\n[") is var end && end > 0 ? end : shown.Length);
        }

        [Fact]
        public void ViewAllOnTheExpandedBubbleOpensTheQueuePanelWithATabForEachGame()
        {
            var (primary, panel, open) = OnLoop(async () =>
            {
                await Click("collapse-arrow-up");
                await Click("View all");
                await UniTask.WaitUntil(() => GenerationQueueUI.IsOpen).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                var shown = Panel();
                await Click("close-button");
                return (GenerationTracker.ActiveGenerations.Last().Title, shown, GenerationQueueUI.IsOpen);
            });
            // The panel opens on the primary (the latest, none being complete), with a tab for each game.
            Assert.Contains($"#game-title \"{primary}\"", panel);
            Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(panel, "Label \"(\\d+%|READY!)\"").Count);
            Assert.False(open);
        }

        [Fact]
        public void EachSimulatedGenerationOpensTheQueuePanelOnItsOwnGame()
        {
            var (first, second) = OnLoop(async () =>
            {
                var shown = new List<string>();
                var simulated = new List<TrackedGeneration>();
                await Click("Dev");
                await Click("► Generation Queue");
                // The second simulation starts once the first is ready, as a player runs it again.
                for (var i = 0; i < 2; i++)
                {
                    await Click("Simulate Generation");
                    await UniTask.WaitUntil(() => GenerationQueueUI.IsOpen).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                    simulated.Add(GenerationTracker.ActiveGenerations.Last());
                    shown.Add(Panel());
                    await UniTask.WaitUntil(() => simulated[i].IsComplete).Timeout(TimeSpan.FromSeconds(60), DelayType.Realtime);
                    await Click("close-button");
                }
                await Click("Dev");
                // The made-up games are taken away, so that the server's two stand alone for the other tests.
                foreach (var g in simulated)
                {
                    GenerationTracker.Remove(g.JobId);
                    UI.NewUI.GenerationQueue.Bubble.GenerationBubbleWidgetUI.RemoveBubble(g.JobId);
                }
                return (shown[0], shown[1]);
            });
            // Each opens on its own made-up game (the server's games were queued before it), the second still in progress.
            Assert.Contains("#game-title \"Midnight at the Cotton Club\"", first);
            Assert.Contains("#game-title \"Midnight at the Cotton Club\"", second);
            Assert.Contains("#progress-percent", second);
            Assert.DoesNotContain("#play-button", second);
        }

        [Fact]
        public void FollowOnTheProfileOfACommunityGamesCreatorStoresTheFollow()
        {
            var other = Token(s.Host, "vera@localhost");
            var veraId = (string)Json(Send(s.Host, other, HttpMethod.Get, "players/me", null))["playerId"];
            var id = "game-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Assert.True(Send(s.Host, other, HttpMethod.Post, "games/uploadGameDef", new JObject { ["gameId"] = id, ["name"] = "Harbor Lights", ["definition"] = new JObject { ["GameId"] = id } }).IsSuccessStatusCode);
            Assert.True(Send(s.Host, other, HttpMethod.Post, $"games/{id}/togglePublic", true).IsSuccessStatusCode);
            var (profile, button, following) = OnLoop(async () =>
            {
                await Click("gamesButton");
                await Click("Community");
                await Click("Harbor Lights");
                await Click("creator-name");
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("#username \"vera\"")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                var shown = HostUi.Describe();
                await Click("follow-btn");
                await UniTask.WaitUntil(() => HostUi.Describe().Contains("#follow-btn \"✓ Following\"")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                var vera = (await FollowManager.Obj.GetFollowing()).Any(p => p.playerId == veraId);
                var described = HostUi.Describe();
                // The profile is closed, so that no later test finds it standing.
                UnityEngine.Object.FindFirstObjectByType<UI.NewUI.Profile.ProfilePanelUI>().ClosePopup();
                return (shown, described, vera);
            });
            Assert.Contains("#follow-btn \"+ Follow\"", profile);
            Assert.Contains("#level-label \"Lvl", profile);
            Assert.Contains("#follow-btn \"✓ Following\"", button);
            Assert.True(following);
        }
    }
}
