using Cysharp.Threading.Tasks;

namespace AILib
{
    /// <summary>A Call() function waiting for the model to invoke it; the tool handler completes <see cref="task"/> with its result.</summary>
    public class RealtimeCallContext
    {
        public System.Delegate Function;
        public UniTaskCompletionSource<string> task;
    }
}
