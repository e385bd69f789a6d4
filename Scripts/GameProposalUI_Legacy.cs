using System;
using System.Linq;
using AILib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The older uGUI game-idea proposal (used when GameConfig.UseOldProposalUI is set): the idea's
/// title, summary and details with Accept and Reject. It offers no quality tiers; the prompt keeps
/// the tier it has.
/// </summary>
public class GameProposalUI_Legacy : Singleton<GameProposalUI_Legacy>
{
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private TextMeshProUGUI summaryText;
    [SerializeField] private TextMeshProUGUI detailsText;
    [SerializeField] private Button acceptButton;
    [SerializeField] private Button rejectButton;

    private Action onAccept;
    private Action onReject;

    public GamePrompt CurrentPrompt { get; private set; }

    protected override void Initialize()
    {
        if (acceptButton != null) acceptButton.onClick.AddListener(() => Answer(onAccept));
        if (rejectButton != null) rejectButton.onClick.AddListener(() => Answer(onReject));
    }

    public void Open(GamePrompt prompt, Action onAccept, Action onReject)
    {
        CurrentPrompt = prompt;
        this.onAccept = onAccept;
        this.onReject = onReject;

        if (titleText != null) titleText.text = prompt?.GameTitle ?? string.Empty;
        if (summaryText != null) summaryText.text = prompt?.GameSummary ?? string.Empty;
        if (detailsText != null) detailsText.text = prompt == null ? string.Empty : Details(prompt);
        gameObject.SetActive(true);
    }

    private static string Details(GamePrompt prompt)
    {
        var characters = prompt.Characters?.Select(c => c.IsPlayer ? $"{c.Name} (You)" : c.Name) ?? Enumerable.Empty<string>();
        return $"Characters: {string.Join(", ", characters)}\nSetting: {prompt.Room}\nObjective: {prompt.Objective}";
    }

    private void Answer(Action answer)
    {
        // Cleared first, so a second click cannot answer twice.
        this.onAccept = null;
        this.onReject = null;
        answer?.Invoke();
    }
}
