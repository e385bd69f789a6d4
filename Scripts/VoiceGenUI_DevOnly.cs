/*
 * Holds inspector references for a panel of input field, buttons, dropdown, slider and audio
 * output. UpdateVolume mirrors a slider value into the label and AudioSource, and PlayAudioClip
 * plays a clip and reports it in the status text.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class VoiceGenUI_DevOnly : MonoBehaviour
{
    [Header("UI Components")]
    public TMP_InputField textInputField;
    public Button generateTTSButton;
    public Button generateVoiceButton;
    public Button createVoiceButton;
    public Button clearVoicesButton;
    public Button generateSFXButton;
    public Button generateMusicButton;
    public Slider volumeSlider;
    public TMP_Text statusText;
    public TMP_Text volumeLabel;
    public AudioSource audioSource;
    public TMP_Dropdown dropdown;

    private List<ElevenLabsVoicePreview> voiceDesignResponse;
    private ElevenlabsClient client;
    public string selectedVoiceId;
    public string voiceId;
    
    private void Start()
    {
        
    }

    public void UpdateVolume(float volume)
    {
        // The value is scaled by 100 for display, so 0.5 shows "Volume: 50%". Values with many
        // decimals print unrounded, such as 0.333 becoming 33.3.
        volumeLabel.text = $"Volume: {volume * 100}%";
        audioSource.volume = volume;
    }

    private void PlayAudioClip(AudioClip clip)
    {
        audioSource.clip = clip;
        audioSource.Play();
        statusText.text = "Playing audio...";
    }
    
    private Action<string> OnComplete;
}
