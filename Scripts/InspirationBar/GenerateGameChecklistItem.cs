/*
 * Fills one row of a checklist in one of three shapes: a category row marked received or missing,
 * an indented sub-item with a point delta, or a sub-item that also offers voice and picture
 * actions. Set and SetSubItem hide the actions area. SetCharacterSubItem builds on SetSubItem and
 * then shows that area, so a reused row never keeps the buttons from its previous shape.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PelnoRo;
using Color = UnityEngine.Color;

namespace InspirationBar
{

public class GenerateGameChecklistItem : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI statusEmoji;
    [SerializeField] private TextMeshProUGUI categoryText;
    [SerializeField] private TextMeshProUGUI summaryText;

    /// <summary>
    /// Optional: when actionsContainer is unassigned, character rows render as plain sub-items. The
    /// buttons and status texts below are each null-checked too.
    /// </summary>
    [Header("Character Actions")]
    [SerializeField] private GameObject actionsContainer;
    [SerializeField] private Button voiceButton;
    [SerializeField] private Button pictureButton;
    [SerializeField] private TextMeshProUGUI voiceStatusText;
    [SerializeField] private TextMeshProUGUI pictureStatusText;

    [SerializeField] private Color receivedColor = new Color(0.2f, 0.8f, 0.4f);
    [SerializeField] private Color deltaColor = new Color(0.15f, 0.55f, 0.3f);
    [SerializeField] private Color missingColor = new Color(0.5f, 0.5f, 0.5f);
    [SerializeField] private Color subItemColor = new Color(0.7f, 0.7f, 0.7f);

    /// <summary>
    /// A missing category shows a grey cross and "(None)" in place of the summary. The category
    /// name stays white only when the category was received.
    /// </summary>
    public void Set(string categoryName, bool received, string summary)
    {
        statusEmoji.text = received ? "✅" : "❌";
        statusEmoji.color = received ? receivedColor : missingColor;
        categoryText.text = categoryName;
        categoryText.color = received ? Color.white : missingColor;
        summaryText.text = received ? summary : "(None)";
        summaryText.color = received ? receivedColor : missingColor;
        HideCharacterActions();
    }

    /// <summary>
    /// Indents the emoji with leading spaces so it sits under its category, and shows the points
    /// with a plus sign, so 5 becomes "+5".
    /// </summary>
    public void SetSubItem(string emoji, string text, int points)
    {
        statusEmoji.text = "      " + emoji;
        statusEmoji.color = subItemColor;
        categoryText.text = text;
        categoryText.color = subItemColor;
        summaryText.text = $"+{points}";
        summaryText.color = deltaColor;
        HideCharacterActions();
    }

    public void SetCharacterSubItem(string emoji, string text, int points, bool hasVoice, bool hasPicture, Action onVoiceClick, Action onPictureClick)
    {
        SetSubItem(emoji, text, points);

        if (actionsContainer == null) return;

        // Each action shows either its button (not yet added) or its status text (added), never
        // both. Listeners are cleared before adding, so a reused row invokes only the latest
        // callback.
        if (voiceButton != null)
        {
            voiceButton.gameObject.SetActive(!hasVoice);
            if (!hasVoice)
            {
                voiceButton.GetComponentInChildren<TextMeshProUGUI>().text = "Add voice";
                voiceButton.onClick.RemoveAllListeners();
                voiceButton.onClick.AddListener(() => onVoiceClick?.Invoke());
            }
        }
        if (voiceStatusText != null)
        {
            voiceStatusText.gameObject.SetActive(hasVoice);
            if (hasVoice) voiceStatusText.text = "Voice added ✅";
        }

        if (pictureButton != null)
        {
            pictureButton.gameObject.SetActive(!hasPicture);
            if (!hasPicture)
            {
                pictureButton.GetComponentInChildren<TextMeshProUGUI>().text = "Add picture";
                pictureButton.onClick.RemoveAllListeners();
                pictureButton.onClick.AddListener(() => onPictureClick?.Invoke());
            }
        }
        if (pictureStatusText != null)
        {
            pictureStatusText.gameObject.SetActive(hasPicture);
            if (hasPicture) pictureStatusText.text = "Picture added ✅";
        }

        actionsContainer.SetActive(true);
    }

    private void HideCharacterActions()
    {
        if (actionsContainer != null) actionsContainer.SetActive(false);
    }
}
}
