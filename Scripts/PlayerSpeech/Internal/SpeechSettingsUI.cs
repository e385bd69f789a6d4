/*
 * Fills a dropdown with the available microphone devices when the component starts, preselects the
 * stored device and writes the player's later choices back to AudioInputSettings.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using PlayerSpeech.Internal;

namespace PlayerSpeech.Internal
{

/// <summary>
/// Settings UI for speech input. Handles microphone device selection.
/// </summary>
public class SpeechSettingsUI : MonoBehaviour
{
    [Header("Settings Panel")]
    [SerializeField] private TMP_Dropdown microphoneDropdown;

    private List<string> availableDevices = new();


    public void Start()
    {
        PopulateMicrophoneDropdown();
    }

    private void PopulateMicrophoneDropdown()
    {
        if (microphoneDropdown == null)
            return;

        availableDevices = AudioInputSettings.GetAvailableDevices().ToList();
        microphoneDropdown.ClearOptions();
        microphoneDropdown.AddOptions(availableDevices);

        string currentDevice = AudioInputSettings.GetSelectedDevice();
        int currentIndex = availableDevices.IndexOf(currentDevice);
        // A stored device that is missing from the list shows the first entry, without changing
        // the stored setting.
        if (currentIndex < 0)
            currentIndex = 0;

        microphoneDropdown.value = currentIndex;

        // Registered after the initial value is set, so preselecting does not write the setting
        // back. The index check ignores out-of-range values.
        microphoneDropdown.onValueChanged.AddListener(index =>
        {
            if (index >= 0 && index < availableDevices.Count)
            {
                AudioInputSettings.SetSelectedDevice(availableDevices[index]);
            }
        });
    }
}

}
