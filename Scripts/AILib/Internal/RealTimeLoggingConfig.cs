namespace AILib.Internal
{
    /// <summary>Which realtime traffic is written to the log.</summary>
    public class RealTimeLoggingConfig
    {
        /// <summary>Every event sent and received, and the transport's state changes.</summary>
        public bool LogMessages { get; set; }

        /// <summary>The SignalR client's own debug log.</summary>
        public bool LogSignalR { get; set; }
    }
}
