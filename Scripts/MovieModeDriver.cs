/*
 * Runs one background loop that, once per frame, waits until the game is ready, not halted, its
 * action queue is idle and a player exists, then picks and awaits the next movie-mode step. Start
 * is ignored while a loop runs. Stop cancels the token and clears the field, so a later Start
 * begins a fresh loop.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>Movie mode's loop: whenever the game is idle, performs the next open step, until stopped.</summary>
internal static class MovieModeDriver
{
    private static CancellationTokenSource running;

    public static bool IsRunning => running != null;

    public static void Start()
    {
        if (running != null) return;
        running = new CancellationTokenSource();
        Loop(running.Token).Forget();
    }

    public static void Stop()
    {
        running?.Cancel();
        running = null;
    }

    private static async UniTaskVoid Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await UniTask.Yield();
            if (GameFlow.IsHalted || !GameFlow.Ready || GameFlow.ActionQueue.IsBusy || Singleton<RoomManager>.Obj?.Player == null) continue;
            var step = MovieModeStepSelector.NextStep();
            // When no step is available, the loop polls again after half a second instead of every
            // frame.
            if (step == null) { await UniTask.Delay(500, cancellationToken: ct).SuppressCancellationThrow(); continue; }
            try
            {
                await MovieModeStepRunner.Run(step, ct);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                Debug.LogWarning($"[MovieMode] Step '{step.Name}' failed: {e.Message}");
                await UniTask.Delay(1000, cancellationToken: ct).SuppressCancellationThrow();
            }
        }
    }
}
