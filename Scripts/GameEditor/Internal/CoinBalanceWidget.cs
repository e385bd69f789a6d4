/*
 * Shows the current player's credit count next to a Buy button and refreshes the label on each
 * player update. The subscription is made only if the player manager instance exists at
 * construction, and Dispose removes it.
 */
using System;
using PelnoRo.Models;
using UnityEngine.UIElements;

namespace GameEditor.Internal
{
    /// <summary>
    /// Reads balance from <see cref="PlayerManager.CurrentPlayer"/>.availableCredits and
    /// refreshes whenever the player is updated.
    /// </summary>
    internal class CoinBalanceWidget : IDisposable
    {
        public VisualElement Root { get; }
        private readonly Label countLabel;

        public CoinBalanceWidget()
        {
            Root = new VisualElement();
            Root.AddToClassList("coin-widget");
            var icon = new Label("🪙");
            icon.AddToClassList("coin-widget__icon");
            countLabel = new Label();
            countLabel.AddToClassList("coin-widget__count");
            var buyLink = new Button(() => PurchaseSubscriptionHandler.Show()) { text = "Buy" };
            buyLink.AddToClassList("coin-widget__buy-link");
            buyLink.AddToClassList("df-fx");
            Root.Add(icon);
            Root.Add(countLabel);
            Root.Add(buyLink);
            Refresh(PlayerManager.Obj?.CurrentPlayer);
            if (PlayerManager.Obj != null)
                PlayerManager.Obj.OnPlayerUpdated += Refresh;
        }

        private void Refresh(Player p)
        {
            // A missing player shows 0. N0 adds group separators and no decimals, so 12345 shows
            // as 12,345 under a comma-grouping culture.
            int coins = p != null ? p.availableCredits : 0;
            countLabel.text = coins.ToString("N0");
        }

        public void Dispose()
        {
            if (PlayerManager.Obj != null)
                PlayerManager.Obj.OnPlayerUpdated -= Refresh;
        }
    }
}
