/*
 * Reveals or animates the text of a TextMeshPro UI label in one of four modes, each run as a
 * coroutine. The label's text at Awake is captured into fullText, and every mode reads fullText
 * rather than the label, so SetText and AppendText change what the next run shows. StartAnimation
 * stops any running coroutine before starting the one chosen by mode. OnEnable starts it when
 * autoStart is set, and OnDisable stops it. isAnimating is true while a mode runs; StopAnimation
 * clears it, and so does a finite mode when it reaches its end.
 */
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Animates text in a holographic style - typewriter, scrolling, data stream effects.
/// Works with TextMeshPro components.
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class HolographicTextAnimator : MonoBehaviour
{
    public enum AnimationMode
    {
        Typewriter,         // Character by character reveal
        Scrolling,          // Repeating scroll
        DataStream,         // Digital data stream effect
        CharacterCycle      // Cycle random characters before revealing
    }

    [Header("Animation Mode")]
    [Tooltip("Type of text animation")]
    public AnimationMode mode = AnimationMode.Typewriter;

    [Header("Typewriter Settings")]
    [Tooltip("Characters per second for typewriter effect")]
    public float typewriterSpeed = 30f;

    [Range(0f, 1f)]
    [Tooltip("Random speed variation (0 = consistent, 1 = very varied)")]
    public float speedVariation = 0.2f;

    [Tooltip("Pause duration at punctuation (seconds)")]
    public float punctuationPause = 0.1f;

    [Tooltip("Start typing on enable")]
    public bool autoStart = true;

    [Header("Character Cycling (Glitch Reveal)")]
    [Tooltip("Enable random character cycling before revealing final character")]
    public bool enableCharacterCycling = true;

    [Tooltip("Number of random characters to cycle through per character")]
    public int cycleCount = 3;

    [Tooltip("Character set for cycling")]
    public string cycleCharacterSet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*";

    [Header("Scrolling Settings")]
    [Tooltip("Lines per second for scrolling")]
    public float scrollSpeed = 1f;

    [Tooltip("Maximum visible lines (0 = unlimited)")]
    public int maxVisibleLines = 0;

    [Tooltip("Loop scrolling content")]
    public bool loopScroll = true;

    [Header("Data Stream Effect")]
    [Tooltip("Characters to randomly change per frame")]
    public int streamIntensity = 5;

    [Tooltip("Character set for data stream")]
    public string streamCharacterSet = "0123456789ABCDEF";

    [Header("Sound Effects (Optional)")]
    [Tooltip("Audio source for typing sounds")]
    public AudioSource audioSource;

    [Tooltip("Typing sound clip")]
    public AudioClip typingSound;

    [Range(0f, 1f)]
    [Tooltip("Sound play chance (0-1)")]
    public float soundChance = 0.3f;

    private TextMeshProUGUI textComponent;
    private string fullText;
    private bool isAnimating = false;
    private Coroutine currentAnimation;

    void Awake()
    {
        textComponent = GetComponent<TextMeshProUGUI>();

        if (textComponent != null)
        {
            // Captured once here, so text later assigned straight to the label is not picked up by
            // any mode; only SetText and AppendText change the source.
            fullText = textComponent.text;
        }
    }

    void OnEnable()
    {
        if (autoStart && textComponent != null)
        {
            StartAnimation();
        }
    }

    void OnDisable()
    {
        StopAnimation();
    }

    #region Public Methods

    /// <summary>
    /// Starts the text animation based on current mode
    /// </summary>
    public void StartAnimation()
    {
        if (textComponent == null) return;

        // Stopping first keeps two coroutines from writing the label in the same frame. A mode
        // value outside the four cases leaves nothing running.
        StopAnimation();

        switch (mode)
        {
            case AnimationMode.Typewriter:
                currentAnimation = StartCoroutine(TypewriterEffect());
                break;

            case AnimationMode.Scrolling:
                currentAnimation = StartCoroutine(ScrollingEffect());
                break;

            case AnimationMode.DataStream:
                currentAnimation = StartCoroutine(DataStreamEffect());
                break;

            case AnimationMode.CharacterCycle:
                currentAnimation = StartCoroutine(CharacterCycleEffect());
                break;
        }
    }

    /// <summary>
    /// Stops the current animation
    /// </summary>
    public void StopAnimation()
    {
        if (currentAnimation != null)
        {
            StopCoroutine(currentAnimation);
            currentAnimation = null;
        }

        // Cleared here as well because a stopped coroutine never reaches its own closing
        // assignment.
        isAnimating = false;
    }

    /// <summary>
    /// Sets new text and optionally animates it
    /// </summary>
    public void SetText(string newText, bool animate = true)
    {
        // When animation is off, any running animation is stopped and the text is replaced.
        fullText = newText;

        if (animate)
        {
            StartAnimation();
        }
        else if (textComponent != null)
        {
            StopAnimation();
            textComponent.text = newText;
        }
    }

    /// <summary>
    /// Appends text to the existing text
    /// </summary>
    public void AppendText(string additionalText, bool animate = true)
    {
        fullText += additionalText;

        // Typewriter re-reads fullText.Length on each step, so a running typewriter also types the
        // appended characters. Scrolling, DataStream and CharacterCycle copy fullText when they
        // start, so they do not show the addition until restarted. When nothing is running and
        // animate is set, the whole text replays from the start.
        if (animate && !isAnimating)
        {
            StartAnimation();
        }
    }

    /// <summary>
    /// Instantly reveals all text (skips animation)
    /// </summary>
    public void RevealAll()
    {
        StopAnimation();

        if (textComponent != null)
        {
            textComponent.text = fullText;
        }
    }

    #endregion

    #region Animation Coroutines

    private IEnumerator TypewriterEffect()
    {
        isAnimating = true;
        // Starting from an empty label means each step can show the exact prefix fullText[0..i].
        textComponent.text = "";

        for (int i = 0; i < fullText.Length; i++)
        {
            char currentChar = fullText[i];

            // Character cycling (glitch effect)
            if (enableCharacterCycling && !char.IsWhiteSpace(currentChar))
            {
                // Each cycle frame shows the confirmed prefix plus one random character and lasts
                // a third of a normal character's time. For example, at 30 characters per second
                // with cycleCount 3, a character spends 3 × 1/90 ≈ 0.033 s cycling before its own
                // delay. Whitespace skips cycling.
                for (int cycle = 0; cycle < cycleCount; cycle++)
                {
                    char randomChar = cycleCharacterSet[Random.Range(0, cycleCharacterSet.Length)];
                    textComponent.text = fullText.Substring(0, i) + randomChar;
                    yield return new WaitForSeconds(1f / (typewriterSpeed * 3f));
                }
            }

            // Reveal actual character
            textComponent.text = fullText.Substring(0, i + 1);

            // Play sound occasionally
            PlayTypingSound();

            // Calculate speed with variation
            float charDelay = 1f / typewriterSpeed;
            if (speedVariation > 0f)
            {
                // Example: at 30 characters per second with variation 0.2, the 0.0333 s base delay
                // is scaled by a factor between 0.8 and 1.2, giving roughly 0.027 to 0.04 s. A
                // punctuation mark then adds punctuationPause, for example 0.1 s.
                charDelay *= Random.Range(1f - speedVariation, 1f + speedVariation);
            }

            // Pause at punctuation
            if (IsPunctuation(currentChar))
            {
                charDelay += punctuationPause;
            }

            yield return new WaitForSeconds(charDelay);
        }

        isAnimating = false;
    }

    private IEnumerator ScrollingEffect()
    {
        isAnimating = true;

        // The text is split only on '\n' and only once, so lines appended later are not scrolled
        // until restart.
        string[] lines = fullText.Split('\n');
        int currentLine = 0;

        while (true)
        {
            // Build visible text
            StringBuilder visibleText = new StringBuilder();

            int startLine = maxVisibleLines > 0 ? Mathf.Max(0, currentLine - maxVisibleLines + 1) : 0;

            for (int i = startLine; i <= currentLine && i < lines.Length; i++)
            {
                visibleText.AppendLine(lines[i]);
            }

            textComponent.text = visibleText.ToString();

            // Move to next line
            currentLine++;

            if (currentLine >= lines.Length)
            {
                if (loopScroll)
                {
                    currentLine = 0;
                    yield return new WaitForSeconds(1f); // Pause before loop
                }
                else
                {
                    break;
                }
            }

            yield return new WaitForSeconds(1f / scrollSpeed);
        }

        isAnimating = false;
    }

    private IEnumerator DataStreamEffect()
    {
        isAnimating = true;
        // The array is copied once and changes accumulate in it, so over time more original
        // characters are replaced. The loop never ends on its own, and isAnimating stays true
        // until StopAnimation runs.
        char[] chars = fullText.ToCharArray();

        textComponent.text = fullText;

        // Continuous glitch effect
        while (true)
        {
            // Randomly change characters
            for (int i = 0; i < streamIntensity && chars.Length > 0; i++)
            {
                // Picks can repeat, and a pick that lands on whitespace changes nothing, so a tick
                // may change fewer than streamIntensity characters.
                int randomIndex = Random.Range(0, chars.Length);

                // Don't change whitespace
                if (!char.IsWhiteSpace(chars[randomIndex]))
                {
                    chars[randomIndex] = streamCharacterSet[Random.Range(0, streamCharacterSet.Length)];
                }
            }

            textComponent.text = new string(chars);

            // Fixed at about 20 updates a second, independent of frame rate and of
            // typewriterSpeed.
            yield return new WaitForSeconds(0.05f); // Fast refresh for data stream
        }
    }

    private IEnumerator CharacterCycleEffect()
    {
        isAnimating = true;
        // Whitespace keeps its final value from the start, so word breaks stay visible while the
        // letters scramble.
        char[] finalChars = fullText.ToCharArray();
        char[] currentChars = new char[finalChars.Length];

        // Initialize with random characters
        for (int i = 0; i < currentChars.Length; i++)
        {
            if (!char.IsWhiteSpace(finalChars[i]))
            {
                currentChars[i] = cycleCharacterSet[Random.Range(0, cycleCharacterSet.Length)];
            }
            else
            {
                currentChars[i] = finalChars[i];
            }
        }

        // Gradually reveal final characters
        float revealProgress = 0f;
        // This value acts as a total duration, not a rate: progress grows by deltaTime / 2 each
        // frame, so any text resolves in about 2 s. For example, 10 characters at 60 fps gain
        // 1/120 of progress per frame, so one more character settles every 12 frames.
        float revealSpeed = 2f; // Characters per second

        while (revealProgress < 1f)
        {
            revealProgress += Time.deltaTime / revealSpeed;
            // Example: 10 characters at progress 0.35 give FloorToInt(3.5) = 3 settled characters.
            int revealedCount = Mathf.FloorToInt(revealProgress * finalChars.Length);

            // Update cycling characters
            for (int i = 0; i < currentChars.Length; i++)
            {
                if (i < revealedCount)
                {
                    currentChars[i] = finalChars[i];
                }
                else if (!char.IsWhiteSpace(finalChars[i]) && Random.value < 0.3f)
                {
                    currentChars[i] = cycleCharacterSet[Random.Range(0, cycleCharacterSet.Length)];
                }
            }

            textComponent.text = new string(currentChars);
            yield return null;
        }

        // Final reveal
        textComponent.text = fullText;
        isAnimating = false;
    }

    #endregion

    #region Helper Methods

    private bool IsPunctuation(char c)
    {
        // Only these six ASCII marks add the punctuation pause.
        return c == '.' || c == ',' || c == '!' || c == '?' || c == ':' || c == ';';
    }

    private void PlayTypingSound()
    {
        if (audioSource != null && typingSound != null && Random.value < soundChance)
        {
            // The pitch is set on the shared AudioSource itself, so it carries over to anything
            // else played through that source. PlayOneShot at half volume lets overlapping clicks
            // stack.
            audioSource.pitch = Random.Range(0.9f, 1.1f);
            audioSource.PlayOneShot(typingSound, 0.5f);
        }
    }

    #endregion
}
