using System.Collections;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Holographic terminal display with typewriter effect and timestampized output.
/// Simulates terminal/console messages with queue system.
/// </summary>
[RequireComponent(typeof(TextMeshProUGUI))]
public class HolographicTerminal : MonoBehaviour
{
    /// <summary>
    /// Older lines are trimmed from the front of the committed list whenever it grows past this
    /// count.
    /// </summary>
    [Header("Terminal Settings")]
    [Tooltip("Maximum lines to display (older lines scroll out)")]
    public int maxLines = 20;

    [Tooltip("Characters per second for line typing")]
    public float typingSpeed = 60f;

    [Tooltip("Delay between lines (seconds)")]
    public float lineDelay = 0.2f;

    [Tooltip("Auto-scroll to bottom")]
    public bool autoScroll = true;

    [Header("Visual Effects")]
    [Tooltip("Show typing cursor (blinking)")]
    public bool showCursor = true;

    [Tooltip("Cursor character")]
    public string cursorCharacter = "▌";

    [Tooltip("Cursor blink speed")]
    public float cursorBlinkSpeed = 2f;

    [Tooltip("Add timestamp to lines")]
    public bool showTimestamp = false;

    /// <summary>
    /// This is inserted after "#" in a color tag, so it is written without the leading '#'.
    /// </summary>
    [Tooltip("Timestamp color (HTML hex)")]
    public string timestampColor = "808080";

    [Header("Glitch Effects")]
    [Tooltip("Random character glitches during typing")]
    public bool enableGlitches = true;

    /// <summary>
    /// The chance is tested once per typed character, so 0.05 at 60 characters per second gives
    /// about three glitches per second.
    /// </summary>
    [Range(0f, 0.5f)]
    [Tooltip("Glitch chance per character (0-1)")]
    public float glitchChance = 0.05f;

    [Tooltip("Characters for glitches")]
    public string glitchCharacters = "█▓▒░";

    [Header("Content Queue")]
    [Tooltip("Pre-defined messages to display on start")]
    [TextArea(3, 10)]
    public string[] startupMessages;

    [Tooltip("Auto-run startup messages")]
    public bool autoStart = true;

    [Tooltip("Clear terminal before startup")]
    public bool clearOnStart = true;

    private TextMeshProUGUI textComponent;
    /// <summary>
    /// These are the committed lines. The line being typed is shown from a temporary copy and only
    /// added here once it finishes.
    /// </summary>
    private List<string> lines = new List<string>();
    private Queue<string> messageQueue = new Queue<string>();
    /// <summary>
    /// This flag ensures only one TypeLines coroutine drains the queue at a time.
    /// </summary>
    private bool isTyping = false;
    private bool cursorVisible = true;
    private Coroutine typingCoroutine;
    private Coroutine cursorCoroutine;

    void Awake()
    {
        textComponent = GetComponent<TextMeshProUGUI>();
        if (textComponent != null)
        {
            textComponent.text = "";
        }
    }

    /// <summary>
    /// The startup messages are queued again each time the component is enabled.
    /// </summary>
    void OnEnable()
    {
        if (autoStart)
        {
            if (clearOnStart)
            {
                Clear();
            }

            // Queue startup messages
            if (startupMessages != null && startupMessages.Length > 0)
            {
                foreach (var message in startupMessages)
                {
                    if (!string.IsNullOrEmpty(message))
                    {
                        QueueLine(message);
                    }
                }
            }

            // Nothing is typed until ProcessQueue runs, even though the messages are already
            // queued.
            ProcessQueue();
        }

        if (showCursor)
        {
            cursorCoroutine = StartCoroutine(BlinkCursor());
        }
    }

    /// <summary>
    /// The isTyping flag is reset here so typing can start again when re-enabled.
    /// </summary>
    void OnDisable()
    {
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        isTyping = false;

        if (cursorCoroutine != null)
        {
            StopCoroutine(cursorCoroutine);
        }
    }

    /// <summary>
    /// Adds a line to the terminal queue and beginning typing
    /// </summary>
    public void WriteLine(string text)
    {
        QueueLine(text);
        ProcessQueue();
    }

    /// <summary>
    /// Adds multiple lines to the terminal queue
    /// </summary>
    public void WriteLines(params string[] texts)
    {
        foreach (var text in texts)
        {
            QueueLine(text);
        }
        ProcessQueue();
    }

    /// <summary>
    /// Adds a line with formatting (e.g., system messages, errors)
    /// </summary>
    public void WriteLineColor(string text, Color color)
    {
        string colorHex = ColorUtility.ToHtmlStringRGB(color);
        QueueLine($"<color=#{colorHex}>{text}</color>");
        ProcessQueue();
    }

    /// <summary>
    /// Adds a line with formatting using hex color
    /// </summary>
    public void WriteLineColor(string text, string hexColor)
    {
        QueueLine($"<color=#{hexColor}>{text}</color>");
        ProcessQueue();
    }

    /// <summary>
    /// Immediately displays a line without typewriter effect
    /// </summary>
    public void WriteLineInstant(string text)
    {
        AddLineToDisplay(FormatLine(text));
        UpdateDisplay();
    }

    /// <summary>
    /// Writes a decorative separator line
    /// </summary>
    public void WriteSeparator(char character = '-', int length = 40)
    {
        QueueLine(new string(character, length));
        ProcessQueue();
    }

    /// <summary>
    /// Clears all content from the terminal
    /// </summary>
    public void Clear()
    {
        lines.Clear();
        messageQueue.Clear();

        // The coroutine is cleared here because TypeLines never reaches the end that resets its
        // own handle.
        if (typingCoroutine != null)
        {
            StopCoroutine(typingCoroutine);
            typingCoroutine = null;
        }

        isTyping = false;
        UpdateDisplay();
    }

    /// <summary>
    /// Writes a system message (green)
    /// </summary>
    public void WriteSystem(string text)
    {
        WriteLineColor($"[SYSTEM] {text}", "00FF00");
    }

    /// <summary>
    /// Writes an error message (red)
    /// </summary>
    public void WriteError(string text)
    {
        WriteLineColor($"[ERROR] {text}", "FF0000");
    }

    /// <summary>
    /// Writes a warning message (orange/yellow)
    /// </summary>
    public void WriteWarning(string text)
    {
        WriteLineColor($"[WARNING] {text}", "FFA500");
    }

    /// <summary>
    /// Writes an info message (cyan)
    /// </summary>
    public void WriteInfo(string text)
    {
        WriteLineColor($"[INFO] {text}", "00FFFF");
    }

    private void QueueLine(string text)
    {
        messageQueue.Enqueue(text);
    }

    /// <summary>
    /// This is the single entry point that starts typing. It does nothing if typing is already
    /// running or the queue is empty.
    /// </summary>
    private void ProcessQueue()
    {
        if (!isTyping && messageQueue.Count > 0)
        {
            typingCoroutine = StartCoroutine(TypeLines());
        }
    }

    /// <summary>
    /// This drains the whole queue in one coroutine. Each line is shown growing one visible
    /// character per frame step, and is then committed to the display.
    /// </summary>
    private IEnumerator TypeLines()
    {
        isTyping = true;

        while (messageQueue.Count > 0)
        {
            string line = messageQueue.Dequeue();
            // The timestamp is taken when the line starts typing, not when it was queued.
            string formattedLine = FormatLine(line);

            // Build the current line character by character
            StringBuilder currentLine = new StringBuilder();
            // The number of steps comes from the visible text only, so tags do not add typing
            // time.
            string cleanText = StripRichText(formattedLine);
            // This is the index in formattedLine just past the last character copied.
            int richTextOffset = 0;

            for (int i = 0; i < cleanText.Length; i++)
            {
                currentLine.Clear();
                int visibleChars = i + 1;
                int charCount = 0;
                bool inTag = false;

                // Rebuild with proper rich text handling
                for (int j = 0; j < formattedLine.Length; j++)
                {
                    currentLine.Append(formattedLine[j]);

                    // Count visible characters (not rich text tags)
                    if (formattedLine[j] == '<')
                    {
                        inTag = true;
                    }
                    else if (formattedLine[j] == '>')
                    {
                        inTag = false;
                    }
                    else if (!inTag)
                    {
                        charCount++;
                    }

                    if (charCount >= visibleChars)
                    {
                        richTextOffset = j + 1;
                        break;
                    }
                }

                // Add glitch character occasionally
                if (enableGlitches && Random.value < glitchChance)
                {
                    // The glitch character is appended only for this frame and is never stored in
                    // the line.
                    currentLine.Append(glitchCharacters[Random.Range(0, glitchCharacters.Length)]);
                }

                // Display current state
                List<string> tempLines = new List<string>(lines);
                tempLines.Add(currentLine.ToString());
                UpdateDisplay(tempLines);

                // At 60 characters per second each step waits about 0.0167 s.
                yield return new WaitForSeconds(1f / typingSpeed);
            }

            // Line complete - add to display
            AddLineToDisplay(formattedLine);
            UpdateDisplay();

            // Delay before next line
            if (messageQueue.Count > 0)
            {
                yield return new WaitForSeconds(lineDelay);
            }
        }

        isTyping = false;
        // The handle is cleared so Clear and OnDisable do not stop a finished coroutine.
        typingCoroutine = null;
    }

    private void AddLineToDisplay(string line)
    {
        lines.Add(line);

        // Remove old lines if exceeding max
        while (lines.Count > maxLines)
        {
            lines.RemoveAt(0);
        }
    }

    /// <summary>
    /// A null argument draws the committed lines. TypeLines passes its temporary list instead.
    /// </summary>
    private void UpdateDisplay(List<string> customLines = null)
    {
        if (textComponent == null) return;

        List<string> displayLines = customLines ?? lines;
        StringBuilder sb = new StringBuilder();

        foreach (var line in displayLines)
        {
            sb.AppendLine(line);
        }

        // Add cursor
        if (showCursor && cursorVisible)
        {
            sb.Append(cursorCharacter);
        }

        textComponent.text = sb.ToString();
        // The mesh is rebuilt straight away so the new text shows in the same frame.
        textComponent.ForceMeshUpdate();
    }

    private string FormatLine(string text)
    {
        if (showTimestamp)
        {
            string timestamp = System.DateTime.Now.ToString("HH:mm:ss");
            return $"<color=#{timestampColor}>[{timestamp}]</color> {text}";
        }
        return text;
    }

    /// <summary>
    /// Anything from '&lt;' to '&gt;' is removed. A literal '&lt;' in plain text also hides the
    /// text after it, up to the next '&gt;'.
    /// </summary>
    private string StripRichText(string text)
    {
        // Simple rich text stripping for character counting
        StringBuilder clean = new StringBuilder();
        bool inTag = false;

        foreach (char c in text)
        {
            if (c == '<')
            {
                inTag = true;
            }
            else if (c == '>')
            {
                inTag = false;
            }
            else if (!inTag)
            {
                clean.Append(c);
            }
        }

        return clean.ToString();
    }

    /// <summary>
    /// This only flips visibility when typing is in progress, because TypeLines redraws every
    /// character step anyway. At 2 per second the cursor toggles every 0.5 s.
    /// </summary>
    private IEnumerator BlinkCursor()
    {
        while (true)
        {
            // The first toggle hides the cursor, because cursorVisible starts as true.
            cursorVisible = !cursorVisible;

            if (!isTyping)
            {
                UpdateDisplay();
            }

            yield return new WaitForSeconds(1f / cursorBlinkSpeed);
        }
    }
}
