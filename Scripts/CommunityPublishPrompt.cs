using System;
using Backend;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Leaving a game the player made and has not shared yet: offers to make it public first, then
/// exits to the Forge either way.
/// </summary>
public static class CommunityPublishPrompt
{
    public static async UniTask OfferPublishThenExit()
    {
        try
        {
            await OfferPublish(AIGameDefinition.CurrentGameId);
        }
        catch (Exception e)
        {
            // A failed offer must not keep the player in the game.
            Debug.LogWarning($"[CommunityPublishPrompt] Publish offer failed: {e.Message}");
        }
        Singleton<GameManager>.Obj?.Exit();
    }

    /// <summary>Asks once, only for the current player's own private game; true when it was made public.</summary>
    public static async UniTask<bool> OfferPublish(string gameId)
    {
        if (!TextUtils.IsSet(gameId)) return false;
        string myId = Singleton<PlayerManager>.Obj?.CurrentPlayer?.playerId;
        if (!TextUtils.IsSet(myId)) return false;

        var shared = await SocialClient.GetSharedGame(gameId);
        if (shared == null || shared.isPublic || shared.creatorId != myId) return false;

        bool publish = await PopupUI.YesNo(
            $"Share \"{shared.title}\" with the community before you go? Other players can then discover and play it.",
            "Share Your Game?", yesStr: "Share", noStr: "Not Now");
        if (!publish) return false;

        var result = await GamePersistenceClient.SetGameVisibility(gameId, isPublic: true);
        return result != null;
    }
}
