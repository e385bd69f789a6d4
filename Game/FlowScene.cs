// The flow's part of the main scene (018/019): the dev canvas with the dev menu and its toggle button, laid out as the
// scene holds them so that their serialized references resolve.
using System;
using TMPro;
using UnityEngine;
using static UiScene;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

public static class FlowScene
{
    /// <summary>The dev canvas: DevMenuUI and the "Dev" button that toggles it (shown while GameConfig.DevMode is on or dev mode is unlocked).</summary>
    public static SceneRoot DevCanvas() =>
        SceneLoader.Root("DevCanvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster), typeof(DevMenuUI))
            .With(root =>
            {
                root.GetComponent<Canvas>().sortingOrder = 100;
                var button = Child(root, "ToggleDevMenuButton", typeof(Image), typeof(Button));
                Child(button, "Label", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = "Dev";
            });

    /// <summary>The flow controller; its scene references point at the companion manager and the top and dev canvases.</summary>
    public static SceneRoot GlobalControl() =>
        SceneLoader.Root("GlobalControl", typeof(GlobalControl)).With(root =>
        {
            var control = root.GetComponent<GlobalControl>();
            control.CompanionManager = Object.FindFirstObjectByType<CompanionManager>(FindObjectsInactive.Include);
            control.TopCanvas = GameObject.Find("TopCanvas")?.GetComponent<Canvas>();
            control.DevCanvas = GameObject.Find("DevCanvas")?.GetComponent<Canvas>();
        });
}
