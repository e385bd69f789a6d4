using System;

/// <summary>Raised when the story actions offered on objects change (a step opened or completed).</summary>
public static class CustomPlayerActionsEvents
{
    public static event Action Changed;

    public static void RaiseChanged() => Changed?.Invoke();
}
