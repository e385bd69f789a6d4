/*
 * Plays voice clips for one character through a required AudioSource that is set up for mostly
 * spatial audio. The source registers itself with CharacterVoiceManager only once
 * OnPelnoRoObjSetup supplies the object that gives it a name, and it unregisters when destroyed.
 * PlayTimed plays part of a clip and stops at an end time.
 */
using UnityEngine;
using LanriNia;
using Cysharp.Threading.Tasks;

[RequireComponent(typeof(AudioSource))]
public class CharacterVoiceSource : MonoBehaviour, PelnoRoObj.IWatchPelnoRo
{
    private AudioSource audioSource;
    private PelnoRoObj pelnoRoObj;

    private const float MinDistance = 1f;
    private const float MaxDistance = 15f;
    private const float SpatialBlend = 0.7f;

    public AudioSource Source => audioSource;
    public string CharacterName => pelnoRoObj?.Name;
    public bool IsPlaying => audioSource != null && audioSource.isPlaying;

    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
        ConfigureFor3DAudio();
    }

    private void ConfigureFor3DAudio()
    {
        audioSource.playOnAwake = false;
        // A blend of 0.7 is mostly 3D with some 2D mixed in, and volume falls off linearly between
        // 1 and 15 units.
        audioSource.spatialBlend = SpatialBlend;
        audioSource.rolloffMode = AudioRolloffMode.Linear;
        audioSource.minDistance = MinDistance;
        audioSource.maxDistance = MaxDistance;
        audioSource.dopplerLevel = 0f;
        audioSource.spread = 30f;
    }

    public void OnPelnoRoObjSetup(PelnoRoObj obj)
    {
        // CharacterName reads from this object, so it must be set before Register or the name
        // check rejects the source.
        pelnoRoObj = obj;
        CharacterVoiceManager.Register(this);
    }

    private void OnDestroy()
    {
        CharacterVoiceManager.Unregister(this);
    }

    public void Play(AudioClip clip)
    {
        if (clip == null)
            return;

        audioSource.clip = clip;
        audioSource.Play();
    }

    public void Stop()
    {
        audioSource.Stop();
        audioSource.clip = null;
    }

    public async UniTask PlayTimed(AudioClip clip, float startTime, float endTime)
    {
        if (clip == null)
            return;

        audioSource.clip = clip;
        audioSource.time = startTime;
        audioSource.Play();

        // Polls each frame until playback ends on its own or the playhead reaches endTime; for
        // example, a start of 2 and an end of 5 stop about three seconds in.
        await UniTask.WaitWhile(
            () => IsPlaying && audioSource.time < endTime
        );

        // The component may have been destroyed while awaiting, and then nothing is stopped.
        if (audioSource == null)
            return;

        Stop();
    }
}
