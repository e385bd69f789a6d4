using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Utils;

namespace PlayerSpeech.Internal
{

/// <summary>
/// Controls the keyboard input UI and MediaList behavior for text input
/// </summary>
public class KeyboardInputController : MonoBehaviour
{

    #region Inspector

    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private GameObject inputContainer;
    [SerializeField] private Button sendButton;
    [SerializeField] private Button cancelButton;
    [SerializeField] private RectTransform rectTransform;
    [SerializeField] private int maxLines = 5;
    [SerializeField] private RectTransform textArea;

    #endregion

    #region Properties

    /// <summary>
    /// Setting Text goes through the IME sync so the caret and the mobile keyboard follow the new
    /// value.
    /// </summary>
    public string Text
    {
        get => inputField.text;
        set => SetTextAndSyncIME(value);
    }

    public bool IsFocused => inputField.isFocused;

    /// <summary>
    /// Sets the input text and forces TMP + the active IME (mobile keyboard) to
    /// mirror it with the caret at the end, so updates from voice/image injection
    /// aren't clobbered by IME diffing and accumulate in order across multiple events.
    /// </summary>
    private void SetTextAndSyncIME(string text)
    {
        // Null is stored as empty so the length-based caret and keyboard selection below always
        // have a value.
        text ??= string.Empty;
        inputField.text = text;
        inputField.caretPosition = inputField.stringPosition = text.Length;
        inputField.ForceLabelUpdate();
        ScrollTextToEnd();

        TouchScreenKeyboard keyboard = inputField.touchScreenKeyboard;
        if (keyboard == null) return;
        keyboard.text = text;
        keyboard.selection = new RangeInt(text.Length, 0);
    }

    /// <summary>
    /// Computes how many lines the current text occupies and extends the text rect
    /// upward by the overflow beyond the max visible lines, so the caret line stays
    /// visible. No change while the text still fits.
    /// </summary>
    private void ScrollTextToEnd()
    {
        inputField.textComponent.ForceMeshUpdate(true, true);
        int lines = inputField.textComponent.textInfo.lineCount;
        RectTransform textRect = inputField.textComponent.rectTransform;
        // Example: with maxLines 5 and 7 lines at a lineHeight of 30, the top edge is raised by
        // 60.
        float overflow = lines > maxLines ? (lines - maxLines) * lineHeight : 0f;
        Vector2 offset = textRect.offsetMax;
        // Writing the offset even when it is zero resets any earlier raise once the text fits
        // again.
        offset.y = overflow;
        textRect.offsetMax = offset;
    }
    private RectTransform[] textAreaChildren;

    #endregion

    #region Events

    /// <summary>
    /// Event triggered when user submits text
    /// </summary>
    public Action<string> OnSubmit;

    /// <summary>
    /// Event triggered when input is cancelled
    /// </summary>
    public Action OnCancel;

    /// <summary>
    /// Event triggered when input field is focused/selected by the user
    /// </summary>
    public Action OnInputFocused;

    /// <summary>
    /// Event triggered when the input text changes
    /// </summary>
    public Action<string> OnValueChanged;

    /// <summary>
    /// Event triggered when the mobile keyboard is shown or hidden
    /// </summary>
    public Action<bool> OnMobileKeyboardVisibilityChanged;

    #endregion

    #region Private Fields

    private float baseHeight;
    private int lastLineCount = 1;
    private float lineHeight;
    private bool suppressFocusEvent;

    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the keyboard input components
    /// </summary>
    public void Initialize()
    {
        if (rectTransform == null)
            rectTransform = GetComponent<RectTransform>();
        // Cached once here; children added to the text area later are not reset by
        // ResetInputField.
        textAreaChildren = textArea.GetComponentsInChildren<RectTransform>();
        baseHeight = rectTransform.sizeDelta.y;
        // Line height is estimated as font size plus line spacing and is used for both growing and
        // scrolling.
        lineHeight = inputField.textComponent.fontSize + inputField.textComponent.lineSpacing;

        if (MobileUtils.IsDesktopPlatform())
        {
            inputField.lineType = TMP_InputField.LineType.MultiLineNewline;
            // On desktop Enter submits, so multi-line mode is needed to let Shift or Ctrl/Cmd plus
            // Enter insert a newline at all.
            inputField.onValidateInput = ValidateDesktopNewlineOrSubmit;
        }

        inputField.onValueChanged.AddListener(HandleValueChanged);
        inputField.onSelect.AddListener(_ =>
        {
            // Programmatic activation sets suppressFocusEvent so only user focus raises
            // OnInputFocused.
            if (!suppressFocusEvent)
                OnInputFocused?.Invoke();
        });

        sendButton.onClick.AddListener(() => OnSubmit?.Invoke(inputField.text));
        cancelButton.onClick.AddListener(() =>
        {
            // Cancel empties the text before raising OnCancel, so listeners see an empty field.
            SetTextAndSyncIME(string.Empty);
            OnCancel?.Invoke();
        });

        MobileKeyboardDetector.OnKeyboardStateChanged += HandleMobileKeyboardStateChanged;

        SetActionButtonsVisible(false);
    }

    /// <summary>
    /// Validates input during typing/paste on desktop platforms.
    /// Intercepts newline characters and triggers submit instead, unless
    /// Shift or Ctrl/Cmd is held, in which case the newline is inserted.
    /// Other characters pass through unchanged.
    /// </summary>
    private char ValidateDesktopNewlineOrSubmit(string text, int charIndex, char addedChar)
    {
        if (addedChar != '\n' && addedChar != '\r')
            return addedChar;

        bool inputShift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        if (inputShift)
            return addedChar;

        bool inputControl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                         || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
        if (inputControl)
            return addedChar;

        // Whitespace-only text swallows Enter without submitting. The text passed is the content
        // before the newline.
        if (!string.IsNullOrWhiteSpace(text))
            StartCoroutine(InvokeSubmitAfterValidation(text));
        // Returning the null char drops the newline from the field.
        return '\0';
    }

    private System.Collections.IEnumerator InvokeSubmitAfterValidation(string text)
    {
        // Waits a frame so submit runs after TMP finishes processing the current keystroke.
        yield return null;
        OnSubmit?.Invoke(text);
    }

    /// <summary>
    /// Sets the visibility of the keyboard input UI
    /// </summary>
    public void SetActive(bool active)
    {
        // Only desktop auto-focuses on show; on mobile focus is left to the user's tap.
        if (active && MobileUtils.IsDesktopPlatform())
        {
            ActivateSilently();
        }
        else if (!active)
        {
            inputField.DeactivateInputField();
        }
        inputContainer.SetActive(active);
        if (!active) SetActionButtonsVisible(false);
    }

    public void SetActionButtonsVisible(bool visible)
    {
        sendButton.gameObject.SetActive(visible);
        cancelButton.gameObject.SetActive(visible);
    }

    /// <summary>
    /// Activates the input field with the given text and selects it.
    /// </summary>
    public void ShowWithText(string text)
    {
        inputContainer.SetActive(true);
        SetTextAndSyncIME(text);

        if (MobileUtils.IsDesktopPlatform())
        {
            ActivateSilently();
        }
    }

    void OnDestroy()
    {
        MobileKeyboardDetector.OnKeyboardStateChanged -= HandleMobileKeyboardStateChanged;
    }

    /// <summary>
    /// Gives focus to the text input field without invoking OnInputFocused.
    /// Use for programmatic focus (e.g. on second activation when reopening).
    /// </summary>
    public void Focus()
    {
        ActivateSilently();
    }

    /// <summary>
    /// Activates the input field without triggering the selection event.
    /// Mobile keyboards won't reappear after dismissal (they require a user tap),
    /// so suppressing the event prevents state sync while the caret indicates readiness.
    /// On desktop, TMP_InputField absorbs the deselection event when focus transitions
    /// directly from one field to another, so the frame-delayed flag is cleared after
    /// the transition completes.
    /// </summary>
    private void ActivateSilently()
    {
        suppressFocusEvent = true;
        inputField.ActivateInputField();
        // The flag stays set until next frame to cover the select event that arrives after
        // activation.
        StartCoroutine(ClearSuppressNextFrame());
    }

    private System.Collections.IEnumerator ClearSuppressNextFrame()
    {
        yield return null;
        suppressFocusEvent = false;
    }

    /// <summary>
    /// Clears the text and resets the input field UI to its default state
    /// </summary>
    public void Clear()
    {
        // Resets the cached line count and height first, so the value-changed pass triggered by
        // clearing starts from one line.
        lastLineCount = 1;
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, baseHeight);
        SetTextAndSyncIME(string.Empty);
        ResetInputField();
    }

    #endregion

    #region Unity Events

    private void HandleValueChanged(string value)
    {
        // The send button is disabled while the field is empty, but whitespace-only text still
        // enables it.
        sendButton.interactable = !string.IsNullOrEmpty(value);
        UpdateHeightForLineCount();
        OnValueChanged?.Invoke(value);
    }

    /// <summary>
    /// Handles mobile keyboard state change events
    /// </summary>
    private void HandleMobileKeyboardStateChanged(bool isKeyboardVisible)
    {
        OnMobileKeyboardVisibilityChanged?.Invoke(isKeyboardVisible);
    }

    #endregion

    #region Helper Methods

    private void UpdateHeightForLineCount()
    {
        inputField.textComponent.ForceMeshUpdate(true, true);
        // Clamped to 1..maxLines, so height stops growing after maxLines and text scrolls instead.
        var lineCount = Mathf.Clamp(inputField.textComponent.textInfo.lineCount, 1, maxLines);

        if (lineCount <= 1)
        {
            // Reset to default position when back to one line
            ResetInputField();
        }

        if (lineCount != lastLineCount)
        {
            // Example: 3 lines at a lineHeight of 30 add 60 to the base height.
            var extra = (lineCount - 1) * lineHeight;
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, baseHeight + extra);
            lastLineCount = lineCount;
        }
    }

    private void ResetInputField()
    {
        foreach (var child in textAreaChildren)
        {
            child.offsetMin = child.offsetMax = Vector2.zero; // reset padding
        }
    }

    #endregion
}

}
