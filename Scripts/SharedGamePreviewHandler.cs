/*
 * HandleSharedGameReceived starts the fetch and returns without waiting, so the preview opens
 * later. The game is requested from the ApiBaseUrl public shared-game path with a bearer request.
 * A failed request, a response that does not parse as SharedGameDto, or a missing GameViewUI each
 * end the attempt silently.
 */
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI;
using UnityEngine;
using Utils;

// =============================================================================
// SharedGamePreviewHandler
//
// Fetches a shared game from the backend and opens its preview in GameViewUI.
// =============================================================================

public class SharedGamePreviewHandler : MonoBehaviour
{
    public void HandleSharedGameReceived(string gameId)
    {
        PreviewSharedGame(gameId).Forget();
    }

    private async UniTask PreviewSharedGame(string gameId)
    {
        var authProvider = Singleton<BackendAuthProvider>.Obj;
        var url = $"{authProvider.ApiBaseUrl}/Public/shared-game/{gameId}";
        var result = await BackendNetworkUtils.HttpGetWithBearer(url, 60);

        if (!result.Success)
        {
            return;
        }

        var sharedGame = JsonUtils.TryDeserializeObject<SharedGameDto>(result.Response);
        if (sharedGame == null) return;

        var gameViewUI = Singleton<GameViewUI>.Obj;
        if (gameViewUI == null) return;

        gameViewUI.OpenForSharedGame(sharedGame);
    }

}
