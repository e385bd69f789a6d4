/*
 * Extension methods let an ISubscriber attach handlers to DreamEvent instances, or run any
 * subscribe/unsubscribe pair, while recording a matching undo action in its UnsubscribeActions
 * list. UnsubscribeAll later runs those actions in order and empties the list, so a second call
 * does nothing.
 */
using System;
using System.Collections.Generic;

public static class SubscriptionTracker
{
	/// <summary>
	/// Unsubscribes all subscriptions in the object. To be called in the OnDestroy method of subscribed objects!
	/// </summary>
	public static void UnsubscribeAll(this ISubscriber subscriber)
	{
		if (subscriber.UnsubscribeActions == null)
		{
			return;
		}

		foreach (Action action in subscriber.UnsubscribeActions)
		{
			action();
		}

		subscriber.UnsubscribeActions.Clear();
	}

	public static void Subscribe(this ISubscriber subscriber, DreamEvent dreamEvent, Action handler, Action onUnsubscribe = null)
	{
		// The list is created lazily on the first subscription, which is why UnsubscribeAll must
		// handle null.
		subscriber.UnsubscribeActions ??= new List<Action>();
		dreamEvent.Handlers += handler;
		subscriber.UnsubscribeActions.Add(() =>
		{
			// The handler is removed before onUnsubscribe runs.
			dreamEvent.Handlers -= handler;
			onUnsubscribe?.Invoke();
		});
	}

	public static void Subscribe<T>(this ISubscriber subscriber, DreamEvent<T> dreamEvent, Action<T> handler)
	{
		subscriber.UnsubscribeActions ??= new List<Action>();
		dreamEvent.Handlers += handler;
		subscriber.UnsubscribeActions.Add(() => dreamEvent.Handlers -= handler);
	}

	public static void Subscribe<T1, T2>(this ISubscriber subscriber, DreamEvent<T1, T2> dreamEvent, Action<T1, T2> handler)
	{
		subscriber.UnsubscribeActions ??= new List<Action>();
		dreamEvent.Handlers += handler;
		subscriber.UnsubscribeActions.Add(() => dreamEvent.Handlers -= handler);
	}

	public static void Subscribe(this ISubscriber subscriber, Action subscribe, Action unsubscribe)
	{
		subscriber.UnsubscribeActions ??= new List<Action>();
		// Only subscribe runs now; unsubscribe is stored until UnsubscribeAll.
		subscribe();
		subscriber.UnsubscribeActions.Add(unsubscribe);
	}
}
