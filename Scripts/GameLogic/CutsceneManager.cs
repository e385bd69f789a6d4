/*
 * Each Play stops any earlier cutscene, renders missing media if needed, then walks the panels
 * through Say, which waits on every line. Stop cancels the shared token source and clears the
 * speech display, and CutsceneRenderState.IsShowingCutscene stays raised only while a Play runs.
 */
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using GameLogic.Internal;
using UnityEngine;

/// <summary>
/// Plays story cutscenes: renders a cutscene's media on demand when cutscene generation is on,
/// then shows it panel by panel (narration and spoken lines go through the speech display), and
/// starts pre-rendering the cutscenes coming up next.
/// </summary>
public static class CutsceneManager
{
    /// <summary>
    /// Stop cancels this; each Play keeps its own reference to tell whether a newer Play has
    /// replaced it.
    /// </summary>
    private static CancellationTokenSource playing;

    public static bool IsPlaying => playing != null;

    public static bool IsRendered(CutsceneContext ctx) => ctx != null && CutsceneRenderState.IsRendered(ctx);

    public static async UniTask Play(CutsceneContext ctx)
    {
        if (ctx == null) return;
        // Ends any earlier playback, whose Show loop exits at its next cancellation check.
        Stop();
        var cts = new CancellationTokenSource();
        playing = cts;
        CutsceneRenderState.IsShowingCutscene = true;
        try
        {
            if (!IsRendered(ctx) && GameConfig.Obj.CutsceneMode == CutsceneMode.Generate && AIGameDefinition.CurrentPristineGame != null)
                await CutsceneMediaRenderer.Render(ctx, AIGameDefinition.CurrentPristineGame);
            // Stop may have been called while rendering was awaited; then nothing is shown.
            if (cts.IsCancellationRequested) return;
            CutscenePreRenderer.OnCutsceneShown();
            await Show(ctx, cts.Token);
        }
        finally
        {
            CutsceneRenderState.IsShowingCutscene = false;
            // Clears the field only when no newer Play has replaced it, so an older Play finishing
            // does not mark the new one as stopped.
            if (playing == cts) playing = null;
        }
    }

    public static void Stop()
    {
        playing?.Cancel();
        playing = null;
        UIInterface.SpeechDisplay?.Exit();
    }

    /// <summary>Renders every reachable cutscene and branch choice ahead of time.</summary>
    public static UniTask PreRenderCutscenesAsync() => CutscenePreRenderer.PreRenderAllAsync();

    /// <summary>Renders the art and voice of a step's branch choice.</summary>
    public static UniTask RenderChoiceMedia(AIStep step) =>
        AIGameDefinition.CurrentPristineGame != null ? ChoiceMediaRenderer.Render(step, AIGameDefinition.CurrentPristineGame) : UniTask.CompletedTask;

    private static async UniTask Show(CutsceneContext ctx, CancellationToken ct)
    {
        var panels = ctx.CutsceneDescription?.Panels;
        // Without panels, the context's own description is narrated as one line, if it has one.
        if (panels == null || panels.Count == 0)
        {
            if (ctx.Description.IsSet()) await Say("Narrator", ctx.Description, ct);
            return;
        }
        foreach (var panel in panels)
        {
            if (ct.IsCancellationRequested) return;
            if (panel.Description.IsSet()) await Say("Narrator", panel.Description, ct);
            foreach (var line in panel.Lines ?? Enumerable.Empty<CutsceneDescription.SpokenLines>())
            {
                if (ct.IsCancellationRequested) return;
                // Lines without a character name are spoken by the narrator.
                await Say((string)line.CharacterName ?? "Narrator", line.Line, ct);
            }
        }
    }

    private static async UniTask Say(string speaker, string text, CancellationToken ct)
    {
        if (!text.IsSet() || UIInterface.SpeechDisplay == null) return;
        var done = new UniTaskCompletionSource();
        UIInterface.SpeechDisplay.Enqueue(speaker, text, false, onComplete: _ => done.TrySetResult());
        // Polls every frame until the completion callback fires, the cutscene is stopped, or
        // fast-forward turns on.
        while (!done.Task.Status.IsCompleted() && !ct.IsCancellationRequested && !GameFlow.FastForward)
            await UniTask.Yield();
    }
}
