/*
 * Carries the library's HTTP calls over one shared HttpClient. Every request goes through Send,
 * which maps the URL through OutsideHosts, refuses targets it reports unreachable and applies the
 * caller's headers. The string-returning methods then pass the response to ReadOrThrow, and the
 * plain POST methods call their WithHeaders forms and drop the headers. GetBytesAsync instead
 * reads file URIs from disk and turns error statuses and transport failures into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The library's HTTP: string calls throw <see cref="BackendHttpException"/> on an HTTP error status and let transport
/// failures through (the callers retry those as "no response"); byte downloads return null on any failure.
/// </summary>
public class UnityHttpClient : ICoreHttpClient
{
    /// <summary>
    /// One static client serves every instance and request; when its ten-minute timeout expires the
    /// call ends in a TaskCanceledException although the caller's token was not cancelled.
    /// </summary>
    static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    public async Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default, Dictionary<string, string> headers = null)
    {
        try
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsFile)
                return await File.ReadAllBytesAsync(uri.LocalPath, ct);
            using var response = await Send(HttpMethod.Get, url, null, headers, ct);
            if (!response.IsSuccessStatusCode)
            {
                Debug.LogWarning($"[Http] GET {url}: HTTP {(int)response.StatusCode}");
                return null;
            }
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException || e is IOException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // The filter treats a timeout (TaskCanceledException while ct is not cancelled) like a
            // network or file error, so it is logged and becomes null; cancellation by the caller
            // and any other exception type still propagate.
            Debug.LogWarning($"[Http] GET {url}: {e.Message}");
            return null;
        }
    }

    public async Task<string> GetStringAsync(string url, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        using var response = await Send(HttpMethod.Get, url, null, headers, ct);
        return await ReadOrThrow(response, url, ct);
    }

    public async Task<string> PostJsonAsync(string url, string json, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        var (body, _) = await PostJsonWithHeadersAsync(url, json, headers, ct);
        return body;
    }

    public async Task<(string body, IReadOnlyDictionary<string, string> headers)> PostJsonWithHeadersAsync(
        string url, string json, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        // A null json is sent as an empty body, still labelled application/json.
        var content = new StringContent(json ?? "", Encoding.UTF8, "application/json");
        using var response = await Send(HttpMethod.Post, url, content, headers, ct);
        return (await ReadOrThrow(response, url, ct), ResponseHeaders(response));
    }

    public async Task<string> PostMultipartAsync(string url, Dictionary<string, object> formFields, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        var (body, _) = await PostMultipartWithHeadersAsync(url, formFields, headers, ct);
        return body;
    }

    /// <summary>Form values are strings, byte arrays, or (bytes, file name, MIME type) file parts.</summary>
    public async Task<(string body, IReadOnlyDictionary<string, string> headers)> PostMultipartWithHeadersAsync(
        string url, Dictionary<string, object> formFields, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, value) in formFields ?? new Dictionary<string, object>())
        {
            // A tuple is matched before the IEnumerable case and before byte[], so each value
            // lands in exactly one branch; a null value adds no field at all.
            switch (value)
            {
                case null:
                    break;
                case ValueTuple<byte[], string, string> file:
                    AddFile(form, name, file);
                    break;
                case IEnumerable<ValueTuple<byte[], string, string>> files:
                    foreach (var f in files) AddFile(form, name, f);
                    break;
                case byte[] bytes:
                    // A bare byte array uses the field name as both part name and file name.
                    form.Add(new ByteArrayContent(bytes), name, name);
                    break;
                default:
                    // Other values are formatted with the invariant culture, so 2.5 is sent as
                    // "2.5" whatever the machine's locale.
                    form.Add(new StringContent(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)), name);
                    break;
            }
        }
        using var response = await Send(HttpMethod.Post, url, form, headers, ct);
        return (await ReadOrThrow(response, url, ct), ResponseHeaders(response));
    }

    static void AddFile(MultipartFormDataContent form, string name, (byte[] data, string fileName, string mimeType) file)
    {
        var part = new ByteArrayContent(file.data ?? Array.Empty<byte>());
        // A file part without a MIME type is sent as application/octet-stream, and one without a
        // file name takes the field name.
        part.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrEmpty(file.mimeType) ? "application/octet-stream" : file.mimeType);
        form.Add(part, name, string.IsNullOrEmpty(file.fileName) ? name : file.fileName);
    }

    public async Task<bool> DeleteAsync(string url, Dictionary<string, string> headers = null, CancellationToken ct = default)
    {
        using var response = await Send(HttpMethod.Delete, url, null, headers, ct);
        // An error status throws from ReadOrThrow, so the method either returns true or throws.
        await ReadOrThrow(response, url, ct);
        return true;
    }

    /// <summary>Sends one request; game hosts go to the backend stand-in, and nothing leaves this machine.</summary>
    static async Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content, Dictionary<string, string> headers, CancellationToken ct)
    {
        var target = OutsideHosts.Map(url);
        // This throws HttpRequestException, the same type as a network failure, so GetBytesAsync
        // returns null for it and string callers see a transport error.
        if (!OutsideHosts.IsReachable(target))
            throw new HttpRequestException($"{url} is outside this machine's network");
        var request = new HttpRequestMessage(method, target) { Content = content };
        if (headers != null)
        {
            foreach (var (name, value) in headers)
            {
                // Content-Type belongs to the body's headers, so it is set on the content;
                // multipart content keeps the type it built, which carries its boundary, and a
                // request without a body ignores the header.
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (content != null && !(content is MultipartFormDataContent)) content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
                    continue;
                }
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
        return await Client.SendAsync(request, ct);
    }

    static async Task<string> ReadOrThrow(HttpResponseMessage response, string url, CancellationToken ct)
    {
        // The body is read before the status check so that the thrown BackendHttpException carries
        // the server's error text.
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new BackendHttpException((long)response.StatusCode, url, body, response.ReasonPhrase);
        return body;
    }

    /// <summary>
    /// Message and content headers are merged case-insensitively, and values sharing a name are
    /// joined by commas: Vary: Accept plus Vary: Origin becomes "Accept,Origin".
    /// </summary>
    static IReadOnlyDictionary<string, string> ResponseHeaders(HttpResponseMessage response) =>
        response.Headers.Concat(response.Content.Headers)
            .GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => string.Join(",", g.SelectMany(h => h.Value)), StringComparer.OrdinalIgnoreCase);
}
