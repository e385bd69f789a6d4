using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Utils;
using PlayerSpeech.Internal;

namespace PlayerSpeech.Internal
{

/// <summary>
/// Controls the microphone button behavior and state management
/// </summary>
public class MicInputController : MonoBehaviour
{

    #region Inspector

    [SerializeField] private Button micButton;
    [SerializeField] private GameObject micButtonVisual;

    #endregion

    #region Properties

    /// <summary>
    /// Last requested mic state. Syncs with the actual audio pipeline in the background.
    /// </summary>
    public MicState CurrentState => currentState;

    /// <summary>
    /// Whether the microphone is currently active (listening for speech).
    /// Reflects intent, not hardware state.
    /// </summary>
    public bool IsActive => currentState != MicState.Off;

    /// <summary>
    /// Event triggered when mic is toggled by the user (true = enabled, false = disabled).
    /// Fires immediately on tap regardless of sync state.
    /// </summary>
    public Action<bool> OnMicToggled;

    #endregion

    #region Private Fields

    /// <summary>
    /// Only one client is subscribed at a time; Initialize unsubscribes from the previous one.
    /// </summary>
    private AzureSpeechClient speechClient;
    private MicState currentState;
    private bool isSyncing;
    private bool wasRecordingBeforeHide;

    #endregion

    #region Public Methods

    public void Initialize(AzureSpeechClient client)
    {
        if (speechClient != null)
            speechClient.OnUnexpectedStop -= OnRecognizerDied;

        micButton.onClick.RemoveListener(ToggleMic);

        speechClient = client;

        speechClient.OnUnexpectedStop += OnRecognizerDied;

        micButton.onClick.AddListener(ToggleMic);
    }

    /// <summary>
    /// A recognizer that stops on its own turns the mic off without changing the saved preference.
    /// </summary>
    void OnRecognizerDied()
    {
        if (currentState != MicState.Off)
        {
            SetMicEnabled(false, false);
        }
    }

    /// <summary>
    ///
    /// On mobile we REQUIRE the user to press the button so we can request permission.
    /// We cannot simply request permission from arbitrary scripts without a Unity Button callback.
    ///
    /// </summary>
    public void ToggleMic()
    {
        // Tapping while paused interrupts speech and resumes listening instead of turning off.
        if (currentState == MicState.Paused)
        {
            InterruptAndEnableMic();
            return;
        }

        if (currentState == MicState.On)
        {
            TurnOff();
            return;
        }

        // Without permission the tap opens the app settings and the state stays Off.
        if (!MicUtils.HasMicrophonePermission())
        {
            MobileUtils.OpenAppSettings();
            return;
        }

        TurnOn();
    }

    private void TurnOn()
    {
        SetMicEnabled(true, true);
    }

    private void TurnOff()
    {
        SetMicEnabled(false, true);
    }

    private void InterruptAndEnableMic()
    {
        SpeechBubbleManagerUI.InterruptAllSpeech();
        // Resuming from pause is not a preference change, so nothing is saved.
        SetMicEnabled(true, false);
    }

    private void SetMicEnabled(bool enabled, bool savePreference)
    {
        // The state is set before listeners are notified, so handlers see the new CurrentState.
        SetMicState(enabled ? MicState.On : MicState.Off);

        if (savePreference)
            Singleton<SpeechSettingsController>.Obj.SaveMicrophonePreference(enabled);

        OnMicToggled?.Invoke(enabled);
    }

    /// <summary>
    /// Pauses microphone temporarily without changing preference
    /// </summary>
    public void PauseMicrophone()
    {
        if (currentState == MicState.On)
        {
            SetMicState(MicState.Paused);
        }
    }

    /// <summary>
    /// Resumes microphone if it was previously on
    /// </summary>
    public void ResumeMicrophone()
    {
        if (currentState == MicState.Paused)
        {
            SetMicState(MicState.On);
        }
    }

    public void MicrophoneOff()
    {
        SetMicState(MicState.Off);
    }

    /// <summary>
    /// Caches current mic state before hiding
    /// </summary>
    public void CacheRecordingState()
    {
        wasRecordingBeforeHide = IsActive;
    }

    /// <summary>
    /// Restores recording state if previously active or if preferred
    /// </summary>
    public void RestoreRecordingState(bool paused = false)
    {
        // A saved preference also restores the mic, even if it was off before hiding.
        bool shouldRestore = wasRecordingBeforeHide || Singleton<SpeechSettingsController>.Obj.IsMicPreferred;
        if (shouldRestore)
        {
            SetMicState(paused ? MicState.Paused : MicState.On);
        }
    }

    #endregion

    #region Private Methods

    private void SetMicState(MicState newState)
    {
        // Repeated requests for the same state neither log nor start another sync.
        if (currentState == newState) return;
        Debug.Log($"[MicInputController] State {currentState} → {newState}\n{Environment.StackTrace}");
        currentState = newState;
        // Fire-and-forget; SyncRecording serialises itself through isSyncing.
        SyncRecording().Forget();
    }

    /// <summary>
    /// Converges recognizer to match currentState. Re-checks after each async op
    /// so rapid state changes don't leave the recognizer in a wrong state.
    /// </summary>
    private async UniTask SyncRecording()
    {
        // A sync already in progress rereads currentState after each await, so a second loop is
        // not needed.
        if (isSyncing) return;
        isSyncing = true;

        try
        {
            // Loops until the recognizer's running flag matches the wanted state, handling state
            // changes made during awaits. Paused counts as not wanting the recognizer on.
            while (speechClient != null)
            {
                bool wantOn = currentState == MicState.On;

                if (wantOn && !speechClient.IsRunning)
                {
                    Debug.Log($"[MicInputController] SyncRecording: starting recognizer (currentState={currentState})");
                    await speechClient.StartAsync();
                }
                else if (!wantOn && speechClient.IsRunning)
                {
                    Debug.Log($"[MicInputController] SyncRecording: stopping recognizer (currentState={currentState})");
                    await speechClient.StopAsync();
                }
                else
                {
                    break;
                }
            }

            Debug.Log($"[MicInputController] SyncRecording: converged (currentState={currentState}, speechRunning={(speechClient != null ? speechClient.IsRunning.ToString() : "null")})");
        }
        finally
        {
            // Cleared in finally so an exception from start or stop does not block later syncs.
            isSyncing = false;
        }
    }

    public void SetButtonVisible(bool visible)
    {
        micButtonVisual.SetActive(visible);
    }

    #endregion

    #region Unity Lifecycle

    void OnDestroy()
    {
        if (speechClient != null)
            speechClient.OnUnexpectedStop -= OnRecognizerDied;
        micButton.onClick.RemoveListener(ToggleMic);
    }

    #endregion

}

}
