/*
 * Runs a referral popup with three panels: a main choice, an email entry form and a success
 * message. Buttons are wired once in Start, and each Show returns to the main panel. The link path
 * calls ReferralManager.Obj.CreateReferralAsync with null, and the email path calls it with a
 * validated address. A success shows the success panel, and a failure shows an error text that
 * hides itself after three seconds. After a link is created the popup also closes two seconds
 * later.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Cysharp.Threading.Tasks;
using UnityEngine.Events;

public class ReferralUI : PopupBase
{
    [Header("Main Panel")]
    [SerializeField]
    private GameObject mainPanel;
    [SerializeField]
    private Button sendEmailButton;
    [SerializeField]
    private Button sendLinkButton;

    [Header("Email Panel")]
    [SerializeField]
    private GameObject emailPanel;
    [SerializeField]
    private TMP_InputField emailInput;
    [SerializeField]
    private Button submitEmailButton;
    [SerializeField]
    private Button backButton;
    [SerializeField]
    private TMP_Text errorText;

    [Header("Success Panel")]
    [SerializeField]
    private GameObject successPanel;
    [SerializeField]
    private TMP_Text successText;
    [SerializeField]
    private Button closeButton;

    /// <summary>
    /// Listeners are added once here, so repeated Show calls do not stack handlers.
    /// </summary>
    private void Start()
    {
        sendEmailButton.onClick
            .AddListener(OnSendEmailClicked);
        sendLinkButton.onClick
            .AddListener(OnSendLinkClicked);
        submitEmailButton.onClick
            .AddListener(OnSubmitEmailClicked);
        backButton.onClick
            .AddListener(OnBackClicked);
        closeButton.onClick
            .AddListener(ClosePopup);
    }

    public override void Show()
    {
        base.Show();
        ShowMainPanel();
    }

    private void ShowMainPanel()
    {
        mainPanel.SetActive(true);
        emailPanel.SetActive(false);
        successPanel.SetActive(false);
    }

    private void ShowEmailPanel()
    {
        mainPanel.SetActive(false);
        emailPanel.SetActive(true);
        successPanel.SetActive(false);
        // Clears the previous input and error, then focuses the field so the user can type at
        // once.
        emailInput.text = "";
        errorText.gameObject.SetActive(false);
        emailInput.Select();
        emailInput.ActivateInputField();
    }

    private void ShowSuccessPanel(string message)
    {
        mainPanel.SetActive(false);
        emailPanel.SetActive(false);
        successPanel.SetActive(true);
        if (successText != null)
        {
            successText.text = message;
        }
    }

    private void OnSendEmailClicked()
    {
        ShowEmailPanel();
    }

    /// <summary>
    /// Async void because it is a button handler; null is passed as the address for the link path.
    /// </summary>
    private async void OnSendLinkClicked()
    {
        bool success = await ReferralManager.Obj.CreateReferralAsync(null);

        if (success)
        {
            ShowSuccessPanel("Link copied to clipboard!");
            // Waits 2000 ms so the success message is readable before the popup closes.
            await UniTask.Delay(2000);
            ClosePopup();
        }
        else
        {
            ShowError("Something went wrong. Please try again.");
        }
    }

    private async void OnSubmitEmailClicked()
    {
        string email = emailInput.text;

        // Empty or blank input gets its own message before the format check.
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowError("Please enter an email address.");
            return;
        }

        if (!IsValidEmail(email))
        {
            ShowError("Please enter a valid email address.");
            return;
        }

        await SendEmailInvite(email);
    }

    private void OnBackClicked()
    {
        ShowMainPanel();
    }

    private void ShowError(string message)
    {
        errorText.text = message;
        errorText.gameObject.SetActive(true);
        // Fire-and-forget; each call starts its own 3000 ms timer to hide the text.
        HideErrorAfterDelay().Forget();
    }

    private async UniTaskVoid HideErrorAfterDelay()
    {
        await UniTask.Delay(3000);
        // Guards against the text having been destroyed while the delay ran.
        if (errorText != null)
        {
            errorText.gameObject.SetActive(false);
        }
    }

    private async UniTask SendEmailInvite(string email)
    {
        bool success = await ReferralManager.Obj
            .CreateReferralAsync(email);

        if (success)
        {
            ShowSuccessPanel("Invitation sent!");
        }
        else
        {
            ShowError("Something went wrong. Please try again.");
        }
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Used both by the close button and after a successful link.
    /// </summary>
    public void ClosePopup()
    {
        Hide();
    }
}
