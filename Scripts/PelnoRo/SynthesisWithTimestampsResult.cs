/*
 * Pairs an audio clip with a string array and two arrays of per-character start and end times in
 * seconds.
 */
namespace PelnoRo
{
    public class SynthesisWithTimestampsResult
    {
        public AudioData Clip;
        public string[] Characters;
        public float[] CharacterStartTimesSeconds;
        public float[] CharacterEndTimesSeconds;

    }
}
