namespace PelnoRo.Core.AILib;

/// <summary>
/// Body of a proxied status poll: no fields of its own, only the call context it is wrapped in.
/// </summary>
public class WrappedPayloadRequest
{
}
