// The companion (Forge) screens of the main scene (016): the player's speech input, the companion hub with its progress
// display, the floating inspiration panels and the generation cards, laid out as the scene holds them so that their
// serialized references resolve.
using System;
using DraveVex.Internal;
using InspirationBar;
using PlayerSpeech.Internal;
using TMPro;
using UnityEngine;
using static UiScene;
using UnityEngine.UI;
using UnityEngine.Video;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

/// <summary>
/// Each public method returns one scene root: a canvas object carrying its controller, whose With
/// callback adds children by name through UiScene's Child, Text and ButtonWithLabel (brought in by
/// the static using). Children are created in tree order. A panel that must start hidden is
/// deactivated only after its own children exist, so its whole subtree is built before it goes
/// dark.
/// </summary>
public static class CompanionScene
{
    /// <summary>The player's speech input: the text field with send/cancel, mic, picture upload, suggestions and the header.</summary>
    public static SceneRoot SpeechInput() =>
        SceneLoader.Root(nameof(PlayerSpeechUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(CanvasGroup),
                typeof(PlayerSpeechUI), typeof(SpeechSettingsController))
            .With(root =>
            {
                // Canvas.sortingOrder decides which canvas draws on top. At 20 the speech input
                // sits above the hub (10) and the inspiration bar (15), and below the speech
                // bubbles (25), title (30), store (50) and intro cover (60).
                root.GetComponent<Canvas>().sortingOrder = 20;
                // The main panel gets its own CanvasGroup, apart from the root's, so its alpha and
                // input blocking cover only this subtree and not its sibling shrink panel or hide
                // button.
                var main = Child(root, "mainInputPanel", typeof(CanvasGroup));

                var keyboard = Child(main, "keyboardController", typeof(KeyboardInputController));
                var textArea = Child(keyboard, "textArea");
                var field = Child(textArea, "inputField", typeof(Image), typeof(TMP_InputField)).GetComponent<TMP_InputField>();
                // A TMP_InputField needs a text component to show what is typed; here it gets a
                // new empty "Text" child of its own.
                field.textComponent = Text(field.gameObject, "Text", "");
                var container = Child(keyboard, "inputContainer");
                ButtonWithLabel(container, "sendButton", "Send");
                ButtonWithLabel(container, "cancelButton", "Cancel");

                var mic = Child(main, "micController", typeof(MicInputController));
                // ButtonWithLabel returns the Button, so .gameObject is needed to hang the extra
                // "micButtonVisual" image under the mic button beside its "Label".
                Child(ButtonWithLabel(mic, "micButton", "Mic").gameObject, "micButtonVisual", typeof(Image));

                var image = Child(main, "imageController", typeof(ImageUploadController));
                ButtonWithLabel(image, "imageUploadButton", "Picture");
                // The preview, the remove button, the highlight and the camera/gallery choice
                // panel all start inactive, so only the "Picture" button shows at first.
                Child(image, "imagePreview", typeof(Image)).SetActive(false);
                ButtonWithLabel(image, "cancelImageUploadButton", "Remove Picture").gameObject.SetActive(false);
                Child(image, "imageHighlight", typeof(Image)).SetActive(false);
                var choice = Child(image, "choicePanel");
                ButtonWithLabel(choice, "cameraButton", "Camera");
                ButtonWithLabel(choice, "galleryButton", "Gallery");
                // The choice panel is deactivated after its two buttons are added, which hides
                // them with it.
                choice.SetActive(false);

                var suggestions = Child(main, "suggestionsController", typeof(SuggestionsController));
                var suggestionUI = Child(suggestions, "suggestionUI");
                Child(suggestionUI, "suggestionContainer", typeof(VerticalLayoutGroup));
                // This button gets an empty label and stays inactive, so it never shows by itself;
                // the toggle button added after it is visible.
                ButtonWithLabel(suggestions, "suggestionPrefab", "").gameObject.SetActive(false);
                ButtonWithLabel(suggestions, "toggleSuggestionsButton", "Suggestions");

                var header = Child(main, "headerController", typeof(HeaderController));
                Text(header, "headerText", "");
                // HeaderController's fields are filled by reflection through Set: "rectTransform"
                // gets the header's own transform and "parentRectTransform" the main panel's. The
                // names must match that class's fields exactly, or Set throws.
                Set(header.GetComponent<HeaderController>(), "rectTransform", header.transform);
                Set(header.GetComponent<HeaderController>(), "parentRectTransform", main.transform);

                // The shrink panel, hide button, speech text and listening indicator hang from the
                // root, not from mainInputPanel, so that panel's CanvasGroup does not affect them.
                var shrink = Child(root, "shrinkPanel", typeof(CanvasGroup));
                ButtonWithLabel(shrink, "shrinkMicButton", "Mic");
                ButtonWithLabel(shrink, "shrinkKeyboardButton", "Keyboard");
                ButtonWithLabel(root, "hideButton", "Hide");

                var speech = Child(root, "playerSpeechTextContainer");
                Text(speech, "playerSpeechText", "");
                // The Animator is created together with the indicator, but the object starts
                // inactive.
                Child(root, "listeningIndicator", typeof(Image), typeof(Animator)).SetActive(false);
            });

    /// <summary>The companion hub: where the companion's speech bubbles point, the holographic progress display and its buttons.</summary>
    public static SceneRoot Hub() =>
        SceneLoader.Root(nameof(CompanionUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(CompanionUI))
            .With(root =>
            {
                // 10 is the lowest sorting order set in this file, so the companion canvases that
                // set a higher one draw over the hub.
                root.GetComponent<Canvas>().sortingOrder = 10;
                Child(root, "speechBubbleTarget");
                var progress = Child(root, "progressBarContainer");
                var bar = Child(progress, "progressBar", typeof(HolographicProgressBar));
                Child(bar, "fillImage", typeof(Image));
                Text(bar, "statusText", "");
                Text(bar, "percentText", "");
                // The container is hidden only after the bar, its fill image and both texts exist.
                // The two buttons after it sit on the root and stay visible.
                progress.SetActive(false);
                ButtonWithLabel(root, "resetInspirationButton", "Start Over");
                ButtonWithLabel(root, "startAnotherGenButton", "Start Another Game");
            });

    /// <summary>The floating inspiration panels gathered while talking, over the glowing backdrop.</summary>
    public static SceneRoot InspirationPanels() =>
        SceneLoader.Root(nameof(InspirationPanelController), typeof(RectTransform), typeof(Canvas), typeof(InspirationPanelController))
            .With(root =>
            {
                // The backdrop is added first, and uGUI draws later siblings over earlier ones, so
                // it sits beneath the panel bounds.
                Child(root, "BackgroundObject", typeof(Image));
                // The inner Child call's result serves only as the parent, so "panelContainer"
                // sits inside "panelBounds".
                Child(Child(root, "panelBounds"), "panelContainer");
                var templates = Child(root, "templates");
                Child(templates, "panelPrefab", typeof(Image), typeof(HorizontalLayoutGroup));
                // Deactivating "templates" hides "panelPrefab" as well, although the prefab's own
                // active flag stays true.
                templates.SetActive(false);
            });

    /// <summary>The generation cards, model orbs and scrolling text shown while a game is conjured.</summary>
    public static SceneRoot GenerationSequence() =>
        SceneLoader.Root(nameof(GenerationSequenceController), typeof(RectTransform), typeof(Canvas), typeof(GenerationSequenceController))
            .With(root =>
            {
                // This canvas sets no sorting order, so it keeps the Canvas default. The orb and
                // card containers are empty, and the scrolling text panel gets one empty "Text"
                // child.
                Child(root, "modelOrbContainer");
                Child(root, "textureCardContainer");
                var text = Child(root, "textPanel", typeof(HolographicScrollingTextPanel));
                Text(text, "Text", "");
            });

    /// <summary>The inspiration bar: its level, progress fill and title, the hints bubble, level-up celebration and the Generate button.</summary>
    public static SceneRoot InspirationBar() =>
        SceneLoader.Root(nameof(InspirationBarUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(InspirationBarUI))
            .With(root =>
            {
                // At 15 the bar draws over the hub (10) and under the speech input (20).
                root.GetComponent<Canvas>().sortingOrder = 15;
                // The internal UI classes are named with their InspirationBar.Internal prefix,
                // since only the InspirationBar namespace is imported.
                var progress = Child(root, "progressUI", typeof(InspirationBar.Internal.InspirationProgressUI));
                Child(progress, "progressBackground", typeof(Image));
                // The foreground image and InspirationBarVisuals share one object, which is added
                // after the background, so it draws over it.
                Child(progress, "progressForeground", typeof(Image), typeof(InspirationBarVisuals));
                Text(progress, "levelText", "");
                Text(progress, "titleText", "");
                Child(root, "celebrationUI", typeof(InspirationBar.Internal.InspirationCelebrationUI));
                var popups = Child(root, "textPopupsUI", typeof(InspirationBar.Internal.InspirationTextPopupsUI));
                Child(popups, "spawnArea");
                Child(popups, "barTarget");
                var hint = Child(root, "hintBubble", typeof(InspirationBar.HintBubble));
                // As with the mic button, .gameObject reaches the "!" button's object to add
                // "exclamationIcon" beside its label. The hint panel gets its own CanvasGroup.
                Child(ButtonWithLabel(hint, "exclamationButton", "!").gameObject, "exclamationIcon", typeof(Image));
                var panel = Child(hint, "hintPanel", typeof(CanvasGroup));
                Text(panel, "hintText", "");
                var generate = Child(root, "generateButtonContainer");
                ButtonWithLabel(generate, "generateButton", "Generate");
                // The AnimatedButtonController object carries its own Image and is added after the
                // Generate button, so it draws over that button.
                Child(generate, "animatedButtonController", typeof(Image), typeof(AnimatedButtonController));
            });

    /// <summary>The title screen of a generated game: cover image or video, title, loading status, Start and replay-theme buttons.</summary>
    public static SceneRoot Title() =>
        SceneLoader.Root(nameof(TitleUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(TitleUI))
            .With(root =>
            {
                // At 30 the title screen sits above the speech bubbles (25) and below the store
                // (50) and intro cover (60).
                root.GetComponent<Canvas>().sortingOrder = 30;
                Child(root, "CoverImage", typeof(Image));
                // Both a cover Image and a cover VideoPlayer are created, side by side.
                Child(root, "CoverVideo", typeof(VideoPlayer));
                var title = Child(root, "TitleContainer");
                Text(title, "TitleText", "");
                var loading = Child(root, "LoadingText");
                Text(loading, "LoadingStatusText", "");
                // The Slider is created bare, with no fill or handle children.
                Child(loading, "loadingBar", typeof(Slider));
                ButtonWithLabel(root, "StartButton", "Start");
                ButtonWithLabel(root, "ReplayThemeButton", "Replay Theme");
                ButtonWithLabel(root, "BackToForgeButton", "Back to Forge");
                // The root itself is deactivated, so the whole title screen starts hidden, and
                // Unity does not wake TitleUI on it until it is activated.
                root.SetActive(false);
            });

    /// <summary>The opening cover: the intro video behind a keyhole that opens on the play button.</summary>
    public static SceneRoot IntroCover() =>
        SceneLoader.Root(nameof(IntroCoverController), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(IntroCoverController))
            .With(root =>
            {
                // 60 is the highest order in this file and above the store's 50, so the intro
                // cover draws over every other canvas set up here.
                root.GetComponent<Canvas>().sortingOrder = 60;
                // The keyhole is a child of the cover image, so it draws over the cover and moves
                // with it.
                var cover = Child(root, "IntroCover", typeof(Image));
                Child(cover, "IntroKeyhole", typeof(Image));
                Child(root, "introParticles", typeof(ParticleSystem));
                Child(root, "introVideoAudio", typeof(AudioSource));
                Child(root, "video", typeof(VideoPlayer));
                // The particles, audio source, video player and play button are direct children of
                // the root, beside the cover rather than inside it.
                ButtonWithLabel(root, "playbutton", "Play");
            });

    /// <summary>The speech bubbles of the companion and the characters, with their voice playback.</summary>
    public static SceneRoot SpeechBubbles() =>
        SceneLoader.Root(nameof(SpeechBubbleManagerUI), typeof(RectTransform), typeof(Canvas), typeof(SpeechBubbleManagerUI))
            .With(root => root.GetComponent<Canvas>().sortingOrder = 25);

    /// <summary>
    /// Writes an instance field by name, public or non-public. GetField searches the runtime type
    /// of target and does not find private fields declared on a base class. A missing name makes
    /// SetValue run on null and throw NullReferenceException, and a value of the wrong type throws
    /// ArgumentException.
    /// </summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .SetValue(target, value);
}
