/*
 * Lets the player attach one image. The upload button either opens the gallery directly or, when a
 * camera exists, toggles a panel offering camera or gallery. Both pickers report back to
 * HandleImageResult, which stores the path and texture, shows a centre-square crop as a preview
 * and raises OnImageSelected. Initialize must run first to wire the buttons and hide the panel.
 * CancelSelection clears the selection and raises OnImageCancelled, while the cancel button also
 * destroys the picked texture.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Utils;
using PlayerSpeech.Internal;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;

namespace PlayerSpeech.Internal
{

public class ImageUploadController : MonoBehaviour
{
    [SerializeField] private Button imageUploadButton;
    [SerializeField] private Image imagePreview;
    [SerializeField] private Button cancelImageUploadButton;
    [SerializeField] private GameObject imageHighlight;
    
    [Header("Image Source Choice")]
    [SerializeField] private GameObject choicePanel;
    [SerializeField] private Button cameraButton;
    [SerializeField] private Button galleryButton;

    /// <summary>
    /// Null until a pick succeeds, and null again after CancelSelection.
    /// </summary>
    public PathedTexture SelectedImage { get; private set; }
    private Sprite selectedImageSprite;

    public Action<PathedTexture> OnImageSelected;
    public Action OnImageCancelled;
    public Action OnUploadButtonPressed;

    public void Initialize()
    {
        imageUploadButton.onClick.RemoveAllListeners();
        imageUploadButton.onClick.AddListener(OnUploadButtonClicked);

        cancelImageUploadButton.onClick.RemoveAllListeners();
        cancelImageUploadButton.onClick.AddListener(OnCancelClicked);

        cameraButton.onClick.RemoveAllListeners();
        cameraButton.onClick.AddListener(OpenCamera);

        galleryButton.onClick.RemoveAllListeners();
        galleryButton.onClick.AddListener(OpenGallery);

        HideChoicePanel();
        // The camera choice is hidden on devices without a camera; OnUploadButtonClicked skips the
        // panel there anyway.
        cameraButton.gameObject.SetActive(CrossPlatformImagePicker.HasCamera);
    }

    public void SetActive(bool active)
    {
        imageUploadButton.gameObject.SetActive(active);
    }

    #region Picker UI Interactions

    private void OnUploadButtonClicked()
    {
        // Raised before any picker opens, including when the click only closes the panel.
        OnUploadButtonPressed?.Invoke();

        if (!CrossPlatformImagePicker.HasCamera)
        {
            OpenGallery();
            return;
        }

        ToggleChoicePanel();
    }

    private void ToggleChoicePanel()
    {
        if (choicePanel.activeSelf)
            HideChoicePanel();
        else
            ShowChoicePanel();
    }

    private void ShowChoicePanel()
    {
        choicePanel.SetActive(true);
    }

    private void HideChoicePanel()
    {
        choicePanel.SetActive(false);
    }

    private void OpenCamera()
    {
        HideChoicePanel();
        CrossPlatformImagePicker.TakePhoto(HandleImageResult);
    }

    private void OpenGallery()
    {
        HideChoicePanel();
        CrossPlatformImagePicker.PickImage(
            HandleImageResult,
            "Select an image you want to submit"
        );
    }

    private void HandleImageResult(string path, Texture2D texture)
    {
        // A picker that returns nothing (either value null) leaves the current selection and
        // preview unchanged.
        if (path == null || texture == null)
            return;

        SelectedImage = new PathedTexture { Path = path, Texture = texture };

        // Clean up previous sprite if any
        if (selectedImageSprite != null)
            Destroy(selectedImageSprite.texture);

        // Crops the largest centred square: a 1920x1080 texture gives minDimension 1080 and a rect
        // starting at (420, 0), sized 1080x1080.
        int minDimension = Mathf.Min(SelectedImage.Texture.width, SelectedImage.Texture.height);
        Rect cropRect = new Rect(
            (SelectedImage.Texture.width - minDimension) / 2f,
            (SelectedImage.Texture.height - minDimension) / 2f,
            minDimension,
            minDimension
        );

        selectedImageSprite = Sprite.Create(SelectedImage.Texture, cropRect, new Vector2(0.5f, 0.5f));
        imagePreview.sprite = selectedImageSprite;
        imagePreview.gameObject.SetActive(true);

        OnImageSelected?.Invoke(SelectedImage);
    }

    #endregion

    #region Cancel

    // Only the player's cancel releases the picked texture; after a submit, CancelSelection clears
    // the selection while the submitted image is still in use.
    private void OnCancelClicked()
    {
        if (selectedImageSprite != null)
            Destroy(selectedImageSprite.texture);
        CancelSelection();
    }

    /// <summary>
    /// Releases the preview sprite object, hides the preview, highlight and choice panel, then
    /// notifies listeners.
    /// </summary>
    public void CancelSelection()
    {
        SelectedImage = null;

        if (selectedImageSprite != null)
            Destroy(selectedImageSprite);

        selectedImageSprite = null;

        imagePreview.gameObject.SetActive(false);
        UnhighlightButton();
        HideChoicePanel();

        OnImageCancelled?.Invoke();
    }

    /// <summary>
    /// Highlight state is separate from the selection; CancelSelection always turns it off.
    /// </summary>
    public void HighlightButton() => imageHighlight.SetActive(true);
    public void UnhighlightButton() => imageHighlight.SetActive(false);

    #endregion

    #region Helper Methods

    /// <summary>
    /// Returns the screen position at the centre (0.5, 0.5) of the upload button's rect.
    /// </summary>
    public Vector3 GetScreenPosition()
    {
        return UIUtil.GetScreenPositionAt(imageUploadButton.GetComponent<RectTransform>(), 0.5f, 0.5f);
    }

    #endregion
}

}
