/*
 * GameFlow is a static hub that relays conversation, verb and game-completion events to
 * subscribers, tracks the current game mode and a fast-forward flag, and lazily creates one shared
 * ActionQueue. ActionQueue runs queued async actions one at a time, in FIFO order, from a loop
 * that ticks once per frame and starts in its constructor. While speech is active, the head action
 * is held back unless it allows speech or fast-forward is on. A caller awaiting Enqueue resumes
 * when its action finishes, fails, or is cancelled by StopAndClear. BusyChanged reports only
 * idle/busy transitions, and GameFlow's static constructor uses it to turn fast-forward off once
 * the queue drains outside the opening.
 */
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Utils;

/// <summary>
/// Flow control and UI messaging for gameplay.
/// </summary>
public static class GameFlow
{
    public static Func<bool> HasActiveSpeech { get; set; }
    public static Func<bool> HasExclusiveUI { get; set; }

    public static event Action<string, bool> ConversationEndedEvent;
    public static event Action<AIVerb> VerbPerformedEvent;
    public static event Action<GameObject> ConversationStarted;
    public static event Action<GameObject> ConversationEnded;
    public static event Action<string> ConversationSucceededEvent;

    private static ActionQueue _actionQueue;

    // Fired when the player beats the game.
    public static DreamEvent GameCompletionEvent = new DreamEvent();

    public static void TriggerConversationEndedEvent(string targetName, bool playerGeneratedSpeech)
    {
        ConversationEndedEvent?.Invoke(targetName, playerGeneratedSpeech);
    }

    public static void TriggerVerbPerformedEvent(AIVerb verb)
    {
        VerbPerformedEvent?.Invoke(verb);
    }

    public static void TriggerGameCompletionEvent()
    {
        GameCompletionEvent.Invoke();
    }

    public static void TriggerConversationStarted(GameObject target)
    {
        ConversationStarted?.Invoke(target);
    }

    public static void TriggerConversationEnded(GameObject target)
    {
        ConversationEnded?.Invoke(target);
    }

    public static void TriggerConversationSucceededEvent(string targetName)
    {
        ConversationSucceededEvent?.Invoke(targetName);
    }

    public static GameModeType CurrentMode { get; private set; } = GameModeType.RPG;
    public static DreamEvent<GameModeType> ModeChangedEvent = new DreamEvent<GameModeType>();

    static GameFlow()
    {
        // Reading ActionQueue here creates the shared queue, so its update loop starts as soon as
        // GameFlow is first touched.
        ActionQueue.BusyChanged += busy =>
        {
            if (!busy && !GameManager.OpeningInProgress)
            {
                DisableFastForward();
            }
        };
    }

    public static void ChangeMode(GameModeType mode)
    {
        // The early return makes ModeChangedEvent fire only on a real change of mode.
        if (CurrentMode == mode)
        {
            return;
        }

        CurrentMode = mode;
        ModeChangedEvent.Invoke(mode);
    }

    public static ActionQueue ActionQueue => _actionQueue ??= new ActionQueue();
    /// <summary>
    /// A missing speech delegate, AIManager or gameplay LLM counts as idle, so Ready is then true.
    /// </summary>
    public static bool Ready => !(HasActiveSpeech?.Invoke() ?? false) && !(Singleton<AIManager>.Obj?.GameplayLLM?.IsDoingStuff ?? false);
    public static bool FastForward { get; private set; } = false;

    public static void EnableFastForward()
    {
        FastForward = true;
    }

    public static void DisableFastForward()
    {
        FastForward = false;
    }

    /// <summary>
    /// While this is true, the queue loop runs nothing and leaves pending actions waiting.
    /// </summary>
    public static bool IsHalted => Singleton<GameManager>.Obj == null || Singleton<GameManager>.Obj.Exiting;
}

public class ActionQueue
{
    /// <summary>
    /// Non-null only while an action's task is being awaited; IsExecuting and the monitor summary
    /// read it.
    /// </summary>
    private UniTask? _currentAction;

    /// <summary>
    /// Last busy state reported, so BusyChanged fires on transitions rather than every frame.
    /// </summary>
    private bool _wasBusy;

    public event Action<bool> BusyChanged;

    private Queue<(string Label, Func<UniTask> Action, UniTaskCompletionSource Completion, bool AllowDuringSpeech)> actions = new();
    /// <summary>
    /// A negative value means no speech-block timer is running.
    /// </summary>
    private float _speechBlockStart = -1f;

    public bool HasPendingActions => actions.Count > 0;

    public bool IsExecuting => _currentAction.HasValue;

    public bool IsBusy => IsExecuting || HasPendingActions;

    public int PendingCount => actions.Count;

    public ActionQueue()
    {
        UpdateForever().Forget();
    }

    /// <summary>
    /// Nothing runs here; the returned task completes when the loop finishes this action, faults
    /// with its exception, or is cancelled.
    /// </summary>
    public async UniTask Enqueue(Func<UniTask> action, string label, bool allowDuringSpeech = false)
    {
        var completion = new UniTaskCompletionSource();
        actions.Enqueue((label, action, completion, allowDuringSpeech));
        EventsLogEnqueue(label, allowDuringSpeech);
        CheckBusyChanged();
        await completion.Task;
    }
    public async UniTaskVoid UpdateForever()
    {
        while (true)
        {
            // Yielding each frame means at most one action starts per frame, and an idle queue
            // costs one check per frame.
            await UniTask.Yield();

            if (GameFlow.IsHalted || actions.Count == 0)
            {
                lastSpeechWaitLogLabel = null;
                CheckBusyChanged();
                continue;
            }
            // Only the head is tested, so every later action waits behind it, even those that
            // allow speech.
            if (!actions.Peek().AllowDuringSpeech && !GameFlow.FastForward && (GameFlow.HasActiveSpeech?.Invoke() ?? false))
            {
                if (_speechBlockStart < 0f)
                {
                    _speechBlockStart = Time.realtimeSinceStartup;
                }

                else if (Time.realtimeSinceStartup - _speechBlockStart > SpeechBlockWarnSeconds)
                {
                    // The timer restarts after each warning, so a block of 65 s warns at about 30
                    // s and again at about 60 s.
                    var stuck = actions.Peek().Label;
                    Debug.LogWarning($"[Events] ActionQueue blocked on speech for {Time.realtimeSinceStartup - _speechBlockStart:F0}s; next: {stuck}");
                    _speechBlockStart = Time.realtimeSinceStartup;
                }

                EventsLogSpeechBlocked(actions.Peek().Label);
                continue;
            }

            _speechBlockStart = -1f;

            // The head is peeked, not dequeued, so while running it still counts in PendingCount
            // and IsBusy and StopAndClear can keep it.
            var (label, action, completion, _) = actions.Peek();
            lastSpeechWaitLogLabel = null;

            try
            {
                EventsLogBegin(label);

                using var _mon = Utils.UniTaskMonitor.TrackDisposable($"ActionQueue: {label}");

                _currentAction = action();
                await _currentAction.Value;
                _currentAction = null;

                // The entry leaves the queue before the awaiting caller resumes, so that caller
                // sees the queue without it.
                actions.Dequeue();
                completion.TrySetResult();

                EventsLogEnd(label);
            }
            catch (Exception e)
            {
                // A failing action is removed and its exception goes to the awaiting caller; the
                // loop carries on with the next action.
                _currentAction = null;
                actions.Dequeue();
                completion.TrySetException(e);
                EventsLogFailed(label, e);
            }

            CheckBusyChanged();
        }
    }

    public string GetMonitorSummary()
    {
        if (actions.Count == 0)
        {
            return "(empty)";
        }

        var lines = new System.Text.StringBuilder();
        var i = 0;
        foreach (var entry in actions.ToArray())
        {
            var (label, _, _, allowDuringSpeech) = entry;
            // The head shows as waiting when it is not running, for example while speech holds it
            // back.
            var state = i == 0 && IsExecuting ? "executing" : (i == 0 ? "waiting" : "queued");
            lines.Append("  • ").Append(label).Append(" (").Append(state);
            if (allowDuringSpeech) lines.Append(", allowDuringSpeech");
            lines.AppendLine(")");
            i++;
        }
        return lines.ToString().TrimEnd();
    }

    public async UniTask StopAndClear()
    {
        var dropped = actions.ToArray();
        actions.Clear();
        // A running action is always the head, so it is put back alone, letting the loop's later
        // Dequeue remove it. With three entries and the head running, the head stays and the other
        // two are cancelled.
        var start = IsExecuting && dropped.Length > 0 ? 1 : 0;
        if (start == 1) actions.Enqueue(dropped[0]);
        for (var i = start; i < dropped.Length; i++) dropped[i].Completion.TrySetCanceled();
        // The running action is not cancelled; this waits for it to end on its own.
        await UniTask.WaitUntil(() => !IsExecuting);
        CheckBusyChanged();
    }

    private void CheckBusyChanged()
    {
        var busy = IsBusy;
        if (busy == _wasBusy)
        {
            return;
        }

        _wasBusy = busy;
        BusyChanged?.Invoke(busy);
    }

    #region Events logging

    // Verbose tracing of the action queue (what's running, what's waiting and on what). Gated behind DebugOpts.Events.
    private void EventsLogEnqueue(string label, bool allowDuringSpeech)
    {
        // Enqueue, begin and end tracing only logs when DebugOpts.Events is on.
        if (!GameConfig.Obj.DebugOpts.Events) return;
        var tag = allowDuringSpeech ? ", allowDuringSpeech" : "";
        Debug.Log($"<color=#88aaff>[Events]</color> ActionQueue enqueued: {label}" +
                  $"{$"  (depth {actions.Count})"}{tag}  <color=#666666>[rt={Time.realtimeSinceStartup:F2}s]</color>");
    }

    private void EventsLogBegin(string label)
    {
        if (!GameConfig.Obj.DebugOpts.Events) return;
        Debug.Log($"<color=#88aaff>[Events]</color> ActionQueue begin: {label}  <color=#666666>[rt={Time.realtimeSinceStartup:F2}s]</color>");
    }

    private void EventsLogEnd(string label)
    {
        if (!GameConfig.Obj.DebugOpts.Events) return;
        Debug.Log($"<color=#88aaff>[Events]</color> ActionQueue end: {label}  <color=#666666>[rt={Time.realtimeSinceStartup:F2}s]</color>");
    }

    private void EventsLogFailed(string label, Exception e)
    {
        // Errors always surface, regardless of the events flag.
        Debug.LogError($"[Events] ActionQueue action failed: {label}. {e.Message}\n{e.StackTrace}");
    }

    // Log each distinct speech-wait once: it re-runs every frame while speech holds.
    private string lastSpeechWaitLogLabel;
    private const float SpeechBlockWarnSeconds = 30f;

    private void EventsLogSpeechBlocked(string waitLabel)
    {
        // The label is reset to null when the queue empties or an action begins, so a new wait on
        // the same label logs again.
        if (!GameConfig.Obj.DebugOpts.Events || lastSpeechWaitLogLabel == waitLabel)
        {
            return;
        }

        lastSpeechWaitLogLabel = waitLabel;
        var ff = GameFlow.FastForward ? " <color=orange>[FF]</color>" : "";
        Debug.Log($"<color=#88aaff>[Events]</color> ActionQueue paused until speech ends; next: {waitLabel}{ff}  <color=#666666>[rt={Time.realtimeSinceStartup:F2}s]</color>");
    }

    #endregion
}
