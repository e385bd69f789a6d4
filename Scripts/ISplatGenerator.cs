using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Generates a gaussian-splat world from a description.
/// </summary>
public interface ISplatGenerator
{
    /// <summary>On success the result names the local folder the world was saved to.</summary>
    Task<SplatResult> GenerateSplat(string description, IReadOnlyList<string> keywords = null, string mediaType = null);
}
