/*
 * Runs the player's input panel for talking to characters: typed text, speech-to-text from the
 * microphone, optional suggestions and image upload, and a compact bar that can replace the full
 * panel. Open sets the feature flags and the input callback, then Show makes the canvas visible,
 * lays UI claims and resets the mic and submission state; Hide undoes this. Init runs once the AI
 * reports ready and wires the controller callbacks, so partial and final recognition results fill
 * the keyboard text field and each submission reaches the OnInput callback through Submit. Update
 * polls every frame while open: it turns the mic off when a speech bubble is showing and resumes a
 * paused mic once nothing blocks it. RefreshState recomputes panel, button and indicator
 * visibility after most changes.
 */
using System.Collections;
using System;
using System.Linq;
using System.Collections.Generic;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using PlayerSpeech.Internal;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;
using LeTai.Asset.TranslucentImage;

public class PlayerSpeechUI : Singleton<PlayerSpeechUI>, ISubscriber
{
    [Header("Controllers")]
    [SerializeField] MicInputController micController;
    [SerializeField] KeyboardInputController keyboardController;
    [SerializeField] ImageUploadController imageController;
    [SerializeField] SuggestionsController suggestionsController;
    [SerializeField] HeaderController headerController;

    [Header("Compact Mode")]
    [SerializeField] CanvasGroup mainInputPanel;
    [SerializeField] CanvasGroup shrinkPanel;
    [SerializeField] Button hideButton;
    [SerializeField] Button shrinkMicButton;
    [SerializeField] Button shrinkKeyboardButton;

    [Header("Speech Display")]
    [SerializeField] TMP_Text playerSpeechText;
    [SerializeField] GameObject playerSpeechTextContainer;
    [SerializeField] GameObject listeningIndicator;
    [SerializeField] Animator listeningAnimator;
    [SerializeField, Tooltip("Optional badge shown while the mic is on, signaling that the player's voice is being captured in the background for inspiration.")] GameObject captureIndicator;

    [Header("Camera Cutoff")]
    [SerializeField, Tooltip("Extra margin above the UI element for cutoff calculation")] float cutoffMargin = 10f;

    [Header("Canvas")]
    [SerializeField] CanvasGroup canvasGroup;

    static readonly int ListeningParam = Animator.StringToHash("Listening");

    /// <summary>
    /// Set by Open and invoked by Submit with the text and whether it came from the microphone; it
    /// stays null until Open runs.
    /// </summary>
    Action<string, bool> OnInput;
    /// <summary>
    /// Set only by a submit made while the mic is active; while true, recognition results are
    /// ignored and the mic is not resumed until the character has started and finished speaking.
    /// </summary>
    bool submittedSpeech;
    /// <summary>
    /// Latched in Update when a speech bubble appears after a voice submit, so the resume check can
    /// tell waiting for a reply apart from a reply that has already begun.
    /// </summary>
    bool npcHasStartedSpeaking;
    /// <summary>
    /// Final recognition results accumulated in the current mic session; partial results are shown
    /// appended after this text.
    /// </summary>
    string committedSpeechText;

    public PathedTexture SelectedImage => imageController.SelectedImage;
    List<Action> ISubscriber.UnsubscribeActions { get; set; }

    /// <summary>
    /// True while the bubble manager exists and holds any bubble, pending or active.
    /// </summary>
    bool IsSpeaking =>
        SpeechBubbleManagerUI.Obj != null && !SpeechBubbleManagerUI.Obj.IsEmpty();

    bool HasCompactMode => shrinkPanel && mainInputPanel;

    private bool inCompactMode;

    /// <summary>
    /// Filled in Init, inactive children included, and pointed at the main camera's blur source on
    /// every Show.
    /// </summary>
    List<TranslucentImage> TranslucentImages;

    public PlayerSpeechFeatures Features;

    /// <summary>
    /// Show runs before OnInput is stored. The hide button is removed whenever image upload is
    /// enabled, so compact mode cannot be entered in that case.
    /// </summary>
    public void Open(
        Action<string, bool> OnInput,
        Action onBye = null,
        PlayerSpeechFeatures features = PlayerSpeechFeatures.None,
        string headerText = "",
        string characterName = "")
    {
        Features = features;
        Show(headerText);

        var suggestionsEnabled = features.HasFlag(PlayerSpeechFeatures.Suggestions);
        var imageUploadEnabled = features.HasFlag(PlayerSpeechFeatures.ImageUpload);

        suggestionsController.SetActive(suggestionsEnabled);
        imageController.SetActive(imageUploadEnabled);

        if (imageUploadEnabled)
        {
            imageController.Initialize();
        }

        if (suggestionsEnabled)
        {
            suggestionsController.Initialize(characterName);
        }

        if (hideButton)
        {
            hideButton.gameObject.SetActive(!imageUploadEnabled);
        }

        this.OnInput = OnInput;
    }

    /// <summary>
    /// The compact-mode buttons are wired only when both panels are assigned; the speech and
    /// keyboard wiring waits for the AI ready signal.
    /// </summary>
    void Start()
    {
        if (HasCompactMode)
        {
            hideButton.onClick.AddListener(EnterCompactMode);
            shrinkKeyboardButton.onClick.AddListener(() => ExitCompactMode(false));
            shrinkMicButton.onClick.AddListener(() => ExitCompactMode(true));
        }

        SubscriptionTracker.Subscribe(this, AIManager.AiReady, Init);
    }

    void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    public bool IsOpen()
    {
        // Show sets alpha to exactly 1 and Hide to 0, so open means fully visible.
        return canvasGroup.alpha == 1;
    }

    void Update()
    {
        if (!IsOpen()) return;

        if (MobileUtils.IsDesktopPlatform())
        {
            TryFocusKeyboardOnTyping();
        }

        // Latches once per voice submit: the first frame with a bubble after submitting marks the
        // reply as started.
        if (submittedSpeech && !npcHasStartedSpeaking && IsSpeaking)
        {
            npcHasStartedSpeaking = true;
        }

        // The mic is never kept listening while a bubble is showing, so the character's voice is
        // not captured; partial text is discarded along with it.
        if (micController.CurrentState == MicState.On && IsSpeaking)
        {
            Debug.LogWarning($"[PlayerSpeechUI] Update: killing mic because IsSpeaking=true (bubbleMgr pending/active). submittedSpeech={submittedSpeech}, npcHasStartedSpeaking={npcHasStartedSpeaking}");
            ForceMicOff();
            keyboardController.Clear();
            playerSpeechText.text = string.Empty;
            RefreshState();
        }

        TryResumeMicrophone();
    }

    /// <summary>
    /// Needs the speech client from the AI manager, so it runs only after the ready signal; Show
    /// depends on the image list this fills.
    /// </summary>
    void Init()
    {
        var speechClient = AIManager.Obj.AzureSpeechClient;
        micController.Initialize(speechClient);

        speechClient.OnRecognizing += OnSpeechRecognizing;
        speechClient.OnRecognized += OnSpeechRecognized;

        micController.OnMicToggled = OnMicToggled;

        keyboardController.Initialize();
        keyboardController.OnSubmit = OnKeyboardSubmit;
        keyboardController.OnCancel = OnKeyboardCancel;
        keyboardController.OnInputFocused = OnInputFieldFocused;
        // Typing or the mobile keyboard appearing changes which buttons show, so both trigger a
        // refresh.
        keyboardController.OnValueChanged = _ => RefreshState();
        keyboardController.OnMobileKeyboardVisibilityChanged = _ => RefreshState();

        SpeechSettingsController.Obj.RefreshAutoSendFromCache();

        imageController.OnImageSelected = _ => headerController.Show("Image selected, please describe it in detail");
        imageController.OnImageCancelled = () => headerController.Hide();

        // Suggestions are submitted as typed input, never as voice.
        suggestionsController.OnSuggestionSelected = text =>
        {
            Submit(text, fromMicrophone: false);
            keyboardController.Clear();
            RefreshState();
        };

        SubscriptionTracker.Subscribe(this, UIManager.Obj.UIClaims.ClaimsChanged, OnOverlayClaimed);

        TranslucentImages = GetComponentsInChildren<TranslucentImage>(true).ToList();
    }

    /// <summary>
    /// Compact mode returns early after turning the mic off, so no other button or indicator state
    /// is updated while compact.
    /// </summary>
    void RefreshState()
    {
        SetCanvasGroupVisible(mainInputPanel, !inCompactMode);
        SetCanvasGroupVisible(shrinkPanel, inCompactMode);

        if (inCompactMode)
        {
            if (micController.IsActive)
            {
                ForceMicOff();
            }
            return;
        }

        // A voice submit pauses the mic; the next check can then turn a paused mic fully off.
        // Example: paused, nothing submitted, empty text field and no bubble gives off; with a
        // bubble still showing it stays paused for TryResumeMicrophone to pick up.
        if (micController.CurrentState == MicState.On && submittedSpeech)
        {
            Debug.Log("[PlayerSpeechUI] RefreshState: pausing mic because submittedSpeech=true");
            micController.PauseMicrophone();
        }

        if (micController.CurrentState == MicState.Paused && !submittedSpeech && !HasUnsent && !IsSpeaking)
        {
            Debug.LogWarning("[PlayerSpeechUI] RefreshState: killing mic from Paused state (no submit, no unsent, no npc speech)");
            ForceMicOff();
        }

        var micOn = micController.CurrentState == MicState.On;
        var hasText = !string.IsNullOrEmpty(keyboardController.Text);
        var mobileDock = !MobileUtils.IsDesktopPlatform() && MobileKeyboardDetector.IsKeyboardVisible;
        // Example: mic off, empty field, desktop gives false, so the mic button shows and the send
        // and cancel buttons hide; any typed character flips both.
        var keyboardActive = micOn || hasText || mobileDock;

        keyboardController.SetActionButtonsVisible(keyboardActive);
        micController.SetButtonVisible(!keyboardActive);

        playerSpeechTextContainer.SetActive(!string.IsNullOrEmpty(playerSpeechText.text));

        if (listeningIndicator)
        {
            listeningIndicator.SetActive(micOn);
        }

        if (captureIndicator)
        {
            captureIndicator.SetActive(micOn);
        }

        SetListeningAnimator(micOn);
    }

    void ForceMicOff()
    {
        // Clearing the committed text means the next mic session starts without the previous
        // session's words.
        micController.MicrophoneOff();
        committedSpeechText = string.Empty;
    }

    /// <summary>
    /// Polled from Update, so a paused mic comes back on the first frame in which
    /// IsMicResumeBlocked is false, with the submission flags reset first.
    /// </summary>
    void TryResumeMicrophone()
    {
        if (micController.CurrentState != MicState.Paused)
        {
            return;
        }

        if (IsMicResumeBlocked())
        {
            return;
        }

        ResetVoiceSubmissionState();
        micController.ResumeMicrophone();
        RefreshState();
    }

    bool IsCoveredByExclusiveOverlay =>
        UIManager.Obj.UIClaims.HasExclusiveClaimInRegion(UIClaims.ClaimRegion.MainScreen);

    /// <summary>
    /// Example: after a voice submit the last term blocks; once a bubble appears Update latches
    /// npcHasStartedSpeaking and IsSpeaking blocks instead; when the bubble manager empties,
    /// nothing blocks and the mic resumes.
    /// </summary>
    bool IsMicResumeBlocked() =>
        IsCoveredByExclusiveOverlay // another UI owns the main screen -> don't resume mic
        || IsSpeaking // NPC is talking or responding
        || HasUnsent // Player has unsent message
        || (submittedSpeech && !npcHasStartedSpeaking); // Submitted, waiting for response

    bool HasUnsent =>
        !string.IsNullOrEmpty(keyboardController.Text);

    void ResetVoiceSubmissionState()
    {
        submittedSpeech = false;
        npcHasStartedSpeaking = false;
    }

    public void Show(string headerText = "")
    {
        gameObject.SetActive(true);
        // Throws if Init has not yet filled TranslucentImages, and needs a main camera carrying
        // the blur source.
        MicUtils.RequestMicrophonePermission();

        var translucentImageSource = Camera.main.GetComponent<TranslucentImageSource>();
        TranslucentImages.ForEach(image => image.source = translucentImageSource);

        if (!string.IsNullOrEmpty(headerText))
        {
            headerController.Show(headerText);
        }

        canvasGroup.alpha = 1;
        canvasGroup.interactable =
        canvasGroup.blocksRaycasts = true;

        // The panel shares the main screen but owns the bottom screen exclusively; Hide removes
        // both claims at once by owner.
        UIManager.Obj.UIClaims.LayClaim(UIClaims.ClaimPriority.NonExclusive, UIClaims.ClaimRegion.MainScreen, gameObject);
        UIManager.Obj.UIClaims.LayClaim(UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.BottomScreen, gameObject);

        // Every Show starts with the mic off, no pending voice submit and the full panel rather
        // than compact mode.
        ResetVoiceSubmissionState();

        ForceMicOff();
        keyboardController.SetActive(true);
        inCompactMode = false;
        RefreshState();

        // Registers the keyboard's rect with the cutoff manager, using cutoffMargin as extra space
        // above it; Hide unregisters the same rect.
        UICutoffManager.Subscribe(keyboardController.GetComponent<RectTransform>(), cutoffMargin);

        if (gameObject.activeSelf)
        {
            // The coroutine waits one frame before focusing the field on desktop, after the panel
            // has just been activated.
            StartCoroutine(InitializeUIState());
        }
    }

    /// <summary>
    /// Each reference is null-checked so Hide can run during teardown; the recording state is
    /// cached before ForceMicOff turns the mic off.
    /// </summary>
    public void Hide()
    {
        if (keyboardController != null)
        {
            UICutoffManager.Unsubscribe(keyboardController.GetComponent<RectTransform>());
            keyboardController.SetActive(false);
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0;
            canvasGroup.interactable =
            canvasGroup.blocksRaycasts = false;
        }

        if (UIManager.Obj != null)
        {
            UIManager.Obj.UIClaims?.RemoveClaim(gameObject);
        }

        ResetVoiceSubmissionState();

        if (micController != null)
            micController.CacheRecordingState();

        ForceMicOff();
    }

    void EnterCompactMode()
    {
        // Any unsent text is discarded; RefreshState then swaps panels and turns off an active
        // mic.
        keyboardController.Clear();
        inCompactMode = true;
        RefreshState();
    }

    /// <summary>
    /// Leaving compact mode always starts clean: submission flags reset, keyboard re-enabled and
    /// emptied. With micOn the mic is toggled instead of refreshing here.
    /// </summary>
    void ExitCompactMode(bool micOn)
    {
        inCompactMode = false;
        ResetVoiceSubmissionState();
        keyboardController.SetActive(true);
        keyboardController.Clear();

        if (micOn)
        {
            micController.ToggleMic();
        }
        else
        {
            RefreshState();
        }
    }

    /// <summary>
    /// Acts only while open and only when an exclusive claim now covers the main screen: panels
    /// with CloseOnEscape exit the speech display, others just turn the mic off.
    /// </summary>
    void OnOverlayClaimed()
    {
        if (!IsOpen()) return;
        if (!IsCoveredByExclusiveOverlay) return;

        if (Features.HasFlag(PlayerSpeechFeatures.CloseOnEscape))
        {
            UIInterface.SpeechDisplay?.Exit();
            return;
        }

        ForceMicOff();
    }

    void OnMicToggled(bool micOn)
    {
        // Turning the mic on while a bubble shows interrupts the speech and lifts suppression so
        // the next reply can be shown.
        if (micOn && IsSpeaking)
        {
            SpeechBubbleManagerUI.InterruptAllSpeech();
            SpeechBubbleManagerUI.ResetSpeechSuppression();
        }

        // Either direction of the toggle clears committed text, the input field and the displayed
        // speech, so mic sessions never mix text.
        ResetVoiceSubmissionState();
        committedSpeechText = string.Empty;
        keyboardController.Clear();
        playerSpeechText.text = string.Empty;
        RefreshState();
    }

    void OnInputFieldFocused()
    {
        if (micController.CurrentState != MicState.Off)
        {
            Debug.Log("[PlayerSpeechUI] OnInputFieldFocused: killing mic (user-initiated focus)");
            ForceMicOff();
        }

        RefreshState();
    }

    void OnSpeechRecognizing(string text)
    {
        Debug.Log($"[PlayerSpeechUI] OnSpeechRecognizing (submittedSpeech={submittedSpeech}, micState={micController.CurrentState}): '{text}'");

        // Partial results arriving after a voice submit would overwrite the cleared field, so they
        // are dropped.
        if (submittedSpeech) return;

        keyboardController.Text = ComposeSpeechText(text);
    }

    void OnSpeechRecognized(string text)
    {
        Debug.Log($"[PlayerSpeechUI] OnSpeechRecognized (submittedSpeech={submittedSpeech}, micState={micController.CurrentState}): '{text}'");

        if (string.IsNullOrEmpty(text)) return;
        if (submittedSpeech) return;

        // Example: committed "hello", final result "world" gives "hello world"; the first final
        // result is stored as is.
        committedSpeechText = string.IsNullOrEmpty(committedSpeechText)
            ? text
            : committedSpeechText + " " + text;

        keyboardController.Text = committedSpeechText;
    }

    /// <summary>
    /// Example: committed "hello" with partial "wor" gives "hello wor"; an empty partial leaves
    /// only the committed text.
    /// </summary>
    string ComposeSpeechText(string partial)
    {
        if (string.IsNullOrEmpty(partial)) return committedSpeechText;
        if (string.IsNullOrEmpty(committedSpeechText)) return partial;
        return committedSpeechText + " " + partial;
    }

    void OnKeyboardSubmit(string text)
    {
        // Read before Submit so the submission is tagged by whether the mic was active when the
        // user sent it.
        var fromMicrophone = micController.IsActive;
        Submit(text, fromMicrophone);

        if (fromMicrophone)
        {
            submittedSpeech = true;
            npcHasStartedSpeaking = false;
        }
        else if (micController.IsActive)
        {
            ForceMicOff();
        }

        // The field and committed text are cleared after any submit so the next recognition starts
        // from empty.
        committedSpeechText = string.Empty;
        keyboardController.Clear();

        // In compact mode the panels are already hidden, so the refresh is skipped.
        if (inCompactMode) return;

        RefreshState();
    }

    void OnKeyboardCancel()
    {
        if (micController.IsActive) ForceMicOff();
        keyboardController.Clear();
        RefreshState();
    }

    void Submit(string text, bool fromMicrophone)
    {
        // Blank or whitespace-only text is dropped without touching the callback, the suggestions
        // or the header.
        if (string.IsNullOrWhiteSpace(text)) return;

        SpeechBubbleManagerUI.ResetSpeechSuppression();
        OnInput?.Invoke(text, fromMicrophone);
        imageController.UnhighlightButton();
        suggestionsController.HideSuggestions();

        playerSpeechText.text = string.Empty;
        headerController.Hide();
    }

    /// <summary>
    /// A plain key press on desktop moves focus to the input field unless it is already focused, a
    /// popup or exclusive overlay is open, a mouse button was pressed, or a modifier or shortcut
    /// key is involved.
    /// </summary>
    void TryFocusKeyboardOnTyping()
    {
        if (!Input.anyKeyDown) return;
        if (keyboardController.IsFocused) return;
        if (InputUtils.IsModifierOrSpecialKey()) return;
        if (UIInterface.IsPopupOpen || PopupUI.AnyOpen) return;
        if (IsCoveredByExclusiveOverlay) return;
        if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) return;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
            Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) return;

        keyboardController.Focus();
    }

    void SetListeningAnimator(bool speaking)
    {
        // Skipped when the animator is missing, inactive or has no controller, since setting a
        // parameter then has no effect.
        if (listeningAnimator && listeningAnimator.isActiveAndEnabled && listeningAnimator.runtimeAnimatorController)
        {
            listeningAnimator.SetBool(ListeningParam, speaking);
        }
    }

    void SetCanvasGroupVisible(CanvasGroup group, bool visible)
    {
        // An unassigned group is ignored, which is how the optional compact panels are skipped.
        if (!group) return;
        group.alpha = visible ? 1 : 0;
        group.interactable =
        group.blocksRaycasts = visible;
    }

    IEnumerator InitializeUIState()
    {
        yield return null;
        if (MobileUtils.IsDesktopPlatform())
        {
            keyboardController.Focus();
        }
    }

    public event Action ImageUploadButtonPressedEvent
    {
        // Forwards subscriptions straight to the image controller, so handlers fire on its upload
        // button.
        add { imageController.OnUploadButtonPressed += value; }
        remove { imageController.OnUploadButtonPressed -= value; }
    }

    public void ShowHeader(string text)
    {
        gameObject.SetActive(true);
        headerController.Show(text);
    }

    public void CancelImageSelection()
    {
        imageController.CancelSelection();
    }

    public void HighlightImagesButton()
    {
        imageController.HighlightButton();
    }

    public void UnhighlightImagesButton()
    {
        imageController.UnhighlightButton();
    }

    public Vector3 GetImageButtonScreenPosition()
    {
        return imageController.GetScreenPosition();
    }

    public bool IsPlayerActivelyTyping()
    {
        // True only while the panel is open and the input field holds at least one character,
        // typed or recognized.
        return IsOpen() && keyboardController.Text.Length > 0;
    }
}
