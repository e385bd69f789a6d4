// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through HttpClient (game hosts mapped to the backend
// stand-in by OutsideHosts; other outside hosts are not reachable from here and fail as connection errors) and file://
// reads. Download handlers give bytes, text, textures, audio clips or a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Done() => SetDone();
        internal void Progress(float p) => progress = p;
    }

    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data = Array.Empty<byte>();
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        public byte[] data => GetData();
        public string text => GetText();
        public ReadOnlySpan<byte> nativeData => m_Data;
        protected virtual byte[] GetData() => m_Data;
        protected virtual string GetText() => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        internal virtual void Receive(byte[] bytes, string contentType, string url) => m_Data = bytes ?? Array.Empty<byte>();
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_Path = path; }
        public DownloadHandlerFile(string path, bool append) { m_Path = path; }
        internal override void Receive(byte[] bytes, string contentType, string url)
        {
            var dir = Path.GetDirectoryName(m_Path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(m_Path, bytes ?? Array.Empty<byte>());
        }
        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        protected override string GetText() => throw new NotSupportedException("String access is not supported");
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool m_Readable = true;
        private Texture2D m_Texture;
        public DownloadHandlerTexture() { }
        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }
        public Texture2D texture => m_Texture ??= Build();
        private Texture2D Build()
        {
            var t = new Texture2D(2, 2);
            if (!t.LoadImage(m_Data)) { error = "Failed to decode texture"; return null; }
            return t;
        }
        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerTexture h) throw new InvalidOperationException("The download handler is not a texture handler");
            return h.texture;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly AudioType m_Type;
        private readonly string m_Url;
        private AudioClip m_Clip;
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Url = url; m_Type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.ToString(), audioType) { }
        public AudioClip audioClip => m_Clip ??= AudioClip.Decode(m_Data, Path.GetFileNameWithoutExtension(new Uri(m_Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(m_Url).LocalPath : m_Url), m_Type);
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.downloadHandler is not DownloadHandlerAudioClip h) throw new InvalidOperationException("The download handler is not an audio clip handler");
            return h.audioClip;
        }
    }

    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public float progress => 1f;
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
        public UploadHandlerRaw(ReadOnlySpan<byte> data) { m_Data = data.ToArray(); }
    }

    public sealed class UploadHandlerFile : UploadHandler
    {
        public UploadHandlerFile(string filePath) { m_Data = File.ReadAllBytes(filePath); }
    }

    public abstract class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => true;
        public void Dispose() { }
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data) { sectionName = name; sectionData = Encoding.UTF8.GetBytes(data ?? ""); }
        public MultipartFormDataSection(string name, byte[] data, string contentType = null) { sectionName = name; sectionData = data; this.contentType = contentType; }
        public MultipartFormDataSection(string data) : this(null, data) { }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType { get; }
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType) { sectionName = name; sectionData = data; this.fileName = fileName; this.contentType = contentType; }
        public MultipartFormFileSection(byte[] data) : this("file", data, "file.dat", "application/octet-stream") { }
        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 32 }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource m_Cts;
        private UnityWebRequestAsyncOperation m_Op;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.ToString(); }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(Uri uri, string method) { url = uri?.ToString(); this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(uri?.ToString(), method, downloadHandler, uploadHandler) { }

        public string url { get; set; }
        public Uri uri { get => url == null ? null : new Uri(url); set => url = value?.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public bool disposeCertificateHandlerOnDispose { get; set; } = true;
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool chunkedTransfer { get; set; }
        public bool useHttpContinue { get; set; } = true;
        public bool isDone { get; private set; }
        public bool isModifiable => m_Op == null;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public float downloadProgress { get; private set; } = -1f;
        public float uploadProgress { get; private set; } = -1f;
        public ulong downloadedBytes { get; private set; }
        public ulong uploadedBytes { get; private set; }
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            m_RequestHeaders[name] = value;
        }
        public string GetRequestHeader(string name) => m_RequestHeaders.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>(m_ResponseHeaders);

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Op != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            m_Op = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cts = new CancellationTokenSource();
            if (timeout > 0) m_Cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            _ = Task.Run(() => RunAsync(m_Cts.Token));
            return m_Op;
        }
        public UnityWebRequestAsyncOperation Send() => SendWebRequest();

        public void Abort()
        {
            try { m_Cts?.Cancel(); } catch (ObjectDisposedException) { }
        }

        private async Task RunAsync(CancellationToken ct)
        {
            try
            {
                if (string.IsNullOrEmpty(url)) { Finish(Result.ConnectionError, "URL is empty", 0); return; }
                if (!Uri.TryCreate(url, UriKind.Absolute, out var original))
                {
                    if (File.Exists(url)) original = new Uri(Path.GetFullPath(url));
                    else { Finish(Result.ConnectionError, "Cannot resolve destination host", 0); return; }
                }
                if (original.IsFile) { await ReadFileAsync(original, ct); return; }

                var target = OutsideHosts.Map(original.AbsoluteUri);
                if (!OutsideHosts.IsReachable(target)) { Finish(Result.ConnectionError, "Cannot resolve destination host", 0); return; }

                using var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                if (uploadHandler?.m_Data != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.m_Data);
                    var ct0 = GetRequestHeader("Content-Type") ?? uploadHandler.contentType ?? "application/octet-stream";
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct0);
                    uploadedBytes = (ulong)uploadHandler.m_Data.Length;
                }
                foreach (var kv in m_RequestHeaders)
                {
                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) msg.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                uploadProgress = 1f;
                using var resp = await s_Client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in resp.Headers) headers[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                m_ResponseHeaders = headers;
                long? total = resp.Content.Headers.ContentLength;
                using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var ms = new MemoryStream();
                var buffer = new byte[81920];
                int n;
                while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    ms.Write(buffer, 0, n);
                    downloadedBytes = (ulong)ms.Length;
                    downloadProgress = total > 0 ? Math.Min(1f, (float)ms.Length / total.Value) : 0.5f;
                    m_Op?.Progress(downloadProgress * 0.99f);
                }
                int code = (int)resp.StatusCode;
                Deliver(ms.ToArray(), resp.Content.Headers.ContentType?.MediaType);
                if (code >= 400) Finish(Result.ProtocolError, $"HTTP/1.1 {code} {resp.ReasonPhrase}", code);
                else if (downloadHandler?.error != null) Finish(Result.DataProcessingError, downloadHandler.error, code);
                else Finish(Result.Success, null, code);
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, m_Cts != null && timeout > 0 ? "Request timeout" : "Request aborted", 0);
            }
            catch (HttpRequestException e)
            {
                Finish(Result.ConnectionError, e.InnerException?.Message ?? e.Message, 0);
            }
            catch (Exception e)
            {
                Finish(Result.DataProcessingError, e.Message, responseCode);
            }
        }

        private async Task ReadFileAsync(Uri fileUri, CancellationToken ct)
        {
            var path = fileUri.LocalPath;
            if (!File.Exists(path)) { Finish(Result.ConnectionError, "Cannot connect to destination host", 0); return; }
            var bytes = await File.ReadAllBytesAsync(path, ct);
            downloadedBytes = (ulong)bytes.Length;
            Deliver(bytes, null);
            if (downloadHandler?.error != null) Finish(Result.DataProcessingError, downloadHandler.error, 0);
            else Finish(Result.Success, null, 0);
        }

        private void Deliver(byte[] bytes, string contentType)
        {
            if (downloadHandler == null) return;
            downloadHandler.Receive(bytes, contentType, url);
            downloadHandler.isDone = true;
            if (downloadHandler is DownloadHandlerTexture t && t.texture == null && bytes.Length > 0) downloadHandler.error ??= "Failed to decode texture";
        }

        private void Finish(Result r, string err, long code)
        {
            responseCode = code;
            error = err;
            downloadProgress = 1f;
            PlayerLoopRunner.RunOnMainThread(() =>
            {
                result = r;
                isDone = true;
                m_Op?.Done();
            });
        }

        public void Dispose()
        {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
            m_Cts?.Dispose();
            m_Cts = null;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri?.ToString());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData) { contentType = "application/octet-stream" });
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Post(string uri, string postData) => Post(uri, postData, "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, string postData, string contentType) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
        public static UnityWebRequest PostWwwForm(string uri, string form) => Post(uri, form, "application/x-www-form-urlencoded");
        public static UnityWebRequest Post(string uri, WWWForm formData) =>
            new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(formData.data) { contentType = formData.ContentType });
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var f = new WWWForm();
            foreach (var kv in formFields) f.AddField(kv.Key, kv.Value);
            return Post(uri, f);
        }
        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            var boundary = GenerateBoundary();
            var body = SerializeFormSections(multipartFormSections, boundary);
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(body) { contentType = "multipart/form-data; boundary=" + Encoding.ASCII.GetString(boundary) });
        }

        public static byte[] GenerateBoundary() => Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));
        public static byte[] SerializeFormSections(List<IMultipartFormSection> sections, byte[] boundary)
        {
            using var ms = new MemoryStream();
            var b = Encoding.ASCII.GetString(boundary);
            void W(string s) { var x = Encoding.UTF8.GetBytes(s); ms.Write(x, 0, x.Length); }
            foreach (var s in sections)
            {
                W($"--{b}\r\nContent-Disposition: form-data; name=\"{s.sectionName}\"" + (s.fileName != null ? $"; filename=\"{s.fileName}\"" : "") + "\r\n");
                if (s.contentType != null) W($"Content-Type: {s.contentType}\r\n");
                W("\r\n");
                ms.Write(s.sectionData ?? Array.Empty<byte>(), 0, s.sectionData?.Length ?? 0);
                W("\r\n");
            }
            W($"--{b}--\r\n");
            return ms.ToArray();
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");
        public static string EscapeURL(string s, Encoding e) => EscapeURL(s);
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace("+", " "));
        public static string UnEscapeURL(string s, Encoding e) => UnEscapeURL(s);
        public static void ClearCookieCache() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri?.ToString(), false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) => GetTexture(uri?.ToString(), nonReadable);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri?.ToString(), audioType);
    }

    public static class UnityWebRequestAssetBundle { }

    /// <summary>Thrown by awaiting a request that did not succeed (as UniTask does).</summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequest UnityWebRequest { get; }
        public UnityWebRequest.Result Result { get; }
        public string Error { get; }
        public string Text { get; }
        public long ResponseCode { get; }
        public Dictionary<string, string> ResponseHeaders { get; }
        public UnityWebRequestException(UnityWebRequest request) : base(request.error)
        {
            UnityWebRequest = request;
            Result = request.result;
            Error = request.error;
            ResponseCode = request.responseCode;
            ResponseHeaders = request.GetResponseHeaders();
            try { Text = request.downloadHandler is DownloadHandlerBuffer b ? b.text : null; } catch (Exception) { }
        }
        public override string Message => Text == null ? Error : Error + Environment.NewLine + Text;
    }
}

namespace UnityEngine
{
    public partial class WWWForm
    {
        private readonly List<Networking.IMultipartFormSection> m_Sections = new List<Networking.IMultipartFormSection>();
        private readonly List<(string, string)> m_Fields = new List<(string, string)>();
        private bool m_Multipart;
        private readonly byte[] m_Boundary = Networking.UnityWebRequest.GenerateBoundary();

        public void AddField(string fieldName, string value) { m_Fields.Add((fieldName, value ?? "")); m_Sections.Add(new Networking.MultipartFormDataSection(fieldName, value ?? "")); }
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public void AddBinaryData(string fieldName, byte[] contents, string fileName = null, string mimeType = null)
        {
            m_Multipart = true;
            m_Sections.Add(new Networking.MultipartFormFileSection(fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));
        }
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = ContentType };
        internal string ContentType => m_Multipart ? "multipart/form-data; boundary=\"" + Encoding.ASCII.GetString(m_Boundary) + "\"" : "application/x-www-form-urlencoded";
        public byte[] data => m_Multipart
            ? Networking.UnityWebRequest.SerializeFormSections(m_Sections, m_Boundary)
            : Encoding.UTF8.GetBytes(string.Join("&", m_Fields.Select(f => Networking.UnityWebRequest.EscapeURL(f.Item1) + "=" + Networking.UnityWebRequest.EscapeURL(f.Item2))));
    }
}

namespace Cysharp.Threading.Tasks
{
    public static class UnityWebRequestAsyncExtensions
    {
        /// <summary>Awaiting a request gives the request, or throws UnityWebRequestException when it did not succeed (as UniTask does).</summary>
        public static UniTask<UnityEngine.Networking.UnityWebRequest>.Awaiter GetAwaiter(this UnityEngine.Networking.UnityWebRequestAsyncOperation op) => op.ToUniTask().GetAwaiter();

        public static UniTask<UnityEngine.Networking.UnityWebRequest> ToUniTask(this UnityEngine.Networking.UnityWebRequestAsyncOperation op, IProgress<float> progress = null, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            var req = op.webRequest;
            if (cancellationToken.CanBeCanceled) cancellationToken.Register(() => req.Abort());
            return new UniTask<UnityEngine.Networking.UnityWebRequest>(Wait(op, progress, cancellationToken));
        }

        public static UniTask<UnityEngine.Networking.UnityWebRequest> WithCancellation(this UnityEngine.Networking.UnityWebRequestAsyncOperation op, CancellationToken cancellationToken) => op.ToUniTask(cancellationToken: cancellationToken);

        private static async Task<UnityEngine.Networking.UnityWebRequest> Wait(UnityEngine.Networking.UnityWebRequestAsyncOperation op, IProgress<float> progress, CancellationToken ct)
        {
            await UnityAsyncExtensions.ToUniTask(op, progress, PlayerLoopTiming.Update, default);
            var req = op.webRequest;
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success) throw new UnityEngine.Networking.UnityWebRequestException(req);
            return req;
        }
    }
}
