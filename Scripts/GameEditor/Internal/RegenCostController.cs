using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

namespace GameEditor.Internal
{
    /// <summary>
    /// Single chokepoint for editor-UI regen credit spend.
    /// Every editor edit-model modal routes through <see cref="SpendForRegen"/> before
    /// submitting an edit-model job.
    /// </summary>
    internal static class RegenCostController
    {
        /// <summary>
        /// Look up the credit cost for one single-model regen in the current active stage and
        /// apply the VIP discount when the player is on the VIP plan. Returns 0 if the
        /// pricing cell is missing (caller should treat that as a hard error and refuse to
        /// regen rather than granting a free operation).
        /// </summary>
        public static int ComputeCost(GenerationQuality tier, DisplayCategory category)
        {
            // A pricing lookup that finds nothing yields zero or less, and SpendForRegen refuses
            // that case.
            int baseCost = GenerationTierConfig.GetCreditCost(tier, category);
            // If there is no manager or no player, the player counts as not VIP and pays full
            // price.
            bool isVip = Singleton<PlayerManager>.Obj?.CurrentPlayer?.isVip == true;
            return GenerationTierConfig.ApplyVipDiscount(baseCost, isVip);
        }

        /// <summary>
        /// Current credit balance for the logged-in player, used to pre-check the spend.
        /// </summary>
        public static int CurrentBalance
            => Singleton<PlayerManager>.Obj?.CurrentPlayer?.availableCredits ?? 0;

        /// <summary>True when the player can afford the given cost without going negative.</summary>
        public static bool CanAfford(int cost)
            => CurrentBalance >= cost;

        /// <summary>
        /// Spend credits for a single-model edit-model regen at the requested tier,
        /// then push the updated player state into <see cref="PlayerManager"/>.
        /// Returns true if the spend succeeded (caller should proceed to regen);
        /// false if the player is insufficient or the server rejected the call
        /// (the "buy more" UI has already been surfaced for the rejection case).
        /// </summary>
        public static async UniTask<bool> SpendForRegen(DisplayCategory category, GenerationQuality tier)
        {
            int cost = ComputeCost(tier, category);
            if (cost <= 0)
            {
                Debug.LogError($"[RegenCostController] No pricing cell for {category}={tier}; spend aborted.");
                return false;
            }
            // This local check fails fast before the server round trip; the server call is still
            // the real debit.
            if (!CanAfford(cost))
            {
                ShowBuyMoreFlow(cost);
                return false;
            }
            var req = new RegenAssetRequest { Category = category, Tier = tier };
            // A null reply is the only failure signal handled here, and it is treated as a
            // rejection that opens the buy flow.
            var updated = await BackendUtils.PostAsync<Player>("products/regen-asset", req);
            if (updated == null)
            {
                // Server rejected — surface the buy-more flow rather than silently retrying.
                ShowBuyMoreFlow(cost);
                return false;
            }
            // The returned player carries the new balance, which later cost readouts show.
            Singleton<PlayerManager>.Obj.UpdatePlayer(updated);
            return true;
        }

        /// <summary>
        /// Open the insufficient-credits UI for the required cost when available,
        /// otherwise the subscription purchase UI.
        /// </summary>
        public static void ShowBuyMoreFlow(int requiredCost)
        {
            // Prefer the insufficient-credits modal. Falls back to the stock purchase
            // handler in scenes where that modal isn't loaded.
            if (Singleton<InsufficientCreditsUI>.Obj != null)
            {
                // The insufficient-credits screen is preferred whenever its singleton exists in
                // the loaded scene.
                Singleton<InsufficientCreditsUI>.Obj.Show(requiredCost);
            }
            else
            {
                PurchaseSubscriptionHandler.Show();
            }
        }
    }
}
