using System.Threading.Tasks;
using PelnoRo;

/// <summary>
/// Generates a sound effect from a prompt.
/// </summary>
public interface ISfxGenerator
{
    /// <summary>Returns the decoded audio and the raw file bytes; (null, null) on failure.</summary>
    Task<(AudioData audioData, byte[] rawData)> GenerateSoundEffect(
        string prompt = null, double? duration = null, string assetPath = null, string mediaType = null);
}
