/*
 * Tracks which steps are in a movie-mode conversation and, while one is, feeds synthetic player
 * lines into the open speech dialog. BeginConversation marks a step. WaitForConversationEnd
 * submits a line each time the dialog is open and the game is idle. It stops when the step
 * completes, ConversationEnded fires, cancellation is requested or 120 seconds pass. On every exit
 * its finally blocks unsubscribe the handler and unmark the step.
 */
using System.Collections.Generic;
using AILib;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Movie mode's side of a conversation step: once the dialog is open, the player's lines are
/// supplied from the step's goal until the step completes, the dialog ends or a line budget runs out.
/// </summary>
internal static class MovieModeHandoff
{
    private const int MaxPlayerLines = 4;
    private const float MaxWaitSeconds = 120f;
    private static readonly HashSet<AIStep> awaiting = new HashSet<AIStep>();

    public static bool IsAwaiting(AIStep step) => step != null && awaiting.Contains(step);

    public static void BeginConversation(AIStep step)
    {
        if (step != null) awaiting.Add(step);
    }

    public static async UniTask WaitForConversationEnd(AIStep step, CancellationToken ct)
    {
        try
        {
            int lines = 0;
            float start = Time.realtimeSinceStartup;
            bool ended = false;
            void OnEnded(GameObject _) => ended = true;
            GameFlow.ConversationEnded += OnEnded;
            try
            {
                while (!ct.IsCancellationRequested && !step.Complete && !ended && Time.realtimeSinceStartup - start < MaxWaitSeconds)
                {
                    await UniTask.Yield();
                    if (!GameFlow.Ready || GameFlow.ActionQueue.IsBusy || UIInterface.SpeechDisplay?.IsOpen() != true) continue;
                    // After four lines the dialog is closed rather than left open waiting for a
                    // fifth.
                    if (lines >= MaxPlayerLines) { UIInterface.SpeechDisplay.Exit(); break; }
                    Singleton<SpeechController>.Obj.SubmitSyntheticPlayerSpeech(PlayerLine(step, lines));
                    lines++;
                    await UniTask.Delay(500, cancellationToken: ct).SuppressCancellationThrow();
                }
            }
            finally { GameFlow.ConversationEnded -= OnEnded; }
        }
        finally { awaiting.Remove(step); }
    }

    private static string PlayerLine(AIStep step, int index)
    {
        // The first line states the talk verb's required result and later lines press it again.
        // Other steps fall back to their description or to a generic question.
        if (step.Verb is TalkToVerb talk && talk.RequiredResultToSucceedTheStep.IsSet())
            return index == 0
                ? $"I need to talk to you about this: {talk.RequiredResultToSucceedTheStep}"
                : $"Please, it matters: {talk.RequiredResultToSucceedTheStep}";
        return step.Description.IsSet() ? step.Description : "Tell me what you know.";
    }
}
