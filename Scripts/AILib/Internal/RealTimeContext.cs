namespace AILib.Internal
{
    /// <summary>What a realtime session serves; the backend bills and routes by it.</summary>
    public enum RealTimeContext
    {
        Game,
    }
}
