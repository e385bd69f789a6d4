using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// Keeps the player's game-creation allowance from the backend and stops a new generation when
/// none is left.
/// </summary>
public class GameCreationLimitTracker : Singleton<GameCreationLimitTracker>
{
    /// <summary>The last answer from the server; null until the first refresh succeeds.</summary>
    public GameCreationLimitResult Limit { get; private set; }

    protected override void Initialize()
    {
        BasicBackendAuthConnection.LoginSuccessful += OnLoginSuccessful;
    }

    void OnDestroy()
    {
        BasicBackendAuthConnection.LoginSuccessful -= OnLoginSuccessful;
    }

    private void OnLoginSuccessful() => RefreshGameCreationLimit().Forget();

    public async UniTask RefreshGameCreationLimit()
    {
        var result = await BackendUtils.GetAsync<GameCreationLimitResult>("players/me/game-creation-limit");
        if (result != null)
            Limit = result;
    }

    /// <summary>
    /// True while games remain, or while the limit is unknown (the server checks again when the game
    /// is created). When none remain it tells the player and answers false.
    /// </summary>
    public bool CanCreateGame()
    {
        if (Limit == null || Limit.GamesRemaining > 0)
            return true;

        Debug.Log($"[GameCreationLimitTracker] Creation limit reached ({Limit.GamesPerPlayerLimit} per player).");
        PopupUI.PopupOk("You have no game creations left. Get more credits to create another game.", "Creation Limit").Forget();
        return false;
    }
}
