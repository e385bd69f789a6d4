/*
 * End-to-end UI tests that drive the game's screens and managers against a locally started
 * backend, with one signed-in player shared by every test through the SignedIn class fixture. Most
 * tests do their Unity-side work inside OnLoop. They build only the scene roots they need with
 * SceneLoader.CreateRoots, click and type through HostUi by element name, and poll with Until or
 * timed loops. They destroy their roots before returning the values that are asserted outside the
 * loop. Actions by a second player go straight to the backend's OAuth and game routes over
 * HttpClient. The backend data and static managers are shared, so tests make unique game ids and
 * remove handlers or restore hooks in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Backend;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelnoRo;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The screens' jobs and the rules under them, against the backend stand-in with a signed-in player.</summary>
    public class UiTests : IClassFixture<UiTests.SignedIn>
    {
        /// <summary>
        /// The one SignedIn instance that xUnit builds for this class and hands to each test
        /// instance, so the backend and player carry over from test to test.
        /// </summary>
        private readonly SignedIn s;
        public UiTests(SignedIn fixture) { s = fixture; }

        /// <summary>
        /// Through IClassFixture it is created before the first test of the class and disposed
        /// after the last.
        /// </summary>
        public sealed class SignedIn : IDisposable
        {
            public readonly BackendHost Host;
            public readonly string PlayerId;

            public SignedIn()
            {
                // Backend generation is switched on with a generation-seconds setting of 3; the
                // generation bubble test starts a remote generation and waits up to 30 seconds for
                // it to read READY!.
                Host = StartBackend(("BACKEND_GENERATION", "on"), ("BACKEND_GENERATION_SECONDS", "3"));
                // Browser and host services are installed before SignIn is awaited, so the sign-in
                // runs with them in place.
                Browser.Install();
                HostServicesInstaller.Install();
                // The id is kept for calls made on the host directly, such as NotifyAsync aimed at
                // this player.
                PlayerId = OnLoop(async () => (await SignIn()).playerId);
            }

            /// <summary>
            /// Blocks until the host has stopped, because IDisposable.Dispose is synchronous.
            /// </summary>
            public void Dispose() => Host.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>Signs another player in straight through the OAuth routes; returns that player's id.</summary>
        string OtherPlayer(string email) => OtherPlayerWithToken(email).id;

        (string id, string token) OtherPlayerWithToken(string email)
        {
            // Redirects are not followed, so the authorize response stays a redirect whose
            // Location header carries the code.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            // The same redirect URI is sent to authorize and to the token exchange; nothing is
            // fetched from it because redirects are not followed.
            var redirect = "http://127.0.0.1/cb";
            // The email in login_hint picks the player, and each caller passes its own email so
            // each test gets its own second player.
            var authorize = http.GetAsync($"{s.Host.BaseUrl}/oauth/authorize?response_type=code&redirect_uri={Uri.EscapeDataString(redirect)}&login_hint={Uri.EscapeDataString(email)}").Result;
            // Pulls the authorization code out of the redirect's query string; a missing code
            // leaves it null.
            var code = System.Web.HttpUtility.ParseQueryString(authorize.Headers.Location.Query)["code"];
            // Authorization-code exchange: grant type, code and the same redirect URI as form
            // fields, with the JSON body parsed into a JObject.
            var token = JObject.Parse(http.PostAsync($"{s.Host.BaseUrl}/oauth/token", new FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "authorization_code"),
                new System.Collections.Generic.KeyValuePair<string, string>("code", code),
                new System.Collections.Generic.KeyValuePair<string, string>("redirect_uri", redirect),
            })).Result.Content.ReadAsStringAsync().Result);
            var req = new HttpRequestMessage(HttpMethod.Get, $"{s.Host.BaseUrl}/players/me");
            // Uses id_token when the response has no access_token; the chosen value is the bearer
            // for /players/me and is returned for later requests made as that player.
            var bearer = (string)(token["access_token"] ?? token["id_token"]);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
            // Returns the playerId from /players/me together with the bearer, blocking on each
            // step with Result.
            return ((string)JObject.Parse(http.SendAsync(req).Result.Content.ReadAsStringAsync().Result)["playerId"], bearer);
        }

        [Fact]
        public void ReferralInviteGoesOutForAnEmailAndIsRefusedForABadOne()
        {
            // Both referrals run in one loop call; the second passes a string that is not shaped
            // like an address, and only the first may succeed.
            var (sent, refused) = OnLoop(async () =>
                (await ReferralManager.Obj.CreateReferralAsync("friend@example.com"), await ReferralManager.Obj.CreateReferralAsync("not an address")));
            Assert.True(sent);
            Assert.False(refused);
        }

        [Fact]
        public void FollowingAPlayerShowsOnTheirProfileAndInTheListsUntilUnfollowed()
        {
            var other = OtherPlayer("friend-to-follow@localhost");
            // Follow, profile read, list, unfollow and a second list run in this order, so the two
            // lists bracket the unfollow.
            var (relation, profile, following, unfollowed, after) = OnLoop(async () =>
            {
                var r = await FollowManager.Obj.Follow(other);
                var p = await FollowClient.GetPublicProfile(other);
                var list = await FollowManager.Obj.GetFollowing();
                var u = await FollowManager.Obj.Unfollow(other);
                var l2 = await FollowManager.Obj.GetFollowing();
                return (r, p, list, u, l2);
            });
            Assert.True(relation.following);
            Assert.True(profile.relation.following);
            // Exactly 1 follower is expected because the followed player is made just for this
            // test under its own email.
            Assert.Equal(1, profile.followerCount);
            Assert.Contains(following, p => p.playerId == other);
            Assert.True(unfollowed);
            Assert.DoesNotContain(after, p => p.playerId == other);
        }

        [Fact]
        public void NotificationsCountAsUnseenUntilThePanelMarksThemSeen()
        {
            // A notification is pushed on the host for the fixture player before the manager reads
            // its list, blocking until the push completes.
            s.Host.NotifyAsync(s.PlayerId, "like", "New like", "Someone liked your game").GetAwaiter().GetResult();
            var (items, unseenBefore, unseenAfter, serverUnseen) = OnLoop(async () =>
            {
                var manager = NotificationManager.Obj;
                // Reads up to 30 notifications; the pushed one must be among them and still
                // unseen.
                var list = await manager.GetNotifications(30);
                // At least 1 rather than exactly 1, since other tests push notifications to the
                // same player.
                int before = manager.UnseenCount;
                await manager.MarkSeen();
                int after = manager.UnseenCount;
                // Refetching the count from the backend shows that MarkSeen reached the server and
                // did not only reset the local counter.
                await manager.RefreshUnseenCount();
                return (list, before, after, manager.UnseenCount);
            });
            Assert.Contains(items, n => n.title == "New like" && !n.seen);
            Assert.True(unseenBefore >= 1);
            Assert.Equal(0, unseenAfter);
            Assert.Equal(0, serverUnseen);
        }

        [Fact]
        public void ALiveNotificationRaisesTheArrivalAndAddsToTheUnseenCount()
        {
            // Runs directly on the test thread without OnLoop, since OnLiveNotification is called
            // synchronously.
            var manager = NotificationManager.Obj;
            PelnoRo.Models.NotificationDocument arrived = null;
            int changes = 0;
            void OnArrived(PelnoRo.Models.NotificationDocument n) => arrived = n;
            void OnChanged() => changes++;
            // Local functions give stable delegates, so the exact handlers can be removed in
            // finally from the shared manager.
            manager.OnNotificationArrived += OnArrived;
            manager.OnNotificationsChanged += OnChanged;
            try
            {
                // The count is compared with its value before the call rather than with zero,
                // because earlier tests leave unseen items behind.
                int before = manager.UnseenCount;
                manager.OnLiveNotification(new PelnoRo.Models.NotificationDocument { type = "FriendLikedGame", title = "A friend liked a game" });
                Assert.Equal("A friend liked a game", arrived?.title);
                Assert.Equal(before + 1, manager.UnseenCount);
                // One live notification must raise the change event exactly once.
                Assert.Equal(1, changes);
            }
            finally
            {
                manager.OnNotificationArrived -= OnArrived;
                manager.OnNotificationsChanged -= OnChanged;
            }
        }

        [Fact]
        public void AnEndingIsRecordedOnceAndTheProfileGroupsItUnderItsGame()
        {
            var (first, again, summary) = OnLoop(async () =>
            {
                // The same game id, arguments and title are recorded twice; the second call must
                // report isNewEarn false.
                var a = await PlayerEndingsClient.RecordEnding("game-endings-test", 1, "The Quiet Dawn", 3, "Lighthouse");
                var b = await PlayerEndingsClient.RecordEnding("game-endings-test", 1, "The Quiet Dawn", 3, "Lighthouse");
                // The summary is fetched after both recordings in the same loop call.
                return (a, b, await PlayerEndingsClient.GetSummary());
            });
            Assert.True(first.isNewEarn);
            Assert.False(again.isNewEarn);
            // Assert.Single with a predicate finds the group and checks that there is only one
            // group for this game id.
            var group = Assert.Single(summary.games, g => g.gameId == "game-endings-test");
            // The 3 passed as the fourth argument to RecordEnding comes back as the group's
            // endingCount.
            Assert.Equal(3, group.endingCount);
            // Two recordings still leave a single ending in the group.
            Assert.Equal("The Quiet Dawn", Assert.Single(group.endings).endingTitle);
        }

        /// <summary>The store scene (products, purchase callbacks, the popups) once per test class.</summary>
        static void EnsureStore()
        {
            // An existing purchase handler singleton is taken to mean the store roots are already
            // built, so they are built only once.
            if (PurchaseSubscriptionHandler.Obj != null) return;
            // Builds a Store root holding the product manager and purchase callbacks, along with
            // the store UI scene.
            SceneLoader.CreateRoots(new[] { SceneLoader.Root("Store", typeof(StoreProductManager), typeof(PurchaseCallbacks)), UiScene.Store() });
        }

        /// <summary>Opens the checkout the store sends the player to and reads the purchase's status from the backend.</summary>
        (string url, string status, int credits) BuyThrough(Func<UniTask> open, params string[] clicks)
        {
            // Keeps the first URL the store asks Unity to open; later URLs still go to the
            // previous opener but do not replace it.
            string checkout = null;
            // The previous opener is restored in finally, so other code keeps its URL handling
            // even when an assert fails.
            var previous = Application.UrlOpener;
            Application.UrlOpener = url => { checkout ??= url; previous?.Invoke(url); };
            try
            {
                return OnLoop(async () =>
                {
                    EnsureStore();
                    // Products are loaded before the popup opens, so it has items to show.
                    await StoreProductManager.Obj.LoadStoreProducts();
                    await open();
                    // The popups wire their buttons in Start, on the frame after they are shown.
                    await UniTask.Yield();
                    // A second yield gives Start the frame after the one in which the popup was
                    // shown.
                    await UniTask.Yield();
                    // Each named button is clicked in order, with a frame after each;
                    // ClickElement's reply must start with clicked, so a missing button fails here
                    // and not at the checkout wait.
                    foreach (var c in clicks)
                    {
                        Assert.StartsWith("clicked", HostUi.ClickElement(c));
                        await UniTask.Yield();
                    }
                    // The checkout URL can arrive after the click returns, so it is polled every
                    // 50 ms for up to 20 seconds.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    while (checkout == null && DateTime.UtcNow < deadline) await UniTask.Delay(50);
                    Assert.NotNull(checkout);
                    // The purchase id is the last path segment of the checkout URL; a URL ending
                    // in /checkout/abc gives abc.
                    var purchaseId = checkout.Substring(checkout.LastIndexOf('/') + 1);
                    // Status is read before the checkout is expired, so it reflects an opened but
                    // unpaid purchase.
                    var status = await BackendUtils.GetAsync<JObject>($"payments/stripe/purchase-status/{purchaseId}");
                    // Credits are read from a fresh backend fetch at this same point, before
                    // expiry.
                    var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                    bool told = false;
                    Action onFail = () => told = true;
                    // The handler is subscribed before ExpireCheckouts, so the failure callback
                    // cannot fire before anyone is listening.
                    PurchaseCallbacks.OnCreditPurchaseFail += onFail;
                    s.Host.ExpireCheckouts();
                    // Waits up to 10 seconds, checking every 100 ms, for the failure callback to
                    // set told.
                    for (var end = DateTime.UtcNow.AddSeconds(10); !told && DateTime.UtcNow < end;) await UniTask.Delay(100);
                    // The static event is unsubscribed before the assert, so this handler does not
                    // outlive the test on success or failure.
                    PurchaseCallbacks.OnCreditPurchaseFail -= onFail;
                    Assert.True(told, "the expired checkout was not told");
                    return (checkout, (string)status["status"], player.availableCredits);
                });
            }
            finally { Application.UrlOpener = previous; }
        }

        [Fact]
        public void JoiningVipOpensTheCheckoutAndLeavesThePlayerWithoutVip()
        {
            // Shows the VIP popup and clicks Subscribe; the credits part of the result is not
            // needed here.
            var (url, status, _) = BuyThrough(async () => PurchaseSubscriptionHandler.ShowVip(), "Subscribe");
            Assert.Contains("/checkout/", url);
            // Pending, because the checkout was opened but never paid; the player therefore stays
            // without VIP.
            Assert.Equal("Pending", status);
            Assert.False(Singleton<PlayerManager>.Obj.CurrentPlayer.isVip);
        }

        [Fact]
        public void SettingsShowThePlayersNameAndMembership()
        {
            var (name, since) = OnLoop(async () =>
            {
                var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                // A bare UIDocument host is made, and the settings screen draws into its root
                // element.
                var host = new GameObject("SettingsHost", typeof(UnityEngine.UIElements.UIDocument)).GetComponent<UnityEngine.UIElements.UIDocument>();
                UI.NewUI.Profile.SettingsScreen.Show(host.rootVisualElement);
                var root = host.rootVisualElement;
                // Labels are found by element name in the document's tree.
                string n = UnityEngine.UIElements.UQueryExtensions.Q<UnityEngine.UIElements.Label>(root, "settings-username").text;
                string m = UnityEngine.UIElements.UQueryExtensions.Q<UnityEngine.UIElements.Label>(root, "settings-member-since").text;
                UnityEngine.Object.Destroy(host.gameObject);
                // The name is returned only when it equals the backend display name, so a mismatch
                // shows up as null.
                return (n == player.displayName ? n : null, m);
            });
            Assert.NotNull(name);
            Assert.StartsWith("Member Since ", since);
        }

        [Fact]
        public void NotEnoughCreditsShowsWhatIsMissingAndLeadsToTheShop()
        {
            var (message, shop) = OnLoop(async () =>
            {
                EnsureStore();
                var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                // The modal is created with its own UIDocument, not taken from a scene.
                var modal = new GameObject("InsufficientCreditsUI", typeof(UnityEngine.UIElements.UIDocument), typeof(InsufficientCreditsUI)).GetComponent<InsufficientCreditsUI>();
                // Asks for 150 credits more than the player has, so the message must say 150 more
                // whatever the balance is.
                modal.Show(player.availableCredits + 150);
                var root = modal.GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                string m = UnityEngine.UIElements.UQueryExtensions.Q<UnityEngine.UIElements.Label>(root, "insufficient-credits-message").text;
                // Get Credits must close this modal and open the Credit Shop, which EnsureStore
                // above supplies.
                HostUi.ClickElement("Get Credits");
                await UniTask.Yield();
                // Passes only when the shop text is on screen and the modal reports itself closed.
                bool open = HostUi.Describe().Contains("Credit Shop") && !modal.IsOpen;
                // Hides the shop again, so later store tests start with the popup closed.
                PurchaseSubscriptionHandler.Obj.Hide();
                UnityEngine.Object.Destroy(modal.gameObject);
                return (m, open);
            });
            Assert.Contains("150 more", message);
            Assert.True(shop);
        }

        [Fact]
        public void ALikeFromAnotherPlayerReadsAsALikedToastOnTheCreatorsScore()
        {
            // A six-hex suffix from a new Guid keeps the game id unique on the shared backend.
            var gameId = "game-toast-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            OnLoop(async () =>
            {
                // An empty definition is enough for this test; the game name is what reaches the
                // score entry.
                await BackendUtils.PostAsync<object>("games/uploadGameDef", new PelnoRo.Models.UploadGameDefinitionRequest { gameId = gameId, name = "Lantern Bay", definition = new JObject() });
                // The game is made visible so another player can like it.
                return await GamePersistenceClient.SetGameVisibility(gameId, true);
            });
            // The like is sent as a second player straight over HTTP, and the call must succeed.
            var (_, token) = OtherPlayerWithToken("liker@localhost");
            using (var http = new HttpClient())
            {
                var like = new HttpRequestMessage(HttpMethod.Post, $"{s.Host.BaseUrl}/games/{gameId}/like");
                like.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                Assert.True(http.SendAsync(like).Result.IsSuccessStatusCode);
            }
            // Finds the recent score entry for this game in the creator's freshly fetched record;
            // First throws if there is none.
            var entry = OnLoop(async () => (await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend()).recentScoreEntries.First(e => e.gameId == gameId));
            // The toast reason is built from the entry's category, game name, count and
            // description; a like on Lantern Bay must read Liked "Lantern Bay".
            Assert.Equal("Liked \"Lantern Bay\"",
                UI.NewUI.DreamScoreToast.Internal.DreamScoreToastReason.Describe((PelnoRo.Models.PointCategory)entry.category, entry.gameName, entry.count, entry.description));
        }

        [Fact]
        public void EscapeRunsTheHighestApplicableHandlerAndStopsUnlessItPassesOn()
        {
            // Each handler gets its own owner object, which Unregister uses to remove it.
            var ran = new System.Collections.Generic.List<string>();
            object menu = new object(), popup = new object(), closed = new object();
            // consume false marks the menu handler as passing the press on to lower handlers.
            EscapeHandler.Register(EscapeHandler.Priority.MenuOpen, () => true, () => ran.Add("menu"), menu, consume: false);
            // The High handler's check returns false, so it is never run despite its priority.
            EscapeHandler.Register(EscapeHandler.Priority.High, () => false, () => ran.Add("closed"), closed);
            // The popup handler is applicable and consumes the press by default.
            EscapeHandler.Register(EscapeHandler.Priority.Popup, () => true, () => ran.Add("popup"), popup);
            try
            {
                // The popup outranks the menu and consumes the press, so it alone runs; the High
                // handler is skipped as not applicable.
                Assert.True(EscapeHandler.HandleEscape());
                Assert.Equal(new[] { "popup" }, ran);

                EscapeHandler.Unregister(popup);
                ran.Clear();
                // With the popup gone the menu runs; it passes the press on, but no other
                // applicable handler is left, so only menu is recorded.
                Assert.True(EscapeHandler.HandleEscape());
                Assert.Equal(new[] { "menu" }, ran);
            }
            finally
            {
                // All three are unregistered again, popup included, because EscapeHandler is
                // static and the first asserts could fail before the popup was removed.
                EscapeHandler.Unregister(menu);
                EscapeHandler.Unregister(closed);
                EscapeHandler.Unregister(popup);
            }
        }
    
        /// <summary>Steps frames until <paramref name="done"/> holds (or the time runs out).</summary>
        static async UniTask Until(Func<bool> done, int seconds = 15)
        {
            // Returns on success or on timeout without throwing, so callers must check their own
            // condition afterwards.
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < deadline) await UniTask.Yield();
        }

        static async UniTask<string> Upload(string name, bool isPublic = false)
        {
            // An eight-hex suffix makes each uploaded game id unique.
            var id = "game-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The definition repeats the same id and name that the request carries.
            await BackendUtils.PostAsync<object>("games/uploadGameDef", new PelnoRo.Models.UploadGameDefinitionRequest { gameId = id, name = name, definition = new JObject { ["GameId"] = id, ["GameName"] = name } });
            // Games stay private unless isPublic is passed, in which case they are made visible.
            if (isPublic) await GamePersistenceClient.SetGameVisibility(id, true);
            return id;
        }

        /// <summary>
        /// Text of each Label named Title in the library document, in tree order, which is the
        /// order the cards are shown.
        /// </summary>
        static string[] CardTitles() => UI.GameViewUI.Obj.GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement
            .Query<UnityEngine.UIElements.Label>("Title").ToList().Select(l => l.text).ToArray();

        [Fact]
        public void TheLibraryListsThePlayersGamesAndPlaysThePickedOne()
        {
            string played = null;
            // The ??= keeps only the first game id the play event delivers.
            SaveGameManager.OnPlayGame.SubscribePermanent(g => played ??= g.GameId);
            var (id, listed) = OnLoop(async () =>
            {
                var gameId = await Upload("Harbor Lights");
                // Creates a fader root and the library document for this test.
                var roots = SceneLoader.CreateRoots(new[] { UtilsScene.Fader(), UiScene.Document(nameof(UI.GameViewUI), typeof(UI.GameViewUI)) });
                UI.GameViewUI.Obj.Open();
                // Waits for the uploaded game to show up as a card before reading the titles.
                await Until(() => CardTitles().Contains("Harbor Lights"));
                var titles = CardTitles();
                // Clicking the card opens its detail view; the play button is waited for next.
                HostUi.ClickElement("Harbor Lights");
                await Until(() => HostUi.Describe().Contains("play-btn"));
                HostUi.ClickElement("play-btn");
                // Waits for the play event; the roots are destroyed whether or not it came.
                await Until(() => played != null);
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                return (gameId, titles);
            });
            Assert.Contains("Harbor Lights", listed);
            Assert.Equal(id, played);
        }

        [Fact]
        public void PublishingAGameFromItsDetailAsksFirstThenMakesItPublic()
        {
            var (asked, shared) = OnLoop(async () =>
            {
                var gameId = await Upload("Quiet Mill");
                var roots = SceneLoader.CreateRoots(new[] { UtilsScene.Fader(), UiScene.Document(nameof(UI.GameViewUI), typeof(UI.GameViewUI)) });
                UI.GameViewUI.Obj.Open();
                await Until(() => CardTitles().Contains("Quiet Mill"));
                HostUi.ClickElement("Quiet Mill");
                // The detail view is ready once publish-btn is on screen.
                await Until(() => HostUi.Describe().Contains("publish-btn"));
                HostUi.ClickElement("publish-btn");
                // The confirmation text is read right after the publish click and before it is
                // confirmed.
                var question = UI.GameViewUI.Obj.GetComponent<UIDocument>().rootVisualElement.Q<Label>("popup-description")?.text;
                HostUi.ClickElement("confirm-btn");
                bool isPublic = false;
                // Polls up to 100 times at 50 ms, about five seconds, until the backend reports
                // the shared game as public.
                for (int i = 0; i < 100 && !isPublic; i++) { await UniTask.Delay(50); isPublic = (await Backend.SocialClient.GetSharedGame(gameId))?.isPublic == true; }
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                return (question, isPublic);
            });
            Assert.Contains("Are you sure you want to publish \"Quiet Mill\"", asked);
            Assert.True(shared);
        }

        [Fact]
        public void TheLibrarySearchFiltersByTitleAndSortsByLikesOrNewest()
        {
            // Cove of Echoes is uploaded first, so it is the older game.
            var (older, newer) = OnLoop(async () => (await Upload("Cove of Echoes", true), await Upload("Cove Lantern", true)));
            var (_, token) = OtherPlayerWithToken("cove-fan@localhost");
            using (var http = new HttpClient())
            {
                // Only the older game gets a like, so the most-liked order and the newest order
                // differ.
                var like = new HttpRequestMessage(HttpMethod.Post, $"{s.Host.BaseUrl}/games/{older}/like");
                like.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                Assert.True(http.SendAsync(like).Result.IsSuccessStatusCode);
            }
            var (searched, newest, liked) = OnLoop(async () =>
            {
                // No fader here; only the library document is created.
                var roots = SceneLoader.CreateRoots(new[] { UiScene.Document(nameof(UI.GameViewUI), typeof(UI.GameViewUI)) });
                UI.GameViewUI.Obj.Open();
                await Until(() => CardTitles().Contains("Cove Lantern"));
                // Typing cove narrows the list, and the wait holds until every title starts with
                // Cove.
                HostUi.TypeInto("search-input", "cove");
                await Until(() => CardTitles().All(t => t.StartsWith("Cove")));
                // The default order is newest first: Cove Lantern before Cove of Echoes.
                var n = CardTitles();
                // Opens the sort menu and picks most-liked, then gives one frame for the list to
                // redraw.
                HostUi.ClickElement("sort-button");
                HostUi.ClickElement("sort-most-liked");
                await UniTask.Yield();
                var l = CardTitles();
                // Searching for echoes matches only Cove of Echoes, so the wait is for exactly one
                // card.
                HostUi.TypeInto("search-input", "echoes");
                await Until(() => CardTitles().Length == 1);
                var e = CardTitles();
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                // Returned as searched, newest, most-liked to line up with the names in the
                // deconstruction.
                return (e, n, l);
            });
            Assert.Equal(new[] { "Cove Lantern", "Cove of Echoes" }, newest);
            Assert.Equal(new[] { "Cove of Echoes", "Cove Lantern" }, liked);
            Assert.Equal(new[] { "Cove of Echoes" }, searched);
        }

        [Fact]
        public void TheFeedbackFormRefusesAnUnratedFormAndPostsARatedOne()
        {
            // The played game id is set before the form opens.
            Feedback.FeedbackUI.RememberPlayedGameId("game-feedback");
            var (refusal, stillOpen, closed) = OnLoop(async () =>
            {
                var roots = SceneLoader.CreateRoots(new[] { UiScene.BlurBackdrop(), UiScene.Document(nameof(Feedback.FeedbackUI), typeof(Feedback.FeedbackUI)) });
                var form = Feedback.FeedbackUI.Obj;
                form.Open();
                await UniTask.Yield();
                // Submitting with no rating must leave the form open and put the refusal in the
                // status label.
                HostUi.ClickElement("submit-btn");
                var status = form.GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement.Q<UnityEngine.UIElements.Label>("status").text;
                bool open = form.gameObject.activeSelf;
                // Picks rating 8 and fills in the feature request before the second submit.
                HostUi.ClickElement("rating-8");
                HostUi.TypeInto("feature-request-text", "More haunted lighthouses");
                HostUi.ClickElement("submit-btn");
                // The form closing is taken as the rated form having been posted.
                await Until(() => !form.gameObject.activeSelf);
                bool done = !form.gameObject.activeSelf;
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                return (status, open, done);
            });
            Assert.Equal("Please select a rating before submitting.", refusal);
            Assert.True(stillOpen);
            Assert.True(closed);
            // The typed request must end up in feedback.json in the host's data directory.
            Assert.Contains("More haunted lighthouses", File.ReadAllText(Path.Combine(s.Host.DataDir, "feedback.json")));
        }

        [Fact]
        public void ThePauseMenuOpensTheProfileWithThePlayersDataAndItsNotifications()
        {
            // A comment notification is pushed first, so the profile's list has a known item to
            // show.
            s.Host.NotifyAsync(s.PlayerId, "comment", "New comment", "Someone commented on your game").GetAwaiter().GetResult();
            var (name, credits, notifications, menuBack) = OnLoop(async () =>
            {
                var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                // Builds the blur backdrop, the profile panel's dialog prefabs, the utils manager
                // and a Menu canvas that holds the escape menu.
                var roots = SceneLoader.CreateRoots(new[]
                {
                    UiScene.BlurBackdrop(), UiScene.DialogPrefabs(nameof(UI.NewUI.Profile.ProfilePanelUI)), UtilsScene.Manager(),
                    SceneLoader.Root("Menu", typeof(RectTransform), typeof(Canvas)).With(UiScene.EscapeMenu),
                });
                await UniTask.Yield();
                // Opens the menu and then Profile, a frame apart, then waits for the credits value
                // to appear.
                HostUi.ClickElement("Menu");
                await UniTask.Yield();
                HostUi.ClickElement("Profile");
                await Until(() => HostUi.Describe().Contains("pt-credits-value"));
                // The panel is found by type because it is not one of the created roots.
                var root = UnityEngine.Object.FindFirstObjectByType<UI.NewUI.Profile.ProfilePanelUI>().GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement;
                var n = root.Q<UnityEngine.UIElements.Label>("username").text;
                var c = root.Q<UnityEngine.UIElements.Label>("pt-credits-value").text;
                // The bell opens the notifications; the wait holds until the pushed comment's
                // title appears.
                HostUi.ClickElement("bell-hex");
                await Until(() => HostUi.Describe().Contains("New comment"));
                var list = HostUi.Describe();
                ((UI.NewUI.Profile.ProfilePanelUI)UnityEngine.Object.FindFirstObjectByType<UI.NewUI.Profile.ProfilePanelUI>()).ClosePopup();
                await UniTask.Yield();
                // After ClosePopup the menu button must be described again.
                var menuBack = HostUi.Describe().Contains("#menuButton");
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                // Credits must match the exact text; a balance of 250 must read "250 Credits".
                return (n == player.displayName, c == $"{player.availableCredits} Credits", list, menuBack);
            });
            Assert.True(name);
            Assert.True(credits);
            Assert.Contains("New comment", notifications);
            Assert.True(menuBack);
        }

        [Fact]
        public void TheGameCompletedScreenShowsTheEndingAndSendsAComment()
        {
            var (title, social, comments) = OnLoop(async () =>
            {
                var gameId = await Upload("Lighthouse Keeper", true);
                // Sets a current game whose only step is complete and carries the ending title
                // that the screen must show.
                AIGameDefinition.SetCurrentGame(new AIGameDefinition
                {
                    GameId = gameId,
                    Steps = new System.Collections.Generic.List<AIStep> { new AIStep { Complete = true, Ending = new EndingInfo { EndingTitle = "The Lamp Stays Lit" } } },
                });
                var roots = SceneLoader.CreateRoots(new[] { UiScene.GameCompleted() });
                // The screen object is activated and given a frame before its title is read.
                GameCompletedUI.Obj.gameObject.SetActive(true);
                await UniTask.Yield();
                var t = GameCompletedUI.Obj.transform.Find("endingTitleText").GetComponent<TMPro.TextMeshProUGUI>().text;
                // The game was uploaded public, so the wait is for the publish button to be gone
                // before the social controls are captured.
                await Until(() => !HostUi.Describe().Contains("#publishButton"));
                var social = HostUi.Describe();
                HostUi.TypeInto("commentInput", "What a finale");
                HostUi.ClickElement("commentSendButton");
                var input = GameCompletedUI.Obj.GetComponentInChildren<TMPro.TMP_InputField>();
                // The input clearing is taken as the comment having been sent.
                await Until(() => input.text == "");
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                // Clears the current game, so later tests do not see it.
                AIGameDefinition.ClearCurrentGame();
                // Comments are read from the backend after the roots are gone.
                return (t, social, await Backend.SocialClient.GetComments(gameId));
            });
            Assert.Equal("The Lamp Stays Lit", title);
            Assert.Contains("#likeButton", social);
            Assert.Contains(comments, c => c.text == "What a finale");
        }

        [Fact]
        public void ALevelUpIsCelebratedOnlyForAStepUpAndLeavesTheQueueWhenDismissed()
        {
            // A public game is uploaded for the fixture player, then a second player likes it,
            // plays it and comments four times.
            var gameId = OnLoop(async () => await Upload("Lantern Tides", true));
            var (_, token) = OtherPlayerWithToken("level-fan@localhost");
            using (var http = new HttpClient())
                foreach (var (path, body) in new[] { ("like", "{}"), ("play", "{}"), ("comments", "\"Great\""), ("comments", "\"Again\""), ("comments", "\"More\""), ("comments", "\"Best\"") })
                {
                    // Comment bodies are JSON strings; like and play send an empty JSON object.
                    var req = new HttpRequestMessage(HttpMethod.Post, $"{s.Host.BaseUrl}/games/{gameId}/{path}") { Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json") };
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    Assert.True(http.SendAsync(req).Result.IsSuccessStatusCode);
                }
            var (pending, refused, shown, after) = OnLoop(async () =>
            {
                var player = await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                // A celebration from a level to the same level must not open.
                UI.NewUI.LevelUp.LevelUpCelebrationUI.Show(player.dreamLevel, player.dreamLevel);
                bool r = !UI.NewUI.LevelUp.LevelUpCelebrationUI.IsShowing;
                // The real step from pendingLevelUpFrom to the current level is shown along with
                // the recent score entries.
                UI.NewUI.LevelUp.LevelUpCelebrationUI.Show(player.pendingLevelUpFrom, player.dreamLevel, player.recentScoreEntries);
                await UniTask.Yield();
                // Counts as shown only if the UI reports showing and its Continue button is on
                // screen.
                bool sh = UI.NewUI.LevelUp.LevelUpCelebrationUI.IsShowing && HostUi.Describe().Contains("Continue");
                HostUi.ClickElement("Continue");
                await Until(() => !UI.NewUI.LevelUp.LevelUpCelebrationUI.IsShowing);
                // The local player record is polled here, before the final backend fetch.
                await Until(() => Singleton<PlayerManager>.Obj.CurrentPlayer.pendingLevelUpFrom == 0); // the dismissal's clear is sent without being awaited
                // The first fetch's pendingLevelUpFrom shows a level-up was queued; the last fetch
                // must read 0 after dismissal.
                return (player.pendingLevelUpFrom, r, sh, (await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend()).pendingLevelUpFrom);
            });
            Assert.True(pending > 0);
            Assert.True(refused);
            Assert.True(shown);
            Assert.Equal(0, after);
        }

        [Fact]
        public void AnArrivalToastShowsANewFollowerButLeavesALikeToTheScoreToast()
        {
            var shown = OnLoop(async () =>
            {
                // Creates a bell host document, then runs the score toast and arrival toast
                // Bootstrap methods by reflection because they are non-public statics.
                var roots = SceneLoader.CreateRoots(new[] { UiScene.Document(nameof(UI.NewUI.Notifications.NotificationBellHost), typeof(UI.NewUI.Notifications.NotificationBellHost)) });
                foreach (var t in new[] { typeof(UI.NewUI.DreamScoreToast.DreamScoreToastService), typeof(UI.NewUI.Notifications.NotificationArrivalToast) })
                    t.GetMethod("Bootstrap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                await UniTask.Yield();
                // A like and a new-follower notification arrive back to back on the same frame.
                NotificationManager.Obj.OnLiveNotification(new PelnoRo.Models.NotificationDocument { type = "GameLiked", actorName = "Rook", gameName = "Tide Bell", gameId = "g-tide" });
                NotificationManager.Obj.OnLiveNotification(new PelnoRo.Models.NotificationDocument { type = "NewFollower", actorName = "Wren" });
                await UniTask.Yield();
                var text = HostUi.Describe();
                // The score toast service lives on its own object, found by name and destroyed
                // together with the roots.
                foreach (var r in roots.Append(GameObject.Find("DreamScoreToastService"))) UnityEngine.Object.Destroy(r);
                return text;
            });
            Assert.Contains("started following you", shown);
            Assert.DoesNotContain("Tide Bell", shown);
        }

        [Fact]
        public void TheGenerationBubbleFollowsAServerGenerationUntilItsGameIsReady()
        {
            var (building, ready, cancelShown) = OnLoop(async () =>
            {
                // The feedback document only hosts UI for this test.
                var roots = SceneLoader.CreateRoots(new[] { UiScene.Document(nameof(Feedback.FeedbackUI), typeof(Feedback.FeedbackUI)) });
                UI.NewUI.GenerationQueue.GenerationTracker.Initialize();
                // ToList copies the generations, so Remove does not change the collection being
                // iterated.
                foreach (var g in UI.NewUI.GenerationQueue.GenerationTracker.ActiveGenerations.ToList()) UI.NewUI.GenerationQueue.GenerationTracker.Remove(g.JobId);
                // DestroyImmediate, so old widgets are gone before the new bootstrap and before
                // the lookup by name.
                foreach (var old in UnityEngine.Object.FindObjectsByType<UI.NewUI.GenerationQueue.Bubble.GenerationBubbleWidgetUI>(FindObjectsSortMode.None)) UnityEngine.Object.DestroyImmediate(old.gameObject);
                typeof(UI.NewUI.GenerationQueue.Bubble.GenerationBubbleWidgetUI).GetMethod("Bootstrap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                // Null means nothing blocks a start; StartRemoteGeneration is likewise expected to
                // return null when the start succeeds.
                Assert.Null(await Backend.BackendGenerationClient.GetStartBlockReason());
                Assert.Null(await Backend.BackendGenerationClient.StartRemoteGeneration(new AILib.GamePrompt { GameTitle = "Bell Tower", Room = "A belfry" }, "Player: bells", 10));
                // Each step is null-conditional, so the lookup yields null until the widget and
                // its document exist.
                VisualElement Bubble() => GameObject.Find("GenerationBubbleWidget")?.GetComponent<UIDocument>()?.rootVisualElement;
                await Until(() => Bubble()?.Q<Label>("primary-status-text") != null);
                var first = Bubble().Q<Label>("primary-status-text").text;
                // Waits up to 30 seconds for the job to read READY!.
                await Until(() => Bubble().Q<Label>("primary-status-text").text == "READY!", 30);
                var root = Bubble();
                // The cancel button counts as shown only when its resolved display is Flex.
                var result = (first, root.Q<Label>("primary-status-text").text, root.Q("primary-cancel-btn").resolvedStyle.display == DisplayStyle.Flex);
                // The tracker is emptied again so the job does not carry into other tests.
                foreach (var g in UI.NewUI.GenerationQueue.GenerationTracker.ActiveGenerations.ToList()) UI.NewUI.GenerationQueue.GenerationTracker.Remove(g.JobId);
                foreach (var r in roots.Append(GameObject.Find("GenerationBubbleWidget"))) UnityEngine.Object.Destroy(r);
                return result;
            });
            // The first status is either BUILDING or a percentage such as 40%.
            Assert.True(building == "BUILDING" || building.EndsWith("%"), building);
            Assert.Equal("READY!", ready);
            Assert.False(cancelShown);
        }

        [Fact]
        public void TheOvenPanelShowsACardForEachGenerationThePipelinesStart()
        {
            var (shown, titles, status) = OnLoop(async () =>
            {
                // The oven panel and its card prefab are built in code: a container, plus an
                // inactive PromptOven with Title, Description, Prompt and Status texts, two images
                // and a slider as children.
                var roots = SceneLoader.CreateRoots(new[] { SceneLoader.Root(nameof(OvenManagerUI), typeof(RectTransform), typeof(OvenManagerUI)).With(root =>
                {
                    var panel = root.GetComponent<OvenManagerUI>();
                    panel.OvenContainer = new GameObject("OvenContainer", typeof(RectTransform));
                    panel.OvenContainer.transform.SetParent(root.transform, false);
                    var prefab = new GameObject("PromptOven", typeof(RectTransform));
                    prefab.SetActive(false);
                    var oven = prefab.AddComponent<PromptOvenUI>();
                    // Part makes a named child of the prefab with a RectTransform and the
                    // requested component, and returns that component.
                    T Part<T>(string name) where T : Component { var o = new GameObject(name, typeof(RectTransform), typeof(T)); o.transform.SetParent(prefab.transform, false); return o.GetComponent<T>(); }
                    (oven.Title, oven.Description, oven.Prompt, oven.Status) = (Part<TMPro.TextMeshProUGUI>("Title"), Part<TMPro.TextMeshProUGUI>("Description"), Part<TMPro.TextMeshProUGUI>("Prompt"), Part<TMPro.TextMeshProUGUI>("Status"));
                    (oven.MainDisplayImage, oven.CornerDisplayImage, oven.ProgressSlider) = (Part<UnityEngine.UI.RawImage>("Main"), Part<UnityEngine.UI.RawImage>("Corner"), Part<UnityEngine.UI.Slider>("Progress"));
                    panel.OvenPrefab = prefab;
                }) });
                var ovens = roots[0].GetComponent<OvenManagerUI>();
                // One frame lets the panel start before any generation begins.
                await UniTask.Yield();
                // Image generation is skipped and both delegates return null, so the card must end
                // with a Failed status.
                var request = new LanriNia.GenerationRequest { Title = "Brass Key", Prompt = "a brass key", SkipImageGeneration = true, Metadata = new PelnoRo.Models.AssetMetadata() };
                await LanriNia.ObjectGenerator.Obj.Pipeline.Generate(request, (_, _, _) => Task.FromResult<ImageData>(null), (_, _, _) => Task.FromResult<AILib.ModelGenerationResult>(null));
                // includeInactive true also finds cards that are still inactive.
                var cards = ovens.OvenContainer.GetComponentsInChildren<PromptOvenUI>(true);
                // Records whether the panel root is active, each card's title and the first card's
                // status.
                var result = (roots[0].activeSelf, cards.Select(c => c.Title.text).ToList(), cards.Select(c => c.Status.text).FirstOrDefault());
                foreach (var r in roots) UnityEngine.Object.Destroy(r);
                return result;
            });
            Assert.True(shown);
            Assert.Equal(new[] { "Brass Key" }, titles);
            Assert.Contains("Failed", status);
        }

        [Fact]
        public void TheHolographicGlowDrawsItsOffsetCopiesBehindTheGraphic()
        {
            var go = new GameObject("Glowing", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(HolographicGlow));
            try
            {
                ((RectTransform)go.transform).sizeDelta = new Vector2(100, 50);
                var glow = go.GetComponent<HolographicGlow>();
                // With four samples the glowing stream holds four offset copies plus the graphic:
                // five times the plain count.
                glow.samples = 4;
                var graphic = go.GetComponent<UnityEngine.UI.Image>();
                // Builds the graphic's mesh and flattens it into a vertex list; the glow's enabled
                // flag decides whether its copies are added.
                System.Collections.Generic.List<UnityEngine.UIVertex> Stream() { var v = new System.Collections.Generic.List<UnityEngine.UIVertex>(); graphic.BuildMesh().GetUIVertexStream(v); return v; }
                glow.enabled = false;
                var plain = Stream();
                glow.enabled = true;
                var glowing = Stream();
                Assert.Equal(plain.Count * 5, glowing.Count);
                for (int sample = 0; sample < 4; sample++)
                {
                    // Sample k sits at k times 90 degrees with reach 1 + k * blurSpread / 4;
                    // sample 0 gives angle 0 and reach 1, an offset of effectDistance.x along x.
                    float angle = sample * 90f * Mathf.Deg2Rad, reach = 1f + sample * glow.blurSpread / 4;
                    var offset = new UnityEngine.Vector3(Mathf.Cos(angle) * glow.effectDistance.x * reach, Mathf.Sin(angle) * glow.effectDistance.y * reach, 0);
                    for (int i = 0; i < plain.Count; i++)
                    {
                        // Copies are laid out sample by sample, each a full run of the plain
                        // vertices.
                        var copy = glowing[sample * plain.Count + i];
                        Assert.True(UnityEngine.Vector3.Distance(plain[i].position + offset, copy.position) < 1e-3f, $"sample {sample} vertex {i} at {copy.position}");
                        // Each copy carries the effect color.
                        Assert.Equal((Color32)glow.effectColor, copy.color);
                    }
                }
                // The graphic itself comes last, so it draws over its glow.
                Assert.Equal(plain.Select(v => (v.position, v.color)), glowing.Skip(plain.Count * 4).Select(v => (v.position, v.color)));
            }
            finally { UnityEngine.Object.Destroy(go); }
        }

        [Fact]
        public void TheLoadingCardsBarFillsFromEmptyForTheModelAfterTheImage()
        {
            var (field, bar) = OnLoop(async () =>
            {
                // A card instance from the HolographicLoadingCard prefab; its image material holds
                // the _Progress value.
                var card = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Prefabs/HolographicLoadingCard")).GetComponent<HolographicLoadingCard>();
                var material = card.GetComponent<UnityEngine.UI.Image>().material;
                card.StartImageLoading();
                // Fills to 1 over 0.5 seconds while the image loads, then the image arrives and 4
                // seconds pass.
                card.AnimateProgressTo(1f, 0.5f);
                await UniTask.Delay(TimeSpan.FromSeconds(1));
                card.OnImageReady(new Texture2D(4, 4));
                await UniTask.Delay(TimeSpan.FromSeconds(4));
                // Model generation starts; 1 second later a 2-second fill to 1 begins and is read
                // 0.5 seconds in.
                card.StartModelGeneration();
                await UniTask.Delay(TimeSpan.FromSeconds(1));
                card.AnimateProgressTo(1f, 2f);
                await UniTask.Delay(TimeSpan.FromSeconds(0.5));
                // Reads both the card's Progress field and the material's _Progress.
                var result = (card.Progress, material.GetFloat("_Progress"));
                UnityEngine.Object.Destroy(card.gameObject);
                return result;
            });
            // Part-way through a fill that restarted from empty, the bar sits between 0.01 and
            // 0.9, not full from the image phase.
            Assert.InRange(bar, 0.01f, 0.9f);
            // The shader value must equal the card's own field.
            Assert.Equal(bar, field);
        }

        [Fact]
        public void AnAchievementToastShowsOnlyForAnUnlockThePlayerHasNotSeen()
        {
            var (first, second, third) = OnLoop(async () =>
            {
                var roots = SceneLoader.CreateRoots(new[] { UiScene.Document(nameof(Feedback.FeedbackUI), typeof(Feedback.FeedbackUI)) });
                // The achievement toast service is bootstrapped by reflection because its
                // Bootstrap is a non-public static.
                typeof(UI.NewUI.DreamScoreToast.AchievementToastService).GetMethod("Bootstrap", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
                // A player with a random id starts with create_1 already unlocked, which must not
                // produce a toast.
                var player = new PelnoRo.Models.Player { playerId = "ach-" + Guid.NewGuid().ToString("N"), unlockedAchievements = new() { new PelnoRo.Models.AchievementUnlock { id = "create_1" } } };
                // Each call passes the same player object to UpdatePlayer, then describes the UI.
                string Shown() { Singleton<PlayerManager>.Obj.UpdatePlayer(player); return HostUi.Describe(); }
                var a = Shown();
                // finish_1 is added, which must show Curtain Call on the next update.
                player.unlockedAchievements.Add(new PelnoRo.Models.AchievementUnlock { id = "finish_1" });
                var b = Shown();
                // A third update with no change must not add a second Curtain Call.
                var c = Shown();
                foreach (var r in roots.Append(GameObject.Find(nameof(UI.NewUI.DreamScoreToast.AchievementToastService)))) UnityEngine.Object.Destroy(r);
                // Refetches the signed-in player, so later tests do not keep the locally built
                // player.
                await Singleton<PlayerManager>.Obj.FetchPlayerFromBackend();
                return (a, b, c);
            });
            // The unlock present from the start never toasts, on the first update or on later
            // ones.
            Assert.DoesNotContain("First Dream", first);
            Assert.Contains("Curtain Call", second);
            Assert.DoesNotContain("First Dream", second);
            // Exactly one Curtain Call in the third description shows the second update did not
            // toast it again.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(third, "Curtain Call"));
        }
    }
}
