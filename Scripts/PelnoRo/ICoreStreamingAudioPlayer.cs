namespace PelnoRo
{
    /// <summary>
    /// A player that plays speech while it is still being synthesized. Implemented by the host's
    /// audio layer; ITtsGenerator.SynthesizeStreaming returns one, or null when the provider does
    /// not stream.
    /// </summary>
    public interface ICoreStreamingAudioPlayer
    {
    }
}
