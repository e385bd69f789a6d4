using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Dialogs.Internal;
using UI.ButtonFX;
using UnityEngine.UIElements;
using Utils;

/// <summary>
/// Popup for pasting a shared game ID link. The user enters or pastes a game ID,
/// and it fetches the shared game info from the backend.
/// </summary>
public class PasteGameIdPopupUI : UIToolkitPopupBase<PasteGameIdPopupUI>
{
    /// <summary>
    /// A popup for entering a shared game ID; it fetches the game from the backend and passes the
    /// result to the caller.
    /// </summary>
    protected override string UxmlResourcePath => "UI/PasteGameIdPopup";
    protected override string UssResourcePath => "UI/PasteGameIdPopup";

    private TextField gameIdInput;
    private Label statusLabel;
    private bool fetching;
    private Action<SharedGameDto> onGameReady;

    protected override void OnBindElements(VisualElement root)
    {
        gameIdInput = root.Q<TextField>("gameid-input");
        statusLabel = root.Q<Label>("status-label");
    }

    /// <summary>
    /// Blocks closing while a request is in flight, so the popup cannot be dismissed in the middle
    /// of a fetch.
    /// </summary>
    protected override bool CanClose() => !fetching;

    /// <summary>
    /// Opens the popup. When a valid game is found, onGameReady will be called with
    /// the shared game info so the caller can open the game editor.
    /// </summary>
    public void Open(Action<SharedGameDto> onGameReady)
    {
        // Each Open replaces the previous callback, so only the latest caller receives the game.
        this.onGameReady = onGameReady;
        gameObject.SetActive(true);
        EnsureUI();

        if (gameIdInput != null) gameIdInput.value = "";
        if (statusLabel != null) statusLabel.text = "";

        SetActionLabel("Play Game");
        fetching = false;
    }

    protected override void OnActionClicked()
    {
        // Ignores repeat clicks during a fetch, so only one request is sent at a time.
        if (fetching) return;

        // Trims surrounding whitespace, so an ID pasted with spaces or newlines still matches, and
        // input that is only whitespace counts as empty.
        var rawId = gameIdInput?.value?.Trim();
        if (string.IsNullOrEmpty(rawId))
        {
            if (statusLabel != null) statusLabel.text = "Please enter a Game ID.";
            return;
        }

        ButtonFXCore.PlayClickSound(ButtonFXConfig.Default);
        FetchAndOpen(rawId).Forget();
    }

    private async UniTaskVoid FetchAndOpen(string gameId)
    {
        fetching = true;
        SetActionLabel("Loading...");
        if (statusLabel != null) statusLabel.text = "";

        var url = $"{BackendAuthProvider.Obj.ApiBaseUrl}/Public/shared-game/{gameId}";
        var result = await BackendNetworkUtils.HttpGetWithBearer(url, 60);
        // If the popup was hidden while awaiting, the result is dropped and the callback is not
        // invoked.
        if (!gameObject.activeSelf) return;

        if (!result.Success)
        {
            if (statusLabel != null) statusLabel.text = "Could not find that game. Check the ID and try again.";
            SetActionLabel("Play Game");
            fetching = false;
            return;
        }

        var sharedGame = JsonUtils.TryDeserializeObject<SharedGameDto>(result.Response);
        if (sharedGame == null)
        {
            if (statusLabel != null) statusLabel.text = "Invalid response. Please try a different Game ID.";
            SetActionLabel("Play Game");
            fetching = false;
            return;
        }

        // Clears the flag before Close, because CanClose refuses while fetching is true.
        fetching = false;
        Close();
        onGameReady?.Invoke(sharedGame);
    }
}
