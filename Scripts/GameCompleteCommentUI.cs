/*
 * Shows a modal where the player types a short comment and sends it through a caller-supplied
 * async handler. Open stores the handler and activates the object; OnEnable then builds the markup
 * if needed, wires the buttons and backdrop, and clears the previous state. Submit sends only
 * non-empty trimmed text, blocks repeat sends while one is pending, and closes on success. On
 * failure it keeps the text so the player can retry.
 */
using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI;
using UI.ButtonFX;
using UI.Internal.RecentGames;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Quick-comment modal used from the Game Complete screen.
/// </summary>
public class GameCompleteCommentUI : BaseUI<GameCompleteCommentUI>
{
    private const string UxmlResourcePath = "UI/GameCompleteCommentUI";
    private const string UssResourcePath = "UI/GameCompleteCommentUI";

    private TextField inputField;
    private Label statusLabel;
    private Button sendButton;
    private Button cancelButton;
    private VisualElement backdrop;
    private VisualElement avatarElement;

    /// <summary>
    /// Set by Open. It returns true when the comment was accepted, which closes the modal.
    /// </summary>
    private Func<string, UniTask<bool>> submitHandler;
    /// <summary>
    /// Stays true after a successful send. It is cleared by ResetState on the next OnEnable.
    /// </summary>
    private bool isSending;

    protected override bool IsExclusive => true;

    protected override void OnEnable()
    {
        base.OnEnable();

        var uiDocument = GetComponent<UIDocument>();
        var root = uiDocument?.rootVisualElement;
        if (root == null) return;

        // Must run before the queries below, so the named elements exist in an empty root.
        EnsureMarkup(root);
        ButtonFXUtil.RegisterAll(root);

        inputField = root.Q<TextField>("comment-input");
        statusLabel = root.Q<Label>("status-label");
        sendButton = root.Q<Button>("send-button");
        cancelButton = root.Q<Button>("cancel-button");
        backdrop = root.Q<VisualElement>("backdrop");
        avatarElement = root.Q<VisualElement>("comment-user-avatar");

        sendButton?.RegisterCallback<ClickEvent>(OnSendClicked);
        cancelButton?.RegisterCallback<ClickEvent>(OnCancelClicked);
        backdrop?.RegisterCallback<ClickEvent>(OnBackdropClicked);

        // The avatar is only loaded when a current player with a set id exists.
        if (avatarElement != null && Singleton<PlayerManager>.Obj?.CurrentPlayer?.playerId?.IsSet() == true)
        {
            ProfileImageLoader.LoadCurrentUser(avatarElement);
        }

        // Clears any text, status or sending flag left from the previous time the modal was shown.
        ResetState();
    }

    protected override void OnDisable()
    {
        // Removes the handlers added in OnEnable, so each enable/disable cycle keeps exactly one
        // registration.
        sendButton?.UnregisterCallback<ClickEvent>(OnSendClicked);
        cancelButton?.UnregisterCallback<ClickEvent>(OnCancelClicked);
        backdrop?.UnregisterCallback<ClickEvent>(OnBackdropClicked);
        base.OnDisable();
    }

    public void Open(Func<string, UniTask<bool>> onSubmit)
    {
        // Stored before activation, because activating runs OnEnable, which resets the state but
        // keeps this handler.
        submitHandler = onSubmit;
        gameObject.SetActive(true);
        inputField?.Focus();
    }

    private void OnSendClicked(ClickEvent evt)
    {
        Submit().Forget();
    }

    private void OnCancelClicked(ClickEvent evt)
    {
        Close();
    }

    private void OnBackdropClicked(ClickEvent evt)
    {
        Close();
    }

    private async UniTaskVoid Submit()
    {
        if (isSending) return;

        string text = inputField?.value?.Trim();
        if (!TextUtils.IsSet(text))
        {
            SetStatus("Please enter a comment.");
            return;
        }

        isSending = true;
        RefreshSendState();
        SetStatus("Sending...");

        // A null handler short-circuits to false and shows the failure message.
        bool success = submitHandler != null && await submitHandler(text);
        if (success)
        {
            Close();
            return;
        }

        // Unlocks the buttons and keeps the typed text so the player can resend.
        isSending = false;
        RefreshSendState();
        SetStatus("Failed to send comment. Try again.");
    }

    private void ResetState()
    {
        isSending = false;
        if (inputField != null) inputField.value = "";
        SetStatus("");
        RefreshSendState();
    }

    private void RefreshSendState()
    {
        sendButton?.SetEnabled(!isSending);
        cancelButton?.SetEnabled(!isSending);
    }

    private void SetStatus(string text)
    {
        if (statusLabel != null)
        {
            statusLabel.text = text;
        }
    }

    private void Close()
    {
        gameObject.SetActive(false);
    }

    private static void EnsureMarkup(VisualElement root)
    {
        // Only loads resources into an empty root, so markup already supplied to the UIDocument is
        // left as is.
        if (root.childCount > 0) return;

        VisualTreeAsset uxml = Resources.Load<VisualTreeAsset>(UxmlResourcePath);
        if (uxml != null)
        {
            uxml.CloneTree(root);
        }

        StyleSheet uss = Resources.Load<StyleSheet>(UssResourcePath);
        if (uss != null)
        {
            root.styleSheets.Add(uss);
        }
    }
}
