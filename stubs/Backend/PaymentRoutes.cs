// Stand-in for the game's server: store products and payments. Checkout sessions are created and every purchase
// answers unpaid; only a test's own call (BackendHost.MarkPurchasePaid / AcceptStoreTransaction) makes one paid.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class PaymentRoutes
    {
        /// <summary>A checkout session not paid within this time expires (BACKEND_CHECKOUT_SECONDS, default a day).</summary>
        static readonly TimeSpan SessionLifetime = TimeSpan.FromSeconds(double.TryParse(Environment.GetEnvironmentVariable("BACKEND_CHECKOUT_SECONDS"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s) && s > 0 ? s : 24 * 3600);

        /// <summary>The product list kept in {data}/products.json; written with this starting catalog the first time.</summary>
        static List<JObject> Products(State state)
        {
            var all = state.Products.All();
            if (all.Count > 0) return all.OrderBy(p => (decimal?)p["priceUsd"] ?? 0).ToList();
            var seed = new List<JObject>();
            int def = 1;
            foreach (var (credits, price) in new[] { (50, 4.99m), (120, 9.99m), (300, 19.99m), (1000, 49.99m) })
                seed.Add(Product("credits_" + credits, credits, $"{credits} credits", price, false, false, def++, null));
            seed.Add(Product("vip_monthly", null, "VIP membership (monthly)", 9.99m, true, true, def++, 30));
            foreach (var p in seed) state.Products.Put((string)p["productId"], p);
            return seed;
        }

        static JObject Product(string id, int? credits, string description, decimal price, bool vip, bool sub, int steamDef, int? vipDays) => new()
        {
            ["id"] = id, ["productId"] = id, ["creditAmount"] = credits, ["description"] = description, ["priceUsd"] = price,
            ["discountPercentageVIP"] = vip ? 0 : 10, ["fakeValuePercentage"] = 0, ["isVIP"] = vip, ["isSubscription"] = sub,
            ["steamItemDefId"] = 1000 + steamDef, ["vipDurationDays"] = vipDays, ["stripePriceId"] = "price_" + id,
        };

        public static void Map(WebApplication app, State state)
        {
            app.MapGet("/payments/store-products", () => Web.Json(new JArray(Products(state))));

            app.MapGet("/payments/steam-prices", (HttpContext ctx) =>
            {
                if (string.IsNullOrEmpty(ctx.Request.Query["steamId"])) return Web.Error(400, "steamId is required");
                // Every price is the catalog's US-dollar price. The steamId only has to be
                // present; it changes neither the currency nor the amount.
                return Web.Json(new JArray(Products(state).Where(p => p["steamItemDefId"]?.Type == JTokenType.Integer).Select(p => new JObject
                {
                    ["productId"] = p["productId"], ["steamItemDefId"] = p["steamItemDefId"], ["price"] = p["priceUsd"],
                    ["currencyCode"] = "USD", ["formatted"] = "$" + ((decimal)p["priceUsd"]).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                })));
            });

            app.MapPost("/payments/stripe/create-checkout-session", async (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var productId = (string)(await Web.ReadJson(ctx.Request))?["productId"];
                var product = Products(state).FirstOrDefault(p => (string)p["productId"] == productId);
                if (product == null) return Web.Error(404, "no such product: " + productId);
                var id = State.NewId("pur_");
                state.Purchases.Put(id, new JObject
                {
                    ["purchaseId"] = id, ["playerId"] = me, ["productId"] = productId, ["store"] = "stripe", ["status"] = "Pending",
                    ["createdAt"] = DateTime.UtcNow, ["amountUsd"] = product["priceUsd"],
                });
                // The session id is made from the purchase id, and the checkout URL points at this
                // server's own page rather than at a Stripe-hosted checkout, so no payment
                // provider is contacted.
                return Web.Json(new JObject { ["purchaseId"] = id, ["sessionId"] = "cs_" + id, ["checkoutUrl"] = state.BaseUrl + "/checkout/" + id });
            });

            // The checkout page: it takes no payment, so the purchase stays pending.
            app.MapGet("/checkout/{purchaseId}", (string purchaseId) =>
            {
                var p = state.Purchases.Get(purchaseId);
                if (p == null) return Results.NotFound();
                return Results.Content($"<html><body><h1>Checkout</h1><p>{p["productId"]}: ${p["amountUsd"]}</p><p>Payment is not taken on this server.</p></body></html>", "text/html");
            });

            app.MapGet("/payments/stripe/purchase-status/{purchaseId}", (HttpContext ctx, string purchaseId) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var p = state.Purchases.Get(purchaseId);
                if (p == null || (string)p["playerId"] != me) return Web.Error(404, "no such purchase");
                // A pending purchase turns Expired only when its status is read here or when
                // ExpirePending runs; nothing expires it in the background.
                if ((string)p["status"] == "Pending" && (DateTime)p["createdAt"] < DateTime.UtcNow - SessionLifetime)
                    p = state.Purchases.Update(purchaseId, x => x["status"] = "Expired");
                return Web.Json(new JObject { ["purchaseId"] = purchaseId, ["status"] = p["status"], ["vipActivated"] = p.Value<bool?>("vipActivated") ?? false });
            });

            // A store receipt: granted only for a transaction the store confirmed (here: a test's AcceptStoreTransaction).
            app.MapPost("/payments/validate-purchase", async (HttpContext ctx) =>
            {
                var me = Web.CallerId(ctx);
                if (me == null) return Web.Error(401, "not signed in");
                var req = await Web.ReadJson(ctx.Request) as JObject;
                string productId = (string)req?["productId"], tx = (string)req?["transactionId"];
                var product = Products(state).FirstOrDefault(p => (string)p["productId"] == productId);
                if (product == null) return Web.Error(404, "no such product: " + productId);
                if (string.IsNullOrEmpty(tx) || !state.AcceptedTransactions.ContainsKey(tx)) return Web.Error(402, "purchase not verified by the store", "purchase_unverified");
                if (state.Purchases.Get("tx:" + tx) != null) return Web.Error(409, "transaction already used");
                state.Purchases.Put("tx:" + tx, new JObject { ["purchaseId"] = "tx:" + tx, ["playerId"] = me, ["productId"] = productId, ["store"] = (string)req["store"], ["status"] = "Completed", ["createdAt"] = DateTime.UtcNow });
                return Web.Json(Grant(state, me, product, (string)req["store"]));
            });
        }

        /// <summary>Expires every unpaid checkout session now, as the provider does when its lifetime ends; returns how many.</summary>
        public static int ExpirePending(State state)
        {
            int n = 0;
            foreach (var p in state.Purchases.All().Where(p => (string)p["status"] == "Pending"))
            {
                state.Purchases.Update((string)p["purchaseId"], x => x["status"] = "Expired");
                n++;
            }
            return n;
        }

        public static bool MarkPaid(State state, string purchaseId)
        {
            var p = state.Purchases.Get(purchaseId);
            if (p == null || (string)p["status"] != "Pending" || (DateTime)p["createdAt"] < DateTime.UtcNow - SessionLifetime) return false;
            var product = Products(state).FirstOrDefault(x => (string)x["productId"] == (string)p["productId"]);
            Grant(state, (string)p["playerId"], product, "stripe");
            state.Purchases.Update(purchaseId, x => { x["status"] = "Completed"; x["vipActivated"] = product.Value<bool?>("isVIP") == true; x["paidAt"] = DateTime.UtcNow; });
            return true;
        }

        static JObject Grant(State state, string playerId, JObject product, string store) =>
            state.UpdatePlayer(playerId, pl =>
            {
                var price = (decimal?)product["priceUsd"] ?? 0;
                if (product.Value<bool?>("isVIP") == true)
                {
                    pl["isVip"] = true;
                    pl["vipPurchaseStore"] = store;
                    var days = product.Value<int?>("vipDurationDays");
                    pl["vipExpirationUtc"] = days == null ? null : DateTime.UtcNow.AddDays(days.Value);
                }
                else
                {
                    int credits = product.Value<int?>("creditAmount") ?? 0;
                    pl["availableCredits"] = (int)pl["availableCredits"] + credits;
                    pl["creditsPurchased"] = (int)pl["creditsPurchased"] + credits;
                    pl["moneySpentOnCredits"] = (decimal)pl["moneySpentOnCredits"] + price;
                }
                pl["totalSpendUsd"] = (decimal)pl["totalSpendUsd"] + price;
            });
    }
}
