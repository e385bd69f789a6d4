/*
 * Carries an audio clip with characters and their start and end times.
 */
using UnityEngine;

public class SynthesisWithTimestampsResult
{
    public AudioClip Clip;
    public string[] Characters;
    public float[] CharacterStartTimesSeconds;
    public float[] CharacterEndTimesSeconds;
}
