using System;
using System.Threading;
using System.Threading.Tasks;
using AILib;
using PelnoRo;

/// <summary>
/// A language-model client. Get&lt;T&gt; asks for a structured answer of type T (the schema of T is
/// sent with the request); tools registered with RegisterTool may be called by the model, which
/// raises OnFunctionCalled. Conversation history is kept per thread id.
/// </summary>
public interface ILLM
{
    /// <summary>The model name sent to the provider.</summary>
    string Model { get; }

    bool IsConnected { get; }

    /// <summary>True while a request is in flight.</summary>
    bool IsDoingStuff { get; }

    /// <summary>Raised each time a request goes out to the model.</summary>
    DreamEvent AICallMadeEvent { get; }

    /// <summary>Raised when the model calls a registered tool: (tool name, call id, arguments).</summary>
    event Action<string, string, object[]> OnFunctionCalled;

    /// <summary>Makes the delegate callable by the model. Disposing the result unregisters it.</summary>
    IDisposable RegisterTool(Delegate function);

    void UnregisterTool(Delegate function);

    /// <summary>
    /// Sends the query (and images) on the given thread and returns the answer as T. When
    /// validate returns an error string, the error goes back to the model and the call is retried.
    /// </summary>
    Task<T> Get<T>(string query, string logTitle = null, AILogType logType = AILogType.General,
        ImageData[] images = null, int maxImageDimension = 1024, string instructions = null,
        string threadId = "Default", Func<T, Task<string>> validate = null, CancellationToken ct = default);

    /// <summary>Like Get, with a caption sent beside each image.</summary>
    Task<T> Get<T>(string query, string logTitle, AILogType logType,
        ImageWithPrompt[] imagesWithPrompts, int maxImageDimension = 1024, string instructions = null,
        string threadId = "Default", Func<T, Task<string>> validate = null, CancellationToken ct = default);

    /// <summary>Adds the query to the thread's history without asking for an answer.</summary>
    Task StoreContextOnly(string query, AILogType logType, ImageData[] images = null,
        int maxImageDimension = 1024, string logTitle = null, string threadId = "Default");

    /// <summary>Clears one thread's history, or every thread's when threadId is null.</summary>
    void ResetConversation(string threadId = null);

    /// <summary>Starts newThreadId as a copy of parentThreadId's history.</summary>
    void ForkThread(string parentThreadId, string newThreadId);

    Task UpdateSession(string instructions = null, string[] modalities = null, string voice = null);

    /// <summary>Sends the query and lets the model answer only by calling registered tools.</summary>
    Task GetToolCallsOnly(ContextMode contextMode, string query, string logTitle = null,
        AILogType logType = AILogType.General, ImageData[] images = null,
        int maxImageDimension = 1024, string instructions = null);
}
