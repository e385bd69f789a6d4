/*
 * Builds and drives the in-game escape menu on this object's UIDocument. OnEnable looks up named
 * elements and creates the main buttons, settings page, close button and store links, then hides
 * the root. Most menu choices only raise events for listeners to handle, but the volume sliders
 * and the windowed toggle act directly. Show decides which buttons fit the current game state,
 * takes the blur backdrop, unhides the root and plays the entrance, and Hide undoes these steps.
 * Volumes are saved in PlayerPrefs and pushed to the audio mixer both at build time and on every
 * slider change.
 */
using System;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

[RequireComponent(typeof(UIDocument))]
public class EscapeMenuPanelUI : MonoBehaviour
{
    /// <summary>
    /// AddVolumeSlider and ApplySavedVolumesToMixer read these keys with the same defaults, so an
    /// unsaved volume displays and plays at one level; for example, music starts at 0.4, shown as
    /// "40 %".
    /// </summary>
    private const string MUSIC_VOLUME_KEY = "Volume_Music";
    private const string SFX_VOLUME_KEY = "Volume_SoundEffect";
    private const string VOICE_VOLUME_KEY = "Volume_Voice";
    private const string MASTER_VOLUME_KEY = "Volume_Master";
    private const float DEFAULT_VOLUME = 1f;
    private const float MUSIC_DEFAULT_VOLUME = 0.4f;

    /// <summary>
    /// Listeners do the real work; a click with no subscriber does nothing because each event is
    /// invoked with ?.
    /// </summary>
    public event Action CloseRequested;
    public event Action ProfileRequested;
    public event Action ReturnToForgeRequested;
    public event Action ResetInspirationRequested;
    public event Action GiveFeedbackRequested;
    public event Action UploadLogRequested;
    public event Action MovieModeRequested;
    public event Action EditGameRequested;
    public event Action ExitRequested;

    /// <summary>
    /// Reads false before OnEnable has found the settings panel.
    /// </summary>
    public bool IsSettingsOpen => settingsPanel != null && !settingsPanel.ClassListContains("df-hidden");

    private VisualElement root;
    private VisualElement mainPanel;
    private VisualElement settingsPanel;
    private Button returnToForgeButton, exitButton, resetInspirationButton, giveFeedbackButton, movieModeButton, editGameButton;
    private Button backButton;
    private Label movieModeLabel;
    private Toggle windowedToggle;

    private void OnEnable()
    {
        root = GetComponent<UIDocument>().rootVisualElement;
        mainPanel = root.Q<VisualElement>("main-panel");
        settingsPanel = root.Q<VisualElement>("settings-panel");
        // This class is chosen once per enable, so USS can switch between the mobile and desktop
        // layouts.
        root.AddToClassList(InputUtils.IsMobileOrSimulator ? "is-mobile" : "is-desktop");
        RefreshOrientationClass();
        // Runs the orientation check again whenever the root's layout changes.
        root.RegisterCallback<GeometryChangedEvent>(_ => RefreshOrientationClass());
        // Every df-fx button is created before the RegisterAll call below, and the root is hidden
        // last so the menu stays closed until Show.
        BuildMainButtons();
        BuildSettings();
        BuildCloseButton();
        // On mobile the links sit inside the element named panel; on desktop they are added
        // straight to the root.
        CrossPlatformLinksUI.Attach(InputUtils.IsMobileOrSimulator ? root.Q<VisualElement>("panel") : root);
        ButtonFXUtil.RegisterAll(root);
        root.AddToClassList("df-hidden");
    }

    // Adapt the panel shell to the current orientation: portrait screens keep
    // the stacked top/bottom layout, landscape screens flow the buttons back
    // into a row. Re-evaluated on geometry change so iOS rotation (which does
    // not restart the scene) picks up the new aspect.
    private void RefreshOrientationClass()
    {
        // A square screen, where height equals width, counts as landscape.
        var isPortrait = Screen.height > Screen.width;
        root.EnableInClassList("is-portrait", isPortrait);
        root.EnableInClassList("is-landscape", !isPortrait);
    }

    private void BuildCloseButton()
    {
        var panel = InputUtils.IsMobileOrSimulator ? root.Q<VisualElement>("panel") : root;
        // This only raises CloseRequested; hiding the panel is left to the listener.
        var close = new Button(() => CloseRequested?.Invoke()) { text = "×" };
        close.AddToClassList("escape-menu-button");
        close.AddToClassList("escape-menu-close-x");
        close.AddToClassList("df-fx");
        panel.Add(close);
    }

    private void BuildMainButtons()
    {
        var container = root.Q<VisualElement>("menu-button-container");
        // Clearing first keeps a repeat OnEnable from duplicating these buttons.
        container.Clear();

        AddMenuButton(container, "Profile", () => ProfileRequested?.Invoke(),
            iconModifier: "escape-menu-icon--profile");
        // Settings raises no event; it switches to the settings page inside this panel.
        AddMenuButton(container, "Settings", () => SetSettingsVisible(true),
            iconModifier: "escape-menu-icon--settings");
        editGameButton = AddMenuButton(container, "Edit Game", () => EditGameRequested?.Invoke(),
            iconModifier: "escape-menu-icon--edit-game");
        // The label text is set once here; RefreshMovieModeLabel updates it later through
        // movieModeLabel.
        movieModeButton = AddMenuButton(container, MovieModeLabel(), () => MovieModeRequested?.Invoke(),
            iconModifier: "escape-menu-icon--movie");
        // Finds the label by the class that AddMenuButton gives it.
        movieModeLabel = movieModeButton.Q<Label>(className: "escape-menu-button-label");
        resetInspirationButton = AddMenuButton(container, "Reset Inspiration", () => ResetInspirationRequested?.Invoke(),
            iconModifier: "escape-menu-icon--refresh");
        giveFeedbackButton = AddMenuButton(container, "Give Feedback", () => GiveFeedbackRequested?.Invoke(),
            iconModifier: "escape-menu-icon--feedback");
        AddMenuButton(container, "Upload Log", () => UploadLogRequested?.Invoke(),
            iconModifier: "escape-menu-icon--log");
        returnToForgeButton = AddMenuButton(container, "Return to Forge", () => ReturnToForgeRequested?.Invoke(),
            iconModifier: "escape-menu-icon--return");

        // Show hides Quit on mobile.
        exitButton = AddMenuButton(container, "Quit Game", () => ExitRequested?.Invoke(),
            iconModifier: "escape-menu-icon--exit");
        exitButton.AddToClassList("escape-menu-button--danger");
    }

    private void BuildSettings()
    {
        var backContainer = root.Q<VisualElement>("settings-back-container");
        backContainer.Clear();
        // The back button gets no text or icon here, so its look comes only from its classes.
        backButton = new Button(() => SetSettingsVisible(false));
        backButton.AddToClassList("escape-menu-button");
        backButton.AddToClassList("escape-menu-back-button");
        backButton.AddToClassList("df-fx");
        backContainer.Add(backButton);

        var container = root.Q<VisualElement>("volume-container");
        container.Clear();
        AddVolumeSlider(container, "Overall Volume", MASTER_VOLUME_KEY, DEFAULT_VOLUME,
            v => SetMixer(AudioSourceType.Master, v));
        // One music slider sets both the BackgroundMusic and MusicLoop channels so they stay at
        // the same level.
        AddVolumeSlider(container, "Music", MUSIC_VOLUME_KEY, MUSIC_DEFAULT_VOLUME,
            v => { SetMixer(AudioSourceType.BackgroundMusic, v); SetMixer(AudioSourceType.MusicLoop, v); });
        AddVolumeSlider(container, "Sound Effects", SFX_VOLUME_KEY, DEFAULT_VOLUME,
            v => SetMixer(AudioSourceType.SoundEffect, v));
        AddVolumeSlider(container, "Voice", VOICE_VOLUME_KEY, DEFAULT_VOLUME,
            v => SetMixer(AudioSourceType.Voice, v));
        BuildDisplayToggle(container);
        // Pushes the saved levels to the mixer so the audio matches the sliders even if none is
        // moved.
        ApplySavedVolumesToMixer();
    }

    private void BuildDisplayToggle(VisualElement parent)
    {
        // The toggle exists only on desktop; on mobile windowedToggle stays null, and
        // OnWindowedModeChangedEvent allows for that.
        if (InputUtils.IsMobileOrSimulator) return;

        var row = new VisualElement();
        row.AddToClassList("escape-menu-toggle-row");

        var label = new Label("Windowed");
        label.AddToClassList("escape-menu-volume-label");
        row.Add(label);

        // The starting value comes from the current display state, not from PlayerPrefs.
        windowedToggle = new Toggle { value = DisplaySettings.IsWindowed };
        windowedToggle.RegisterValueChangedCallback(evt => DisplaySettings.SetWindowed(evt.newValue));
        row.Add(windowedToggle);
        parent.Add(row);

        // This subscription is removed in OnDisable.
        DisplaySettings.WindowedModeChangedEvent += OnWindowedModeChangedEvent;
    }

    private void OnWindowedModeChangedEvent(bool windowed)
    {
        // SetValueWithoutNotify updates the checkbox to match an outside change without firing its
        // callback, which would call SetWindowed again.
        windowedToggle?.SetValueWithoutNotify(windowed);
    }

    private void OnDisable()
    {
        DisplaySettings.WindowedModeChangedEvent -= OnWindowedModeChangedEvent;
    }

    private Button AddMenuButton(VisualElement parent, string text, Action onClick, string iconModifier = null)
    {
        var button = new Button(onClick);
        button.AddToClassList("escape-menu-button");
        button.AddToClassList("df-fx");

        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.AddToClassList("escape-menu-button-icon");
        // When no modifier is given, the icon element is left with its base class only.
        if (iconModifier != null) icon.AddToClassList(iconModifier);
        button.Add(icon);

        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.AddToClassList("escape-menu-button-label");
        button.Add(label);

        parent.Add(button);
        return button;
    }

    private void AddVolumeSlider(VisualElement parent, string label, string prefKey, float defaultValue, Action<float> onChanged)
    {
        // When the key has never been saved, defaultValue is returned.
        var saved = PlayerPrefs.GetFloat(prefKey, defaultValue);

        var control = new VisualElement();
        control.AddToClassList("escape-menu-volume-control");
        parent.Add(control);

        var header = new VisualElement();
        header.AddToClassList("escape-menu-volume-header");
        control.Add(header);

        var nameLbl = new Label(label);
        nameLbl.AddToClassList("escape-menu-volume-label");
        header.Add(nameLbl);

        var valueLbl = new Label(FormatPercent(saved));
        valueLbl.AddToClassList("escape-menu-volume-value");
        header.Add(valueLbl);

        // The range 0 to 1 matches both the stored values and what the mixer receives.
        var slider = new Slider(0f, 1f) { value = saved };
        slider.AddToClassList("escape-menu-volume-slider");
        control.Add(slider);

        var fill = new VisualElement();
        fill.AddToClassList("escape-menu-volume-fill");
        fill.pickingMode = PickingMode.Ignore;

        // Adds a custom fill bar to the slider's built-in drag container, placed right after the
        // tracker so it draws over the track. With no tracker it goes first, and with no drag
        // container it is never attached.
        var track = slider.Q(className: "unity-base-slider__drag-container");
        if (track != null)
        {
            var tracker = track.Q(className: "unity-base-slider__tracker");
            var idx = tracker != null ? track.IndexOf(tracker) + 1 : 0;
            track.Insert(idx, fill);
            // For example, a saved value of 0.4 gives a fill width of 40%.
            fill.style.width = Length.Percent(saved * 100);
        }

        // Each change updates the mixer, the label and the fill, then saves right away, so
        // PlayerPrefs is written on every drag step.
        slider.RegisterValueChangedCallback(evt =>
        {
            onChanged(evt.newValue);
            valueLbl.text = FormatPercent(evt.newValue);
            fill.style.width = Length.Percent(evt.newValue * 100);
            PlayerPrefs.SetFloat(prefKey, evt.newValue);
            PlayerPrefs.Save();
        });
    }

    /// <summary>
    /// For example, 0.456 becomes 45.6, rounds to 46, and is shown as "46 %".
    /// </summary>
    private static string FormatPercent(float v) => $"{Mathf.RoundToInt(v * 100)} %";

    private void ApplySavedVolumesToMixer()
    {
        // With no AudioManager nothing is applied; SetMixer also checks for null, which covers
        // later slider changes.
        if (AudioManager.Obj == null) return;
        var master = PlayerPrefs.GetFloat(MASTER_VOLUME_KEY, DEFAULT_VOLUME);
        var music = PlayerPrefs.GetFloat(MUSIC_VOLUME_KEY, MUSIC_DEFAULT_VOLUME);
        var sfx = PlayerPrefs.GetFloat(SFX_VOLUME_KEY, DEFAULT_VOLUME);
        var voice = PlayerPrefs.GetFloat(VOICE_VOLUME_KEY, DEFAULT_VOLUME);
        SetMixer(AudioSourceType.Master, master);
        // Music is applied to both channels, just as the Music slider does.
        SetMixer(AudioSourceType.MusicLoop, music);
        SetMixer(AudioSourceType.BackgroundMusic, music);
        SetMixer(AudioSourceType.SoundEffect, sfx);
        SetMixer(AudioSourceType.Voice, voice);
    }

    private static void SetMixer(AudioSourceType type, float v) =>
        AudioManager.Obj?.Sources?.SetMixerVolume(type, v);

    public void Show(bool isPlaying, bool isInCompanion, bool isPrompting, bool canReturnToForge)
    {
        // Showing the panel always starts on the main page.
        SetSettingsVisible(false);

        // Return to Forge appears while playing or when allowed; Feedback while playing or in
        // companion after a played game; Movie Mode and Edit Game only while playing; Reset
        // Inspiration only while prompting.
        SetVisible(returnToForgeButton, isPlaying || canReturnToForge);
        SetVisible(exitButton, !InputUtils.IsMobileOrSimulator);
        SetVisible(giveFeedbackButton, isPlaying || (isInCompanion && Feedback.FeedbackUI.HasPlayedGame));
        SetVisible(movieModeButton, isPlaying);
        SetVisible(editGameButton, isPlaying);
        SetVisible(resetInspirationButton, isPrompting);
        // Movie mode may have changed while the panel was hidden.
        RefreshMovieModeLabel();

        // The backdrop is acquired with this panel as owner, and Hide releases it with the same
        // key.
        BlurBackdropController.Obj.Acquire(this);

        root.RemoveFromClassList("df-hidden");

        // The entrance is scheduled after the root is unhidden; Hide cancels it first so a pending
        // entrance does not play on a hidden panel.
        UIToolkitModalEntrance.SchedulePlay(root, this);
    }

    public void Hide()
    {
        UIToolkitModalEntrance.Cancel(root);
        root.AddToClassList("df-hidden");
        BlurBackdropController.Obj.Release(this);
    }

    // Collapses the settings sub-page back to the main menu. Callers that reopen
    // the panel outside a user pick (e.g. ESC) reset this so the panel never
    // comes back showing the previous session's settings page.
    public void CloseSettings() => SetSettingsVisible(false);

    public void RefreshMovieModeLabel()
    {
        if (movieModeLabel != null)
            movieModeLabel.text = MovieModeLabel();
    }

    private static string MovieModeLabel() => MovieMode.IsEnabled ? "Movie Mode: On" : "Movie Mode: Off";

    private static void SetVisible(VisualElement el, bool visible)
    {
        // This sets the inline display style, which is separate from the df-hidden class.
        el.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private void SetSettingsVisible(bool show)
    {
        // The main and settings pages are always switched in opposite directions, so only one is
        // visible.
        mainPanel.EnableInClassList("df-hidden", show);
        settingsPanel.EnableInClassList("df-hidden", !show);
        // If no element named panel exists, the settings modifier class is skipped.
        root.Q<VisualElement>("panel")?.EnableInClassList("escape-menu-panel--settings", show);
        // Hide the cross-platform marketing links while the Settings sub-page
        // is shown - they're decorative and crowd the volume controls.
        var crossPlatform = root.Q<VisualElement>(className: "cross-platform-links");
        // The links are found by class because Attach may place them under panel or under root.
        if (crossPlatform != null)
            crossPlatform.style.display = show ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
