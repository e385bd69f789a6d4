using System.Threading.Tasks;
using PelnoRo;

/// <summary>
/// Generates music from a prompt, optionally with lyrics.
/// </summary>
public interface IMusicGenerator
{
    /// <summary>Returns the decoded audio and the raw file bytes; (null, null) on failure.</summary>
    Task<(AudioData audioData, byte[] rawData)> SynthesizeMusic(
        bool forceInstrumental = true, string lyrics = null,
        string prompt = null, string assetPath = null, double? duration = null, string mediaType = null);
}
