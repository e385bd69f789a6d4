using UnityEngine;
using System.Collections;

public class SpeechSettingsController : Singleton<SpeechSettingsController>
{
    [SerializeField] private float autoSendDuration = 3f;

    private Coroutine autoSubmitCoroutine;
    private bool autoSendEnabled;

    /// <summary>
    /// Auto-send defaults to on and the microphone to off when nothing has been stored yet.
    /// </summary>
    PrefsCache<bool> AutoSendCache = new PrefsCache<bool>("AutoSendCache", true);
    PrefsCache<bool> micPreferredOn = new PrefsCache<bool>("IsMicPreferedOn", false);

    /// <summary>
    /// Read from the cache once at initialisation. A change made to the cache elsewhere is not seen
    /// until RefreshAutoSendFromCache runs.
    /// </summary>
    public bool AutoSendEnabled => autoSendEnabled;
    public float AutoSendDurationValue => autoSendDuration;
    public System.Action OnAutoSubmitTriggered;
    public System.Action<float> OnAutoSubmitCountdownUpdate;
    public bool IsMicPreferred => micPreferredOn.Get();
    public bool IsAutoSubmitCountingDown => autoSubmitCoroutine != null;

    protected override void Initialize()
    {
        RefreshAutoSendFromCache();
    }

    public void RefreshAutoSendFromCache()
    {
        autoSendEnabled = AutoSendCache.Get();
    }

    public void SetAutoSendEnabled(bool value)
    {
        autoSendEnabled = value;
        AutoSendCache.Set(value);
    }

    public void SaveMicrophonePreference(bool isOn)
    {
        micPreferredOn.Set(isOn);
    }

    public bool TryStartAutoSubmit()
    {
        if (!AutoSendEnabled)
            return false;

        // A second call stops the running countdown before starting a new one, so only one
        // countdown is ever active.
        if (autoSubmitCoroutine != null)
            StopCoroutine(autoSubmitCoroutine);
        autoSubmitCoroutine = StartCoroutine(StartSubmitCountdown(autoSendDuration));
        return true;
    }

    public void CancelAutoSubmit()
    {
        if (autoSubmitCoroutine != null)
        {
            StopCoroutine(autoSubmitCoroutine);
            autoSubmitCoroutine = null;

            // Sends 0 so listeners clear the countdown display. Nothing is sent when no countdown
            // was running.
            OnAutoSubmitCountdownUpdate?.Invoke(0f);
        }
    }

    private IEnumerator StartSubmitCountdown(float duration)
    {
        float startTime = Time.time;
        while (Time.time - startTime < duration)
        {
            float remaining = duration - (Time.time - startTime);
            OnAutoSubmitCountdownUpdate?.Invoke(remaining);
            yield return null;
        }

        // The handle is cleared after the callback, so IsAutoSubmitCountingDown is still true
        // inside it.
        OnAutoSubmitTriggered?.Invoke();
        autoSubmitCoroutine = null;
    }
}
