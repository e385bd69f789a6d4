/*
 * Pairs an audio clip with a start time and an end time.
 */
using UnityEngine;

public struct TimedAudioClip
{
    public AudioClip Clip;
    public float StartTime;
    public float EndTime;
}
