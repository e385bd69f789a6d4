// Stand-in for the system browser that Application.OpenURL opens: it follows the URL and its redirects over HTTP
// (loopback only, game hosts mapped by OutsideHosts), the way a signed-in browser goes through a sign-in page.
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public static class Browser
    {
        private const int MaxRedirects = 10;
        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = true })
        { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>Makes Application.OpenURL open this browser.</summary>
        public static void Install() => Application.UrlOpener = url => _ = OpenAsync(url);

        /// <summary>Follows <paramref name="url"/> through its redirects; returns the last page's status (0 when nothing could be fetched).</summary>
        public static async Task<int> OpenAsync(string url)
        {
            Debug.Log($"[Browser] open {url}");
            try
            {
                var current = OutsideHosts.Map(url);
                for (int hop = 0; hop <= MaxRedirects; hop++)
                {
                    if (!OutsideHosts.IsReachable(current))
                    {
                        Debug.Log($"[Browser] not reachable from here: {current}");
                        return 0;
                    }
                    using var response = await s_Client.GetAsync(current);
                    int code = (int)response.StatusCode;
                    if (code >= 300 && code < 400 && response.Headers.Location != null)
                    {
                        var next = response.Headers.Location.IsAbsoluteUri ? response.Headers.Location : new Uri(new Uri(current), response.Headers.Location);
                        current = OutsideHosts.Map(next.AbsoluteUri);
                        continue;
                    }
                    Debug.Log($"[Browser] {code} {current}");
                    return code;
                }
                Debug.LogWarning($"[Browser] too many redirects from {url}");
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException)
            {
                Debug.LogWarning($"[Browser] {url}: {e.Message}");
            }
            return 0;
        }
    }
}
