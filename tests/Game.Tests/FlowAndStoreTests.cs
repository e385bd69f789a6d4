/*
 * Runs the store and the dev tools against the backend host of the shared UiTests.SignedIn
 * fixture. The purchase test replaces Application.UrlOpener to capture the checkout URL, marks
 * that purchase paid through the host and waits for the credits to arrive. The dev-tool tests step
 * the player loop by hand and collect log messages through logMessageReceived. They unhook the log
 * handler, and remove the menu they built, in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Xunit;
using static Game.Tests.Harness;

namespace Game.Tests
{
    /// <summary>The game's top-level flow, the store and the dev tools, against the backend stand-in with a signed-in player.</summary>
    public class FlowAndStoreTests : IClassFixture<UiTests.SignedIn>
    {
        /// <summary>
        /// Keeps the fixture, whose Host can mark a purchase as paid.
        /// </summary>
        private readonly UiTests.SignedIn s;
        public FlowAndStoreTests(UiTests.SignedIn fixture) { s = fixture; }

        [Fact]
        public void WithoutSteamACreditPackIsSoldThroughWebCheckoutAndGrantedOnlyOncePaid()
        {
            string opened = null;
            // The current opener is restored in finally. Meanwhile the replacement records the URL
            // and still forwards it.
            var browser = Application.UrlOpener;
            Application.UrlOpener = url => { opened = url; browser?.Invoke(url); };
            try
            {
                var (usesCheckout, credits, before, whileUnpaid, afterPaid) = OnLoop(async () =>
                {
                    // The Store root is built with the Steam provider, yet the result expects a
                    // StripePurchaseProvider on the store. That shows checkout is chosen when
                    // Steam is not available.
                    SceneLoader.CreateRoots(new[] { SceneLoader.Root("Store", typeof(StoreProductManager), typeof(SteamPurchaseProvider), typeof(PurchaseCallbacks)) });
                    var store = StoreProductManager.Obj;
                    await store.LoadStoreProducts();
                    var pack = store.CreditProducts.First();
                    // The starting balance comes from the backend, not from the cached player.
                    int start = (await PlayerManager.Obj.FetchPlayerFromBackend()).availableCredits;

                    store.PurchaseConsumable(pack.productId);
                    await UniTask.WaitUntil(() => opened != null);
                    // After a four-second wait, the balance is fetched again to show that nothing
                    // was granted while unpaid.
                    await UniTask.Delay(4000);
                    int unpaid = (await PlayerManager.Obj.FetchPlayerFromBackend()).availableCredits;

                    // The last path segment of the opened URL is the purchase id; the host returns
                    // true once it has marked that purchase paid.
                    Assert.True(s.Host.MarkPurchasePaid(opened.Split('/').Last()));
                    // Waits up to 30 real seconds for the local player's credits to change.
                    await UniTask.WaitUntil(() => PlayerManager.Obj.CurrentPlayer.availableCredits != unpaid).Timeout(TimeSpan.FromSeconds(30), DelayType.Realtime);
                    if (UIInterface.PopupOk != null) // the popup stays open for any later test's `popup-ok` unless answered
                    {
                        await UniTask.WaitUntil(() => HostUi.Describe().Contains("Purchase Complete")).Timeout(TimeSpan.FromSeconds(10), DelayType.Realtime);
                        Assert.StartsWith("clicked", HostUi.ClickElement("popup-ok"));
                    }
                    // Checkout counts as used only when the Stripe provider is present and IAP is
                    // initialized. A null creditAmount counts as 0.
                    return (store.GetComponent<StripePurchaseProvider>() != null && store.IsIAPInitialized,
                        pack.creditAmount ?? 0, start, unpaid, PlayerManager.Obj.CurrentPlayer.availableCredits);
                });

                Assert.True(usesCheckout);
                Assert.Equal(before, whileUnpaid);
                // For example, 100 credits plus a 50-credit pack must end at 150.
                Assert.Equal(before + credits, afterPaid);
            }
            finally { Application.UrlOpener = browser; }
        }

        [Fact]
        public void TheDevMenuListsDevCommandsByCategoryAndRunsOne()
        {
            // Binds the current thread as the main thread, so that PlayerLoopRunner.Step can run
            // frames by hand.
            PlayerLoopRunner.BindMainThread();
            var logged = new List<string>();
            Application.LogCallback onLog = (message, _, _) => logged.Add(message);
            Application.logMessageReceived += onLog;
            var roots = SceneLoader.CreateRoots(new[] { FlowScene.DevCanvas() });
            string menu;
            try
            {
                // One frame lets the canvas build before the first click.
                PlayerLoopRunner.Step();
                // Clicks open the Dev menu and its Debug category, expand Memory and run Memory
                // Summary.
                foreach (var what in new[] { "Dev", "Debug", "► Memory", "Memory Summary" })
                    Assert.StartsWith("clicked", HostUi.ClickElement(what));
                menu = HostUi.Describe();
            }
            finally
            {
                Application.logMessageReceived -= onLog;
                // A dev menu left open would take a later test's "Dev" click.
                foreach (var root in roots) UnityEngine.Object.Destroy(root);
                PlayerLoopRunner.Step();
            }

            // Danger stays collapsed (►) while Memory shows expanded (▼).
            Assert.Contains("\"► Danger\"", menu);
            Assert.Contains("\"▼ Memory\"", menu);
            Assert.Contains(logged, l => l.Contains("<b>Memory:</b>"));
        }

        [Fact]
        public void LinesTheHostConsoleDoesNotKnowRunConsoleMethods()
        {
            PlayerLoopRunner.BindMainThread();
            // HostConsole passes on lines it doesn't know, and the DebugLogManager created here
            // answers logstats and logpath.
            SceneLoader.CreateRoots(new[] { SceneLoader.Root("IngameDebugConsole", typeof(IngameDebugConsole.DebugLogManager)) });
            var logged = new List<string>();
            Application.LogCallback onLog = (message, _, _) => logged.Add(message);
            Application.logMessageReceived += onLog;
            try
            {
                HostConsole.Execute("logstats");
                HostConsole.Execute("logpath");
            }
            finally { Application.logMessageReceived -= onLog; }

            // logstats logs error and warning counts, and logpath logs the logs folder.
            Assert.Contains(logged, l => l.Contains("Errors:") && l.Contains("Warnings:"));
            Assert.Contains(logged, l => l.Contains("Logs folder:"));
        }
    }
}
