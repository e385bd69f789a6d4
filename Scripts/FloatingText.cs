using DG.Tweening;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.UI;
using Utils;
using TMPro;

public class FloatingText : MonoBehaviour
{

    // Scale applied to every floating text
    public static float GameFloatingTextScale = 2f;

    [Header("References")]
    [SerializeField] private RectTransform orbContainer;
    [SerializeField] private TextMeshProUGUI headerText;
    [SerializeField] private TextMeshProUGUI emojiText;
    [SerializeField] private TextMeshProUGUI descriptionText;
    [SerializeField] private Image orbImage;

    [SerializeField] private Image iconImage;
    [SerializeField] private TextMeshProUGUI bonusValueText;
    [SerializeField] private Image backgroundImage;

    [Header("Animation Settings")]
    [SerializeField] private float animateInDuration = 0.4f;
    [SerializeField] private float floatSpeed = 0.08f;
    [SerializeField] private float fadeOutDuration = 0.8f;
    [SerializeField] private Ease animateInEase = Ease.OutBack;
    [SerializeField] private Ease fadeOutEase = Ease.InQuad;

    [Header("Target Animation Settings")]
    [SerializeField] private float holdDuration = 1.5f;
    [SerializeField] private float flyToTargetDuration = 0.6f;
    [SerializeField] private Ease flyToTargetEase = Ease.InBack;

    private float startTime;
    private RectTransform rectTransform;
    private CanvasGroup canvasGroup;
    private float duration = 6f;
    private bool isFadingOut = false;
    private Vector2 floatDirection = Vector2.up;
    private bool isAnimatingIn = true; // Track if we're still in animate-in phase

    // Target/absorb variables
    private RectTransform targetTransform;
    private Action onReachedTarget;
    private bool hasTarget;
    private bool isMovingToTarget;
    private const float AbsorbOnArrivalDuration = 0.25f; // How long to shrink/fade on arrival
    const float ScreenEdgePadding = 20f;       // Keep text away from screen edges
    const float MinFontSize = 12f;              // Shrink text until it fits
    const float MaxTextScreenFraction = 0.9f;   // Text can occupy at most 90% of screen
    private bool callbackFired;

    // Pulsing animation
    private bool isPulsing;

    // Persistent mode (long-lived, dismissed by caller)
    private bool persistent;

    // Cached size after animation in (for OnScreen-only checks)
    private Vector2 cachedScaledSize;
    private bool sizeCached;

    // Static prefab reference
    public static GameObject FloatingTextPrefab;

    // Active text tracking
    private static List<FloatingText> activeFloatingTexts = new List<FloatingText>();
    private const float OverlapPadding = 10f; // Extra gap between stacked texts

    public static void DestroyAll()
    {
        // Iterating in reverse keeps the loop safe if OnDestroy removes entries. Destroy is
        // deferred to the end of the frame, so Clear empties the list first, and each later
        // OnDestroy then removes nothing. Any target callbacks still fire on destroy.
        for (int i = activeFloatingTexts.Count - 1; i >= 0; i--)
        {
            if (activeFloatingTexts[i] != null)
                Destroy(activeFloatingTexts[i].gameObject);
        }
        activeFloatingTexts.Clear();
    }

    /// Force layout rebuild + one synchronous pass so positioning reads final geometry.
    static void ForceResolveLayout(RectTransform rt)
    {
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
    }

    Vector2 EstimateScaledSize()
    {
        Vector2 size = rectTransform.rect.size;
        // Before the first layout pass the rect can still be zero-sized, so the description text's
        // preferred size stands in for it. That fallback ignores the header and the orb.
        if (size.x < 1f && descriptionText != null)
        {
            size = descriptionText.GetPreferredValues(descriptionText.text);
        }
        // The root scale is GameFloatingTextScale after animate-in, so the bounds are sized for
        // the final scale and not for the current tween scale.
        return size * GameFloatingTextScale;
    }

    public static void Initialize()
    {
        // The single-position creator is assigned with =, while the others are subscribed with +=.
        // Calling Initialize twice would make those others spawn duplicate texts.
        UIInterface.CreateFloatingText = (message, screenPosition, offsetPixels, goUp, duration) =>
            CreateFloatingText(message, screenPosition, offsetPixels, goUp, duration);

        UIInterface.CreateFloatingTextObj += (message, target, offsetPixels, goUp, duration) =>
            CreateFloatingText(message, target, offsetPixels, goUp, duration);

        UIInterface.CreateFloatingTextAtScreenPosition +=
            (message, screenPos, goUp, duration, corner, fontSize) =>
                CreateFloatingTextAtScreenPosition(message, screenPos, goUp, duration, corner, fontSize);
    }

    // Create a floating text at a specific screen position (drifts up by default)
    public static void CreateFloatingText(string message, Vector2 screenPosition, float offsetPixels = 0, bool goUp = true, float duration = 2f)
    {
        CreateFloatingTextAtScreenPosition(message, (Vector3)screenPosition - new Vector3(0, offsetPixels, 0), goUp, duration);
    }

    // Create a floating text above a game object (drifts up by default)
    public static void CreateFloatingText(string message, GameObject target, float offsetPixels = 0, bool goUp = true, float duration = 2f)
    {
        if (target != null)
        {
            Vector3 topPosition = BoundsUtils.GetStaticTopPosition(target);
            // This uses Camera.main. Points behind the camera have a negative z, which
            // ClampToScreenEdge mirrors.
            CreateFloatingTextAtScreenPosition(message, Camera.main.WorldToScreenPoint(topPosition) - new Vector3(0, offsetPixels, 0), goUp, duration);
        }
    }

    /// <summary>
    /// Create a floating text at a specific screen position.
    /// corner controls like pivot, overriding the goUp parameter.
    /// fontSize: 0 = default size from prefab, > 0 = override font size
    /// </summary>
    public static void CreateFloatingTextAtScreenPosition(
        string message,
        Vector3 screenPos,
        bool goUp = true,
        float duration = 3f,
        FloatCorner corner = FloatCorner.None,
        float fontSize = 0f,
        bool showBackground = false,
        string emoji = null,
        string header = null,
        float headerFontSize = 0f,
        bool colorPulse = false,
        TextAlignmentOptions textAlignment = TextAlignmentOptions.Center,
        Vector2? pivotOverride = null)
    {
        if (!Application.isPlaying)
            return;

        GameObject obj = Instantiate(FloatingTextPrefab, UIInterface.TopCanvas.transform);
        RectTransform rt = obj.GetComponent<RectTransform>();
        FloatingText floatingText = obj.GetComponent<FloatingText>();

        // If emoji provided separately (icon+verb format), use it directly
        // Otherwise parse emojis from message
        string emojis, text;
        if (emoji != null)
        {
            emojis = emoji;
            text = message;
        }
        else
        {
            (emojis, text) = ParseEmojisAndText(message);
        }
        floatingText.SetContent(emojis, text, fontSize, header, headerFontSize, textAlignment);
        floatingText.SetBackgroundVisible(showBackground);

        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg == null)
            cg = obj.AddComponent<CanvasGroup>();

        // Pivot override (e.g. from icon in-flight controller) goes directly on rt.pivot
        if (pivotOverride.HasValue)
        {
            rt.pivot = pivotOverride.Value;
            floatingText.floatDirection = goUp ? Vector2.up : Vector2.down;
        }
        else if (corner != FloatCorner.None)
        {
            var (pivot, floatDir, _) = GetPivotDirectionAndAlignment(corner);
            rt.pivot = pivot;
            floatingText.floatDirection = floatDir;
        }
        else
        {
            floatingText.floatDirection = goUp ? Vector2.up : Vector2.down;
        }

        // Force layout now so TMP reads up-to-date preferred width/height in
        // the shrink loop instead of a layout that hasn't rebuilt yet.
        ForceResolveLayout(rt);
        floatingText.ShrinkFontToFitScreen(rt);
        ForceResolveLayout(rt);

        floatingText.rectTransform = rt;
        floatingText.canvasGroup = cg;
        floatingText.duration = duration;
        floatingText.isPulsing = colorPulse;

        // rectTransform must be assigned above before this point, because the overlap and strip
        // methods read it.
        UIUtil.SetPositionFromScreen(rt, ClampToScreenEdge(screenPos));
        floatingText.ClampToScreenAndAvoidOverlap();
        // This strip runs at the spawn position. It is repeated after animate-in, when the cached
        // size is available.
        floatingText.StripBlockedDirections();

        activeFloatingTexts.Add(floatingText);
        floatingText.AnimateIn();
    }

    // Create a persistent floating text that stays until Dismiss() is called (always pops in)
    public static FloatingText CreatePersistentFloatingTextAtScreenPosition(
        string message,
        Vector3 screenPos,
        float fontSize = 0f,
        TextAlignmentOptions textAlignment = TextAlignmentOptions.Center,
        Vector2? pivotOverride = null)
    {
        if (!Application.isPlaying)
            return null;

        GameObject obj = Instantiate(FloatingTextPrefab, UIInterface.TopCanvas.transform);
        RectTransform rt = obj.GetComponent<RectTransform>();
        FloatingText floatingText = obj.GetComponent<FloatingText>();

        var (emojis, text) = ParseEmojisAndText(message);
        floatingText.SetContent(emojis, text, fontSize, null, 0f, textAlignment);
        floatingText.SetBackgroundVisible(false);

        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg == null)
            cg = obj.AddComponent<CanvasGroup>();

        rt.pivot = pivotOverride ?? new Vector2(0.5f, 0.5f);
        // A zero direction keeps persistent texts still, even when pulsing.
        floatingText.floatDirection = Vector2.zero;

        ForceResolveLayout(rt);
        floatingText.ShrinkFontToFitScreen(rt);
        ForceResolveLayout(rt);

        floatingText.rectTransform = rt;
        floatingText.canvasGroup = cg;
        // With this duration, Update never fades the text. Persistent texts also return early in
        // Update and leave only through Dismiss.
        floatingText.duration = float.MaxValue;
        floatingText.persistent = true;
        floatingText.isPulsing = true;

        UIUtil.SetPositionFromScreen(rt, ClampToScreenEdge(screenPos));
        floatingText.ClampToScreenAndAvoidOverlap();

        activeFloatingTexts.Add(floatingText);
        floatingText.AnimateIn();

        return floatingText;
    }

    // Dismiss a persistent floating text with the fade-out animation
    public void Dismiss()
    {
        // The `this == null` test uses Unity's null test, so a call on an already destroyed
        // instance does nothing. isFadingOut stops a second Dismiss from starting another fade.
        if (this == null || isFadingOut)
            return;

        isFadingOut = true;
        // This kills the infinite pulse loop before the fade-out. Otherwise the pulse and the
        // fade-out would both animate the scale.
        DOTween.Kill(transform, false);
        FadeOutAndDestroy();
    }

    // Create a floating text that starts at screenPos and animates to a target RectTransform
    public static void CreateFloatingTextToTarget(string message, Vector3 screenPos, RectTransform target, Action onReachedTarget, float fontSize = 0f, bool showBackground = false)
    {
        if (!Application.isPlaying)
            return;

        GameObject obj = Instantiate(FloatingTextPrefab, UIInterface.TopCanvas.transform);
        RectTransform rt = obj.GetComponent<RectTransform>();
        FloatingText floatingText = obj.GetComponent<FloatingText>();

        var (emojis, text) = ParseEmojisAndText(message);
        floatingText.SetContent(emojis, text, fontSize, null, 0f, TextAlignmentOptions.Center);
        floatingText.SetBackgroundVisible(showBackground);

        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg == null)
            cg = obj.AddComponent<CanvasGroup>();

        rt.pivot = new Vector2(0.5f, 0.5f);

        ForceResolveLayout(rt);
        floatingText.ShrinkFontToFitScreen(rt);
        ForceResolveLayout(rt);

        floatingText.rectTransform = rt;
        floatingText.canvasGroup = cg;
        floatingText.targetTransform = target;
        floatingText.onReachedTarget = onReachedTarget;
        floatingText.hasTarget = true;
        // For target texts, this duration is never read by Update because hasTarget returns early.
        // The fly sequence alone decides their lifetime.
        floatingText.duration = 10f;

        UIUtil.SetPositionFromScreen(rt, ClampToScreenEdge(screenPos));
        floatingText.ClampToScreenAndAvoidOverlap();

        activeFloatingTexts.Add(floatingText);
        floatingText.AnimateInThenToTarget();
    }

    // Create a "bonus popup" floating text to a target with translated icon container.
    // bonusText format: "[icon/emoji][bonus value] [bonus context text]"
    // e.g., "💰+5% from match"
    public static void CreateBonusPopupToTarget(string bonusText, Sprite icon, Color iconColor, Vector3 screenPos, RectTransform target, Action onReachedTarget, float fontSize = 0f, bool showBackground = false)
    {
        GameObject obj = Instantiate(FloatingTextPrefab, UIInterface.TopCanvas.transform);
        RectTransform rt = obj.GetComponent<RectTransform>();
        FloatingText floatingText = obj.GetComponent<FloatingText>();

        var (bonusValue, bonusLabel) = ParseBonusText(bonusText);

        floatingText.SetIconContent(icon, iconColor, bonusValue, bonusLabel, fontSize);
        floatingText.SetBackgroundVisible(showBackground);

        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg == null)
            cg = obj.AddComponent<CanvasGroup>();

        rt.pivot = new Vector2(0.5f, 0.5f);

        ForceResolveLayout(rt);
        floatingText.ShrinkFontToFitScreen(rt);
        ForceResolveLayout(rt);

        floatingText.rectTransform = rt;
        floatingText.canvasGroup = cg;
        floatingText.targetTransform = target;
        floatingText.onReachedTarget = onReachedTarget;
        floatingText.hasTarget = true;
        floatingText.duration = 10f;

        UIUtil.SetPositionFromScreen(rt, ClampToScreenEdge(screenPos));
        floatingText.ClampToScreenAndAvoidOverlap();

        activeFloatingTexts.Add(floatingText);
        floatingText.AnimateInThenToTarget();
    }

    /// Parse bonus text like "💰+5% from match" into (bonusValue, bonusLabel)
    /// Assumes format: [emojis][bonusValue] [context text]
    static (string bonusValue, string bonusLabel) ParseBonusText(string bonusText)
    {
        // Null or empty input gives two empty strings. With no match, the whole text becomes the
        // label.
        if (string.IsNullOrEmpty(bonusText))
            return ("", "");

        var (emojis, text) = ParseEmojisAndText(bonusText);
        text = text.Trim();

        // Look for a bonus value such as "+5%" or "×2"; the rest becomes the label
        var match = Regex.Match(text, @"([+×x]\s*[\d.]+%?)");
        if (match.Success)
        {
            string bonusValue = match.Value.Trim();
            string bonusLabel = text.Replace(match.Value, "").Trim();
            return (bonusValue, bonusLabel);
        }

        // If no clear bonus value pattern, treat entire text as label
        return ("", text);
    }

    /// Split text into (emojis, text) parts.
    /// Emojis found in the message and TMP sprite tags go to the emoji part;
    /// everything else forms the text with whitespace normalized.
    static (string emojis, string text) ParseEmojisAndText(string input)
    {
        if (string.IsNullOrEmpty(input))
            return ("", "");

        string resolved = TextUtils.ResolveEmojis(input);

        // Replace TMP sprite tags with a placeholder so they are kept whole
        // and not split into text elements.
        var spriteTags = new List<string>();
        // Sprite tags become U+FFFC so the text-element walk sees one element per tag. The tags
        // are restored in order at spriteIdx. A literal U+FFFC beyond the tag count is treated as
        // plain text.
        string protectedText = Regex.Replace(resolved, @"<sprite\s+name=""[^""]*"">", m =>
        {
            spriteTags.Add(m.Value);
            return "\uFFFC";
        });

        List<string> emojiTokens = TextUtils.ParseEmojis(protectedText);
        // These counts limit how many times each emoji token goes to the emoji part. Copies beyond
        // the count that ParseEmojis found stay in the text.
        Dictionary<string, int> emojiCounts = new Dictionary<string, int>();
        foreach (string token in emojiTokens)
        {
            if (!emojiCounts.ContainsKey(token))
                emojiCounts[token] = 0;
            emojiCounts[token]++;
        }

        StringBuilder emojisBuilder = new StringBuilder(resolved.Length);
        StringBuilder updatedTextBuilder = new StringBuilder(resolved.Length);

        int spriteIdx = 0;
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(protectedText);
        while (enumerator.MoveNext())
        {
            string element = enumerator.GetTextElement();

            if (element == "\uFFFC" && spriteIdx < spriteTags.Count)
            {
                emojisBuilder.Append(spriteTags[spriteIdx++]);
                continue;
            }

            if (emojiCounts.TryGetValue(element, out int remainingCount) && remainingCount > 0)
            {
                emojisBuilder.Append(element);
                emojiCounts[element] = remainingCount - 1;
            }
            else
            {
                updatedTextBuilder.Append(element);
            }
        }

        string normalizedText = NormalizeWhitespace(updatedTextBuilder.ToString());

        return (emojisBuilder.ToString(), normalizedText);
    }

    static string NormalizeWhitespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // Splitting on a null separator splits on any whitespace. Example: "  a \n b " becomes "a
        // b".
        string[] parts = value.Split(default(char[]), StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" ", parts);
    }

    static void SafeSetEmojiFallback(TextMeshProUGUI tmp)
    {
        if (tmp != null)
            tmp.emojiFallbackSupport = true;
    }

    // Set the text fields of the floating text, hide the orb container if no emojis, etc.
    void SetContent(string emojis, string text, float fontSize, string header = null, float headerFontSize = 0f, TextAlignmentOptions textAlignment = TextAlignmentOptions.Center)
    {
        // Auto-discover EmojiText from orbContainer if not wired in prefab
        if (emojiText == null && orbContainer != null)
        {
            // This takes the first TextMeshProUGUI under the orb container. The lookup runs only
            // when emojiText is not assigned.
            emojiText = orbContainer.GetComponentInChildren<TextMeshProUGUI>();
            SafeSetEmojiFallback(emojiText);
        }

        bool hasOrb = !string.IsNullOrEmpty(emojis);
        bool hasText = !string.IsNullOrEmpty(text);

        if (headerText != null)
        {
            bool hasHeader = header.IsSet();
            headerText.gameObject.SetActive(hasHeader);
            if (hasHeader)
            {
                headerText.text = header;
                if (headerFontSize > 0f)
                    headerText.fontSize = headerFontSize;
            }
        }

        if (orbContainer != null)
            orbContainer.gameObject.SetActive(hasOrb);

        if (emojiText != null)
        {
            SafeSetEmojiFallback(emojiText);
            emojiText.text = emojis;
        }

        // Hide icon mode elements in text mode
        if (iconImage != null)
            iconImage.gameObject.SetActive(false);
        if (bonusValueText != null)
            bonusValueText.gameObject.SetActive(false);

        if (descriptionText != null)
        {
            SafeSetEmojiFallback(descriptionText);
            descriptionText.gameObject.SetActive(hasText);
            descriptionText.text = text;
            descriptionText.alignment = textAlignment;
            if (fontSize > 0f)
                descriptionText.fontSize = fontSize;
        }

        // Fallback: if no orbContainer, put emojis into descriptionText
        if (orbContainer == null && descriptionText != null)
        {
            descriptionText.gameObject.SetActive(true);
            SafeSetEmojiFallback(descriptionText);
            descriptionText.text = (emojis + " " + text).Trim();
            descriptionText.alignment = textAlignment;
            if (fontSize > 0f)
                descriptionText.fontSize = fontSize;
        }
    }

    // Set icon/bonus mode: icon sprite with color, bonus value text, bonus label text
    void SetIconContent(Sprite icon, Color iconColor, string bonusValue, string bonusLabel, float fontSize)
    {
        // Show bonus label in descriptionText. Header is unused by bonus popups.
        if (headerText != null)
        {
            headerText.gameObject.SetActive(false);
            headerText.text = "";
        }

        // Show icon container
        if (orbContainer != null)
            orbContainer.gameObject.SetActive(true);

        // Hide emoji text
        if (emojiText != null)
            emojiText.gameObject.SetActive(false);

        // Show icon image with color
        if (iconImage != null)
        {
            iconImage.gameObject.SetActive(true);
            iconImage.sprite = icon;
            iconImage.color = iconColor;
        }

        // Show bonus value text (e.g., "+5%", "×2")
        if (bonusValueText != null)
        {
            // Passing an empty value or an empty label hides that field. The icon is always shown,
            // even if the sprite is null.
            bonusValueText.gameObject.SetActive(!string.IsNullOrEmpty(bonusValue));
            bonusValueText.text = bonusValue;
        }

        // Show bonus context label (e.g., "from match", "collected")
        if (descriptionText != null)
        {
            descriptionText.gameObject.SetActive(!string.IsNullOrEmpty(bonusLabel));
            descriptionText.text = bonusLabel;
            if (fontSize > 0f)
                descriptionText.fontSize = fontSize;
        }
    }

    // Toggle the semi-transparent background panel
    void SetBackgroundVisible(bool visible)
    {
        if (backgroundImage != null)
            backgroundImage.gameObject.SetActive(visible);
    }

    // Reduce descriptionText.fontSize until text fits within 90% of the root canvas screen size.
    // Header also shrinks until its width fits.
    void ShrinkFontToFitScreen(RectTransform rt)
    {
        if (descriptionText == null)
            return;

        Canvas rootCanvas = rt.GetComponentInParent<Canvas>()?.rootCanvas;
        if (rootCanvas == null)
            return;

        Rect canvasRect = rootCanvas.GetComponent<RectTransform>().rect;
        // Divide by the floating text scale to get the unscaled limits
        float maxWidth = canvasRect.width * MaxTextScreenFraction / GameFloatingTextScale;
        float maxHeight = canvasRect.height * MaxTextScreenFraction / GameFloatingTextScale;

        float originalFontSize = descriptionText.fontSize;

        // Size drops 1 point per step and stops at MinFontSize even if the text still does not
        // fit. A starting size at or below 12 is never changed.
        while (descriptionText.fontSize > MinFontSize)
        {
            Vector2 preferredSize = descriptionText.GetPreferredValues(descriptionText.text);
            if (preferredSize.x <= maxWidth && preferredSize.y <= maxHeight)
                break;

            descriptionText.fontSize -= 1f;
        }

        // Shrink header directly to fit
        if (headerText != null && headerText.gameObject.activeSelf)
        {
            // The header is checked for width only. Header height is not limited.
            while (headerText.fontSize > MinFontSize)
            {
                Vector2 preferredSize = headerText.GetPreferredValues(headerText.text);
                if (preferredSize.x <= maxWidth)
                    break;

                headerText.fontSize -= 1f;
            }
        }

        // If text was shrunk, force a fresh layout pass so the rect reflects
        // the new font size before the caller positions it.
        if (descriptionText.fontSize < originalFontSize)
        {
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
        }
    }

    static (Vector2 pivot, Vector2 floatDir, TextAlignmentOptions alignment) GetPivotDirectionAndAlignment(FloatCorner corner)
    {
        switch (corner)
        {
            case FloatCorner.UpperLeft:
                // The pivot is the corner opposite the float direction, so the text grows and
                // drifts away from the anchor point. For example, UpperLeft pins the bottom-right
                // corner and moves up-left. The alignment value is not used by the caller.
                return (new Vector2(1f, 0f), new Vector2(-1f, 1f).normalized, TextAlignmentOptions.BottomRight);
            case FloatCorner.UpperRight:
                return (new Vector2(0f, 0f), new Vector2(1f, 1f).normalized, TextAlignmentOptions.BottomLeft);
            case FloatCorner.LowerLeft:
                return (new Vector2(1f, 1f), new Vector2(-1f, -1f).normalized, TextAlignmentOptions.TopRight);
            case FloatCorner.LowerRight:
                return (new Vector2(0f, 1f), new Vector2(1f, -1f).normalized, TextAlignmentOptions.TopLeft);
            default:
                return (new Vector2(0.5f, 0.5f), Vector2.up, TextAlignmentOptions.Center);
        }
    }

    static Vector2 ClampToScreenEdge(Vector3 screenPos)
    {
        // Mirror UI coordinates if behind the camera
        if (screenPos.z < 0f)
        {
            screenPos.x = Screen.width - screenPos.x;
            screenPos.y = Screen.height - screenPos.y;
        }

        // This padding is applied before layout sizing. ClampToScreenAndAvoidOverlap then
        // re-clamps the text using its real size.
        return new Vector2(
            Mathf.Clamp(screenPos.x, ScreenEdgePadding, Screen.width - ScreenEdgePadding),
            Mathf.Clamp(screenPos.y, ScreenEdgePadding, Screen.height - ScreenEdgePadding));
    }

    // ===== Animation Logic =====

    void AnimateIn()
    {
        transform.localScale = Vector3.zero;
        canvasGroup.alpha = 0f;

        Vector3 targetScale = Vector3.one * GameFloatingTextScale;

        Sequence animateIn = DOTween.Sequence();

        animateIn.Append(
            transform.DOScale(targetScale, animateInDuration)
                .SetEase(animateInEase)
        );

        animateIn.Join(
            canvasGroup.DOFade(1f, animateInDuration * 0.6f)
        );

        animateIn.OnComplete(() =>
        {
            isAnimatingIn = false; // Animate-in complete
            CacheScaledSize();
            // The strip runs again with the size cached after animate-in, so a position that is
            // already at an edge does not drift past it.
            StripBlockedDirections(); // Final check after final position is set
            if (isPulsing)
                StartPulse(targetScale);
        });
    }

    void StartPulse(Vector3 baseScale)
    {
        // Stronger pulse for persistent text; subtle pulse for transient texts
        float pulseScale = persistent ? 1.07f : 1.015f;
        transform.DOScale(baseScale * pulseScale, 1.2f)
            .SetEase(Ease.InOutSine)
            .SetLoops(-1, LoopType.Yoyo);
    }

    void AnimateInThenToTarget()
    {
        transform.localScale = Vector3.zero;
        canvasGroup.alpha = 0f;

        Vector3 targetScale = Vector3.one * GameFloatingTextScale;

        Sequence sequence = DOTween.Sequence();

        sequence.Append(
            transform.DOScale(targetScale, animateInDuration)
                .SetEase(animateInEase)
        );

        sequence.Join(
            canvasGroup.DOFade(1f, animateInDuration * 0.6f)
        );

        // The text holds at full size before flying. isAnimatingIn stays true until this callback
        // runs.
        sequence.AppendInterval(holdDuration);

        sequence.AppendCallback(() =>
        {
            isAnimatingIn = false;
            isMovingToTarget = true;
            FlyToTarget();
        });
    }

    void FlyToTarget()
    {
        if (targetTransform == null)
        {
            // When the target is gone, the callback is dropped so that neither the fade-out nor
            // OnDestroy reports an arrival that never happened.
            onReachedTarget = null;
            FadeOutAndDestroy();
            return;
        }

        // The target position is sampled once, so a target that moves during the flight is not
        // followed.
        Vector3 currentTargetPosition = targetTransform.position;

        Sequence flySequence = DOTween.Sequence();

        flySequence.Append(transform.DOMove(currentTargetPosition, flyToTargetDuration).SetEase(flyToTargetEase));
        flySequence.Join(transform.DOScale(Vector3.one * 0.3f, flyToTargetDuration).SetEase(Ease.InQuad));
        flySequence.Join(canvasGroup.DOFade(0.6f, flyToTargetDuration));
        // This absorb step runs after the flight, from 0.3 scale down to 0, over
        // AbsorbOnArrivalDuration.
        flySequence.Append(transform.DOScale(Vector3.zero, AbsorbOnArrivalDuration).SetEase(Ease.InQuad));
        flySequence.Join(canvasGroup.DOFade(0f, AbsorbOnArrivalDuration));

        flySequence.OnComplete(() =>
        {
            // This guard is paired with the one in OnDestroy. Whichever runs first fires the
            // callback, and the other does nothing.
            if (!callbackFired)
            {
                callbackFired = true;
                onReachedTarget?.Invoke();
                onReachedTarget = null;
            }
            Destroy(gameObject);
        });
    }

    void FadeOutAndDestroy()
    {
        Sequence fadeOut = DOTween.Sequence();

        fadeOut.Append(
            canvasGroup.DOFade(0f, fadeOutDuration)
                .SetEase(fadeOutEase)
        );

        fadeOut.Join(
            transform.DOScale(Vector3.one * GameFloatingTextScale * 0.8f, fadeOutDuration)
                .SetEase(fadeOutEase)
        );

        fadeOut.OnComplete(() => Destroy(gameObject));
    }

    // Clamp to screen, then push positions vertically to avoid overlapping other floating texts
    void ClampToScreenAndAvoidOverlap()
    {
        // Use scaled rect bounds with pivot-based math, same as ClampToScreen.
        // Falls back to preferred values if rect is still zero (before layout pass).
        Rect canvasRect = rectTransform.GetComponentInParent<Canvas>().rootCanvas.GetComponent<RectTransform>().rect;
        Vector2 pivot = rectTransform.pivot;
        Vector2 scaledSize = EstimateScaledSize();
        Vector3 pos = rectTransform.localPosition;

        // Clamp horizontally to screen
        float xMin = canvasRect.xMin + scaledSize.x * pivot.x + ScreenEdgePadding;
        float xMax = canvasRect.xMax - scaledSize.x * (1f - pivot.x) - ScreenEdgePadding;
        float yMin = canvasRect.yMin + scaledSize.y * pivot.y + ScreenEdgePadding;
        float yMax = canvasRect.yMax - scaledSize.y * (1f - pivot.y) - ScreenEdgePadding;

        // With no valid range, Mathf.Clamp would return xMax, so the rule here is explicit: pivots
        // near the left snap to xMin, and all others snap to the canvas center.
        if (xMin > xMax)
        {
            // Text wider than usable area; snap to the left edge or the center based on pivot.
            pos.x = pivot.x < 0.25f ? xMin : canvasRect.center.x;
        }
        else
        {
            pos.x = Mathf.Clamp(pos.x, xMin, xMax);
        }

        // Clamp vertically to screen
        if (yMin > yMax)
        {
            pos.y = canvasRect.center.y;
        }
        else
        {
            pos.y = Mathf.Clamp(pos.y, yMin, yMax);
        }

        Rect boundsNow = GetScaledBounds(pos, scaledSize, pivot);

        // Check against and resolve overlaps with other floating texts
        foreach (FloatingText ft in activeFloatingTexts)
        {
            if (ft == null || ft == this || ft.rectTransform == null)
                continue;

            Vector2 otherSize = ft.EstimateScaledSize();
            Rect otherBounds = GetScaledBounds(ft.rectTransform.localPosition, otherSize, ft.rectTransform.pivot);

            // The shift is made only along Y, in the float direction, so that stacked texts
            // separate the way they will drift. Each shift updates boundsNow, so later comparisons
            // use the moved rect, but texts that were checked earlier are not checked again.
            if (boundsNow.Overlaps(otherBounds))
            {
                // Shift away from the other text: up if floating upward, down otherwise
                float shift = floatDirection.y >= 0f
                    ? (otherBounds.yMax - boundsNow.yMin) + OverlapPadding // Move up
                    : (otherBounds.yMin - boundsNow.yMax) - OverlapPadding; // Move down
                pos.y += shift;
                boundsNow = GetScaledBounds(pos, scaledSize, pivot);
            }
        }

        // Final: ensure still within screen after overlap adjustment
        if (yMin <= yMax)
        {
            pos.y = Mathf.Clamp(pos.y, yMin, yMax);
        }

        rectTransform.localPosition = pos;
    }

    // Returns the rect bounds for a point with the given pivot and scaled size
    static Rect GetScaledBounds(Vector3 localPos, Vector2 scaledSize, Vector2 pivot)
    {
        float left = localPos.x - scaledSize.x * pivot.x;
        float bottom = localPos.y - scaledSize.y * pivot.y;
        return new Rect(left, bottom, scaledSize.x, scaledSize.y);
    }

    // Snapshot the current scaled size after shrink/animate-in so OnScreen checks match persisted clamp geometry
    void CacheScaledSize()
    {
        cachedScaledSize = EstimateScaledSize();
        sizeCached = true;
    }

    // Returns the final scaled size. Relies on CacheScaledSize() after animate-in; falls back to estimate if not yet cached.
    Vector2 GetScaledSize()
    {
        if (!sizeCached)
            return EstimateScaledSize();
        return cachedScaledSize;
    }

    // Clamp floating text position to screen bounds (using final scaled size)
    void ClampToScreen()
    {
        RectTransform canvasRect = rectTransform.GetComponentInParent<Canvas>().rootCanvas.GetComponent<RectTransform>();
        Vector2 pivot = rectTransform.pivot;
        Vector2 scaledSize = GetScaledSize();
        Vector3 pos = rectTransform.localPosition;

        float xMin = canvasRect.rect.xMin + scaledSize.x * pivot.x + ScreenEdgePadding;
        float xMax = canvasRect.rect.xMax - scaledSize.x * (1f - pivot.x) - ScreenEdgePadding;
        float yMin = canvasRect.rect.yMin + scaledSize.y * pivot.y + ScreenEdgePadding;
        float yMax = canvasRect.rect.yMax - scaledSize.y * (1f - pivot.y) - ScreenEdgePadding;

        if (xMin > xMax)
        {
            // Text is wider than what fits after pivot offset; snap to the left edge or the center based on pivot
            pos.x = pivot.x < 0.25f ? xMin : canvasRect.rect.center.x;
            // Once an axis hits the edge, its drift is stopped for good. It is not restored even
            // if the text later has room again.
            floatDirection.x = 0f;
        }
        else if (pos.x <= xMin || pos.x >= xMax)
        {
            floatDirection.x = 0f;
            pos.x = Mathf.Clamp(pos.x, xMin, xMax);
        }

        if (yMin > yMax)
        {
            pos.y = canvasRect.rect.center.y;
            floatDirection.y = 0f;
        }
        else if (pos.y <= yMin || pos.y >= yMax)
        {
            floatDirection.y = 0f;
            pos.y = Mathf.Clamp(pos.y, yMin, yMax);
        }

        rectTransform.localPosition = pos;
    }

    // On-screen-only strip: zero any floatDirection component that would push
    // the text past the screen edge, using the geometry from GetScaledSize().
    void StripBlockedDirections()
    {
        Canvas rootCanvas = rectTransform.GetComponentInParent<Canvas>()?.rootCanvas;
        if (rootCanvas == null)
            return;

        Rect canvasRect = rootCanvas.GetComponent<RectTransform>().rect;
        Vector2 pivot = rectTransform.pivot;
        Vector2 scaledSize = GetScaledSize();
        Vector3 pos = rectTransform.localPosition;

        // A padding of 22 instead of 20 strips motion slightly before ClampToScreen would clamp
        // it.
        float padding = 22f; // slightly larger guard band than ClampToScreen so a single frame of drift won't cross the edge
        float xMin = canvasRect.xMin + scaledSize.x * pivot.x + padding;
        float xMax = canvasRect.xMax - scaledSize.x * (1f - pivot.x) - padding;
        float yMin = canvasRect.yMin + scaledSize.y * pivot.y + padding;
        float yMax = canvasRect.yMax - scaledSize.y * (1f - pivot.y) - padding;

        // Zero each axis independently; if there is no room or we're pressing
        // into an edge, strip that axis's motion.
        if (xMin >= xMax || (floatDirection.x < 0f && pos.x <= xMin) ||
            (floatDirection.x > 0f && pos.x >= xMax))
        {
            floatDirection.x = 0f;
        }

        if  (yMin >= yMax || (floatDirection.y < 0f && pos.y <= yMin) ||
            (floatDirection.y > 0f && pos.y >= yMax))
        {
            floatDirection.y = 0f;
        }
    }

    void Start()
    {
        startTime = Time.time;

        // Ensure CanvasGroup exists
        if (canvasGroup == null)
        {
            canvasGroup = gameObject.GetComponent<CanvasGroup>();
            if (canvasGroup == null) canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }

    void Update()
    {
        // Skip normal behavior during animate-in
        if (isAnimatingIn)
            return;

        // Skip timed fading/float if this text has a target (or is persistent until Dismiss)
        if (hasTarget || persistent)
            return;

        float elapsedTime = Time.time - startTime;

        // Fading starts fadeOutDuration before the end. Example: duration 2 and fadeOutDuration
        // 0.8 start the fade at 1.2 s, so the tween has time to finish before the Destroy at 2 s.
        // If duration is shorter than fadeOutDuration, the fade starts on the first frame after
        // animate-in.
        float fadeStartTime = duration - fadeOutDuration;

        // Move text in float direction while still alive
        if (elapsedTime < duration)
        {
            // floatSpeed is scaled by 100 to give pixels per second. Example: 0.08 * 100 = 8 units
            // per second along floatDirection, and a diagonal corner direction has length 1, so it
            // also moves 8 units per second.
            rectTransform.localPosition += (Vector3)floatDirection * floatSpeed * 100f * Time.deltaTime;
            // Re-clamping every frame stops the text at the edge, and it also zeroes the blocked
            // axis of floatDirection so the text stops pushing against that edge.
            ClampToScreen();
        }

        // Smooth fade + scale down over time
        if (elapsedTime > fadeStartTime && !isFadingOut)
        {
            isFadingOut = true;

            // Use DOTween for smooth fade-out
            canvasGroup.DOFade(0f, fadeOutDuration).SetEase(fadeOutEase);
            transform.DOScale(Vector3.one * GameFloatingTextScale * 0.8f, fadeOutDuration).SetEase(fadeOutEase);
        }

        // Destroy when done
        if (elapsedTime >= duration)
        {
            Destroy(gameObject);
        }
    }

    void OnDestroy()
    {
        // Fire target callback synchronously before removing from active list
        if (hasTarget && !callbackFired && onReachedTarget != null)
        {
            callbackFired = true;
            // Exceptions are caught here so that a failing callback cannot stop the removal from
            // the active list below.
            try { onReachedTarget(); }
            catch (System.Exception ex) { Debug.LogWarning($"[FloatingText] onReachedTarget failed in OnDestroy: {ex.Message}"); }
            onReachedTarget = null;
        }

        // Without this removal, destroyed instances would stay in the list and would only be
        // skipped by the null check in the overlap loop.
        activeFloatingTexts.Remove(this);

        // Kill active tweens on this transform
        DOTween.Kill(transform);
    }
}
