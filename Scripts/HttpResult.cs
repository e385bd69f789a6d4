using System.Collections.Generic;

/// <summary>
/// Outcome of one backend HTTP call: the body (text or bytes), the status code and the response
/// headers. A failed call carries ErrorMessage and, where known, the status code (0 for a network
/// failure).
/// </summary>
public struct HttpResult
{
    public bool Success;
    public string ErrorMessage;
    public long ResponseCode;
    public string Response;
    public byte[] Data;
    public IReadOnlyDictionary<string, string> ResponseHeaders;
}
