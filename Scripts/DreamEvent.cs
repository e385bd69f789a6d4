using System;

/// <summary>
/// Represents an event that carries no parameters.
/// Handlers are not automatically tracked against object lifecycle - the subscriber is responsible for unsubscribing when it is destroyed.
/// </summary>
public class DreamEvent
{
	public Action Handlers;

	public void Invoke()
	{
		// Handlers is a public field, so callers may also assign or clear it directly, bypassing
		// these helpers.
		Handlers?.Invoke();
	}

	/// <summary>
	/// Subscribes a handler that will be invoked every time the event fires, intended for the whole application lifetime.
	/// </summary>
	public void SubscribePermanent(Action handler)
	{
		Handlers += handler;
	}

	/// <summary>
	/// Subscribes a handler that fires exactly once on the next invocation, then removes itself automatically.
	/// </summary>
	public void SubscribeOnce(Action handler)
	{
		Action wrapper = null;
		// The wrapper is assigned after declaration so the lambda can refer to itself when
		// removing.
		wrapper = () =>
		{
			// Removed before calling the handler, so a handler that invokes the event again does
			// not run twice, and it is removed even if the handler throws.
			Handlers -= wrapper;
			handler();
		};
		Handlers += wrapper;
	}
}

/// <summary>
/// Represents an event that carries a single parameter.
/// Handlers are not automatically tracked against object lifecycle - the subscriber is responsible for unsubscribing when it is destroyed.
/// </summary>
public class DreamEvent<T>
{
	public Action<T> Handlers;

	public void Invoke(T arg)
	{
		Handlers?.Invoke(arg);
	}

	public void SubscribePermanent(Action<T> handler)
	{
		Handlers += handler;
	}
}

/// <summary>
/// Represents an event that carries two parameters.
/// Handlers are not automatically tracked against object lifecycle - the subscriber is responsible for unsubscribing when it is destroyed.
/// </summary>
public class DreamEvent<T1, T2>
{
	public Action<T1, T2> Handlers;

	public void Invoke(T1 arg1, T2 arg2)
	{
		Handlers?.Invoke(arg1, arg2);
	}

	public void SubscribePermanent(Action<T1, T2> handler)
	{
		Handlers += handler;
	}
}
