/// <summary>A UI element that can be opened on start-up for UI work; None opens nothing.</summary>
public enum RegisteredUIType
{
    None,
}
