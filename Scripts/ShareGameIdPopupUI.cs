/*
 * UI Toolkit popup that shows a game's title and ID and copies the ID to the system clipboard when
 * its action button is pressed. Open must run first: it activates the object, calls EnsureUI,
 * stores currentGameId and clears any leftover confirmation. The action replaces the ID text with
 * a confirmation, adds a CSS class, and schedules a restore after 2000 ms on the root element.
 * That schedule handle is paused on a new copy, on reopening and on disable, so an older restore
 * cannot fire against newer state.
 */
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;

public class ShareGameIdPopupUI : UIToolkitPopupBase<ShareGameIdPopupUI>
{
    /// <summary>
    /// USS class put on both the label and the field while the confirmation shows.
    /// </summary>
    private const string CopiedClass = "sgid-copied";

    private Label gameTitleLabel;
    private Label gameIdText;
    private VisualElement fieldContainer;
    private IVisualElementScheduledItem resetLabelSchedule;
    private string currentGameId;

    protected override string UxmlResourcePath => "UI/ShareGameIdPopup";
    protected override string UssResourcePath  => "UI/ShareGameIdPopup";
    protected override bool UseLocalBlurPlate  => false;

    protected override void OnBindElements(VisualElement root)
    {
        // Q returns null for a missing element name, which the later null checks tolerate.
        gameTitleLabel  = root.Q<Label>("game-title");
        gameIdText      = root.Q<Label>("gameid-text");
        fieldContainer  = root.Q<VisualElement>("gameid-field");
    }

    protected override void OnDisable()
    {
        // Stops a pending restore from running while the popup is disabled.
        resetLabelSchedule?.Pause();
        resetLabelSchedule = null;
        base.OnDisable();
    }

    public void Open(SharedGameDto game)
    {
        Open(game.gameId, game.title);
    }

    public void Open(string gameId, string gameTitle)
    {
        gameObject.SetActive(true);
        EnsureUI();
        currentGameId = gameId;
        ClearCopiedState();

        SetTitle("Share Game ID");
        SetActionLabel("Copy ID");
        // A null title shows as "Untitled Game"; the ID is shown as given.
        if (gameTitleLabel != null) gameTitleLabel.text = gameTitle ?? "Untitled Game";
        if (gameIdText    != null) gameIdText.text      = gameId;
    }

    protected override void OnActionClicked()
    {
        ButtonFXCore.PlayClickSound(ButtonFXConfig.Default);

        // With a null or empty ID nothing is copied, but the confirmation below still shows.
        if (!string.IsNullOrEmpty(currentGameId))
        {
            GUIUtility.systemCopyBuffer = currentGameId;
            Debug.Log($"[ShareGameId] Copied to clipboard: {currentGameId}");
        }

        // Show the copied label and mark the field as copied
        if (gameIdText != null)
        {
            gameIdText.text = "Game ID Copied!";
            gameIdText.AddToClassList(CopiedClass);
        }
        fieldContainer?.AddToClassList(CopiedClass);

        // Pausing the earlier restore makes repeated clicks restart the 2-second window.
        resetLabelSchedule?.Pause();
        var rootVE = GetComponent<UIDocument>()?.rootVisualElement;
        // Without a UIDocument root, no restore is scheduled and the confirmation stays until the
        // next Open clears it.
        if (rootVE != null)
        {
            resetLabelSchedule = rootVE.schedule.Execute(() =>
            {
                if (gameIdText != null)
                {
                    gameIdText.text = currentGameId ?? "";
                    gameIdText.RemoveFromClassList(CopiedClass);
                }
                fieldContainer?.RemoveFromClassList(CopiedClass);
            });
            resetLabelSchedule.ExecuteLater(2000);
        }
    }

    private void ClearCopiedState()
    {
        resetLabelSchedule?.Pause();
        resetLabelSchedule = null;
        gameIdText?.RemoveFromClassList(CopiedClass);
        fieldContainer?.RemoveFromClassList(CopiedClass);
    }
}
