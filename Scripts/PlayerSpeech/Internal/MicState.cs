/*
 * Names the three states a microphone can be in: off, on, paused.
 */
namespace PlayerSpeech.Internal
{
    public enum MicState
    {
        Off,
        On,
        Paused
    }
}
