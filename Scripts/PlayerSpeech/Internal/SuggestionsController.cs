/*
 * Shows speech suggestions for the current character on request. The toggle button starts
 * ShowSuggestions, which asks the gameplay language model for a list of strings, replaces any
 * earlier option rows with clones of a template and opens the panel. Clicking a row raises
 * OnSuggestionSelected with its text. Initialize supplies the character name used in the prompt
 * and must run before the button works.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PelnoRo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PlayerSpeech.Internal;

namespace PlayerSpeech.Internal
{

/// <summary>
/// Controls the AI suggestions display and interaction
/// </summary>
public class SuggestionsController : MonoBehaviour
{

    #region Inspector

    [SerializeField] private GameObject suggestionPrefab;
    [SerializeField] private GameObject suggestionContainer;
    [SerializeField] private GameObject suggestionUI;
    [SerializeField] private Button toggleSuggestionsButton;

    #endregion

    #region Properties

    private RectTransform CutoffRect => suggestionContainer.GetComponent<RectTransform>();

    #endregion

    #region Events

    /// <summary>
    /// Event triggered when a suggestion is selected
    /// </summary>
    public Action<string> OnSuggestionSelected;

    #endregion

    #region Private Fields

    /// <summary>
    /// Set by Initialize and interpolated into each request prompt.
    /// </summary>
    private string characterName;
    /// <summary>
    /// Rows from the most recent request, destroyed and cleared before the next set is built.
    /// </summary>
    private List<GameObject> options = new();

    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the suggestions system
    /// </summary>
    public void Initialize(string characterName)
    {
        this.characterName = characterName;

        toggleSuggestionsButton.onClick.RemoveAllListeners();
        toggleSuggestionsButton.onClick.AddListener(() => ShowSuggestions().Forget());
    }

    /// <summary>
    /// Sets the visibility of the suggestions toggle button
    /// </summary>
    public void SetActive(bool active)
    {
        toggleSuggestionsButton.gameObject.SetActive(active);
        // Hiding the button also closes an open panel; showing it does not reopen the panel.
        if (!active)
            suggestionUI.SetActive(false);
    }

    /// <summary>
    /// Hides the suggestion panel
    /// </summary>
    public void HideSuggestions()
    {
        suggestionUI.SetActive(false);
    }

    #endregion

    #region Private Methods

    private async UniTask ShowSuggestions()
    {
        // Disabled while the request runs, so only one request is in flight per click; re-enabled
        // once the await ends, whether it completes normally or throws.
        toggleSuggestionsButton.interactable = false;
        List<string> suggestions;
        try
        {
            // The prompt asks for up to three, but every returned string gets a row. If the call
            // throws, the method stops before the old rows are touched, so the previous
            // suggestions and panel state remain.
            suggestions = await Singleton<AIManager>.Obj.GameplayLLM.Get<List<string>>(
            $"Provide up to three suggestions for things the player should say to {characterName}. IMPORTANT: "
             + "Do not include information the player wouldnt know yet:"
             + "\n - Do not reference items they dont know about.\n - If they havent met the person, dont act like he already knows them." +
                    "  - Dont mention goals or information they dont know about yet. Pay close attention to what the player has done so far and if theyve talked to this character before, and consider it in your suggestions."
             , "Suggestions");
        }
        finally
        {
            toggleSuggestionsButton.interactable = true;
        }

        foreach (GameObject option in options)
        {
            Destroy(option);
        }

        options.Clear();

        // The template is switched off and each clone switched on, so only the clones are visible.
        suggestionPrefab.gameObject.SetActive(false);
        foreach (string suggestion in suggestions)
        {
            var localSuggestion = suggestion;

            var newOption = Instantiate(suggestionPrefab, suggestionContainer.transform);
            newOption.SetActive(true);

            newOption.GetComponentInChildren<TextMeshProUGUI>().text = localSuggestion;

            // Each row's listener captures its own text, so a click passes the suggestion shown on
            // that row.
            newOption.GetComponent<Button>().onClick.AddListener(() =>
            {
                OnSuggestionSelected?.Invoke(localSuggestion);
            });

            options.Add(newOption);
        }

        suggestionUI.SetActive(true);
    }

    #endregion
}

}
