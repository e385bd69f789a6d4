using UnityEngine;

/// <summary>
/// Feeds what its AudioSource is playing to a lip-sync context, block by block, so the companion's
/// mouth follows its voice.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class AudioSourceProcessor : MonoBehaviour
{
    public OVRLipSyncContext lipsyncContext;

    private AudioSource source;
    private float[] block = new float[0];

    private void Awake() => source = GetComponent<AudioSource>();

    private void Update()
    {
        if (lipsyncContext == null || source == null) return;
        var clip = source.clip;
        if (!source.isPlaying || clip == null || clip.frequency <= 0)
        {
            lipsyncContext.ProcessAudioSamples(new float[1], 1);
            return;
        }
        int frames = Mathf.Max(1, Mathf.CeilToInt(Time.deltaTime * clip.frequency));
        int needed = frames * clip.channels;
        if (block.Length != needed) block = new float[needed];
        clip.GetData(block, Mathf.Clamp(source.timeSamples, 0, Mathf.Max(0, clip.samples - 1)));
        for (int i = 0; i < block.Length; i++) block[i] *= source.volume;
        lipsyncContext.ProcessAudioSamples(block, clip.channels);
    }
}
