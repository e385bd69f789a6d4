using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// The signed-in player's record as the backend last returned it. Every call that changes the player on the server
/// hands the returned record to <see cref="UpdatePlayer"/>, which raises <see cref="OnPlayerUpdated"/>.
/// </summary>
public class PlayerManager : Singleton<PlayerManager>
{
    public const string GameCreationProductId = "game-creation";

    public Player CurrentPlayer { get; private set; }

    public event Action<Player> OnPlayerUpdated;

    /// <summary>Loads the player from the backend; null when the backend could not be reached or refused.</summary>
    public async UniTask<Player> FetchPlayerFromBackend(Action<Player> onFetched = null)
    {
        Player player;
        try
        {
            player = await BackendUtils.GetAsync<Player>("players/me");
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[PlayerManager] Player fetch failed: {e.Message}");
            player = null;
        }
        if (player == null) return null;

        Debug.Log($"[PlayerManager] Player {player.playerId} ({player.displayName}): {player.availableCredits} credits");
        UpdatePlayer(player);
        onFetched?.Invoke(player);
        return player;
    }

    public void UpdatePlayer(Player player)
    {
        if (player == null) return;
        CurrentPlayer = player;
        OnPlayerUpdated?.Invoke(player);
    }

    /// <summary>Admin credit change for a player (the signed-in one when <paramref name="targetPlayerId"/> is null).</summary>
    public async UniTask<Player> UpdateCreditsManually(int creditAmount, string targetPlayerId = null)
    {
        var request = new UpdateCreditsRequest
        {
            playerId = targetPlayerId ?? CurrentPlayer?.playerId,
            creditAmount = creditAmount,
            reason = "manual",
        };
        var (success, player) = await BackendUtils.PostWithResultAsync<Player>("players/credits", request);
        if (!success || player == null) return null;
        if (player.playerId == CurrentPlayer?.playerId) UpdatePlayer(player);
        return player;
    }

    public async UniTask<List<PelnoroProduct>> GetAllProducts()
    {
        return await BackendUtils.GetAsync<List<PelnoroProduct>>("products") ?? new List<PelnoroProduct>();
    }

    /// <summary>Spends the credits for one game creation at the chosen quality tiers; the server checks the balance.</summary>
    public async UniTask<Player> BuyGameCreation(Dictionary<DisplayCategory, GenerationQuality> selections)
    {
        var request = new
        {
            selections = selections?.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value.ToString()),
            expectedPrice = selections != null ? GenerationTierConfig.GetTotalPrice(selections) : 0,
        };
        return await PostAndUpdate($"products/{GameCreationProductId}/buy", request);
    }

    public UniTask<Player> NotifyBackendGamePlayed(string gameId) =>
        PostAndUpdate("players/me/game-played", new { gameId });

    public UniTask<Player> NotifyBackendGameCreated(string gameId, bool notifyFollowers, int conversationScore) =>
        PostAndUpdate("players/me/game-created", new { gameId, notifyFollowers, conversationScore });

    public UniTask<Player> ClearPendingLevelUp() => PostAndUpdate("players/me/clear-pending-level-up", null);

    // Developer tools; the server grants these to internal players only.
    public UniTask<Player> AwardDreamScoreDev(int amount) => PostAndUpdate("players/me/dev/award-dream-score", new { amount });
    public UniTask<Player> AwardRandomSocialDev(int count) => PostAndUpdate("players/me/dev/award-social", new { count });
    public UniTask<Player> SeedPointSourcesDev() => PostAndUpdate("players/me/dev/seed-point-sources", null);
    public UniTask<Player> GiveEngagementDev() => PostAndUpdate("players/me/dev/engagement", null);
    public UniTask<Player> GrantAchievementDev() => PostAndUpdate("players/me/dev/grant-achievement", null);
    public UniTask<Player> ClearAchievementsDev() => PostAndUpdate("players/me/dev/clear-achievements", null);

    async UniTask<Player> PostAndUpdate(string endpoint, object payload)
    {
        var (success, player) = await BackendUtils.PostWithResultAsync<Player>(endpoint, payload);
        if (!success || player == null) return null;
        UpdatePlayer(player);
        return player;
    }
}
