using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Handles secret phrases that the player can type to trigger special behaviors.
/// These phrases provide Easter eggs and quality-of-life shortcuts.
/// </summary>
public static class SecretPhraseHandler
{
    /// <summary>
    /// Keys must already be lowercase with no punctuation, because lookup uses the normalized
    /// input.
    /// </summary>
    private static readonly Dictionary<string, Action<CompanionManager>> SecretPhrases = new Dictionary<string, Action<CompanionManager>>
    {
        { "open sesame", StartGame },
        { "inspo", ShowInspirationScreen }
    };

    /// <summary>
    /// Checks if the input matches any secret phrase and executes the corresponding action.
    /// </summary>
    /// <param name="input">The player's input text</param>
    /// <param name="manager">The CompanionManager instance</param>
    /// <param name="addToScript">Function to add messages to companion script for logging</param>
    /// <returns>True if a secret phrase was detected and executed, false otherwise</returns>
    public static bool TryExecuteSecretPhrase(string input, CompanionManager manager, Action<string> addToScript)
    {
        if (string.IsNullOrEmpty(input)) return false;

        // Normalize: trim whitespace, convert to lowercase, and remove punctuation
        var normalizedInput = new string(
            input.Trim().ToLower()
            .Where(c => !char.IsPunctuation(c))
            .ToArray()
        );

        if (SecretPhrases.TryGetValue(normalizedInput, out var action))
        {
            // Log the input for debugging purposes
            addToScript?.Invoke($"Player: {input}");
            // The normalized form is logged next to the raw text, which shows which key matched.
            addToScript?.Invoke($"SECRET PHRASE ACTIVATED: {normalizedInput}");

            // Execute the secret phrase action
            action(manager);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts the game immediately.
    /// </summary>
    private static void StartGame(CompanionManager manager)
    {
        manager.StartGameNow();
    }

    /// <summary>
    /// Requests the inspiration screen.
    /// </summary>
    private static void ShowInspirationScreen(CompanionManager manager)
    {
        manager.ShowInspirationScreenRequest.Invoke();
    }
}
