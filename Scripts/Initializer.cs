/*
 * Runs registered actions once a ready flag is set: actions run at once if Initialize has already
 * been called, or later through the shared onInitialize event. Registrations are permanent when
 * the subscriber is null (deduplicated by delegate), subscriber-bound (deduplicated by the
 * subscriber and action pair, with removal handled through SubscriptionTracker), or one-shot
 * wrappers that unhook themselves. Reset clears the flag and drops only the one-shot wrappers that
 * are still pending.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using System.Collections.Generic;

public class Initializer
{
    private DreamEvent onInitialize = new DreamEvent();
    private HashSet<ISubscriber> subscribedTo = new HashSet<ISubscriber>();
    private HashSet<(ISubscriber, Action)> subscribedActions = new HashSet<(ISubscriber, Action)>();
    private HashSet<Action> permanentActions = new HashSet<Action>();
    public bool Initialized { get; private set; }
    /// <summary>
    /// Holds one-shot wrappers that have not fired yet, so Reset can unhook them from
    /// onInitialize.Handlers.
    /// </summary>
    private List<Action> pendingOnceWrappers = new List<Action>();

    public void RunIfOrWhenInitialized(ISubscriber subscriber, Action action)
    {
        if (subscriber == null)
        {
            if (permanentActions.Contains(action))
            {
                Debug.LogError($"Duplicate permanent subscription to {action.Method.Name}");
                return;
            }
            else
            {
                permanentActions.Add(action);
                onInitialize.SubscribePermanent(action);
            }            
        }
        else if (!subscribedActions.Contains((subscriber, action)))
        {
            subscribedTo.Add(subscriber);
            subscribedActions.Add((subscriber, action));
            // The removal callback drops the subscriber and action from the sets so they can subscribe
            // again afterwards.
            SubscriptionTracker.Subscribe(subscriber, onInitialize, action, () =>
            {
                subscribedTo.Remove(subscriber);
                subscribedActions.Remove((subscriber, action));
            });
        }

        // Runs on every call made after Initialize, including a repeated subscriber-bound call
        // that skipped the sets above; only a duplicate permanent call returns before this.
        if (Initialized && action != null)
            action();
    }

    public void RunOnceWhenInitializedThenRemove(Action action)
    {
        if (Initialized)
        {
            action?.Invoke();
            return;
        }

        Action wrapper = null;
        // The lambda refers to its own variable so it can unsubscribe itself, and it does so
        // before calling action.
        wrapper = () =>
        {
            // remove this one-time subscription; then run action
            onInitialize.Handlers -= wrapper;
            pendingOnceWrappers.Remove(wrapper);
            action();
        };

        onInitialize.Handlers += wrapper;
        pendingOnceWrappers.Add(wrapper);
    }

    public void Initialize()
    {
        // The flag is set before invoking, so a handler that registers another action sees
        // Initialized and runs that action at once.
        Initialized = true;
        onInitialize?.Invoke();
    }

    public async UniTask WaitIfNotReady()
    {
        if (Initialized) return;
        // UniTask checks the flag on each player-loop update until it becomes true.
        await UniTask.WaitUntil(() => Initialized);
    }

    // WhenAll uses subscriber-aware callbacks for the remaining initializers.
    public static void WhenAll(ISubscriber subscriber, Initializer[] initializers, Action action)
    {
        if (initializers == null || initializers.Length == 0)
        {
            action?.Invoke();
            return;
        }

        // Example: three initializers with one ready give remaining = 2; the shared captured
        // counter reaches 0 on the second callback, and action runs once.
        int remaining = 0;
        foreach (var s in initializers)
        {
            if (!s.Initialized) remaining++;
        }

        if (remaining == 0)
        {
            action?.Invoke();
            return;
        }

        foreach (var s in initializers)
        {
            if (s.Initialized) continue;
            // Each callback is a new lambda, so the subscriber and action pair check never merges
            // them across initializers.
            s.RunIfOrWhenInitialized(subscriber, () =>
            {
                remaining--;
                if (remaining == 0)
                    action?.Invoke();
            });
        }
    }

    public void Reset()
    {
        Initialized = false;

        // Only one-shot wrappers are unhooked; permanent and subscriber-bound registrations stay
        // in their sets.
        foreach (var wrapper in pendingOnceWrappers)
            onInitialize.Handlers -= wrapper;

        pendingOnceWrappers.Clear();
    }
}
