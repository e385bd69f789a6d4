/*
 * Runs a modal dialog that collects a voice sample for one character, from the microphone, an
 * uploaded audio file, or voice already buffered by PlayerVoiceCapture. Open stores the character
 * and callback, then activates the object; OnEnable builds the UI, resets state and starts
 * sample-text generation. Recording is driven by Update, which counts down and calls
 * StopRecording; the recorded frames are copied into a trimmed clip and normalized. AssignClip is
 * the single place that swaps currentClip and currentFilePath, and UpdateButtons derives every
 * button's enabled state from the shared flags isRecording, isPlaying and isBusy. Confirm saves
 * the clip if needed, registers it as an InspirationVoice, and closes through Close, which reports
 * the result to the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AILib;
using Cysharp.Threading.Tasks;
using SFB;
using UI;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using Utils.Audio;

namespace VoiceRecord
{
    /// <summary>
    /// Exclusive modal for recording or uploading a character voice sample; one instance is reused
    /// across openings, with state reset on each enable.
    /// </summary>
    public class VoiceRecordUI : UI.BaseUI<VoiceRecordUI>
    {
        /// <summary>
        /// Selects the status label colour in SetStatusLabel; any value not listed there falls back
        /// to the neutral colour.
        /// </summary>
        public enum StatusTone
        {
            Neutral,
            Success,
            Warning,
            Error,
        }

        /// <summary>
        /// Clips shorter than this many seconds cannot be confirmed; the check is in
        /// IsDurationValid.
        /// </summary>
        [Header("Recording Settings")]
        [SerializeField]
        private int minimumSeconds = 10;

        /// <summary>
        /// Length of the microphone buffer passed to Microphone.Start; the larger of this and
        /// recordCountdownSeconds is used, so the buffer always covers the countdown.
        /// </summary>
        [SerializeField]
        private int maxRecordSeconds = 60;

        [SerializeField]
        private int recordSampleRate = 44100;

        /// <summary>
        /// Recording stops automatically when this countdown reaches zero, so it is the real
        /// maximum recording length.
        /// </summary>
        [SerializeField]
        private int recordCountdownSeconds = 20;

        /// <summary>
        /// Uploaded files longer than this are cut to this length by TrimClip before being
        /// assigned.
        /// </summary>
        [SerializeField]
        private int maxCloneSampleSeconds = 40;

        [Header("Dropdown Styling (Optional)")]
        [Tooltip("Optional: Assign BG_Panel sprite here. If left empty, copies from dialog-panel automatically.")]
        [SerializeField]
        private Sprite dropdownBackgroundSprite;

        /// <summary>
        /// Created in Awake and used for playback of currentClip; StartPlaying, StopPlaying and
        /// Update all check it for null.
        /// </summary>
        private AudioSource audioSource;
        /// <summary>
        /// The clip this dialog owns; AssignClip, ResetState, Close and OnDestroy destroy it when
        /// it is replaced or dropped.
        /// </summary>
        private AudioClip currentClip;
        private string microphoneDevice;
        private float recordingCountdownRemaining;
        /// <summary>
        /// When set, the current clip already exists on disk unchanged and Confirm skips saving;
        /// null means Confirm must write the clip out first.
        /// </summary>
        private string currentFilePath;
        private string characterName;
        private System.Action<bool> onComplete;
        private bool hasMicrophone;
        /// <summary>
        /// True while Confirm is saving; it disables every action button and makes Cancel ignore
        /// clicks so the dialog cannot close mid-save.
        /// </summary>
        private bool isBusy;

        private CharacterVoiceSampleTextGenerator sampleTextGenerator;

        // UI elements (UI Toolkit)
        private VisualElement recordBtn;
        private VisualElement playBtn;
        private VisualElement uploadBtn;
        private VisualElement confirmBtn;
        private VisualElement cancelBtn;
        private VisualElement stopBtnBar;

        private Label recordBtnLabel;
        private Label playBtnLabel;

        private VisualElement micDropdownField;
        private VisualElement micDropdownContainer;
        private Label micDropdownText;
        private VisualElement micDropdownPopup;
        private bool isDropdownOpen = false;
        /// <summary>
        /// Background of the dialog panel read shortly after setup; used for the dropdown popup
        /// when no sprite is assigned in the inspector.
        /// </summary>
        private Background cachedPanelBackground;

        private string sampleText;
        private bool isGeneratingSampleText;
        private bool isRecording;
        private bool isPlaying;
        private float recordingProgress;
        /// <summary>
        /// Starts with a single placeholder entry so OpenDropdown always has something to list
        /// before PopulateMicrophones runs.
        /// </summary>
        private List<string> microphoneChoices = new List<string> { "No devices" };
        private string selectedMicrophone = "";

        protected override bool IsExclusive => true;

        /// <summary>
        /// Adds the playback AudioSource at runtime with playOnAwake off, so nothing plays until
        /// StartPlaying assigns a clip.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            sampleTextGenerator = new CharacterVoiceSampleTextGenerator();
        }

        /// <summary>
        /// Releases the owned clip when the object is destroyed, since clips created with
        /// AudioClip.Create or Microphone.Start are not freed automatically.
        /// </summary>
        private void OnDestroy()
        {
            if (currentClip != null)
            {
                Destroy(currentClip);
                currentClip = null;
            }
        }

        /// <summary>
        /// Polls each frame: advances the recording countdown, and detects the natural end of
        /// playback because the AudioSource raises no completion event.
        /// </summary>
        private void Update()
        {
            if (isRecording)
            {
                UpdateRecording();
            }

            if (isPlaying && audioSource != null && !audioSource.isPlaying)
            {
                StopPlaying("Playback finished.");
            }
        }

        /// <summary>
        /// Stores the character and callback before activating the object, because activation
        /// triggers OnEnable and SetupUI, which read both fields.
        /// </summary>
        public void Open(string characterName, System.Action<bool> onComplete)
        {
            this.characterName = characterName;
            this.onComplete = onComplete;

            gameObject.SetActive(true);

            var ui = GetComponent<UIDocument>();
            if (ui != null)
            {
                // Raises the document's sorting order so the modal draws over documents with a
                // lower order.
                ui.sortingOrder = 100;
            }
        }

        /// <summary>
        /// The UIDocument root can still be null on the first enable; in that case setup is retried
        /// one frame later by DeferredSetup.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();

            var root = GetComponent<UIDocument>()?.rootVisualElement;
            if (root == null)
            {
                StartCoroutine(DeferredSetup());
                return;
            }

            SetupUI(root);
        }

        /// <summary>
        /// Waits a single frame and tries again; if the root is still missing, setup is skipped and
        /// only an error is logged.
        /// </summary>
        private System.Collections.IEnumerator DeferredSetup()
        {
            yield return null;
            var root = GetComponent<UIDocument>()?.rootVisualElement;
            if (root != null)
            {
                SetupUI(root);
            }
            else
            {
                Debug.LogError("[VoiceRecordUI] rootVisualElement still null after deferral");
            }
        }

        /// <summary>
        /// Binds all named elements and callbacks, then resets state, prefills from captured voice,
        /// shows the name and starts sample-text generation, in that order, so the prefill is not
        /// wiped by the reset.
        /// </summary>
        private void SetupUI(VisualElement root)
        {
            ButtonFXUtil.RegisterAll(root);

            // Get UI elements
            recordBtn = root.Q<VisualElement>("record-btn");
            playBtn = root.Q<VisualElement>("play-btn");
            uploadBtn = root.Q<VisualElement>("upload-btn");
            confirmBtn = root.Q<VisualElement>("confirm-btn");
            cancelBtn = root.Q<VisualElement>("cancel-btn");
            stopBtnBar = root.Q<VisualElement>("stop-btn-bar");
            recordBtnLabel = root.Q<Label>("record-btn-label");
            playBtnLabel = root.Q<Label>("play-btn-label");

            // Attach button callbacks
            recordBtn.RegisterCallback<ClickEvent>(_ => ToggleRecording());
            playBtn.RegisterCallback<ClickEvent>(_ => TogglePlaying());
            uploadBtn.RegisterCallback<ClickEvent>(_ => Upload());
            confirmBtn.RegisterCallback<ClickEvent>(_ => Confirm());
            cancelBtn.RegisterCallback<ClickEvent>(_ => Cancel());
            stopBtnBar.RegisterCallback<ClickEvent>(_ => ToggleRecording());

            // Microphone dropdown
            micDropdownContainer = root.Q<VisualElement>("mic-dropdown-container");
            micDropdownField = root.Q<VisualElement>("mic-dropdown-field");
            micDropdownText = root.Q<Label>("mic-dropdown-text");
            micDropdownField?.RegisterCallback<ClickEvent>(_ => ToggleDropdown());

            // Cache panel background
            var dialogPanel = root.Q<VisualElement>("dialog-panel");
            // The panel's resolved background is only available after layout, so it is read on a
            // 100 ms scheduled delay rather than immediately.
            dialogPanel?.schedule.Execute(() =>
            {
                cachedPanelBackground = dialogPanel.resolvedStyle.backgroundImage;
            }).StartingIn(100);

            // Close dropdown on outside click
            root.RegisterCallback<ClickEvent>(evt =>
            {
                if (isDropdownOpen)
                {
                    if (!micDropdownContainer.worldBound.Contains(evt.position))
                    {
                        CloseDropdown();
                    }
                }
            });

            UIToolkitModalEntrance.SchedulePlay(root, this);

            // Gives the title a fallback when Open was not called or passed null, so
            // FormatCharacterName never receives null.
            characterName ??= "Unknown Character";

            ResetState();
            TryPrefillFromCapturedVoice();
            UpdateCharacterName();
            GenerateSampleText().Forget();
        }

        /// <summary>
        /// Reuses voice already buffered by PlayerVoiceCapture as the starting sample, but only
        /// when it meets minimumSeconds; a shorter clip is destroyed and the dialog stays empty.
        /// </summary>
        private void TryPrefillFromCapturedVoice()
        {
            var captureManager = SingletonNoMono<PlayerVoiceCapture>.Obj;
            if (!captureManager.HasBufferedVoice)
            {
                return;
            }

            var capturedClip = captureManager.BuildAudioClip();
            if (capturedClip == null)
            {
                return;
            }

            if (capturedClip.length < minimumSeconds)
            {
                Destroy(capturedClip);
                return;
            }

            // Assigned with a null path so Confirm writes it to a file before registering it.
            AssignClip(capturedClip, null);
            SetStatusLabel($"Using your captured voice ({capturedClip.length:0.0}s). Play to review, Confirm to use it, or Record to override.", StatusTone.Success);
            ValidateDuration();
        }

        /// <summary>
        /// Stops playback and any live recording, frees the clip unless it is backed by a file
        /// path, reports the result to the caller, then hides the dialog.
        /// </summary>
        private void Close(bool success)
        {
            if (audioSource != null)
            {
                audioSource.Stop();
            }

            if (isRecording && !string.IsNullOrEmpty(microphoneDevice))
            {
                Microphone.End(microphoneDevice);
            }

            // A clip with a file path is left alive here; only clips with no saved file are
            // destroyed.
            if (currentClip != null && string.IsNullOrEmpty(currentFilePath))
            {
                Destroy(currentClip);
                currentClip = null;
            }

            onComplete?.Invoke(success);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the dialog to its initial state on every setup: ends any microphone capture,
        /// clears flags and sample text, frees the clip and refreshes the device list and UI.
        /// </summary>
        private void ResetState()
        {
            isBusy = false;
            if (audioSource != null)
            {
                audioSource.Stop();
            }

            if (isRecording && !string.IsNullOrEmpty(microphoneDevice))
            {
                Microphone.End(microphoneDevice);
            }

            isRecording = false;
            isPlaying = false;
            isGeneratingSampleText = false;
            sampleText = "";
            recordingProgress = 0f;
            CloseDropdown();

            if (currentClip != null)
            {
                Destroy(currentClip);
                currentClip = null;
            }

            currentFilePath = null;
            recordingCountdownRemaining = 0f;

            PopulateMicrophones();
            SetStatusLabel($"Press Record or upload a file. Minimum {minimumSeconds} seconds required.", StatusTone.Neutral);
            UpdateButtons();
            UpdateRecordingUI();
        }

        /// <summary>
        /// Fills microphoneChoices from Microphone.devices and sets hasMicrophone, which gates
        /// recording and the dropdown; with no devices only the placeholder entry remains and a
        /// warning is shown.
        /// </summary>
        private void PopulateMicrophones()
        {
            var devices = Microphone.devices;
            hasMicrophone = devices != null && devices.Length > 0;

            if (!hasMicrophone)
            {
                microphoneChoices = new List<string> { "No devices" };
                SetStatusLabel("No microphone found. You can still upload a file.", StatusTone.Warning);
                UpdateMicrophoneDropdown();
                UpdateButtons();
                return;
            }

            microphoneChoices = new List<string>(devices);
            // The selected device comes from the shared AudioInputSettings rather than the first
            // device, and it also becomes the device used by StartRecording.
            selectedMicrophone = AudioInputSettings.GetSelectedDevice();
            microphoneDevice = selectedMicrophone;
            UpdateMicrophoneDropdown();
            UpdateButtons();
        }

        private VisualElement GetRoot()
        {
            return GetComponent<UIDocument>()?.rootVisualElement;
        }

        /// <summary>
        /// Writes the formatted character name plus an emoji into the title label; the emoji comes
        /// from a Character inspiration entry whose name matches case-insensitively, with a fixed
        /// fallback when none matches or it resolves to null.
        /// </summary>
        private void UpdateCharacterName()
        {
            var root = GetRoot();
            if (root == null)
            {
                return;
            }

            var inspiration = Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration;
            var entry = inspiration?.InspirationEntries.FirstOrDefault(e =>
                e.Category == InspirationCategory.Character &&
                string.Equals(e.CharacterName, characterName, StringComparison.OrdinalIgnoreCase));
            var emoji = TextUtils.ResolveEmojis(entry?.Emojis) ?? "\ud83c\udfad";
            var nameWithEmoji = FormatCharacterName(characterName) + " " + emoji;
            var label = root.Q<Label>("character-name");
            if (label != null)
            {
                label.enableRichText = true;
                label.text = nameWithEmoji;
            }
        }

        /// <summary>
        /// Shows one of three states in priority order: the generated text in normal white, a dim
        /// italic generating message, or a dimmer italic placeholder.
        /// </summary>
        private void UpdateSampleText()
        {
            var root = GetRoot();
            if (root == null)
            {
                return;
            }

            var label = root.Q<Label>("sample-text");
            if (label == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(sampleText))
            {
                label.text = sampleText;
                label.style.unityFontStyleAndWeight = FontStyle.Normal;
                label.style.color = Color.white;
                return;
            }

            if (isGeneratingSampleText)
            {
                label.text = "\u2728 Generating sample text...";
                label.style.unityFontStyleAndWeight = FontStyle.Italic;
                label.style.color = new Color(1f, 1f, 1f, 0.45f);
                return;
            }

            label.text = "\ud83c\udf99\ufe0f Press Record to see sample text";
            label.style.unityFontStyleAndWeight = FontStyle.Italic;
            label.style.color = new Color(1f, 1f, 1f, 0.3f);
        }

        /// <summary>
        /// Shows the selected device or a prompt when none or the placeholder is selected; the
        /// field is dimmed and made unclickable while recording, busy, or with no microphone.
        /// </summary>
        private void UpdateMicrophoneDropdown()
        {
            if (micDropdownText == null)
            {
                return;
            }

            micDropdownText.text = string.IsNullOrEmpty(selectedMicrophone) ||
                                   selectedMicrophone == "No devices"
                                       ? "Select microphone..."
                                       : selectedMicrophone;

            bool interactable = hasMicrophone && !isRecording && !isBusy;
            if (micDropdownField != null)
            {
                micDropdownField.style.opacity = interactable ? 1f : 0.5f;
                micDropdownField.pickingMode = interactable ? PickingMode.Position : PickingMode.Ignore;
            }
        }

        private void ToggleDropdown()
        {
            if (isDropdownOpen)
            {
                CloseDropdown();
            }
            else
            {
                OpenDropdown();
            }
        }

        /// <summary>
        /// Builds the popup lazily and keeps it for reuse, then repositions it and rebuilds its
        /// options on every open so the list and selection mark stay current.
        /// </summary>
        private void OpenDropdown()
        {
            if (micDropdownContainer == null || microphoneChoices == null ||
                microphoneChoices.Count == 0)
            {
                return;
            }

            var root = GetRoot();
            if (root == null)
            {
                return;
            }

            if (micDropdownPopup == null)
            {
                micDropdownPopup = new VisualElement();
                micDropdownPopup.AddToClassList("vr-dropdown-popup");
                micDropdownPopup.style.position = Position.Absolute;

                // Background priority: the inspector sprite, then the cached panel background if
                // it has a texture, otherwise a fixed dark colour.
                if (dropdownBackgroundSprite != null)
                {
                    micDropdownPopup.style.backgroundImage =
                        new StyleBackground(dropdownBackgroundSprite);
                }
                else if (cachedPanelBackground.texture != null)
                {
                    micDropdownPopup.style.backgroundImage = cachedPanelBackground;
                }
                else
                {
                    micDropdownPopup.style.backgroundColor =
                        new Color(0.12f, 0.14f, 0.22f, 0.98f);
                }
            }

            // Places the popup 8 px below the field's bottom edge, converting from world to
            // root-local space because the popup is absolutely positioned inside the root.
            var fieldBounds = micDropdownField.worldBound;
            var localBounds = root.WorldToLocal(new Vector2(fieldBounds.x, fieldBounds.yMax));
            micDropdownPopup.style.top = localBounds.y + 8f;
            micDropdownPopup.style.left = localBounds.x;
            micDropdownPopup.style.minWidth = fieldBounds.width;
            micDropdownPopup.Clear();

            foreach (var choice in microphoneChoices)
            {
                var option = new VisualElement();
                option.AddToClassList("vr-dropdown-option");

                if (choice == selectedMicrophone)
                {
                    option.AddToClassList("vr-dropdown-option-selected");
                }

                var checkmark = new Label();
                checkmark.AddToClassList("vr-dropdown-checkmark");
                checkmark.text = choice == selectedMicrophone ? "✓" : "";
                option.Add(checkmark);

                var textLabel = new Label();
                textLabel.text = choice;
                textLabel.pickingMode = PickingMode.Ignore;
                option.Add(textLabel);

                // Copies the loop variable so each option's click handler keeps its own device
                // name.
                var capturedChoice = choice;
                option.RegisterCallback<ClickEvent>(evt =>
                {
                    // Stops the click from reaching the root's outside-click handler, which would
                    // otherwise see a click outside the container; the selection closes the popup
                    // itself.
                    evt.StopPropagation();
                    SelectMicrophoneOption(capturedChoice);
                });

                micDropdownPopup.Add(option);
            }

            root.Add(micDropdownPopup);
            micDropdownPopup.BringToFront();
            isDropdownOpen = true;
        }

        /// <summary>
        /// Safe to call when the popup was never created or is already detached; it always clears
        /// isDropdownOpen.
        /// </summary>
        private void CloseDropdown()
        {
            if (micDropdownPopup != null && micDropdownPopup.parent != null)
            {
                micDropdownPopup.RemoveFromHierarchy();
            }
            isDropdownOpen = false;
        }

        /// <summary>
        /// Changes only the device used by the next StartRecording; a recording already in progress
        /// keeps its device.
        /// </summary>
        private void SelectMicrophoneOption(string choice)
        {
            selectedMicrophone = choice;
            microphoneDevice = choice;
            UpdateMicrophoneDropdown();
            CloseDropdown();
        }

        /// <summary>
        /// Recomputes every button's state from the current flags; call it after any change to
        /// currentClip, isRecording, isPlaying or isBusy. Main content is hidden during recording,
        /// when the recording bar is shown instead.
        /// </summary>
        private void UpdateButtons()
        {
            var root = GetRoot();
            var mainContent = root.Q<VisualElement>("main-content");
            mainContent.style.display =
                isRecording ? DisplayStyle.None : DisplayStyle.Flex;

            // Playing and confirming need a clip and no recording or save; upload and record also
            // require that playback is stopped, and record additionally needs a microphone.
            bool hasLoadedClip = currentClip != null && !isRecording && !isBusy;
            bool canConfirm = IsDurationValid() && !isRecording && !isBusy;
            bool canUpload = !isRecording && !isPlaying && !isBusy;
            bool canRecord = hasMicrophone && !isRecording && !isPlaying && !isBusy;

            if (recordBtnLabel != null)
            {
                recordBtnLabel.text = "\ud83c\udf99\ufe0f Start Recording";
            }

            if (playBtnLabel != null)
            {
                playBtnLabel.text = isPlaying ? "\u23f9\ufe0f Stop Playing" : "\u25b6\ufe0f Play Recording";
            }

            SetButtonEnabled(recordBtn, canRecord);
            SetButtonEnabled(uploadBtn, canUpload);
            SetButtonEnabled(playBtn, hasLoadedClip);
            SetButtonEnabled(confirmBtn, canConfirm);
            // The play button is hidden entirely, not just disabled, while there is no clip.
            playBtn.style.display = currentClip != null
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }

        /// <summary>
        /// Disables a button by dimming it and making it ignore pointer input; null buttons are
        /// skipped.
        /// </summary>
        private void SetButtonEnabled(VisualElement btn, bool enabled)
        {
            if (btn == null)
            {
                return;
            }

            btn.style.opacity = enabled ? 1f : 0.5f;
            btn.pickingMode = enabled ? PickingMode.Position : PickingMode.Ignore;
        }

        /// <summary>
        /// Shows the recording bar only while recording and pushes recordingProgress, a 0 to 100
        /// value, into the progress bar.
        /// </summary>
        private void UpdateRecordingUI()
        {
            var root = GetRoot();
            if (root == null)
            {
                return;
            }

            var recordingBarContainer = root.Q<VisualElement>("recording-bar-container");
            if (recordingBarContainer != null)
            {
                recordingBarContainer.style.display = isRecording ? DisplayStyle.Flex : DisplayStyle.None;
            }

            var progressBar = root.Q<ProgressBar>("recording-progress");
            if (progressBar != null)
            {
                progressBar.value = recordingProgress;
            }
        }

        /// <summary>
        /// Turns underscores into spaces and title-cases under the current culture, so
        /// "dark_knight" becomes "Dark Knight".
        /// </summary>
        private static string FormatCharacterName(string name)
        {
            return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(name.Replace("_", " "));
        }

        private void SetStatusLabel(string text, StatusTone tone)
        {
            var label = GetComponent<UIDocument>()?.rootVisualElement?.Q<Label>("status");
            if (label == null)
            {
                return;
            }
            label.text = text;
            Color color = tone switch
            {
                StatusTone.Success => ColorUtils.StatusSuccess,
                StatusTone.Warning => ColorUtils.StatusWarning,
                StatusTone.Error => ColorUtils.StatusError,
                _ => ColorUtils.StatusNeutral,
            };
            label.style.color = color;
        }

        /// <summary>
        /// Only one generation runs at a time; the finally block clears the flag and refreshes the
        /// label even if generation throws, and an empty result keeps the placeholder.
        /// </summary>
        private async UniTaskVoid GenerateSampleText()
        {
            if (isGeneratingSampleText)
            {
                return;
            }

            isGeneratingSampleText = true;
            UpdateSampleText();

            try
            {
                string generated = await sampleTextGenerator.GenerateSampleText(characterName);

                if (!string.IsNullOrEmpty(generated))
                {
                    // The generated line is wrapped in double quotes before display.
                    sampleText = $"\"{generated}\"";
                    UpdateSampleText();
                }
            }
            finally
            {
                isGeneratingSampleText = false;
                UpdateSampleText();
            }
        }

        /// <summary>
        /// Called each frame while recording. Progress is the elapsed share of the countdown: with
        /// 20 s configured and 5 s left it is (1 - 5/20) * 100 = 75; once the countdown reaches
        /// zero StopRecording runs.
        /// </summary>
        private void UpdateRecording()
        {
            recordingCountdownRemaining -= Time.deltaTime;
            float remaining = Mathf.Max(0f, recordingCountdownRemaining);
            recordingProgress = (1f - (remaining / recordCountdownSeconds)) * 100f;
            SetStatusLabel($"\ud83d\udd34 Recording... {remaining:0.0}s remaining", StatusTone.Neutral);
            UpdateRecordingUI();

            if (recordingCountdownRemaining <= 0f)
            {
                StopRecording();
            }
        }

        /// <summary>
        /// Lets the user pick an mp3, wav or ogg file, loads and normalizes it, trims it when
        /// longer than maxCloneSampleSeconds, then assigns and validates it.
        /// </summary>
        private async void Upload()
        {
            var filters = new ExtensionFilter[]
            {
                new ExtensionFilter("Audio Files", "mp3", "wav", "ogg")
            };

            var paths = StandaloneFileBrowser.OpenFilePanel("Select voice sample", "", filters, false);
            if (paths == null || paths.Length == 0 || string.IsNullOrEmpty(paths[0]))
            {
                SetStatusLabel("No file selected.", StatusTone.Neutral);
                return;
            }

            SetStatusLabel("Loading audio...", StatusTone.Neutral);
            var clip = await AudioClipUtils.LoadFromFile(paths[0]);

            if (clip == null)
            {
                SetStatusLabel("Failed to load audio.", StatusTone.Error);
                return;
            }

            // When normalization changed the samples, or the clip was trimmed, the path is not
            // kept, so Confirm saves the modified audio rather than pointing at the original file.
            bool wasNormalized = AudioClipUtils.NormalizeClip(clip);

            if (clip.length > maxCloneSampleSeconds)
            {
                clip = TrimClip(clip, maxCloneSampleSeconds);
                AssignClip(clip, null);
                SetStatusLabel($"Sample trimmed to {maxCloneSampleSeconds}s (max for voice cloning).",
                    StatusTone.Warning);
            }
            else
            {
                AssignClip(clip, wasNormalized ? null : paths[0]);
            }

            ValidateDuration();
        }

        private void ToggleRecording()
        {
            if (isRecording)
            {
                StopRecording();
            }
            else
            {
                StartRecording();
            }
        }

        /// <summary>
        /// Ignored while already recording or saving; stops playback first so the same clip is not
        /// played and overwritten at once.
        /// </summary>
        private void StartRecording()
        {
            if (isRecording || isBusy)
            {
                return;
            }

            if (!hasMicrophone)
            {
                SetStatusLabel("No microphone found.", StatusTone.Error);
                return;
            }

            if (isPlaying)
            {
                StopPlaying();
            }

            // Falls back to the shared selected device only when no device has been chosen yet.
            microphoneDevice = string.IsNullOrEmpty(microphoneDevice) ? AudioInputSettings.GetSelectedDevice() : microphoneDevice;
            currentFilePath = null;

            // Non-looping capture into a buffer at least as long as the countdown; with the
            // defaults the buffer is 60 s at 44100 Hz, and the 20 s countdown ends it first.
            int recordLengthSeconds = Mathf.Max(maxRecordSeconds, recordCountdownSeconds);
            currentClip = Microphone.Start(microphoneDevice, false, recordLengthSeconds, recordSampleRate);

            isRecording = true;
            recordingCountdownRemaining = recordCountdownSeconds;

            if (audioSource != null)
            {
                audioSource.Stop();
            }

            SetStatusLabel($"\ud83d\udd34 Recording... {recordCountdownSeconds}s remaining", StatusTone.Neutral);
            UpdateButtons();
            UpdateMicrophoneDropdown();
            UpdateRecordingUI();
        }

        /// <summary>
        /// Reads the write position before ending capture, then copies only the recorded frames
        /// into a new clip so the unused tail of the fixed-length buffer is dropped.
        /// </summary>
        private void StopRecording()
        {
            if (!isRecording)
            {
                return;
            }

            int position = Microphone.GetPosition(microphoneDevice);
            Microphone.End(microphoneDevice);
            isRecording = false;

            // A position of zero or less means nothing was captured; the buffer is freed and the
            // user is asked to try again.
            if (position <= 0 || currentClip == null)
            {
                if (currentClip != null)
                {
                    Destroy(currentClip);
                    currentClip = null;
                }

                SetStatusLabel("Recording failed. Try again.", StatusTone.Error);
                UpdateButtons();
                UpdateMicrophoneDropdown();
                UpdateRecordingUI();
                return;
            }

            var channels = currentClip.channels;
            var frequency = currentClip.frequency;
            // Position counts frames, so the array holds position * channels samples; 10 s of mono
            // at 44100 Hz gives 441000 samples.
            var data = new float[position * channels];
            currentClip.GetData(data, 0);

            var trimmedClip = AudioClip.Create("Recording", position, channels, frequency, false);
            trimmedClip.SetData(data, 0);

            AudioClipUtils.NormalizeClip(trimmedClip);
            // AssignClip destroys the original microphone buffer because the trimmed clip is a
            // different object.
            AssignClip(trimmedClip, null);

            SetStatusLabel("Recording complete. You can replay or re-record.", StatusTone.Success);
            UpdateButtons();
            UpdateMicrophoneDropdown();
            UpdateRecordingUI();
            ValidateDuration();
        }

        private void TogglePlaying()
        {
            if (isPlaying)
            {
                StopPlaying("Playback stopped.");
            }
            else
            {
                StartPlaying();
            }
        }

        private void StartPlaying()
        {
            if (isRecording || currentClip == null || audioSource == null)
            {
                return;
            }

            audioSource.clip = currentClip;
            audioSource.Play();
            isPlaying = true;
            SetStatusLabel("Playing sample...", StatusTone.Neutral);
            UpdateButtons();
        }

        /// <summary>
        /// Also called when playback ends on its own, detected in Update, with a different message.
        /// </summary>
        private void StopPlaying(string message = "Playback stopped.")
        {
            if (audioSource == null)
            {
                return;
            }

            audioSource.Stop();
            isPlaying = false;
            SetStatusLabel(message, StatusTone.Neutral);
            UpdateButtons();
        }

        /// <summary>
        /// Re-checks duration, marks the dialog busy while saving, writes the clip to a file when
        /// it has no path, then registers the voice for the character and closes with success; a
        /// failed save clears busy and keeps the dialog open.
        /// </summary>
        private async void Confirm()
        {
            ValidateDuration();
            if (!IsDurationValid())
            {
                return;
            }

            isBusy = true;
            SetStatusLabel("Saving voice sample...", StatusTone.Neutral);
            UpdateButtons();

            if (string.IsNullOrEmpty(currentFilePath) && currentClip != null)
            {
                var savedPath = await SaveClipToFile(currentClip);
                if (string.IsNullOrEmpty(savedPath))
                {
                    isBusy = false;
                    SetStatusLabel("Failed to save recording.", StatusTone.Error);
                    UpdateButtons();
                    return;
                }

                currentFilePath = savedPath;
            }

            // Registration is skipped without error when the companion data or its inspiration is
            // unavailable, but the dialog still closes with success.
            var inspiration2 = Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration;

            inspiration2?.AddInspirationVoice(new InspirationVoice
            {
                CharacterName = characterName,
                VoiceSamplePath = currentFilePath,
            });

            SetStatusLabel("Voice saved!", StatusTone.Success);
            Close(true);
        }

        /// <summary>
        /// Ignored while a save is in progress; otherwise closes and reports failure to the caller.
        /// </summary>
        private void Cancel()
        {
            if (isBusy)
            {
                return;
            }

            Close(false);
        }

        /// <summary>
        /// Copies the first maxSeconds of audio into a new clip: at 40 s and 44100 Hz that is
        /// 1764000 frames, or 3528000 floats for stereo. The source clip is left as is.
        /// </summary>
        private static AudioClip TrimClip(AudioClip clip, float maxSeconds)
        {
            int samples = Mathf.FloorToInt(maxSeconds * clip.frequency);
            var data = new float[samples * clip.channels];
            clip.GetData(data, 0);
            var trimmed = AudioClip.Create(clip.name + "_trimmed", samples, clip.channels, clip.frequency, false);
            trimmed.SetData(data, 0);
            return trimmed;
        }

        /// <summary>
        /// Replaces the current clip, destroying the previous one unless it is the same object,
        /// records whether it is backed by a file, and resets playback state.
        /// </summary>
        private void AssignClip(AudioClip clip, string path)
        {
            if (currentClip != null && currentClip != clip)
            {
                Destroy(currentClip);
            }

            currentClip = clip;
            currentFilePath = path;
            if (audioSource != null)
            {
                audioSource.clip = currentClip;
            }
            isPlaying = false;
            UpdateButtons();
        }

        /// <summary>
        /// A null clip is never valid; otherwise the clip must be at least minimumSeconds long.
        /// </summary>
        private bool IsDurationValid()
        {
            return currentClip != null && currentClip.length >= minimumSeconds;
        }

        /// <summary>
        /// Reports the clip's status and refreshes buttons; for a short clip the shortfall is the
        /// gap to the minimum, so a 7.3 s clip with a 10 s minimum shows 2.7 s more needed.
        /// </summary>
        private void ValidateDuration()
        {
            if (currentClip == null)
            {
                SetStatusLabel("No sample selected.", StatusTone.Neutral);
                UpdateButtons();
                return;
            }

            if (IsDurationValid())
            {
                SetStatusLabel($"Sample OK ({currentClip.length:0.0}s). Ready to confirm.", StatusTone.Success);
                UpdateButtons();
                return;
            }

            float shortfall = Mathf.Max(0f, minimumSeconds - currentClip.length);
            SetStatusLabel(
                $"\u26a0\ufe0f Sample too short ({currentClip.length:0.0}s). Need at least {minimumSeconds}s for voice cloning.\nPlease record or upload a longer sample (+{shortfall:0.0}s more needed).",
                StatusTone.Warning);
            UpdateButtons();
        }

        /// <summary>
        /// Returns null when no AudioManager exists, which Confirm treats as a failed save; the
        /// tick count in the base name keeps repeated saves for one character from sharing a name.
        /// </summary>
        private async UniTask<string> SaveClipToFile(AudioClip clip)
        {
            if (Singleton<AudioManager>.Obj == null)
            {
                return null;
            }

            var baseName = $"character_voice_{characterName}_{DateTime.Now.Ticks}";
            return await Singleton<AudioManager>.Obj.Save(clip, baseName);
        }
    }
}
