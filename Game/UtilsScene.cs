// The utility layers of the main scene (029, 016 UIManager): the top canvas the floating texts and tooltips go on (and the
// Hint button, whose UIInterface hook it installs), the fullscreen fader above everything, and UIManager, which hands the floating-text and tooltip prefabs to UIInterface.
using System;
using UnityEngine;
using static UiScene;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public static class UtilsScene
{
    /// <summary>The top uGUI canvas, scaled per platform by UIScaleClamper.</summary>
    public static SceneRoot TopCanvas() =>
        SceneLoader.Root("TopCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(UIScaleClamper))
            .With(root =>
            {
                FullScreen(root);
                root.GetComponent<Canvas>().sortingOrder = 40;
                root.GetComponent<CanvasScaler>().uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                UIInterface.TopCanvas = root.GetComponent<Canvas>();
                // The Hint button HintController offers a stuck player (gone when pressed); in ManualOnly, where nothing
                // offers it, it stands through play. A press asks ManualHintController for the hint.
                var hint = ButtonWithLabel(root, "HintButton", "Hint").gameObject;
                hint.SetActive(false);
                hint.GetComponent<Button>().onClick.AddListener(() =>
                {
                    hint.SetActive(HintManager.ManualOnly);
                    GameManager.Obj.HintManager.ManualHintController.OnHintButtonPressed();
                });
                UIInterface.ShowHintButton = () => hint.SetActive(true);
                GameFlow.ModeChangedEvent.SubscribePermanent(mode => { if (hint) hint.SetActive(mode == GameModeType.Gameplay && HintManager.ManualOnly); });
            });

    /// <summary>The black layer over the whole screen (on a canvas above everything) with its loading spinner.</summary>
    public static SceneRoot Fader() =>
        SceneLoader.Root("FaderCanvas", typeof(RectTransform), typeof(Canvas))
            .With(root =>
            {
                FullScreen(root);
                root.GetComponent<Canvas>().sortingOrder = 1000;
                var fader = Child(root, nameof(FullscreenFader), typeof(CanvasGroup), typeof(Image), typeof(FullscreenFader));
                FullScreen(fader);
                fader.GetComponent<Image>().color = Color.black;
                Child(fader, "loadingOverlay", typeof(Image)).SetActive(false);
            });

    public static SceneRoot Manager() =>
        SceneLoader.Root(nameof(UIManager), typeof(UIManager)).With(root => root.GetComponent<UIManager>().UIClaims = new UIClaims());

    private static void FullScreen(GameObject go)
    {
        var rt = (RectTransform)go.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
    }
}
