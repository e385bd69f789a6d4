/*
 * Two dev-menu commands for AI feature requests. One collects a title and a description through
 * popup prompts, wraps them in a test request and reports whether the client accepted it. The
 * other fetches recent requests and shows them both in the Unity log and in an OK popup.
 */
using Backend;
using PelnoRo;
using System;
using System.Text;
using UnityEngine;

/// <summary>
/// Dev menu commands for testing AI feature request submission and viewing.
/// </summary>
[DevCommands]
public class AIFeatureRequestCommands
{
    [DevCommand("Submit Test Feature Request", "Debug/Feedback")]
    public static async void SubmitTestRequest()
    {
        // Prompt for test feature details using the popup input
        var titleResult = await UIInterface.PopupInput("Enter feature title:", "Test Feature Request", "", "");
        // An empty or whitespace-only title ends the command before any request is built, so
        // nothing is submitted.
        if (string.IsNullOrWhiteSpace(titleResult.Item1)) return;

        var descResult = await UIInterface.PopupInput("Enter feature description:", "Test Feature Request", "", "");
        // The description gets the same check, so a blank one abandons the submission even after a
        // title was entered.
        if (string.IsNullOrWhiteSpace(descResult.Item1)) return;

        var request = new AIFeatureRequestData
        {
            Category = "test",
            Title = titleResult.Item1,
            Description = descResult.Item1,
            Justification = "Test request from dev menu",
            StoryContext = $"Dev testing at {DateTime.Now}"
        };

        bool success = await AIFeatureRequestClient.SubmitFeatureRequestAsync(request);

        string message = success ? "Feature request submitted!" : "Failed to submit request";
        // The ?. skips the message when no floating-text handler is assigned; otherwise the text
        // is centred horizontally at 60% of screen height.
        UIInterface.CreateFloatingText?.Invoke(message, new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0, true, 2.0f);
    }

    [DevCommand("View AI Feature Requests", "Debug/Feedback")]
    public static async void ViewFeatureRequests()
    {
        UIInterface.CreateFloatingText?.Invoke("Loading feature requests...", new Vector2(Screen.width * 0.5f, Screen.height * 0.6f), 0, true, 1.0f);

        var requests = await AIFeatureRequestClient.GetRecentRequestsAsync();

        // When nothing is returned, a single popup replaces the listing and nothing is written to
        // the log.
        if (requests.Count == 0)
        {
            await PopupUI.PopupOk("No AI feature requests found.", "AI Feature Requests");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine($"Found {requests.Count} feature requests:\n");

        foreach (var req in requests)
        {
            sb.AppendLine($"[{req.category}] {req.title}");
            sb.AppendLine($"  {req.description}");
            // Justification and context lines appear only when set, so each entry is three to five
            // lines plus a blank separator.
            if (!string.IsNullOrEmpty(req.justification))
                sb.AppendLine($"  Why: {req.justification}");
            if (!string.IsNullOrEmpty(req.storyContext))
                sb.AppendLine($"  Context: {req.storyContext}");
            sb.AppendLine($"  Date: {req.createdAt:yyyy-MM-dd HH:mm}");
            sb.AppendLine();
        }

        Debug.Log($"[AIFeatureRequests]\n{sb}");

        // Show in popup too
        await PopupUI.PopupOk(sb.ToString(), "AI Feature Requests");
    }
}
