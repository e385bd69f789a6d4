/*
 * Opens a scrollable text dialog on the top canvas from a prefab, fills its title and body, starts
 * it scrolled to the top, and wires the close button to destroy it.
 */
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class ScrollableTextUI : Dialog
{
    public Text TitleText;
    public Text ContentText;
    public ScrollRect ScrollView;
    public Button CloseButton;

    string textContent;

    public static ScrollableTextUI Open(string title, string content)
    {
        var dialog = Object.Instantiate(Singleton<UIPrefabs>.Obj.ScrollableTaskDialog, UIInterface.TopCanvas.transform);
        dialog.TitleText.text = title;
        dialog.ContentText.text = content;
        dialog.textContent = content;
        // Normalized position (0,1) is the top-left, so long content starts at its first line.
        dialog.ScrollView.normalizedPosition = new Vector2(0, 1);
        dialog.CloseButton.onClick.AddListener(() =>
        {
            Object.Destroy(dialog.gameObject);
        });
        return dialog;
    }

    protected override void Start()
    {
        base.Start();
        // Runs after the base Dialog setup and re-centres the dialog on its anchors.
        GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
    }
}
