// Stand-in for the outside network as plain HttpClient sees it: requests the game sends straight to outside services'
// fixed hosts (not through UnityWebRequest) go to the backend stand-in instead, which answers those services' routes;
// path and query are kept. The one setting is the backend's address (GAME_BACKEND_URL, see OutsideHosts); requests
// to the loopback host are left alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace UnityEngine.Networking
{
    public static class OutsideHttp
    {
        const string HandlerListener = "HttpHandlerDiagnosticListener";
        const string RequestEvent = "System.Net.Http.Request";

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install() => DiagnosticListener.AllListeners.Subscribe(new ListenerWatch());

        /// <summary>Where a request for <paramref name="uri"/> goes: loopback unchanged, any other host onto the backend stand-in.</summary>
        public static Uri Redirect(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.IsLoopback || (uri.Scheme != "http" && uri.Scheme != "https")) return uri;
            if (OutsideHosts.IsGameHost(uri.Host)) return new Uri(OutsideHosts.Map(uri.AbsoluteUri));
            var target = new Uri(OutsideHosts.BackendUrl);
            var b = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port };
            if (target.AbsolutePath.Length > 1) b.Path = target.AbsolutePath.TrimEnd('/') + uri.AbsolutePath;
            return b.Uri;
        }

        /// <summary>HttpClient's handler announces each request before it connects; the address is swapped there.</summary>
        sealed class ListenerWatch : IObserver<DiagnosticListener>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == HandlerListener)
                    listener.Subscribe(new RequestWatch(), (name, _, _) => name == RequestEvent);
            }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        sealed class RequestWatch : IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key != RequestEvent || e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is not HttpRequestMessage request) return;
                var to = Redirect(request.RequestUri);
                if (to != request.RequestUri) request.RequestUri = to;
            }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
