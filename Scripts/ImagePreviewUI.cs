/*
 * Shows one picture at a time in a dimmed layer over the whole UIDocument, built in code rather
 * than from markup. Open finds the scene's instance and hands the texture to Show. Show first
 * closes any earlier preview, so at most one overlay exists. Close removes the layer and clears
 * Current, and a click on the layer or on the picture calls it.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Full-screen preview of a picture (e.g. an inspiration image the companion is talking about).
/// A click anywhere closes it.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public class ImagePreviewUI : Singleton<ImagePreviewUI>
{
    private VisualElement overlay;

    public Texture2D Current { get; private set; }

    /// <summary>
    /// Reads the parent rather than the field alone, so a layer removed from the tree by other code
    /// counts as closed.
    /// </summary>
    public bool IsOpen => overlay != null && overlay.parent != null;

    /// <summary>Shows <paramref name="image"/> in the scene's preview, replacing any picture shown.</summary>
    public static void Open(Texture2D image)
    {
        var preview = Obj;
        if (preview == null)
        {
            Debug.LogWarning("[ImagePreviewUI] No preview in the scene.");
            return;
        }
        preview.Show(image);
    }

    public void Show(Texture2D image)
    {
        Close();
        if (image == null) return;
        Current = image;

        overlay = new VisualElement { name = "image-preview-overlay" };
        overlay.style.position = Position.Absolute;
        // Zero insets on all four sides stretch the layer over the whole root.
        overlay.style.top = overlay.style.bottom = overlay.style.left = overlay.style.right = 0;
        overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.75f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        var picture = new Image { name = "image-preview-picture", image = image, scaleMode = ScaleMode.ScaleToFit };
        picture.style.width = new Length(80, LengthUnit.Percent);
        picture.style.height = new Length(80, LengthUnit.Percent);
        overlay.Add(picture);
        overlay.RegisterCallback<ClickEvent>(_ => Close());

        GetComponent<UIDocument>().rootVisualElement.Add(overlay);
    }

    public void Close()
    {
        overlay?.RemoveFromHierarchy();
        overlay = null;
        Current = null;
    }
}
