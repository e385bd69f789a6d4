// The 016 screens the main scene holds beside the store: the escape menu with its button, and the dialog prefabs
// (the profile popup) that screens instantiate by name.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UIDocument = UnityEngine.UIElements.UIDocument;

public static partial class UiScene
{
    /// <summary>The navigation bar (library and forge buttons, mute toggles, the AI-thinking orb, fast-forward) holding the
    /// pause menu: its menu button is the one both show and hide, and the UI Toolkit panel it toggles.</summary>
    public static SceneRoot Navigation() =>
        SceneLoader.Root(nameof(UI.Dialogs.Internal.NavigationUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster),
                typeof(UI.Dialogs.Internal.DevModeUnlockTracker), typeof(UI.Dialogs.Internal.NavigationUI))
            .With(root =>
            {
                var bar = Child(root, "hideFromGameView");
                ButtonWithLabel(bar, "gamesButton", "Library").gameObject.AddComponent<UI.Dialogs.Internal.NavigationButtonUI>();
                ButtonWithLabel(bar, "forgeButton", "Forge").gameObject.AddComponent<UI.Dialogs.Internal.NavigationButtonUI>();
                ToggleWithLabel(bar, "musicDisableToggle", "Mute Music");
                ToggleWithLabel(bar, "sfxDisableToggle", "Mute Sounds");
                ButtonWithLabel(root, "fastForwardButton", "Fast Forward");
                Child(Child(root, "aiLoadingSpinner"), "orb", typeof(Image));

                EscapeMenu(root);
            });

    /// <summary>The pause menu under <paramref name="parent"/>: the UI Toolkit panel it toggles, and its menu button beside it
    /// (the UI claims switch the menu's object off while another exclusive screen is up; the button stays).</summary>
    public static void EscapeMenu(GameObject parent)
    {
        var button = ButtonWithLabel(parent, "menuButton", "Menu");
        var menu = Child(parent, nameof(EscapeMenuUI), typeof(EscapeMenuUI));
        Child(menu, nameof(EscapeMenuPanelUI), typeof(UIDocument), typeof(EscapeMenuPanelUI));
        SetField(menu.GetComponent<EscapeMenuUI>(), "menuButton", button);
    }

    /// <summary>The end-of-game screen: ending title and text, like/share/follow/publish, a comment box, replay and exits.
    /// Hidden until the game flow shows it.</summary>
    public static SceneRoot GameCompleted() =>
        SceneLoader.Root(nameof(GameCompletedUI), typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(GameCompletedUI))
            .With(root =>
            {
                Text(root, "endingTitleText", "");
                Text(root, "endingDescriptionText", "");
                Text(root, "endingCountText", "");
                Child(root, "endingEmblemImage", typeof(Image));
                ButtonWithLabel(root, "likeButton", "Like");
                Child(root, "likeImage", typeof(Image));
                ButtonWithLabel(root, "shareButton", "Share");
                var social = Child(root, "middleSocialSlot");
                ButtonWithLabel(social, "followButton", "Follow");
                ButtonWithLabel(social, "publishButton", "Publish");
                Child(root, "commentInput", typeof(TMPro.TMP_InputField));
                ButtonWithLabel(root, "commentSendButton", "Send");
                ButtonWithLabel(root, "replayButton", "Replay");
                ButtonWithLabel(root, "ReturnToForgeButton", "Return to Forge");
                ButtonWithLabel(root, "ContinuePlayingButton", "Keep Playing");
                Child(root, "generatingOverlay").SetActive(false);
                var screen = root.GetComponent<GameCompletedUI>();
                SetField(screen, "defaultVictoryMessage", "The End");
                SetField(screen, "defaultSubtitleMessage", "You reached the end of the story.");
                root.SetActive(false);
            });

    private static void SetField(Component c, string field, object value) =>
        c.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .SetValue(c, value);

    private static Toggle ToggleWithLabel(GameObject parent, string name, string label)
    {
        var go = Child(parent, name, typeof(Image), typeof(Toggle));
        Text(go, "Label", label);
        return go.GetComponent<Toggle>();
    }

    /// <summary>The blurred backdrop behind menus and popups.</summary>
    public static SceneRoot BlurBackdrop() =>
        SceneLoader.Root(nameof(BlurBackdropController), typeof(RectTransform), typeof(Canvas), typeof(BlurBackdropController))
            .With(root => Child(root, "backdrop", typeof(LeTai.Asset.TranslucentImage.TranslucentImage)).SetActive(false));

    /// <summary>Dialog prefabs looked up by name (Resources/Prefabs/&lt;name&gt;.json).</summary>
    public static SceneRoot DialogPrefabs(params string[] names) =>
        SceneLoader.Root(typeof(DialogPrefabs)).With(root =>
        {
            var prefabs = new List<GameObject>();
            foreach (var n in names) prefabs.Add(Resources.Load<GameObject>("Prefabs/" + n));
            root.GetComponent<DialogPrefabs>().Prefabs = prefabs;
        });
}
