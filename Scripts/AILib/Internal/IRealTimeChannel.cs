/*
 * Abstracts a realtime JSON channel: ConnectAsync prepares it, StartAsync opens it, SendAsync
 * pushes outgoing JSON, and incoming messages, errors and connection changes arrive through the
 * events.
 */
using Cysharp.Threading.Tasks;

namespace AILib.Internal
{
    public interface IRealTimeChannel
    {
        bool IsConnected { get; }
        string Model { get; }

        UniTask ConnectAsync();
        UniTask DisconnectAsync();
        UniTask SendAsync(string json);

        event System.Action<string> OnMessage;
        event System.Action<string> OnError;
        event System.Action<System.Exception> OnClosed;
        event System.Action<System.Exception> OnReconnecting;
        event System.Action<string> OnReconnected;
        
        /// <summary>Starts the underlying connection.</summary>
        UniTask StartAsync();
        UniTask StopAsync();
    }
}
