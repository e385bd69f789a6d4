using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One place that decides what the Escape key does. Screens register a handler at a priority
/// with a predicate; on Escape the highest-priority handler whose predicate holds runs. A handler
/// registered with consume = false lets the next one that applies run too.
/// </summary>
public static class EscapeHandler
{
    /// <summary>Higher values are asked first.</summary>
    public enum Priority
    {
        MenuOpen = 0,
        StoryRunner = 10,
        Settings = 20,
        CHOICE_NARRATION = 30,
        Dialog = 40,
        Overlay = 50,
        Popup = 60,
        High = 70,
    }

    private sealed class Entry
    {
        public Priority Priority;
        public Func<bool> CanHandle;
        public Action OnPress;
        public object Owner;
        public bool Consume;
        public int Order;
    }

    private static readonly List<Entry> entries = new List<Entry>();
    private static int registrations;

    /// <summary>
    /// Adds a handler. A second registration by the same owner at the same priority replaces the first.
    /// </summary>
    public static void Register(Priority priority, Func<bool> canHandle, Action onPress, object owner, bool consume = true)
    {
        if (onPress == null) throw new ArgumentNullException(nameof(onPress));
        entries.RemoveAll(e => e.Owner != null && ReferenceEquals(e.Owner, owner) && e.Priority == priority);
        entries.Add(new Entry
        {
            Priority = priority,
            CanHandle = canHandle,
            OnPress = onPress,
            Owner = owner,
            Consume = consume,
            Order = registrations++,
        });
    }

    /// <summary>Removes every handler registered by <paramref name="owner"/>.</summary>
    public static void Unregister(object owner)
    {
        if (owner == null) return;
        entries.RemoveAll(e => ReferenceEquals(e.Owner, owner));
    }

    /// <summary>Call once a frame: handles an Escape press.</summary>
    public static void HandleUpdate()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
            HandleEscape();
    }

    /// <summary>
    /// Runs the handlers for one Escape press: highest priority first, the latest registration first
    /// within a priority. Returns true when any handler ran.
    /// </summary>
    public static bool HandleEscape()
    {
        // A snapshot, as handlers may register or unregister while they run.
        var ordered = new List<Entry>(entries);
        ordered.Sort((a, b) => a.Priority != b.Priority ? b.Priority.CompareTo(a.Priority) : b.Order.CompareTo(a.Order));
        bool handled = false;
        foreach (var entry in ordered)
        {
            if (!entries.Contains(entry)) continue;
            bool applies;
            try { applies = entry.CanHandle == null || entry.CanHandle(); }
            catch (Exception e) { Debug.LogException(e); continue; }
            if (!applies) continue;

            handled = true;
            try { entry.OnPress(); }
            catch (Exception e) { Debug.LogException(e); }
            if (entry.Consume) break;
        }
        return handled;
    }
}
