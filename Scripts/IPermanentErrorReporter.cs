/// <summary>
/// Implemented by providers that can tell a permanent rejection (content policy, bad request) from
/// a transient failure, so the switchboard fails over instead of retrying the same provider.
/// </summary>
public interface IPermanentErrorReporter
{
    /// <summary>The last permanent rejection message, or null when the last call did not end in one.</summary>
    string LastPermanentError { get; }
}
