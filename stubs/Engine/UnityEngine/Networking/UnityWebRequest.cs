// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP (and file://) over HttpClient. The fixed outside hosts
// the game names go to the backend stand-in (OutsideHosts); other hosts off this machine fail as unreachable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";
        public const string kHttpVerbHEAD = "HEAD";

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource m_Abort;
        private UnityWebRequestAsyncOperation m_Operation;

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value?.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        /// <summary>Seconds; 0 waits forever.</summary>
        public int timeout { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>
        /// useHttpContinue is never read in this stub, so no Expect: 100-continue handling depends
        /// on it, unlike Unity, which sends that header when it is true.
        /// </summary>
        public bool useHttpContinue { get; set; }
        /// <summary>
        /// redirectLimit is never read here, so redirects follow the shared HttpClient's own limit;
        /// Unity stops and fails the request once this many redirects have been followed.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        private volatile Result m_Result = Result.InProgress;
        public Result result => m_Result;
        public bool isDone => m_Result != Result.InProgress;
        /// <summary>
        /// In this stub, progress stays at 0 until the request ends and then jumps to 1; Unity
        /// reports fractions in between as bytes are sent and received.
        /// </summary>
        public float downloadProgress => isDone ? 1f : 0f;
        public float uploadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes { get; private set; }
        public ulong uploadedBytes { get; private set; }
        [Obsolete] public bool isNetworkError => m_Result == Result.ConnectionError;
        [Obsolete] public bool isHttpError => m_Result == Result.ProtocolError;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }
        public UnityWebRequest(Uri uri, string method) : this(uri.AbsoluteUri, method) { }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.AbsoluteUri);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);

        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });

        /// <summary>URL-encoded form POST, as Unity sends a field dictionary.</summary>
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var body = string.Join("&", (formFields ?? new Dictionary<string, string>())
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(),
                new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = "application/x-www-form-urlencoded" });
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");

        public void SetRequestHeader(string name, string value) => m_RequestHeaders[name] = value;
        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => isDone ? new Dictionary<string, string>(m_ResponseHeaders) : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Abort = new CancellationTokenSource();
            if (timeout > 0) m_Abort.CancelAfter(TimeSpan.FromSeconds(timeout));
            _ = Task.Run(() => Run(m_Abort.Token));
            return m_Operation;
        }

        public void Abort() => m_Abort?.Cancel();

        /// <summary>The local path of a file URL taken as the player does: any number of slashes before an absolute path.</summary>
        internal static string FileUrlPath(string fileUrl)
        {
            var path = Uri.UnescapeDataString(fileUrl.Substring(fileUrl.IndexOf(':') + 1)).TrimStart('/', '\\');
            return OperatingSystem.IsWindows() ? path : "/" + path;
        }

        private async Task Run(CancellationToken ct)
        {
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var fileUri) && fileUri.IsFile)
                {
                    var path = FileUrlPath(url);
                    if (File.Exists(path)) Finish(200, await File.ReadAllBytesAsync(path, ct), null);
                    else Fail(Result.ConnectionError, 0, "Cannot connect to destination host");
                    return;
                }
                var target = OutsideHosts.Map(url);
                if (!OutsideHosts.IsReachable(target))
                {
                    Fail(Result.ConnectionError, 0, "Cannot resolve destination host");
                    return;
                }
                using var request = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    var type = GetRequestHeader("Content-Type") ?? uploadHandler.contentType;
                    if (!string.IsNullOrEmpty(type)) request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                    uploadedBytes = (ulong)(uploadHandler.data?.Length ?? 0);
                }
                foreach (var (name, value) in m_RequestHeaders)
                {
                    if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content?.Headers.TryAddWithoutValidation(name, value);
                }
                using var response = await s_Client.SendAsync(request, ct);
                var bytes = await response.Content.ReadAsByteArrayAsync(ct);
                m_ResponseHeaders = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
                int code = (int)response.StatusCode;
                Finish(code, bytes, response.IsSuccessStatusCode ? null : $"HTTP/1.1 {code} {response.ReasonPhrase}");
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, 0, m_Abort.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted");
            }
            catch (HttpRequestException e)
            {
                Fail(Result.ConnectionError, 0, "Cannot connect to destination host: " + e.Message);
            }
            catch (Exception e)
            {
                Fail(Result.DataProcessingError, responseCode, e.Message);
            }
        }

        private void Finish(long code, byte[] bytes, string httpError)
        {
            responseCode = code;
            downloadedBytes = (ulong)(bytes?.Length ?? 0);
            string handlerError = null;
            try { downloadHandler?.Complete(bytes ?? Array.Empty<byte>()); }
            catch (Exception e) { handlerError = e.Message; }
            error = httpError ?? handlerError;
            m_Result = httpError != null ? Result.ProtocolError : handlerError != null ? Result.DataProcessingError : Result.Success;
            m_Operation.Done();
        }

        private void Fail(Result kind, long code, string message)
        {
            responseCode = code;
            error = message;
            m_Result = kind;
            m_Operation.Done();
        }

        public void Dispose()
        {
            m_Abort?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        /// <summary>
        /// Finish and Fail call this from the pool thread that runs Run, so this stub completes the
        /// operation off the main thread, whereas Unity finishes requests on the main thread.
        /// </summary>
        internal void Done() => SetDone();
    }

    public partial class DownloadHandler : IDisposable
    {
        private byte[] m_Data;
        public bool isDone { get; private set; }
        public string error { get; protected set; }
        public byte[] data => GetData();
        public string text => GetText();
        public byte[] nativeData => m_Data;

        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText() => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);

        /// <summary>Takes the whole response body; subclasses turn it into their result (audio, texture, file).</summary>
        protected internal virtual void Complete(byte[] body)
        {
            m_Data = body;
            isDone = true;
        }

        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text;
    }

    public partial class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        /// <summary>
        /// removeFileOnAbort is never read here, and an aborted request never calls Complete, so no
        /// file is written in the first place; in Unity, setting it deletes the partly written file
        /// when the request is aborted.
        /// </summary>
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_Path = path; }
        /// <summary>
        /// The append flag is ignored in this stub and Complete always overwrites the file with the
        /// whole body at the end; in Unity, append adds to an existing file, and data is written to
        /// disk as it arrives.
        /// </summary>
        public DownloadHandlerFile(string path, bool append) { m_Path = path; }

        protected internal override void Complete(byte[] body)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_Path)));
            File.WriteAllBytes(m_Path, body);
            base.Complete(body);
        }
    }

    public partial class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }
}
