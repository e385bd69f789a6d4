using System;
using Gameplay.GameFramework;
using LeTai.Asset.TranslucentImage;
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Speech bubble dialog that follows a speaker via a position provider, falls back to a subtitle
/// spot, and closes on a timer (held open while its voice audio plays) or on a skip input.
/// </summary>
public class SpeechBubbleUI : Dialog
{
    /// <summary>
    /// Frame on which a bubble last consumed a skip, so other input handlers can see the click was
    /// already used this frame.
    /// </summary>
    public static int LastSkipFrame { get; private set; } = -1;

    public TMP_Text Text;
    public GameObject PendingIndicator;
    public static event Action<SpeechBubbleUI> OnBubbleDestroyed;
    private RectTransform rectTransform;
    public TranslucentImage backgroundTranslucencySource;

    private const float SkipGracePeriod = 0.4f; // Seconds after bubble creation before any skip key is accepted
    private const float RapidSkipWindow = 1.5f; // Window in which a follow-up click skips immediately, bypassing the grace period
    private const float BackgroundSpeechVolumeScale = 0.42f;
    private float createdTime;
    private bool hideBackgroundBubble;

    private static int lastSkipInputFrame = -1;
    private static float lastSkipTime = -1f; // Tracks race-skip timer
    private static bool mouseWasReleasedSinceLastSkip = true; // Requires a full mouse click cycle per skip

    public static SpeechBubbleUI Obj { get; private set; }
    public bool IsNonBlockingSpeech { get; set; }
    public string CharacterName { get; set; }

    // Resets rapid-skip tracking
    public static void ResetSkipState()
    {
        lastSkipTime = -1f;
        mouseWasReleasedSinceLastSkip = true;
    }

    public void OnDisable()
    {
        // Intentionally does not touch skip state.
    }

    /// <summary>
    /// Reports whether a pointer or confirm press this frame belongs to a bubble. True when a skip
    /// already fired this frame, or a blocking bubble is current and no TMP input field has focus.
    /// </summary>
    public static bool WouldConsumeClick()
    {
        if (LastSkipFrame == Time.frameCount)
            return true;

        if (Obj == null)
            return false;

        if (Obj.IsNonBlockingSpeech)
            return false;

        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        if (selected && selected.GetComponent<TMPro.TMP_InputField>())
            return false;

        int frame = Time.frameCount;
        if (lastSkipInputFrame == frame)
            return true;

        return true;
    }

    public bool HasMoreText
    {
        get => hasMoreText;
        set
        {
            hasMoreText = value;
            if (PendingIndicator != null)
                PendingIndicator.SetActive(value);
        }
    }
    private bool hasMoreText = false;
    private Func<Vector2> positionProvider;

    /// <summary>
    /// Subtitle fallback: horizontally centred, 20% up from the bottom. On a 1920x1080 screen that
    /// is (960, 216).
    /// </summary>
    private Vector2 NoTargetPosition => new(Screen.width * 0.5f, Screen.height * 0.2f);

    /// <summary>
    /// Null until the first position pass, then true once locked. It only moves from null or false
    /// to true, never back, so a locked bubble stays at the subtitle spot.
    /// </summary>
    public bool? LockedToSubtitle { get; private set; } = null;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
        createdTime = Time.time;
    }

     protected override void Start()
     {
         // The newest bubble becomes Obj, which is what WouldConsumeClick checks.
         Obj = this;
         Dialog.CurrentDialog = this;

         if (PendingIndicator != null)
             PendingIndicator.SetActive(false);

         canvasGroup = UnityUtils.GetOrAddComponent<CanvasGroup>(gameObject);
         // Background (non-blocking) speech must not swallow clicks meant for the scene.
         canvasGroup.blocksRaycasts = !IsNonBlockingSpeech;
     }

    private CanvasGroup canvasGroup;

    float destroyTime = float.MaxValue;
    AudioSource playbackSource;
    AudioClip playbackClip;
    float playbackEndTime = float.MaxValue;
    StreamingAudioPlayer currentStreamingPlayer;


    protected void Update()
    {
        // 1. Always track mouse release cycles so the race-skip engine is ready for the next click
        if (Input.GetMouseButtonUp(0))
        {
            mouseWasReleasedSinceLastSkip = true;
        }

        // Stop a timed segment once it reaches its end time.
        if (playbackSource != null && playbackSource.isPlaying && playbackSource.clip == playbackClip && playbackSource.time >= playbackEndTime)
            playbackSource.Stop();

        // 2. Handle timed auto-expiry before evaluating manual interrupts
        if (Time.time >= destroyTime)
        {
            if (currentStreamingPlayer != null && !IsStreamingAudioComplete)
                return;
            if (playbackSource != null && playbackSource.isPlaying)
                return;
            Destroy(gameObject);
            return;
        }

        // 3. If bubbles are globally suppressed drop out completely
        if (SpeechBubbleManagerUI.BubblesSuppressed)
            return;

        // Background speech cannot be skipped by input.
        if (IsNonBlockingSpeech)
            return;

        // 4. Don't skip while an input field is focused
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        if (selected && selected.GetComponent<TMPro.TMP_InputField>())
            return;

        // 5. Manual sequence interruption logic
        if (InputUtils.GetPointerDown() || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            // Only one bubble may consume a given frame's input, so a single click closes one
            // bubble rather than every bubble open that frame.
            if (Time.frameCount == lastSkipInputFrame)
                return;

            float elapsed = Time.time - createdTime;
            
            // Is this a follow-up click inside the race-skip window, with the mouse released since the last skip?
            bool isRapidClick = lastSkipTime >= 0f && (Time.time - lastSkipTime) < RapidSkipWindow && mouseWasReleasedSinceLastSkip;
            
            // Enforce the initial protection guard unless this is a rapid follow-up click
            if (elapsed < SkipGracePeriod && !isRapidClick)
                return;

            LastSkipFrame = Time.frameCount;
            lastSkipInputFrame = Time.frameCount;
            lastSkipTime = Time.time;
            
            // Consume this click cycle so they must physically hit the mouse UP button again before next skip
            mouseWasReleasedSinceLastSkip = false;

            Destroy(gameObject);
        }
    }

    private void LateUpdate()
    {
        UpdatePosition();

        if (canvasGroup != null)
        {
            bool globallySuppressed = SpeechBubbleManagerUI.BubblesSuppressed;
            bool shouldHide = globallySuppressed || hideBackgroundBubble;
            canvasGroup.alpha = shouldHide ? 0f : 1f;
            canvasGroup.blocksRaycasts = !shouldHide && !IsNonBlockingSpeech;
            // Hidden background bubbles stay interactable. Only global suppression disables
            // interaction.
            canvasGroup.interactable = !globallySuppressed;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (playbackSource != null && playbackSource.isPlaying && playbackSource.clip == playbackClip && playbackSource.time < playbackEndTime)
            playbackSource.Stop();
        DisposeStreamingPlayer();
        // Raised after the streaming player is disposed, so listeners never see a live player on a
        // destroyed bubble.
        OnBubbleDestroyed?.Invoke(this);
    }

    private void UpdatePosition()
    {
        if (LockedToSubtitle == true)
        {
            Utils.UIUtil.SetPositionFromScreen(rectTransform, NoTargetPosition);
            ClampToCanvas();
            return;
        }

        // Background bubbles never lock to the subtitle. They hide while their character is off
        // screen.
        if (IsNonBlockingSpeech)
        {
            if (GameManager.Obj == null || !GameManager.Obj.IsCharacterOnScreen(CharacterName))
            {
                hideBackgroundBubble = true;
                return;
            }

            Vector2 backgroundPos = positionProvider != null
                ? positionProvider()
                : NoTargetPosition;
            Utils.UIUtil.SetPositionFromScreen(rectTransform, backgroundPos);
            ClampToCanvas();
            hideBackgroundBubble = false;
            return;
        }

        hideBackgroundBubble = false;

        Vector2 screenPos = positionProvider != null
            ? positionProvider()
            : NoTargetPosition;

        // While suppressed, the bubble sits at the fallback spot without locking. The lock below
        // is decided on the real speaker position only when not suppressed.
        if (SpeechBubbleManagerUI.BubblesSuppressed)
        {
            Utils.UIUtil.SetPositionFromScreen(rectTransform, NoTargetPosition);
            ClampToCanvas();
            return;
        }

        // A speaker in the bottom quarter would overlap the subtitle area, so the bubble locks to
        // the fallback. For example, y=200 on a 1080-high screen is below 270.
        if (screenPos.y < Screen.height * 0.25f)
        {
            LockedToSubtitle = true;
            Utils.UIUtil.SetPositionFromScreen(rectTransform, NoTargetPosition);
            ClampToCanvas();
            return;
        }

        Utils.UIUtil.SetPositionFromScreen(rectTransform, screenPos);

        // If the bubble's top escapes the visible canvas area, lock it to the subtitle fallback position.
        if (ClampToCanvas())
        {
            LockedToSubtitle = true;
            Utils.UIUtil.SetPositionFromScreen(rectTransform, NoTargetPosition);
            ClampToCanvas();
            return;
        }

        // Moves null to false and leaves true untouched.
        if ((LockedToSubtitle ?? false) == false)
            LockedToSubtitle = false;
    }

    /// <summary>
    /// Keeps the whole rect inside the root canvas with a 3% margin on every side, taking the pivot
    /// into account. Returns whether the top was pushed down, which the caller treats as a reason
    /// to lock.
    /// </summary>
    private bool ClampToCanvas()
    {
        // Rect sizes must reflect the new text and layout before the bounds are measured.
        Canvas.ForceUpdateCanvases();

        Canvas rootCanvas = rectTransform.GetComponentInParent<Canvas>().rootCanvas;
        Rect canvas = rootCanvas.GetComponent<RectTransform>().rect;

        Vector3 localPos = rectTransform.localPosition;
        Vector2 size = rectTransform.rect.size;
        Vector2 pivot = rectTransform.pivot;

        float margin = canvas.width * 0.03f;
        float topMargin = canvas.height * 0.03f;

        float xMin = canvas.xMin + size.x * pivot.x + margin;
        float xMax = canvas.xMax - size.x * (1f - pivot.x) - margin;

        float yMin = canvas.yMin + size.y * pivot.y + topMargin;
        float yMax = canvas.yMax - size.y * (1f - pivot.y) - topMargin;
        bool topEscaped = localPos.y > yMax;

        localPos.x = Mathf.Clamp(localPos.x, xMin, xMax);
        localPos.y = Mathf.Clamp(localPos.y, yMin, yMax);

        rectTransform.localPosition = localPos;
        return topEscaped;
    }

    public static SpeechBubbleUI Open(string text, Func<Vector2> positionProvider, SpeechBubbleStyle? style = null, bool? inheritedLock = null, string characterName = null, bool isNonBlocking = false)
    {
        // Start position: the fallback spot when suppressed, otherwise the provider, otherwise the
        // screen centre.
        Vector2 startPos = SpeechBubbleManagerUI.BubblesSuppressed ? new Vector2(Screen.width * 0.5f, Screen.height * 0.2f) : positionProvider != null
            ? positionProvider()
            : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        SpeechBubbleUI bubble = CreateBubble(text, startPos);
        bubble.positionProvider = positionProvider;
        bubble.CharacterName = characterName;
        bubble.IsNonBlockingSpeech = isNonBlocking;
        // A lock inherited from a previous bubble skips the first position pass, so the speaker's
        // bubble does not jump between spots.
        if (inheritedLock.HasValue)
            bubble.LockedToSubtitle = inheritedLock;
        else
            bubble.UpdatePosition();

        if (style != null)
            ApplyStyle(bubble, style.Value);

        return bubble;
    }

    public static SpeechBubbleUI OpenTransient(string text, float durationSeconds)
    {
        var bubble = Open(text,
            () => new Vector2(Screen.width * 0.5f, Screen.height * 0.75f));
        // Replaces the text-length timer set in CreateBubble.
        bubble.destroyTime = Time.time + durationSeconds;
        return bubble;
    }

    private static SpeechBubbleUI CreateBubble(string text, Vector2 position)
    {
        SpeechBubbleUI bubble = Instantiate(
            Singleton<UIPrefabs>.Obj.SpeechBubble,
            position,
            Quaternion.identity,
            UIInterface.TopCanvas.transform
        );

        bubble.gameObject.SetActive(true);
        // Uses the UI camera's blur source if there is one, otherwise the main camera's.
        bubble.backgroundTranslucencySource.source =
            UIInterface.ActiveUICamera?.GetComponent<TranslucentImageSource>()
            ?? Camera.main.GetComponent<TranslucentImageSource>();

        bubble.Text.text = text;

        if (bubble.GetComponent<LayoutElement>() == null)
        {
            bubble.gameObject.AddComponent<LayoutElement>();
        }

        bubble.ClampToCanvas();
        // Reading time: 1.5 s plus 0.06 s per character. For example, 50 characters gives 4.5 s.
        bubble.destroyTime = Time.time + RapidSkipWindow + (text.Length) * 0.06f;

        return bubble;
    }

    private static void ApplyStyle(SpeechBubbleUI bubble, SpeechBubbleStyle style)
    {
        bubble.Text.fontStyle = style.FontStyle;
        bubble.Text.color = style.TextColor;

        bubble.rectTransform.sizeDelta = new Vector2(
            Screen.width * style.WidthPercent,
            bubble.rectTransform.sizeDelta.y
        );
    }

    public float GetRemainingTime() => Mathf.Max(0f, destroyTime - Time.time);
    public void Play(TimedAudioClip tClip, string text, string characterName = null)
    {
        if (Text != null && !string.IsNullOrEmpty(text))
            Text.text = text;

        // Play audio
        if (tClip.Clip != null)
        {
            AudioSource src = AudioManager.Obj.Sources.GetVoiceSource(characterName);
            playbackSource = src;
            playbackClip = tClip.Clip;
            playbackEndTime = tClip.EndTime;
            src.Stop();
            src.clip = tClip.Clip;
            src.time = tClip.StartTime;
            src.volume = IsNonBlockingSpeech ? BackgroundSpeechVolumeScale : 1f;
            src.Play();
            // Clip length plus a 0.1 s tail. Update also waits while the source is still playing.
            destroyTime = Time.time + (tClip.EndTime - tClip.StartTime) + 0.1f;
        }
    }

    public bool IsStreamingAudioComplete =>
        currentStreamingPlayer == null || currentStreamingPlayer.IsPlaybackComplete || currentStreamingPlayer.HasError;

    public void PlayStreaming(StreamingAudioPlayer player, string characterName = null)
    {
        if (player == null)
            return;

        currentStreamingPlayer = player;

        // On error the player is still stored, but IsStreamingAudioComplete reports true, so the
        // text timer from CreateBubble decides expiry.
        if (player.HasError)
        {
            Debug.LogWarning($"[SpeechBubble] Streaming player has error, falling back to text timer: {player.ErrorMessage}");
            return;
        }

        // Infinite timer: the bubble stays open until a skip or DisposeStreamingPlayer followed by
        // RestoreTextTimer.
        destroyTime = float.MaxValue;
        AudioSource src = AudioManager.Obj.Sources.GetVoiceSource(characterName);
        src.volume = IsNonBlockingSpeech ? BackgroundSpeechVolumeScale : 1f;
        player.AttachToAudioSource(src);
        player.StartPlayback(0.15f);
    }

    public void DisposeStreamingPlayer()
    {
        currentStreamingPlayer?.Dispose();
        currentStreamingPlayer = null;
    }

    public void RestoreTextTimer()
    {
        // Same formula as CreateBubble, applied to the current text.
        destroyTime = Time.time + RapidSkipWindow + (Text?.text?.Length ?? 0) * 0.06f;
    }
}
