using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UI.ButtonFX;

/// <summary>
/// A full-screen circle crop UI.
/// The crop region is always a circle — controlled by the inner transparent circle's
/// radius and position settings.
/// Displays a source image with crop controls (zoom/scale, center position),
/// and produces a cropped Texture2D via ImageProcessingUtils.CropToCircle().
/// </summary>
public class CircleCropUI : UI.BaseUI<CircleCropUI>
{
    /// <summary>
    /// Radii are fractions of the shorter displayed side; the circle spans twice that.
    /// </summary>
    [Header("Crop Settings")]
    [SerializeField] int outputSize = 256;
    [SerializeField] float minRadius = 0.1f;
    [SerializeField] float maxRadius = 0.5f;
    [SerializeField] float defaultRadius = 0.35f;
    
    // State
    Texture2D sourceTexture;
    UniTaskCompletionSource<Texture2D> completionSource;
    Action<Texture2D> onComplete;
    /// <summary>
    /// Center is in 0..1 across the displayed image, 0.5 being the middle.
    /// </summary>
    float imgCenterX = 0.5f;
    float imgCenterY = 0.5f;
    float imgRadius;

    // UI Toolkit element references
    VisualElement imageContainer;  // .crop_image — where the source image is displayed
    VisualElement cropCircle;      // The circular crop indicator (absolute child of imageContainer)
    VisualElement confirmBtn;
    VisualElement cancelBtn;

    // Drag state
    bool isDragging;
    Vector2 dragStartPos;
    float dragStartCenterX, dragStartCenterY;

    // Cached image display rect (in screen/element space)
    float displayOffsetX, displayOffsetY;
    float displayWidth, displayHeight;

    /// <summary>
    /// Sensitivity for pinch→radius: 1 px of pinch = 0.0005 radius (UV).
    /// </summary>
    private const float PinchToRadiusSensitivity = 0.0005f;

    // --- Overrides ---
    protected override bool IsExclusive => true;

    /// <summary>
    /// Starts at defaultRadius; each Open and OpenAndWait resets it again.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        imgRadius = defaultRadius;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        var doc = GetComponent<UnityEngine.UIElements.UIDocument>();
        var root = doc.rootVisualElement;
        ButtonFXUtil.RegisterAll(root);

        imageContainer = root.Q<VisualElement>("image-container");
        cropCircle = root.Q<VisualElement>("crop-circle");
        confirmBtn = root.Q<VisualElement>("confirm-btn");
        cancelBtn = root.Q<VisualElement>("cancel-btn");

        // Callbacks are registered on every enable and never unregistered, so repeated opens can
        // add duplicate handlers.
        confirmBtn?.RegisterCallback<ClickEvent>(_ => OnConfirm());
        cancelBtn?.RegisterCallback<ClickEvent>(_ => OnCancel());

        if (imageContainer != null)
        {
            imageContainer.RegisterCallback<PointerDownEvent>(OnPointerDown);
            imageContainer.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            imageContainer.RegisterCallback<PointerUpEvent>(OnPointerUp);
            imageContainer.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
            imageContainer.RegisterCallback<WheelEvent>(OnWheel);
        }

        var backdrop = root.Q<VisualElement>("backdrop");
        backdrop?.RegisterCallback<ClickEvent>(_ => OnCancel());

        UpdateUI();
        // Waits 50 ms for layout to resolve, since resolvedStyle sizes can still be zero right
        // after enabling.
        imageContainer?.schedule.Execute(() => { CalculateImageLayout(); UpdateCropCircle(); })
            .ExecuteLater(50);

        UI.Dialogs.Internal.UIToolkitModalEntrance.SchedulePlay(root, this);
    }

    void Update()
    {
        // HandlePinchZoom is empty, so this check currently gates nothing.
        if (!gameObject.activeInHierarchy || sourceTexture == null) return;
        HandlePinchZoom();
    }

    void HandlePinchZoom()
    {
    }

    void ClampCenterToBounds()
    {
        CalculateImageLayout();
        // Radius is scaled by the shorter side, so it maps to different UV spans per axis. On a
        // 600x300 display with radius 0.35, the pixel radius is 105, giving X bounds 0.175..0.825
        // and Y bounds 0.35..0.65.
        float viewSize = Mathf.Min(displayWidth, displayHeight);
        float radiusPxX = imgRadius * viewSize;
        float radiusPxY = imgRadius * viewSize;
        // Convert radius back to UV units relative to each axis
        float rUV_X = radiusPxX / displayWidth;
        float rUV_Y = radiusPxY / displayHeight;
        imgCenterX = Mathf.Clamp(imgCenterX, rUV_X, 1f - rUV_X);
        imgCenterY = Mathf.Clamp(imgCenterY, rUV_Y, 1f - rUV_Y);
    }

    // --- Static convenience API ---

    public static async UniTask<Texture2D> ShowCropUI(Texture2D texture, int outputSize = 256)
    {
        // Without an instance the crop runs at once with center 0.5, 0.5 and radius 0.35.
        if (Singleton<CircleCropUI>.Obj == null)
        {
            // Fallback: directly crop with default center/radius
            return ImageProcessingUtils.CropToCircle(texture, 0.5f, 0.5f, 0.35f, outputSize);
        }

        // Overwrites the serialized output size for every later crop as well.
        Singleton<CircleCropUI>.Obj.outputSize = outputSize;
        return await Singleton<CircleCropUI>.Obj.OpenAndWait(texture);
    }

    // --- Instance API ---

    async UniTask<Texture2D> OpenAndWait(Texture2D texture)
    {
        sourceTexture = texture;
        // A previous open's completion source is replaced and its awaiter is resolved with null.
        var source = new UniTaskCompletionSource<Texture2D>();
        var previous = completionSource;
        completionSource = source;
        previous?.TrySetResult(null);

        // Reset state
        imgCenterX = 0.5f;
        imgCenterY = 0.5f;
        imgRadius = defaultRadius;

        gameObject.SetActive(true);
        UpdateUI();

        // Resolves on confirm (cropped texture) or cancel (null); the object hides afterwards
        // unless a newer open has taken over.
        var result = await source.Task;
        if (completionSource == source) gameObject.SetActive(false);
        return result;
    }

    /// <summary>
    /// Callback form; unlike OpenAndWait it does not hide the object when finished.
    /// </summary>
    public void Open(Texture2D texture, Action<Texture2D> onComplete, int outputSize = 256)
    {
        this.onComplete = onComplete;
        this.outputSize = outputSize;
        sourceTexture = texture;

        imgCenterX = 0.5f;
        imgCenterY = 0.5f;
        imgRadius = defaultRadius;

        gameObject.SetActive(true);
        UpdateUI();
    }

    // --- Layout & Display ---

    /// <summary>
    /// Calculates how a sourceTexture is displayed within the imageContainer
    /// using an aspect-fit algorithm.
    /// </summary>
    void CalculateImageLayout()
    {
        if (imageContainer == null || sourceTexture == null) return;

        float containerW = imageContainer.resolvedStyle.width;
        float containerH = imageContainer.resolvedStyle.height;

        // Before layout resolves, a 600x600 container is assumed so the math avoids division by
        // zero.
        if (containerW <= 0 || containerH <= 0)
        {
            containerW = 600;
            containerH = 600;
        }

        float imgAspect = (float)sourceTexture.width / sourceTexture.height;
        float containerAspect = containerW / containerH;

        // Example: an 800x400 image in a 600x600 container has aspect 2 > 1, so it shows at
        // 600x300 with a top offset of 150.
        if (imgAspect > containerAspect)
        {
            // Image is wider than container — fit to width
            displayWidth = containerW;
            displayHeight = containerW / imgAspect;
            displayOffsetX = 0;
            displayOffsetY = (containerH - displayHeight) / 2f;
        }
        else
        {
            // Image is taller — fit to height
            displayHeight = containerH;
            displayWidth = containerH * imgAspect;
            displayOffsetX = (containerW - displayWidth) / 2f;
            displayOffsetY = 0;
        }
    }

    void UpdateUI()
    {
        if (imageContainer == null || sourceTexture == null) return;

        // Update image container background
        imageContainer.style.backgroundImage = new StyleBackground(sourceTexture);

        CalculateImageLayout();
        UpdateCropCircle();
    }

    void UpdateCropCircle()
    {
        if (cropCircle == null || imageContainer == null) return;

        CalculateImageLayout();

        float viewSize = Mathf.Min(displayWidth, displayHeight);
        // The circle is set to its full diameter: radius 0.35 on a 300 px short side gives 210 px.
        float radiusPx = imgRadius * 2f * viewSize; // radius * 2 = diameter, scaled to view

        // Set circle size via style.width/height
        cropCircle.style.width = radiusPx;
        cropCircle.style.height = radiusPx;

        // Position the circle center based on imgCenterX/Y
        float centerPxX = displayOffsetX + imgCenterX * displayWidth;
        float centerPxY = displayOffsetY + imgCenterY * displayHeight;

        // Position absolute children via style.left/top (they are relative to parent)
        cropCircle.style.left = centerPxX - radiusPx / 2;
        cropCircle.style.top = centerPxY - radiusPx / 2;
    }

    // --- Mouse / Pointer ---

    void OnPointerDown(PointerDownEvent evt)
    {
        isDragging = true;
        dragStartPos = evt.position;
        dragStartCenterX = imgCenterX;
        dragStartCenterY = imgCenterY;
        // Capturing keeps move events flowing while the pointer is outside the container mid-drag.
        imageContainer.CapturePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnPointerMove(PointerMoveEvent evt)
    {
        if (!isDragging) return;

        CalculateImageLayout();

        // Measured from the drag start rather than the last event, so rounding does not
        // accumulate.
        Vector2 delta = (Vector2)evt.position - dragStartPos;
        float uvDeltaX = delta.x / displayWidth;
        float uvDeltaY = delta.y / displayHeight;

        imgCenterX = dragStartCenterX + uvDeltaX;
        imgCenterY = dragStartCenterY + uvDeltaY;
        // Recalculating after every move keeps the whole circle inside the displayed image.
        ClampCenterToBounds();
        UpdateCropCircle();
        evt.StopPropagation();
    }

    void OnPointerUp(PointerUpEvent evt)
    {
        isDragging = false;
        imageContainer.ReleasePointer(evt.pointerId);
        evt.StopPropagation();
    }

    void OnPointerLeave(PointerLeaveEvent evt)
    {
        if (isDragging)
        {
            isDragging = false;
            imageContainer.ReleasePointer(evt.pointerId);
        }
    }

    void OnWheel(WheelEvent evt)
    {
        // Scrolling toward the user shrinks the circle; 100 wheel units change the radius by 1
        // before clamping.
        float delta = -evt.delta.y * 0.01f;
        imgRadius = Mathf.Clamp(imgRadius + delta, minRadius, maxRadius);
        // A larger radius can push the circle past an edge, so the center is clamped again.
        ClampCenterToBounds();
        UpdateCropCircle();
        evt.StopPropagation();
    }

    // --- Confirm / Cancel ---

    void OnConfirm()
    {
        var result = ImageProcessingUtils.CropToCircle(
            sourceTexture, imgCenterX, imgCenterY, imgRadius, outputSize);
        Complete(result);
    }

    void OnCancel() => Complete(null);

    void Complete(Texture2D result)
    {
        // Both paths fire so the awaited and callback forms each get the result; TrySetResult
        // ignores repeats.
        completionSource?.TrySetResult(result);
        onComplete?.Invoke(result);
        // Cleared so a later confirm or cancel does not call the old callback again.
        onComplete = null;
    }

    // --- Testing ---

    protected override void OnTesting()
    {
        // Create a simple test gradient texture
        var testTex = new Texture2D(800, 400);
        var pixels = new UnityEngine.Color[800 * 400];
        for (int y = 0; y < 400; y++)
        {
            for (int x = 0; x < 800; x++)
            {
                float r = x / 800f;
                float g = y / 400f;
                pixels[y * 800 + x] = new UnityEngine.Color(r, g, 0.5f, 1f);
            }
        }
        testTex.SetPixels(pixels);
        testTex.Apply();

        Open(testTex, result =>
        {
            // Result is a 256x256 circle-cropped texture
        });
    }
}
