/*
 * Drives the end-of-game screen. Each time the object is enabled, it claims the main screen,
 * resets its social controls, works out which ending was reached, and fills in the title,
 * description and ending count. It then waits for the ending badges before playing the ceremony
 * and the narration. Listeners wired in Start send the buttons to the replay, like, share, publish
 * and comment handlers, which call the backend and show a short floating feedback label. A
 * game-exit event just hides the screen, and OnDisable releases the screen claim and kills any
 * running feedback tween.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using PelnoRo.Models;
using Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class GameCompletedUI : Singleton<GameCompletedUI>, ISubscriber
{
    [SerializeField] string defaultVictoryMessage; // Fallback when the reached ending has no title.
    [SerializeField] string defaultSubtitleMessage; // Fallback when no ending or step description is set.
    public Button ReturnToForgeButton;
    public Button ContinuePlayingButton;

    [Header("Game End Actions")]
    [SerializeField] private Button replayButton;
    [SerializeField] private Button likeButton;
    [SerializeField] private Image likeImage;
    [SerializeField] private Button shareButton;
    [Tooltip("Parent rect shared by Follow and Publish — both children stretch this slot; only one is active at a time.")]
    [SerializeField] private GameObject middleSocialSlot;
    [SerializeField] private Button followButton;
    [SerializeField] private Button publishButton;
    [SerializeField] private TMP_InputField commentInput;
    [SerializeField] private Button commentSendButton;

    [Header("Ceremony")]
    [SerializeField] private CeremonyController ceremony;

    [Header("Ending Text References")]
    [SerializeField] private TextMeshProUGUI endingTitleText;
    [SerializeField] private TextMeshProUGUI endingDescriptionText;

    [Header("Multiple Endings")]
    [SerializeField] private TextMeshProUGUI endingCountText;

    [Tooltip("Image displaying the AI-generated emblem for the reached ending. Populated from UISpriteRestyler.GetEndingBadge.")]
    [SerializeField] private Image endingEmblemImage;

    [Tooltip(
        "Full-screen black overlay shown while ending badges are being generated. Should contain a 'Generating ending...' label. Activated when OnEnable fires before badges are ready; deactivated once generation finishes (or immediately if badges are already loaded).")]
    [SerializeField] private GameObject generatingOverlay;

    /// <summary>
    /// Explicit interface property; SubscriptionTracker.Subscribe in Start and UnsubscribeAll in
    /// OnDestroy are given this object, and they hold its subscription to the game-exit event.
    /// </summary>
    List<System.Action> ISubscriber.UnsubscribeActions { get; set; }

    /// <summary>
    /// The like icon's sprite as set in the prefab, captured once in Awake so RestoreLikeIcon can
    /// put it back every time the screen is re-enabled.
    /// </summary>
    private Sprite prefabLikeSprite;
    /// <summary>
    /// Created lazily by EnsureSocialFeedbackText and reused for every later feedback message.
    /// </summary>
    private TextMeshProUGUI socialFeedbackText;
    /// <summary>
    /// The running feedback tween. Each new message and OnDisable kill it, so two messages never
    /// animate the same label at once.
    /// </summary>
    private Sequence socialFeedbackSequence;

    

    protected override void Awake()
    {
        base.Awake();

        // Prefers the dedicated likeImage and falls back to the Image on the like button itself;
        // stays null if neither exists.
        prefabLikeSprite = likeImage != null
            ? likeImage.sprite
            : likeButton?.GetComponent<Image>()?.sprite;
    }
    
    /// <summary>
    /// Listeners are added once here rather than in OnEnable, so re-showing the screen does not
    /// stack duplicate handlers.
    /// </summary>
    public void Start()
    {
        ReturnToForgeButton?.onClick.AddListener(() => CommunityPublishPrompt.OfferPublishThenExit().Forget());

        ContinuePlayingButton?.onClick.AddListener(() => { gameObject.SetActive(false); });

        replayButton?.onClick.AddListener(() => ReplayGameAsync().Forget());

        likeButton?.onClick.AddListener(() => ToggleLikeAsync().Forget());
        shareButton?.onClick.AddListener(ShareGame);
        publishButton?.onClick.AddListener(() => PublishGameAsync().Forget());
        commentSendButton?.onClick.AddListener(() => SubmitCommentAsync().Forget());
        if (commentInput != null)
        {
            // Pressing submit in the field goes through the same handler as the send button; the
            // handler disables both controls while a request is in flight.
            commentInput.onSubmit.AddListener(_ => SubmitCommentAsync().Forget());
        }

        SubscriptionTracker.Subscribe(this, GameManager.GameExitEvent, OnGameExit);
    }

    /// <summary>
    /// Reset work runs before the ending text is filled in. Social controls, like icon, feedback
    /// label and ceremony are all returned to their starting state because this object is
    /// re-enabled for each completed game.
    /// </summary>
    private void OnEnable()
    {
        StripExperimentalOverlayCanvas();
        // Exclusive claim on the main screen region; OnDisable removes it using the same
        // gameObject key.
        Singleton<UIManager>.Obj?.UIClaims?.LayClaim(
            UIClaims.ClaimPriority.Exclusive,
            UIClaims.ClaimRegion.MainScreen,
            gameObject);

        if (replayButton != null)
        {
            replayButton.interactable = true; // Re-enable button
        }

        ResetCommentField();
        RestoreLikeIcon();
        HideSocialFeedback();
        // Not awaited: the Follow/Publish slot updates whenever the backend answers, independent
        // of the ceremony.
        RefreshSocialButtonsAsync().Forget();

        // Reset ceremony state if previously played.
        if (ceremony != null)
        {
            ceremony.ResetToInitialState();
        }

        // Always populate the end-screen text, with fallbacks when no ending defines a title/description.
        (string title, string subtitle, int endingNum, int totalEndings, bool hasEnding) = GetEndingInfo();

        if (endingTitleText != null) endingTitleText.text = title;
        if (endingDescriptionText != null) endingDescriptionText.text = subtitle;
        if (endingCountText != null)
        {
            // The counter is shown only when the game defines more than one ending. For example,
            // endingNum 2 and totalEndings 3 give "Ending 2 of 3", while a single-ending game
            // hides it.
            if (totalEndings > 1)
            {
                endingCountText.gameObject.SetActive(true);
                endingCountText.text = $"Ending {endingNum} of {totalEndings}";
                // Starts at alpha 0, so the counter is invisible until something fades it in.
                endingCountText.alpha = 0f;
            }
            else
            {
                endingCountText.gameObject.SetActive(false);
            }
        }

        // Stops any character speech still playing, so it does not overlap the ending narration
        // started at the end of StartEndingAsync.
        SpeechBubbleManagerUI.InterruptAllSpeech();
        StartEndingAsync((title, subtitle, endingNum, totalEndings, hasEnding)).Forget();
    }

    /// <summary>
    /// Runs the ending in order: optional blocking overlay, badge generation, emblem assignment,
    /// then ceremony and narration, so the header badge is set before the ceremony starts.
    /// </summary>
    private async UniTaskVoid StartEndingAsync((string title, string subtitle, int endingNum, int totalEndings, bool hasEnding) info)
    {
        // endingNum is 1-based for display; badge lookups are 0-based, so ending 1 maps to badge
        // 0.
        int endingIndex = info.endingNum - 1;

        // Show blocking overlay only when we actually need to wait for badges.
        if (info.hasEnding && UISpriteRestyler.Obj.GetEndingBadge(endingIndex) == null && generatingOverlay != null)
        {
            generatingOverlay.SetActive(true);
        }

        if (info.hasEnding)
        {
            // Awaited even when the badge already exists. When ok is false, the emblem image and
            // ceremony badge keep whatever sprite they already had.
            bool ok = await UISpriteRestyler.Obj.EnsureEndingBadgesAsync(AISwitchboard.Obj.UIRestylerGenerator);
            if (ok)
            {
                Sprite endingEmblem = UISpriteRestyler.Obj.GetEndingBadge(endingIndex);
                if (endingEmblemImage != null) endingEmblemImage.sprite = endingEmblem;
                if (ceremony != null) ceremony.SetHeaderBadgeIcon(endingEmblem);
            }
        }

        // Hidden unconditionally, which also covers the path where it was never shown.
        if (generatingOverlay != null) generatingOverlay.SetActive(false);

        if (ceremony != null) ceremony.Play(info.title, info.subtitle).Forget();
        NarrateEndingAsync(info.title, info.subtitle).Forget();
    }

    /// <summary>
    /// Returns display text plus the 1-based ending number and total. hasEnding is false only when
    /// there is no current game or no steps, and it is what decides whether StartEndingAsync waits
    /// for badges.
    /// </summary>
    private (string title, string subtitle, int endingNum, int totalEndings, bool hasEnding) GetEndingInfo()
    {
        AIGameDefinition game = AIGameDefinition.CurrentGame;
        if (game == null)
        {
            // Without a current game there are no ending badges to generate, so hasEnding is false
            // and both texts come from the serialized defaults.
            return (defaultVictoryMessage, defaultSubtitleMessage, 1, 1, hasEnding: false);
        }

        List<AIStep> steps = EndingUtils.GetOrderedEndings(game);
        // An empty list still reports one ending, so the counter in OnEnable stays hidden.
        int totalEndings = steps.Count > 0 ? steps.Count : 1;

        // Prefer a completed step with an ending, then any ending, then any completed step, then the first step.
        AIStep endingStep = steps.FirstOrDefault(s => s.Complete && s.Ending != null) ??
                            steps.FirstOrDefault(s => s.Ending != null) ??
                            steps.FirstOrDefault(s => s.Complete) ??
                            steps.FirstOrDefault();
        if (endingStep == null)
        {
            return (defaultVictoryMessage, defaultSubtitleMessage, 1, totalEndings, hasEnding: false);
        }

        int endingNum = EndingUtils.GetEndingIndex(game, endingStep) + 1;

        if (endingStep.Ending != null)
        {
            EndingInfo info = endingStep.Ending;
            // Title falls back to the default. The subtitle tries the ending description first,
            // then the step description, then the default.
            string title = TextUtils.IsSet(info.EndingTitle) ? info.EndingTitle : defaultVictoryMessage;
            string subtitle = TextUtils.IsSet(info.EndingDescription)
                ? info.EndingDescription
                : (TextUtils.IsSet(endingStep.Description) ? endingStep.Description : defaultSubtitleMessage);
            return (title, subtitle, endingNum, totalEndings, hasEnding: true);
        }

        // The chosen step has no Ending object, so only its description can replace the default
        // text, yet it still counts as an ending for badges and numbering.
        string fallbackSubtitle = TextUtils.IsSet(endingStep.Description) ? endingStep.Description : defaultSubtitleMessage;
        return (defaultVictoryMessage, fallbackSubtitle, endingNum, totalEndings, hasEnding: true);
    }

    private void OnDisable()
    {
        socialFeedbackSequence?.Kill();
        Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
    }

    /// <summary>
    /// Strips the experimental per-instance sort-order canvas override.
    /// </summary>
    private static void StripExperimentalOverlayCanvas()
    {
        // Works on the registered singleton instance rather than this, because the method is
        // static.
        if (Singleton<GameCompletedUI>.Obj == null) return;
        Canvas c = Singleton<GameCompletedUI>.Obj.GetComponent<Canvas>();
        // Only a Canvas with overrideSorting enabled is removed; a plain nested Canvas is left
        // alone.
        if (c == null || !c.overrideSorting) return;

        Destroy(c);
        // The GraphicRaycaster is removed together with the Canvas it was attached to.
        GraphicRaycaster gr = Singleton<GameCompletedUI>.Obj.GetComponent<GraphicRaycaster>();
        if (gr != null) Destroy(gr);
    }

    void OnDestroy()
    {
        SubscriptionTracker.UnsubscribeAll(this);
    }

    void OnGameExit()
    {
        // If the game is in the middle of exiting, just hide the Game Completed screen.
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Speaks the ending title and subtitle aloud using the AI game's narrator voice. Runs concurrently with the
    /// ceremony animations (not awaited up front). Silent if no narrator voice is configured or no text is available.
    /// </summary>
    private async UniTaskVoid NarrateEndingAsync(string title, string subtitle)
    {
        DreamVoice voice = AIGameDefinition.CurrentGame?.StoryBrief?.Intro?.NarratorVoice;
        if (voice == null || !voice.IsSet) return;

        // Title and subtitle are joined as "Title. Subtitle". An unset subtitle leaves just the
        // title, and when both are unset nothing is spoken.
        string text = TextUtils.IsSet(subtitle) ? $"{title}. {subtitle}" : title;
        if (!TextUtils.IsSet(text)) return;

        await voice.Speak(text, "Narrator");
    }

    // ---- UI EVENT HANDLERS ----

    private async UniTaskVoid ReplayGameAsync()
    {
        string gameId = AIGameDefinition.CurrentGameId;

        if (!TextUtils.IsSet(gameId))
        {
            Debug.LogWarning("[GameCompletedUI] Replay failed: no game ID.");
            return;
        }

        // The button stays disabled until OnEnable re-enables it the next time the screen appears,
        // so replay can be requested only once per showing.
        replayButton.interactable = false;
        GameManager.ReplayRequestedEvent.Invoke(gameId);
    }

    private async UniTaskVoid ToggleLikeAsync()
    {
        string gameId = AIGameDefinition.CurrentGameId;
        if (!TextUtils.IsSet(gameId))
        {
            Debug.LogWarning("[GameCompletedUI] Cannot like: no current game id.");
            return;
        }

        // Disabled during the backend call so repeated taps cannot send overlapping toggles. The
        // message afterwards reads the player's likedGameIds to report the resulting state.
        likeButton.interactable = false;
        await Backend.SocialClient.ToggleLike(gameId);
        ShowSocialFeedback(IsCurrentGameLiked() ? "Liked!" : "Like removed");
        likeButton.interactable = true;
    }

    private void RestoreLikeIcon()
    {
        Image icon = likeImage != null ? likeImage : likeButton?.GetComponent<Image>();
        if (icon == null) return;
        // Only resets when a prefab sprite was captured; otherwise the current sprite is kept.
        if (prefabLikeSprite != null)
            icon.sprite = prefabLikeSprite;
    }

    private static bool IsCurrentGameLiked()
    {
        string gameId = AIGameDefinition.CurrentGameId;
        if (!TextUtils.IsSet(gameId))
            return false;

        PlayerManager pm = Singleton<PlayerManager>.Obj;
        if (pm == null)
            return false;

        // Any null along the player chain compares unequal to true and yields false.
        return pm.CurrentPlayer?.likedGameIds?.Contains(gameId) == true;
    }

    private void ShareGame()
    {
        string gameId = AIGameDefinition.CurrentGameId;
        string title = AIGameDefinition.CurrentGame?.StoryBrief?.StoryTitle ?? "PelnoRo Game";

        // With an id and an available popup, the in-game share popup is used. Otherwise a plain
        // text share goes through the native sheet, including the id when there is one.
        if (TextUtils.IsSet(gameId) && ShareGameIdPopupUI.Obj != null)
        {
            ShareGameIdPopupUI.Obj.Open(gameId, title);
        }
        else
        {
            string shareText = TextUtils.IsSet(gameId)
                ? $"Check out my PelnoRo game: {title} ({gameId})"
                : $"Check out my PelnoRo game: {title}";
            NativeShareUtils.ShareText(shareText, "Share Game");
        }
    }

    /// <summary>
    /// Chooses what the middle slot shows from the backend record. The creator of a private game
    /// gets Publish; the creator of a public game gets nothing; anyone else, or a game with no
    /// shared record, gets a disabled Follow button.
    /// </summary>
    private async UniTaskVoid RefreshSocialButtonsAsync()
    {
        string gameId = AIGameDefinition.CurrentGameId;
        if (!TextUtils.IsSet(gameId))
        {
            SetMiddleSocialSlot(showFollow: false, showPublish: false);
            return;
        }

        SharedGameDto shared = await Backend.SocialClient.GetSharedGame(gameId);
        string myId = PlayerManager.Obj.CurrentPlayer?.playerId;
        if (shared != null && TextUtils.IsSet(myId) && shared.creatorId == myId)
        {
            SetMiddleSocialSlot(showFollow: false, showPublish: !shared.isPublic);
            if (publishButton != null && !shared.isPublic)
            {
                publishButton.interactable = true;
            }
            return;
        }

        SetMiddleSocialSlot(showFollow: true, showPublish: false);
        if (followButton != null)
        {
            followButton.interactable = false; // Placeholder.
        }
    }

    /// <summary>
    /// The parent slot is active only when one of its children is, so an empty slot never takes up
    /// space.
    /// </summary>
    private void SetMiddleSocialSlot(bool showFollow, bool showPublish)
    {
        if (middleSocialSlot != null)
            middleSocialSlot.SetActive(showFollow || showPublish);

        if (followButton != null)
            followButton.gameObject.SetActive(showFollow);
        if (publishButton != null)
            publishButton.gameObject.SetActive(showPublish);
    }

    /// <summary>
    /// Re-reads the shared record before prompting, so nothing happens unless the game exists, is
    /// still private and belongs to the current player.
    /// </summary>
    private async UniTaskVoid PublishGameAsync()
    {
        string gameId = AIGameDefinition.CurrentGameId;
        if (!TextUtils.IsSet(gameId))
            return;

        SharedGameDto shared = await Backend.SocialClient.GetSharedGame(gameId);
        if (shared == null || shared.isPublic)
            return;

        if (shared.creatorId != PlayerManager.Obj.CurrentPlayer?.playerId)
            return;

        bool wantsPublish = await PopupUI.YesNo(
            $"Make \"{shared.title}\" public so other players can discover and play it? You'll earn Dream Score every time someone likes it.",
            "Share with the Community?",
            yesStr: "Share",
            noStr: "Not Now");

        if (!wantsPublish)
            return;

        // Disabled for the visibility request. On success the button is hidden for this showing;
        // on a null result or an exception it is re-enabled so the player can retry.
        publishButton.interactable = false;
        try
        {
            var updated = await Backend.GamePersistenceClient.SetGameVisibility(gameId, isPublic: true);
            if (updated != null)
            {
                await PopupUI.PopupOk(
                    "Your game is now public — thanks for sharing with the community!",
                    "Shared!");
                publishButton.gameObject.SetActive(false);
            }
            else
            {
                publishButton.interactable = true;
            }
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[GameCompletedUI] Publish failed for {gameId}: {ex.Message}");
            publishButton.interactable = true;
        }
    }

    private void ResetCommentField()
    {
        if (commentInput != null)
        {
            commentInput.text = "";
        }

        if (commentSendButton != null)
        {
            commentSendButton.interactable = true;
        }
    }

    /// <summary>
    /// Whitespace-only input is trimmed to empty and ignored. Both the field and the send button
    /// are locked for the request. On success, ResetCommentField clears the text and re-enables
    /// send; on a null result the typed text is kept and only send is re-enabled. The field is
    /// unlocked in both cases.
    /// </summary>
    private async UniTaskVoid SubmitCommentAsync()
    {
        string text = commentInput?.text?.Trim();
        if (!TextUtils.IsSet(text))
        {
            return;
        }

        string gameId = AIGameDefinition.CurrentGameId;
        if (!TextUtils.IsSet(gameId))
        {
            Debug.LogWarning("[GameCompletedUI] Cannot comment: no current game id.");
            return;
        }

        if (commentSendButton != null)
            commentSendButton.interactable = false;
        if (commentInput != null)
            commentInput.interactable = false;

        SharedGameCommentDto created = await Backend.SocialClient.AddComment(gameId, text);
        if (created != null)
        {
            ResetCommentField();
            ShowSocialFeedback("Comment sent!");
        }
        else if (commentSendButton != null)
        {
            commentSendButton.interactable = true;
        }

        if (commentInput != null)
            commentInput.interactable = true;
    }

    private void ShowSocialFeedback(string message)
    {
        TextMeshProUGUI label = EnsureSocialFeedbackText();
        if (label == null) return;

        // Killing the previous sequence lets a new message restart the animation from alpha 0
        // instead of fading out mid-way.
        socialFeedbackSequence?.Kill();
        label.gameObject.SetActive(true);
        label.text = message;
        label.alpha = 0f;
        label.transform.localScale = Vector3.one * 0.9f;

        // Pop in, hold briefly, then fade away.
        socialFeedbackSequence = DOTween.Sequence()
            .Append(DOTween.To(() => label.alpha, x => label.alpha = x, 1f, 0.16f).SetEase(Ease.OutQuad))
            .Join(label.transform.DOScale(1f, 0.2f).SetEase(Ease.OutBack))
            .AppendInterval(1.15f)
            .Append(DOTween.To(() => label.alpha, x => label.alpha = x, 0f, 0.35f).SetEase(Ease.InQuad))
            .OnComplete(() => label.gameObject.SetActive(false));
    }

    /// <summary>
    /// Builds the label on first use. It is anchored to the top centre of the comment field, or of
    /// the like button's parent when there is no field, and sits 52 units above that edge in a
    /// 700×42 box. It returns null when neither parent exists, and callers then skip the message.
    /// </summary>
    private TextMeshProUGUI EnsureSocialFeedbackText()
    {
        if (socialFeedbackText != null)
            return socialFeedbackText;

        Transform parent = commentInput != null ? commentInput.transform : likeButton?.transform.parent;
        if (parent == null)
            return null;

        GameObject go = new GameObject("SocialFeedbackText", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0f, 52f);
        rect.sizeDelta = new Vector2(700f, 42f);

        socialFeedbackText = go.AddComponent<TextMeshProUGUI>();
        socialFeedbackText.fontSize = 24f;
        socialFeedbackText.fontStyle = FontStyles.Bold;
        socialFeedbackText.alignment = TextAlignmentOptions.Center;
        // Not a raycast target, so the overlay never blocks clicks on the controls beneath it.
        socialFeedbackText.raycastTarget = false;
        socialFeedbackText.color = new Color(0.32f, 1f, 0.55f, 1f);
        socialFeedbackText.alpha = 0f;
        // Created inactive and transparent; ShowSocialFeedback activates it and fades it in.
        go.SetActive(false);
        return socialFeedbackText;
    }

    private void HideSocialFeedback()
    {
        socialFeedbackSequence?.Kill();
        if (socialFeedbackText == null)
            return;

        socialFeedbackText.alpha = 0f;
        socialFeedbackText.gameObject.SetActive(false);
    }
}
