using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holographic scrolling text panel effect for UI.
/// Displays text with a matrix-style glitch reveal effect where each segment
/// cycles through random symbols before revealing the actual text.
/// Controls the HolographicScrollingTextPanel shader through a per-instance material copy.
/// </summary>
[RequireComponent(typeof(Graphic))]
public class HolographicScrollingTextPanel : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The background panel with the HolographicScrollingTextPanel shader")]
    [SerializeField]
    private Graphic backgroundPanel;

    [Tooltip("The TextMeshProUGUI component for displaying text")]
    [SerializeField]
    private TextMeshProUGUI textDisplay;

    [Tooltip("The ScrollRect component for scrolling")]
    [SerializeField]
    private ScrollRect scrollRect;

    [Tooltip("The content RectTransform inside the scroll view")]
    [SerializeField]
    private RectTransform contentRect;

    [Tooltip("Canvas group for fading the scroll view content (optional - will be created if not assigned)")]
    [SerializeField]
    private CanvasGroup scrollViewCanvasGroup;

    [Tooltip("When enabled, override incoming text and display only glitch characters - nothing readable. Text structure (spaces, newlines) is preserved.")]
    [SerializeField]
    private bool glitchOnlyMode = false;

    /// <summary>
    /// How text is revealed during the matrix glitch effect.
    /// Switches the reveal granularity: per character, word, line, paragraph, or fixed-size chunks.
    /// </summary>
    public enum RevealMode
    {
        Character,
        Word,
        Line,
        Paragraph,
        Chunk
    }

    [Header("Matrix Glitch Effect")]
    [Tooltip("How to reveal text - by character, word, line, paragraph, or chunk")]
    [SerializeField]
    private RevealMode revealMode = RevealMode.Line;

    [Tooltip("Number of characters per chunk (only used in Chunk mode)")]
    [Range(5, 100)]
    [SerializeField]
    private int chunkSize = 20;

    [Tooltip("Characters used for the glitch reveal effect")]
    [SerializeField]
    private string glitchCharacters = "アイウエオカキクケコサシスセソタチツテト0123456789@#$%&*<>{}[]|\\~`^";

    [Tooltip("Number of glitch iterations before revealing actual text")]
    [Range(1, 15)]
    [SerializeField]
    private int glitchIterations = 5;

    [Tooltip("Time between glitch updates (seconds)")]
    [Range(0.01f, 0.15f)]
    [SerializeField]
    private float glitchSpeed = 0.03f;

    [Tooltip("Color of glitch characters")]
    [SerializeField]
    private Color glitchColor = new Color(0f, 1f, 0.5f, 1f);

    [Tooltip("Final text color after reveal")]
    [SerializeField]
    private Color textColor = new Color(0.7f, 0.9f, 1f, 1f);

    [Tooltip("Enable random brightness variation on glitch chars")]
    [SerializeField]
    private bool glitchBrightnessVariation = true;

    [Header("Auto-Detect Mode")]
    [Tooltip("Automatically detect when text is added to the TextDisplay and trigger reveal effect")]
    [SerializeField]
    private bool autoDetectTextChanges = true;

    [Tooltip("How often to check for text changes (seconds)")]
    [Range(0.016f, 0.1f)]
    [SerializeField]
    private float textCheckInterval = 0.05f;

    [Header("Scrolling")]
    [Tooltip("Auto-scroll to bottom when new text is added")]
    [SerializeField]
    private bool autoScroll = true;

    [Tooltip("Scroll progressively during reveal (keeps new content visible)")]
    [SerializeField]
    private bool progressiveScroll = true;

    [Tooltip("How often to update scroll during reveal")]
    [Range(0.05f, 0.3f)]
    [SerializeField]
    private float progressiveScrollInterval = 0.1f;

    [Tooltip("Smooth scroll duration")]
    [Range(0.05f, 0.5f)]
    [SerializeField]
    private float scrollDuration = 0.15f;

    [Tooltip("Delay before final scroll after text is added")]
    [Range(0f, 0.3f)]
    [SerializeField]
    private float scrollDelay = 0.02f;

    [Header("Progress Indicator")]
    [Tooltip("Current progress (0-1)")]
    [Range(0f, 1f)]
    [SerializeField]
    private float progress = 0f;

    [Header("Progress Colors")]
    [SerializeField]
    private Color progressColor1 = new Color(0f, 0.85f, 1f, 1f);

    [SerializeField]
    private Color progressColor2 = new Color(0.5f, 0.2f, 1f, 1f);

    [Header("Animation Settings")]
    [Tooltip("Duration of panel fade transitions")]
    [SerializeField]
    private float transitionDuration = 0.4f;

    [Tooltip("Duration of glitch effect during transitions")]
    [SerializeField]
    private float glitchTransitionDuration = 0.2f;

    [Tooltip("Glitch strength during transitions")]
    [Range(0f, 1f)]
    [SerializeField]
    private float transitionGlitchStrength = 0.5f;

    [Header("Debug")]
    [SerializeField]
    private bool debugMode = true;

    [TextArea(3, 5)]
    [SerializeField]
    private string debugTextToAdd = "This is a test message that will be revealed with the matrix glitch effect. Each character appears through a cascade of random symbols.";

    private Material panelMaterial;
    private Coroutine revealCoroutine;
    private Coroutine scrollCoroutine;
    private Coroutine progressCoroutine;
    private Coroutine textMonitorCoroutine;
    private Coroutine fadeCoroutine;

    private StringBuilder fullText = new StringBuilder();
    private StringBuilder revealedText = new StringBuilder();

    private float baseGlowIntensity;
    private float baseLeadingEdgeGlow;
    private bool isRevealing = false;
    private bool isMonitoring = false;
    private string lastKnownText = "";
    private bool isVisible = true;

    // Cached shader property IDs — avoids string hashing on every SetFloat call
    static readonly int PropProgress              = Shader.PropertyToID("_Progress");
    static readonly int PropFadeAmount            = Shader.PropertyToID("_FadeAmount");
    static readonly int PropEnableGlitch          = Shader.PropertyToID("_EnableGlitch");
    static readonly int PropGlitchStrength        = Shader.PropertyToID("_GlitchStrength");
    static readonly int PropProgressColor1        = Shader.PropertyToID("_ProgressColor1");
    static readonly int PropProgressColor2        = Shader.PropertyToID("_ProgressColor2");
    static readonly int PropProgressGlowIntensity = Shader.PropertyToID("_ProgressGlowIntensity");
    static readonly int PropLeadingEdgeGlow       = Shader.PropertyToID("_LeadingEdgeGlow");

    // Glitch-only mode state
    private string glitchOnlyFrozenPrefix = ""; // Already revealed glitch chars (frozen)
    private StringBuilder glitchBuilder = new StringBuilder(512); // Reusable builder to avoid GC alloc on every glitch frame
    private string[] glitchColorPalette = new string[8]; // Pre-built hex color strings, rebuilt on color change

    public float Progress => progress;
    public bool IsRevealing => isRevealing;
    public string FullText => fullText.ToString();
    public bool IsVisible => isVisible;

    private void Awake()
    {
        // Auto-find components if not assigned
        if (backgroundPanel == null)
        {
            backgroundPanel = GetComponent<Graphic>();
        }

        // Find the material from the background panel
        if (backgroundPanel != null && backgroundPanel.material != null)
        {
            // A shader with a different name is still used, with a warning. Each material setter
            // checks HasProperty, so missing properties are skipped.
            if (!backgroundPanel.material.shader.name.Contains("HolographicScrollingTextPanel"))
            {
                Debug.LogWarning("HolographicScrollingTextPanel: Background panel is using '" + backgroundPanel.material.shader.name
                               + "' shader. Please assign a material with the 'UI/HolographicScrollingTextPanel' shader for full functionality.");
            }

            // Create a copy of the material to avoid modifying the shared asset
            panelMaterial = new Material(backgroundPanel.material);
            backgroundPanel.material = panelMaterial;

            // Cache base values
            if (panelMaterial.HasProperty(PropProgressGlowIntensity))
            {
                baseGlowIntensity = panelMaterial.GetFloat(PropProgressGlowIntensity);
            }
            else
            {
                // These fallbacks are used only when the shader lacks the property.
                baseGlowIntensity = 2f; // Default
            }

            if (panelMaterial.HasProperty(PropLeadingEdgeGlow))
            {
                baseLeadingEdgeGlow = panelMaterial.GetFloat(PropLeadingEdgeGlow);
            }
            else
            {
                baseLeadingEdgeGlow = 3f; // Default
            }
        }
        else
        {
            Debug.LogError("HolographicScrollingTextPanel: No material assigned to background panel!");
            // Without a material the component turns itself off. OnEnable, Start and Update
            // callbacks stop running, so monitoring never starts.
            enabled = false;
            return;
        }

        // Initialize material properties
        SetProgressColors(progressColor1, progressColor2);
        SetProgress(0f);

        // Pre-allocate the color palette used by GetGlitchedSegment
        RebuildGlitchColorPalette();

        // Initialize text state
        if (textDisplay != null)
        {
            // Text that is already in the component becomes the baseline, so the first poll does
            // not animate it as new input.
            lastKnownText = textDisplay.text ?? "";
            revealedText.Clear();
            revealedText.Append(lastKnownText);
            fullText.Clear();
            fullText.Append(lastKnownText);
        }

        // Find or create canvas group for scroll view
        if (scrollViewCanvasGroup == null && scrollRect != null)
        {
            scrollViewCanvasGroup = scrollRect.GetComponent<CanvasGroup>();
            if (scrollViewCanvasGroup == null)
            {
                scrollViewCanvasGroup = scrollRect.gameObject.AddComponent<CanvasGroup>();
            }
        }
    }

    private void Start()
    {
        // Start auto-detect monitoring
        if (autoDetectTextChanges && textDisplay != null)
        {
            StartTextMonitoring();
        }
    }

    private void OnEnable()
    {
        if (autoDetectTextChanges && textDisplay != null && !isMonitoring)
        {
            StartTextMonitoring();
        }
    }

    private void OnDisable()
    {
        StopTextMonitoring();
    }

    private void OnDestroy()
    {
        if (panelMaterial != null)
        {
            // Destroy is deferred and only valid in play mode. Outside play mode the copy has to
            // be removed with DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(panelMaterial);
            }
            else
            {
                DestroyImmediate(panelMaterial);
            }
        }
    }

    #region Public API

    /// <summary>
    /// Add new text with the matrix glitch reveal effect.
    /// New text is revealed segment-by-segment with glitch cascade animation.
    /// Use this for incremental updates like file opens, saves, etc.
    /// </summary>
    /// <param name="newText">The text to append</param>
    /// <param name="addNewLine">Whether to add a newline before the new text</param>
    /// <param name="setActive">If true, automatically activate the panel in case it is inactive</param>
    public void AddText(string newText, bool addNewLine = true, bool setActive = false)
    {
        if (string.IsNullOrEmpty(newText)) return;

        // Coroutines cannot start on an inactive object. Text added while inactive is dropped, not
        // queued, unless setActive turns the object on first.
        if (!gameObject.activeInHierarchy)
            if (!setActive)
            {
                return;
            }
            else
                gameObject.SetActive(true);


        int startIndex = fullText.Length;

        // A separator is added only when text already exists, so the first line never starts with
        // an empty line.
        if (addNewLine && fullText.Length > 0)
        {
            fullText.Append("\n");
        }

        fullText.Append(newText);
        // The new length covers the separating newline when one was added, so the newline is
        // revealed together with the new text.
        int newLength = fullText.Length - startIndex;

        if (glitchOnlyMode)
        {
            GlitchOnlyDisplayImmediate(startIndex, newLength);
            return;
        }

        if (revealCoroutine != null)
        {
            StopCoroutine(revealCoroutine);
        }

        revealCoroutine = StartCoroutine(RevealTextWithGlitch(startIndex, newLength));
    }

    /// <summary>
    /// Add new text immediately without glitch effect.
    /// Still updates fullText and displays immediately.
    /// </summary>
    /// <param name="newText">The text to append</param>
    /// <param name="addNewLine">Whether to add a newline before the new text</param>
    public void AddTextImmediate(string newText, bool addNewLine = true)
    {
        if (string.IsNullOrEmpty(newText)) return;

        if (addNewLine && fullText.Length > 0)
        {
            fullText.Append("\n");
        }

        fullText.Append(newText);
        UpdateTextDisplay(fullText.ToString());
        if (textDisplay != null)
        {
            lastKnownText = textDisplay.text ?? "";
            revealedText.Clear();
            revealedText.Append(lastKnownText);
        }

        if (autoScroll)
        {
            ScrollToBottom();
        }
    }

    /// <summary>
    /// Clear all text
    /// </summary>
    public void ClearText()
    {
        if (revealCoroutine != null)
        {
            StopCoroutine(revealCoroutine);
            revealCoroutine = null;
        }

        fullText.Clear();
        glitchOnlyFrozenPrefix = "";

        if (textDisplay != null)
        {
            textDisplay.text = "";
        }

        isRevealing = false;
    }

    /// <summary>
    /// Set the progress indicator value (0-1)
    /// This animates the beam/indicator on the right side of the panel
    /// </summary>
    public void SetProgressValue(float value)
    {
        // The value is clamped to 0..1 before it is stored and sent to the shader.
        progress = Mathf.Clamp01(value);
        SetProgress(progress);
    }

    /// <summary>
    /// Animate progress from current value to target over duration
    /// </summary>
    public void AnimateProgressTo(float targetValue, float duration)
    {
        if (progressCoroutine != null)
        {
            StopCoroutine(progressCoroutine);
        }
        progressCoroutine = StartCoroutine(DoAnimateProgress(targetValue, duration));
    }

    /// <summary>
    /// Set the progress indicator colors
    /// </summary>
    public void SetProgressColors(Color color1, Color color2)
    {
        progressColor1 = color1;
        progressColor2 = color2;

        if (panelMaterial != null)
        {
            if (panelMaterial.HasProperty(PropProgressColor1))
            {
                panelMaterial.SetColor(PropProgressColor1, color1);
            }
            if (panelMaterial.HasProperty(PropProgressColor2))
            {
                panelMaterial.SetColor(PropProgressColor2, color2);
            }
        }
    }

    /// <summary>
    /// Trigger a glitch effect on the panel
    /// </summary>
    public void TriggerGlitch(float strength = 0.5f, float duration = 0.2f)
    {
        StartCoroutine(GlitchBurst(strength, duration));
    }

    /// <summary>
    /// Smoothly scroll to bottom
    /// </summary>
    public void ScrollToBottom()
    {
        if (scrollCoroutine != null)
        {
            StopCoroutine(scrollCoroutine);
        }
        scrollCoroutine = StartCoroutine(SmoothScrollToBottom());
    }

    /// <summary>
    /// Set custom glitch characters used during reveal animation.
    /// </summary>
    public void SetGlitchCharacters(string characters)
    {
        if (!string.IsNullOrEmpty(characters))
            glitchCharacters = characters;
    }

    /// <summary>
    /// Toggle glitch-only mode at runtime.
    /// When enabled, existing text is immediately replaced with random glitch characters
    /// (preserving spaces/newlines). Incoming text is glitch-only from the start.
    /// </summary>
    public void SetGlitchOnlyMode(bool enabled)
    {
        glitchOnlyMode = enabled;

        if (enabled && fullText.Length > 0)
        {
            // Immediately glitch out all currently displayed text
            glitchOnlyFrozenPrefix = "";
            GlitchOnlyDisplayImmediate(startIndex: 0, newLength: fullText.Length);
        }
    }

    /// <summary>
    /// Returns whether glitch-only mode is currently active.
    /// </summary>
    public bool GlitchOnlyMode => glitchOnlyMode;

    /// <summary>
    /// Set the reveal mode (character, word, line, paragraph, or chunk).
    /// Switches how text is split and revealed during the glitch animation.
    /// </summary>
    public void SetRevealMode(RevealMode mode, int customChunkSize = 20)
    {
        revealMode = mode;
        // The lower bound of 5 matches the inspector range on chunkSize.
        chunkSize = Mathf.Max(5, customChunkSize);
    }

    /// <summary>
    /// Returns the current reveal mode.
    /// </summary>
    public RevealMode CurrentRevealMode => revealMode;

    /// <summary>
    /// Enable or disable automatic text change detection.
    /// When disabled, only AddText() triggers the reveal effect.
    /// </summary>
    public void SetAutoDetect(bool enabled)
    {
        autoDetectTextChanges = enabled;
        if (enabled && !isMonitoring)
            StartTextMonitoring();
        else if (!enabled)
            StopTextMonitoring();
    }

    /// <summary>
    /// Force synchronization of internal state with current TextMeshPro content.
    /// Useful when text is set directly on the text component
    /// and auto-detect needs to treat the current text as the baseline.
    /// Resets fullText and lastKnownText so monitoring starts fresh from the current state.
    /// </summary>
    public void SyncTextState()
    {
        if (textDisplay != null)
        {
            lastKnownText = textDisplay.text ?? "";
            revealedText.Clear();
            revealedText.Append(lastKnownText);
            fullText.Clear();
            fullText.Append(lastKnownText);
        }
    }

    /// <summary>
    /// Fade the panel in or out with visual effects
    /// </summary>
    public void FadePanel(bool fadeIn)
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
        }
        fadeCoroutine = StartCoroutine(DoFadePanelWithEffects(fadeIn));
    }

    /// <summary>
    /// Fade in the panel
    /// </summary>
    public void FadeIn()
    {
        FadePanel(true);
    }

    /// <summary>
    /// Fade out the panel
    /// </summary>
    public void FadeOut()
    {
        FadePanel(false);
    }

    /// <summary>
    /// Set panel visibility instantly without animation
    /// </summary>
    public void SetVisible(bool visible)
    {
        isVisible = visible;

        if (panelMaterial != null && panelMaterial.HasProperty(PropFadeAmount))
        {
            panelMaterial.SetFloat(PropFadeAmount, visible ? 1f : 0f);
        }

        if (scrollViewCanvasGroup != null)
        {
            scrollViewCanvasGroup.alpha = visible ? 1f : 0f;
        }
    }

    #endregion

    #region Core Coroutines

    private IEnumerator RevealTextWithGlitch(int startIndex, int length)
    {
        isRevealing = true;
        // This is a snapshot of the whole buffer taken when the reveal starts. If AddText is
        // called again, this coroutine is stopped and a new one starts with a later startIndex, so
        // the unfinished part is shown as plain, revealed text from then on.
        string targetText = fullText.ToString();
        string segmentToReveal = targetText.Substring(startIndex, length);

        // Split segment into segments according to reveal mode
        var segments = SplitIntoSegments(segmentToReveal);
        int totalSegments = segments.Count;

        // Track progress for each segment (how many glitch frames it's gone through)
        int[] segmentProgress = new int[totalSegments];
        bool[] segmentRevealed = new bool[totalSegments];

        // Index of the furthest segment that has started revealing
        int currentSegmentIndex = 0;

        // Progressive scroll tracking
        int lastScrolledSegment = -1;
        float timeSinceLastScroll = 0f;
        bool allRevealed = false;

        // Each pass is one glitch frame, and frames are spaced glitchSpeed seconds apart.
        while (!allRevealed)
        {
            StringBuilder sb = new StringBuilder();

            // Start with existing text (before our new segment)
            if (startIndex > 0)
            {
                sb.Append("<color=#");
                sb.Append(ColorUtility.ToHtmlStringRGB(textColor));
                sb.Append(">");
                sb.Append(targetText.Substring(0, startIndex));
                sb.Append("</color>");
            }

            // Build the display for our new segment
            for (int i = 0; i < totalSegments; i++)
            {
                string segment = segments[i];

                if (segmentRevealed[i])
                {
                    // Fully revealed - show actual segment
                    sb.Append("<color=#");
                    sb.Append(ColorUtility.ToHtmlStringRGB(textColor));
                    sb.Append(">");
                    sb.Append(segment);
                    sb.Append("</color>");
                }
                else if (i <= currentSegmentIndex)
                {
                    // Currently revealing - show glitch segment
                    segmentProgress[i]++;

                    // A segment shows its real text after glitchIterations frames. At the defaults
                    // of 5 iterations and 0.03 s per frame that takes about 0.15 s, plus the time
                    // spent waiting for earlier segments to start.
                    if (segmentProgress[i] >= glitchIterations)
                    {
                        segmentRevealed[i] = true;
                        sb.Append("<color=#");
                        sb.Append(ColorUtility.ToHtmlStringRGB(textColor));
                        sb.Append(">");
                        sb.Append(segment);
                        sb.Append("</color>");
                    }
                    else
                    {
                        // Show glitch characters for whole segment
                        sb.Append(GetGlitchedSegment(segment));
                    }
                }
                else
                {
                    // Not yet started - show invisible placeholder to maintain layout
                    // This prevents layout shift as segments get revealed
                    sb.Append(new string(' ', segment.Length));
                }
            }

            UpdateTextDisplay(sb.ToString(), skipLayoutRebuild: false);

            // Progressive scroll: Update scroll position as content expands
            timeSinceLastScroll += glitchSpeed;
            if (autoScroll && progressiveScroll &&
                timeSinceLastScroll >= progressiveScrollInterval &&
                currentSegmentIndex > lastScrolledSegment)
            {
                // Force layout rebuild before scrolling for accurate positioning
                if (contentRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                }
                ScrollToBottomImmediate();
                lastScrolledSegment = currentSegmentIndex;
                timeSinceLastScroll = 0f;
            }

            // Move to next segment when current is revealed or after enough glitch time
            if (currentSegmentIndex < totalSegments - 1)
            {
                // A segment lets the next one start once it is half way through its glitch frames,
                // so segments overlap in a cascade. Integer division applies: with 5 iterations
                // the next segment starts after 2 frames, and with 1 iteration 1 / 2 is 0, so a
                // new segment starts every frame. At most one new segment starts per frame.
                bool shouldAdvance = segmentRevealed[currentSegmentIndex] ||
                                     segmentProgress[currentSegmentIndex] >= glitchIterations / 2;

                if (shouldAdvance)
                {
                    currentSegmentIndex++;
                }
            }

            // Check if all segments are revealed
            allRevealed = true;
            for (int i = 0; i < totalSegments; i++)
            {
                if (!segmentRevealed[i])
                {
                    allRevealed = false;
                    break;
                }
            }

            yield return new WaitForSeconds(glitchSpeed);
        }

        // Ensure final text is displayed in full color
        UpdateTextDisplay("<color=#" + ColorUtility.ToHtmlStringRGB(textColor) + ">" + targetText + "</color>");
        if (textDisplay != null)
        {
            lastKnownText = textDisplay.text ?? "";
            revealedText.Clear();
            revealedText.Append(lastKnownText);
        }

        // Final scroll with delay to ensure everything is fully rendered
        if (autoScroll)
        {
            // Wait briefly for text to fully render and layout to update
            yield return new WaitForSeconds(scrollDelay);

            // Force layout rebuild before scrolling to ensure scroll range is correct
            if (contentRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
            }

            ScrollToBottom();
        }

        isRevealing = false;
        revealCoroutine = null;
    }
    
    #endregion

    #region Helpers

    private List<string> SplitIntoSegments(string text)
    {
        var segments = new List<string>();

        switch (revealMode)
        {
            case RevealMode.Character:
                // Split by each character
                foreach (char c in text)
                {
                    segments.Add(c.ToString());
                }
                break;

            case RevealMode.Word:
                // Split by words (preserving spaces)
                string[] words = System.Text.RegularExpressions.Regex.Split(text, @"(?<=\s)");
                foreach (string word in words)
                {
                    if (!string.IsNullOrEmpty(word))
                        segments.Add(word);
                }
                break;

            case RevealMode.Line:
                // Split by lines
                string[] lines = text.Split(new[] { "\r\n", "\n", "\r" }, System.StringSplitOptions.None);
                for (int i = 0; i < lines.Length; i++)
                {
                    segments.Add(lines[i]);
                    if (i < lines.Length - 1) // Don't add newline after last line
                        segments.Add("\n");
                }
                break;

            case RevealMode.Paragraph:
                // Split by paragraphs (double newlines)
                string[] paragraphs = System.Text.RegularExpressions.Regex.Split(text, @"(\r?\n\r?\n)");
                foreach (string paragraph in paragraphs)
                {
                    if (!string.IsNullOrEmpty(paragraph))
                        segments.Add(paragraph);
                }
                break;

            case RevealMode.Chunk:
                // Split by fixed N-character chunks
                for (int i = 0; i < text.Length; i += chunkSize)
                {
                    int length = Mathf.Min(chunkSize, text.Length - i);
                    segments.Add(text.Substring(i, length));
                }
                break;
        }

        // Fallback: ensure at least one segment
        if (segments.Count == 0 && !string.IsNullOrEmpty(text))
        {
            segments.Add(text);
        }

        return segments;
    }

    private void RebuildGlitchColorPalette()
    {
        // An empty palette is left alone. This also guards the division by Length - 1 below from a
        // zero length, though a single-slot palette would still divide by zero.
        if (glitchColorPalette == null || glitchColorPalette.Length == 0) return;

        string baseHex = ColorUtility.ToHtmlStringRGBA(glitchColor);
        for (int i = 0; i < glitchColorPalette.Length; i++)
        {
            if (glitchBrightnessVariation)
            {
                float brightness = Mathf.Lerp(0.5f, 1.3f, (float)i / (glitchColorPalette.Length - 1));
                // Brightness runs from 0.5 for slot 0 to 1.3 for the last slot. With 8 slots the
                // step is 0.8 / 7, about 0.114, so slot 3 is about 0.843. Channels are clamped so
                // that factors above 1 saturate instead of going past 1.
                Color bright = new Color(
                    Mathf.Clamp01(glitchColor.r * brightness),
                    Mathf.Clamp01(glitchColor.g * brightness),
                    Mathf.Clamp01(glitchColor.b * brightness),
                    glitchColor.a);
                glitchColorPalette[i] = ColorUtility.ToHtmlStringRGBA(bright);
            }
            else
            {
                glitchColorPalette[i] = baseHex; // All same color when variation disabled
            }
        }
    }

    private string GetGlitchedSegment(string segment)
    {
        glitchBuilder.Clear();
        // The capacity is sized for twice the segment length and rounded up to a power of two. For
        // example, 10 characters need 20, so the capacity becomes 32.
        if (glitchBuilder.Capacity < segment.Length * 2)
            glitchBuilder.Capacity = Mathf.NextPowerOfTwo(segment.Length * 2);

        // The palette is filled lazily here in case it has not been built yet. An empty slot 0
        // means it has not been built.
        if (glitchColorPalette[0] == null)
            RebuildGlitchColorPalette();

        // When brightness variation is off all slots share the same string — skip Random.Range per char
        if (!glitchBrightnessVariation)
        {
            string hex = glitchColorPalette[0];
            glitchBuilder.Append("<color=#").Append(hex).Append(">");
            foreach (char originalChar in segment)
            {
                // Whitespace passes through unchanged so that the glitched text wraps and breaks
                // lines exactly like the real text.
                if (originalChar == ' ' || originalChar == '\n' || originalChar == '\r' || originalChar == '\t')
                    glitchBuilder.Append(originalChar);
                else
                    glitchBuilder.Append(GetRandomGlitchChar(originalChar));
            }
            glitchBuilder.Append("</color>");
            return glitchBuilder.ToString();
        }

        foreach (char originalChar in segment)
        {
            if (originalChar == ' ' || originalChar == '\n' || originalChar == '\r' || originalChar == '\t')
            {
                glitchBuilder.Append(originalChar);
            }
            else
            {
                // With brightness variation on, every glitch character gets its own color tag and
                // a randomly chosen palette shade.
                string hex = glitchColorPalette[Random.Range(0, glitchColorPalette.Length)];
                glitchBuilder.Append("<color=#").Append(hex).Append(">").Append(GetRandomGlitchChar(originalChar)).Append("</color>");
            }
        }

        return glitchBuilder.ToString();
    }

    private char GetRandomGlitchChar(char targetChar)
    {
        // Preserve structural characters
        if (targetChar == ' ' || targetChar == '\n' || targetChar == '\r')
            return targetChar;

        // If the glitch set is empty, the original character is returned, so a reveal shows the
        // real text and does not throw.
        if (string.IsNullOrEmpty(glitchCharacters)) return targetChar;
        return glitchCharacters[Random.Range(0, glitchCharacters.Length)];
    }

    /// <summary>
    /// Replaces the given range of text with random glitch characters immediately.
    /// Space/newline structure is preserved. New incoming text is also glitch-only.
    /// </summary>
    private void GlitchOnlyDisplayImmediate(int startIndex, int newLength)
    {
        // The already-frozen prefix (previous additions) stays as-is
        string prefix = glitchOnlyFrozenPrefix;

        // The new segment gets immediately converted to glitch chars (structure preserved)
        string newSegment = fullText.ToString(startIndex, newLength);
        string glitchedSegment = GetGlitchedCharsOnly(newSegment);

        // Glitched output builds up. Earlier additions stay frozen with the same random
        // characters, and only the new range gets new ones.
        glitchOnlyFrozenPrefix = prefix + glitchedSegment;

        textDisplay.text = glitchOnlyFrozenPrefix;
        // The glitched text becomes the known baseline, so the monitor does not treat its own
        // replacement as new input and glitch it again.
        lastKnownText = textDisplay.text;

        // Immediate scroll (no glitch reveal delay to worry about)
        if (autoScroll && scrollRect != null)
        {
            // A normalized position of 0 is the bottom of a ScrollRect. This jumps there at once
            // because there is no animation to wait for.
            scrollRect.verticalNormalizedPosition = 0f;
        }
    }

    /// <summary>
    /// Returns a string where every non-whitespace character is replaced
    /// with a random glitch character. Whitespace is preserved.
    /// </summary>
    private string GetGlitchedCharsOnly(string text)
    {
        glitchBuilder.Clear();
        if (glitchBuilder.Capacity < text.Length)
            glitchBuilder.Capacity = Mathf.NextPowerOfTwo(text.Length);

        foreach (char c in text)
        {
            if (c == ' ' || c == '\n' || c == '\r' || c == '\t')
                glitchBuilder.Append(c);
            else
                glitchBuilder.Append(glitchCharacters[Random.Range(0, glitchCharacters.Length)]);
        }

        return glitchBuilder.ToString();
    }

    private void UpdateTextDisplay(string text, bool skipLayoutRebuild = false)
    {
        if (textDisplay == null) return;

        textDisplay.text = text;

        // Force layout rebuild
        if (!skipLayoutRebuild && contentRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
        }
    }

    private IEnumerator SmoothScrollToBottom()
    {
        if (scrollRect == null) yield break;

        // Wait a frame for layout to update
        yield return null;

        float startPos = scrollRect.verticalNormalizedPosition;
        float elapsed = 0f;

        while (elapsed < scrollDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / scrollDuration);
            // This eases from the current position to 0, the bottom, over scrollDuration.
            scrollRect.verticalNormalizedPosition = Mathf.Lerp(startPos, 0f, t);
            yield return null;
        }

        // Snaps exactly to the bottom, because the last eased step can stop just short of it.
        scrollRect.verticalNormalizedPosition = 0f;
        scrollCoroutine = null;
    }

    private IEnumerator DoAnimateProgress(float targetValue, float duration)
    {
        float startValue = progress;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            progress = Mathf.Lerp(startValue, targetValue, t);
            SetProgress(progress);
            yield return null;
        }

        // Snaps to the exact target after the last eased frame. A duration of 0 or less skips the
        // loop and sets the target at once.
        progress = targetValue;
        SetProgress(progress);
        progressCoroutine = null;
    }

    private IEnumerator DoFadePanelWithEffects(bool fadeIn)
    {
        // Trigger glitch at start
        SetGlitch(true, transitionGlitchStrength);

        float startPanelFade = 1f;
        float startTextFade = 1f;

        if (panelMaterial != null && panelMaterial.HasProperty(PropFadeAmount))
        {
            startPanelFade = panelMaterial.GetFloat(PropFadeAmount);
        }

        if (scrollViewCanvasGroup != null)
        {
            startTextFade = scrollViewCanvasGroup.alpha;
        }

        float endFade = fadeIn ? 1f : 0f;

        // Glitch phase 1 (first half of transition)
        float elapsed = 0f;
        // The panel glitches on its own for half the glitch duration before the fade starts. The
        // other half runs after the fade ends.
        yield return new WaitForSeconds(glitchTransitionDuration * 0.5f);

        // Transition
        while (elapsed < transitionDuration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.SmoothStep(0f, 1f, elapsed / transitionDuration);

            // Update panel fade
            float panelFade = Mathf.Lerp(fadeIn ? 0f : startPanelFade, endFade, t);
            if (panelMaterial != null && panelMaterial.HasProperty(PropFadeAmount))
            {
                panelMaterial.SetFloat(PropFadeAmount, panelFade);
            }

            // Update text fade
            if (scrollViewCanvasGroup != null)
            {
                scrollViewCanvasGroup.alpha = Mathf.Lerp(fadeIn ? 0f : startTextFade, endFade, t);
            }

            yield return null;
        }

        // Ensure final values
        if (panelMaterial != null && panelMaterial.HasProperty(PropFadeAmount))
        {
            panelMaterial.SetFloat(PropFadeAmount, endFade);
        }
        if (scrollViewCanvasGroup != null)
        {
            scrollViewCanvasGroup.alpha = endFade;
        }

        // Glitch phase 2 (second half of transition)
        yield return new WaitForSeconds(glitchTransitionDuration * 0.5f);
        SetGlitch(false, 0f);

        // IsVisible changes only once the whole transition is over, and an interrupted fade never
        // sets it.
        isVisible = fadeIn;
        fadeCoroutine = null;
    }

    private IEnumerator GlitchBurst(float strength, float duration)
    {
        SetGlitch(true, strength);
        yield return new WaitForSeconds(duration);
        SetGlitch(false, 0f);
    }

    #endregion

    #region Material Control

    private void SetProgress(float value)
    {
        if (panelMaterial != null && panelMaterial.HasProperty(PropProgress))
        {
            panelMaterial.SetFloat(PropProgress, value);
        }
    }

    private void SetGlitch(bool enabled, float strength)
    {
        if (panelMaterial != null)
        {
            if (panelMaterial.HasProperty(PropEnableGlitch))
            {
                panelMaterial.SetFloat(PropEnableGlitch, enabled ? 1f : 0f);
            }
            if (panelMaterial.HasProperty(PropGlitchStrength))
            {
                panelMaterial.SetFloat(PropGlitchStrength, strength);
            }
        }
    }
    private void StartTextMonitoring()
    {
        if (textMonitorCoroutine != null)
        {
            StopCoroutine(textMonitorCoroutine);
        }
        textMonitorCoroutine = StartCoroutine(MonitorTextChanges());
        // isMonitoring stops OnEnable from starting a second poll. Start also calls this after
        // OnEnable, and the existing coroutine is stopped first, so only one poll runs.
        isMonitoring = true;

    }

    private void StopTextMonitoring()
    {
        if (textMonitorCoroutine != null)
        {
            StopCoroutine(textMonitorCoroutine);
            textMonitorCoroutine = null;
        }
        isMonitoring = false;
    }

    private IEnumerator MonitorTextChanges()
    {
        // The wait object is created once per monitoring run. A changed textCheckInterval takes
        // effect only when monitoring is restarted.
        WaitForSeconds waitTime = new WaitForSeconds(textCheckInterval);

        while (true)
        {
            // Polling pauses while any reveal runs. Edits made in the meantime are compared
            // against lastKnownText after the reveal ends, and only then is the text treated as
            // appended or replaced.
            if (textDisplay != null && !isRevealing)
            {
                string currentText = textDisplay.text ?? "";

                // Check if text has changed
                if (currentText != lastKnownText)
                {
                    if (glitchOnlyMode)
                    {
                        // Glitch-only mode: just churn the whole display as random chars,
                        // preserving spaces/newlines. No per-segment reveal needed.
                        fullText.Clear();
                        fullText.Append(currentText);
                        glitchOnlyFrozenPrefix = "";
                        // In glitch-only mode a changed display is re-glitched as a whole. The
                        // frozen prefix is cleared first so the previous glitch output is not
                        // doubled up.
                        GlitchOnlyDisplayImmediate(0, fullText.Length);
                    }
                    else if (currentText.Length > lastKnownText.Length && currentText.StartsWith(lastKnownText))
                    {
                        // New text was appended - trigger reveal animation
                        string newText = currentText.Substring(lastKnownText.Length);
                        int startIndex = lastKnownText.Length;

                        // Update full text tracking
                        fullText.Clear();
                        fullText.Append(currentText);
                        lastKnownText = currentText;

                        // Start reveal animation for new portion
                        if (revealCoroutine != null)
                        {
                            StopCoroutine(revealCoroutine);
                        }
                        revealCoroutine = StartCoroutine(RevealNewTextAutoDetect(startIndex, newText));
                    }
                    else
                    {
                        // Text changed in other ways (clear, replace, etc.) - no animation
                        lastKnownText = currentText;
                        fullText.Clear();
                        fullText.Append(currentText);
                        // After a replace or a clear, the whole new text becomes the revealed
                        // baseline for later appends.
                        revealedText.Clear();
                        revealedText.Append(currentText);
                    }
                }
            }

            yield return waitTime;
        }
    }

    private IEnumerator RevealNewTextAutoDetect(int startIndex, string newText)
    {
        isRevealing = true;

        // Split new text into segments according to reveal mode
        var segments = SplitIntoSegments(newText);
        int totalSegments = segments.Count;

        int[] segmentProgress = new int[totalSegments];
        bool[] segmentRevealed = new bool[totalSegments];
        int currentSegmentIndex = 0;

        // Text that callers append to the component while this reveal runs
        string shownText = null;
        string appendedDuringReveal = "";

        // Progressive scroll tracking
        int lastScrolledSegment = -1;
        float timeSinceLastScroll = 0f;
        bool allRevealed = false;

        while (!allRevealed)
        {
            // The display string is rebuilt from scratch every frame: the baseline plus each
            // segment in its current state.
            StringBuilder sb = new StringBuilder();

            // Start with existing revealed text (don't re-animate it)
            if (startIndex > 0)
            {
                // The prefix comes from revealedText, not from the current component text. Text
                // that was already revealed is shown as plain text and is not animated again.
                sb.Append(revealedText.ToString());
            }

            // Build the display for our new segment
            for (int i = 0; i < totalSegments; i++)
            {
                string segment = segments[i];

                if (segmentRevealed[i])
                {
                    // Fully revealed - show actual segment
                    sb.Append(segment);
                }
                else if (i <= currentSegmentIndex)
                {
                    // Currently revealing - show glitch segment
                    segmentProgress[i]++;

                    if (segmentProgress[i] >= glitchIterations)
                    {
                        segmentRevealed[i] = true;
                        sb.Append(segment);
                    }
                    else
                    {
                        // Show glitch characters for whole segment
                        sb.Append(GetGlitchedSegment(segment));
                    }
                }
                else
                {
                    // Not yet started - show invisible placeholder to maintain layout
                    // This prevents layout shift as segments get revealed
                    sb.Append(new string(' ', segment.Length));
                }
            }

            // Update display directly without going through AddText
            if (textDisplay != null)
            {
                string current = textDisplay.text ?? "";
                if (shownText != null && current != shownText && current.StartsWith(shownText, System.StringComparison.Ordinal))
                {
                    appendedDuringReveal += current.Substring(shownText.Length);
                }
                shownText = sb.ToString() + appendedDuringReveal;
                textDisplay.text = shownText;
            }

            // Progressive scroll: Update scroll position as content expands
            timeSinceLastScroll += glitchSpeed;
            if (autoScroll && progressiveScroll &&
                timeSinceLastScroll >= progressiveScrollInterval &&
                currentSegmentIndex > lastScrolledSegment)
            {
                // Force layout rebuild before scrolling for accurate positioning
                if (contentRect != null)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
                }
                ScrollToBottomImmediate();
                lastScrolledSegment = currentSegmentIndex;
                timeSinceLastScroll = 0f;
            }

            // Move to next segment when current is revealed or after enough glitch time
            if (currentSegmentIndex < totalSegments - 1)
            {
                // Same cascade rule as the AddText reveal. Half of glitchIterations, rounded down,
                // is the number of frames before the next segment starts.
                bool shouldAdvance = segmentRevealed[currentSegmentIndex] ||
                                     segmentProgress[currentSegmentIndex] >= glitchIterations / 2;

                if (shouldAdvance)
                {
                    currentSegmentIndex++;
                }
            }

            // Check if all segments are revealed
            allRevealed = true;
            for (int i = 0; i < totalSegments; i++)
            {
                if (!segmentRevealed[i])
                {
                    allRevealed = false;
                    break;
                }
            }

            yield return new WaitForSeconds(glitchSpeed);
        }

        // Finalize - update all tracking variables
        string finalText = revealedText.ToString() + newText;
        if (textDisplay != null)
        {
            string current = textDisplay.text ?? "";
            if (shownText != null && current != shownText && current.StartsWith(shownText, System.StringComparison.Ordinal))
            {
                appendedDuringReveal += current.Substring(shownText.Length);
            }
            // Text appended during the reveal stays after the revealed text, and the next poll
            // animates it as new input.
            textDisplay.text = finalText + appendedDuringReveal;
        }
        revealedText.Append(newText);
        // Recording the final text as known stops the next poll from treating this reveal's own
        // output as a user edit.
        lastKnownText = finalText;

        // Final scroll with delay to ensure everything is fully rendered
        if (autoScroll)
        {
            // Wait briefly for text to fully render and layout to update
            yield return new WaitForSeconds(scrollDelay);

            // Force layout rebuild before scrolling to ensure scroll range is correct
            if (contentRect != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(contentRect);
            }

            ScrollToBottom();
        }

        isRevealing = false;
        revealCoroutine = null;
    }

    // Jumps the scroll view to the bottom without animation
    private void ScrollToBottomImmediate(bool layoutUnchanged = false)
    {
        if (scrollRect == null) return;
        if (!layoutUnchanged)
            Canvas.ForceUpdateCanvases();
        scrollRect.verticalNormalizedPosition = 0f;
    }

    private void OnValidate()
    {
        // Material updates happen only in play mode, once the instance copy exists. The shared
        // asset is never written from the inspector.
        if (Application.isPlaying && panelMaterial != null)
        {
            SetProgress(progress);
            SetProgressColors(progressColor1, progressColor2);
        }

        // Rebuild pre-computed hex strings on every inspector change — cheap (8 string allocs)
        RebuildGlitchColorPalette();
    }

    #endregion
}
