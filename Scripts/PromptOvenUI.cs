/*
 * Shows the progress and result of one generation request in a panel. DisplayStarted resets the
 * panel to show the prompt and a progress bar, DisplayProgress updates the bar, and DisplayImage
 * or DisplayMesh replace the prompt with the result and a tooltip. MarkCompleted or DisplayFailed
 * then set Done. The panel keeps the current request, which feeds retry details into the tooltips,
 * and the displayed mesh. MarkCompleted uses that mesh to undo the orienter box and tilt that
 * DisplayMesh added.
 */
using LanriNia;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Utils;

public class PromptOvenUI : MonoBehaviour
{
    public TextMeshProUGUI Title;
    public TextMeshProUGUI Description;
    public TextMeshProUGUI Prompt;
    public TextMeshProUGUI Status;

    public RawImage MainDisplayImage;
    public RawImage CornerDisplayImage;
    public Slider ProgressSlider;

    /// <summary>
    /// False after DisplayStarted and true after MarkCompleted or DisplayFailed; a failed mesh in
    /// DisplayMesh does not set it.
    /// </summary>
    public bool Done { get; private set; }
    public override string ToString()
    {
        return $"PromptOvenUI: {Title.text} - {Done}";
    }

    public OrienterBox OrienterBoxPrefab;
    /// <summary>
    /// Both images stay hidden until a result is displayed.
    /// </summary>
    private void Awake()
    {
        MainDisplayImage.gameObject.SetActive(false);
        CornerDisplayImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Set by DisplayMesh and cleared by DisplayStarted; MarkCompleted reads it to tear down the
    /// preview extras.
    /// </summary>
    private GameObject displayedMesh;

    public void DisplayStarted(LanriNia.GenerationRequest request)
    {
        currentRequest = request;
        displayedMesh = null;
        Done = false;
        Prompt.gameObject.SetActive(true);
        Description.gameObject.SetActive(true);
        MainDisplayImage.gameObject.SetActive(false);
        CornerDisplayImage.gameObject.SetActive(false);
        Title.text = request.Title;
        Prompt.text = request.Prompt;
        Status.text = "Starting generation...";
        ProgressSlider.value = 0;
        ProgressSlider.gameObject.SetActive(true);
    }

    public void DisplayProgress(float progress, string status)
    {
        // A null status keeps the previous status text, so callers can update only the bar.
        if (status != null)
        {
            Status.text = status;
        }

        ProgressSlider.value = progress;
        // The bar is visible only strictly between 0 and 1, so a value of exactly 0 or 1 hides it.
        ProgressSlider.gameObject.SetActive(progress > 0 && progress < 1);
    }

    public void DisplayImage(Texture2D image, string tooltipText)
    {
        MainDisplayImage.gameObject.SetActive(true);
        CornerDisplayImage.gameObject.SetActive(false);

        MainDisplayImage.texture = image;
        UIUtil.FitToNaturalAspect(MainDisplayImage);

        var tooltip = MainDisplayImage.gameObject.GetOrAddComponent<TooltipOpener>();
        // The attempt shown is retries plus one, so 2 retries reads "Generation Attempt: 3"; with
        // no current request the lifted comparison is false and nothing is added.
        string retryInfo = currentRequest?.CleanerRetryAttempts > 0
            ? $"\n\nGeneration Attempt: {currentRequest.CleanerRetryAttempts + 1}"
            : "";
        // The null-conditional chain yields a nullable bool, so comparing with true treats a
        // missing request as no failure reason.
        if (currentRequest?.CleanerFailureReason.IsSet() == true)
        {
            retryInfo = retryInfo + $"\nPrevious issue: {currentRequest.CleanerFailureReason}";
        }
        tooltip.SetText(tooltipText + retryInfo);
        tooltip.SetAlignment(TextAlignmentOptions.Left);

        Prompt.gameObject.SetActive(false);
        Description.gameObject.SetActive(false);
        ProgressSlider.gameObject.SetActive(false);
    }

    /// <summary>
    /// Set only by DisplayStarted; before that, tooltips carry no retry details.
    /// </summary>
    GenerationRequest currentRequest;

    public void DisplayMesh(GameObject mesh, string tooltipText, Texture2D imageCornerDisplay)
    {
        displayedMesh = mesh;
        CornerDisplayImage.texture = imageCornerDisplay;

        // The corner image appears only when a texture is given, and is refitted only then.
        CornerDisplayImage.gameObject.SetActive(imageCornerDisplay != null);
        if (imageCornerDisplay != null)
        {
            UIUtil.FitToNaturalAspect(CornerDisplayImage);
        }

        string retryInfo = currentRequest?.CleanerRetryAttempts > 0
            ? $"\n\nGeneration Attempt: {currentRequest.CleanerRetryAttempts + 1}"
            : "";
        if (currentRequest?.CleanerFailureReason.IsSet() == true)
        {
            retryInfo = retryInfo + $"\nPrevious issue: {currentRequest.CleanerFailureReason}";
        }
        MainDisplayImage.gameObject.GetOrAddComponent<TooltipOpener>().SetText(tooltipText + retryInfo);

        MainDisplayImage.gameObject.SetActive(true);

        Prompt.gameObject.SetActive(false);

        Description.gameObject.SetActive(false);
        ProgressSlider.gameObject.SetActive(false);

        if (mesh != null)
        {
            // Renders the mesh into the main image, which is then refitted to the rendered image's
            // aspect.
            ObjectPreview.CreatePreviewImage(mesh, MainDisplayImage, Singleton<OvenManagerUI>.Obj.RenderedPreviewContainer.transform, 0.1f);
            UIUtil.FitToNaturalAspect(MainDisplayImage);

            // instantiate orienter box and setup
            Status.text = "Generating 3D object...";

            MeshRenderer renderer = mesh.GetComponentInChildren<MeshRenderer>();

            if (renderer != null)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                // The orienter box is added only when a child renderer has a mesh; it is created
                // as a sibling of that renderer.
                if (meshFilter != null && meshFilter.sharedMesh != null)
                {
                    OrienterBox orienterBox = Instantiate(OrienterBoxPrefab, renderer.transform.parent);
                    orienterBox.gameObject.SetActive(true);
                    // renderer.bounds is in world space and drives the box's size and position;
                    // the mesh bounds are in the mesh's local space.
                    orienterBox.Setup(renderer.transform, renderer.bounds, meshFilter.sharedMesh.bounds);

                    // Looks for a Rotator on the mesh or its ancestors and tilts it 30 degrees
                    // back about the X axis.
                    Transform rotationRoot = mesh.GetComponentInParent<Rotator>()?.transform;
                    if (rotationRoot != null)
                    {
                        // rotate the object so it is not imposing
                        rotationRoot.localRotation = Quaternion.Euler(-30, 0, 0);
                    }
                }
            }
        }
        else
        {
            // A null mesh only changes the status; Done stays false until MarkCompleted or
            // DisplayFailed.
            Status.text = "<color=red>Failed to generate 3D object.</color>";
        }
    }

    /// <summary>
    /// Marks the request done and, for a displayed mesh, removes the box and resets its pose.
    /// </summary>
    public void MarkCompleted()
    {
        Done = true;
        Status.text = "Done!";
        ProgressSlider.gameObject.SetActive(false);

        if (displayedMesh != null)
        {
            // cleanup
            OrienterBox orienterBox = displayedMesh.GetComponentInChildren<OrienterBox>();
            if (orienterBox != null)
            {
                // Destroyed at once rather than at the end of the frame.
                DestroyImmediate(orienterBox.gameObject);
            }

            // Rotation and world position are reset so the mesh is left in a neutral pose.
            displayedMesh.transform.localRotation = Quaternion.identity;
            displayedMesh.transform.position = Vector3.zero;
            var rotator = displayedMesh.GetComponentInParent<Rotator>();
            if (rotator != null)
            {
                // The rotator is reset before its component is removed; only the component is
                // destroyed, not its object.
                rotator.Reset();
                Destroy(rotator);
            }
        }
    }


    /// <summary>
    /// The reason is placed inside red rich-text tags, and the bar is hidden as with MarkCompleted.
    /// </summary>
    public void DisplayFailed(string reason)
    {
        Done = true;
        Status.text = "<color=red>Failed: " + reason + "</color>";
        ProgressSlider.gameObject.SetActive(false);
    }
}
