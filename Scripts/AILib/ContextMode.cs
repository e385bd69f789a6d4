namespace AILib
{
    /// <summary>
    /// How much conversation history a tool-call request is sent with.
    /// </summary>
    public enum ContextMode
    {
        /// <summary>The client's usual history for its thread.</summary>
        Default,
        Standard,
        /// <summary>The request joins the conversation history and stays in it.</summary>
        WithContext,
        Persistent,
        Use,
        /// <summary>The current game world state is sent before the request.</summary>
        GameWorld,
        /// <summary>A short history: only the latest exchanges.</summary>
        Minimal,
        /// <summary>No history is sent; the request starts a new conversation.</summary>
        Fresh,
        /// <summary>The request and its answer are not kept in the history.</summary>
        Ephemeral
    }
}
