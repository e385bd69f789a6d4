using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Makes curved UI interactive. When clicked, converts 3D position to 2D UV coordinates
/// and simulates mouse events that reach buttons on the curved canvas.
///
/// SETUP:
/// 1. Attach to your curved mesh (same GameObject as CurvedUIMeshGenerator)
/// 2. Assign the player camera or view camera (e.g., Main Camera). Do not use the
///    canvas' RenderTexture camera as interactionCamera.
/// 3. Canvas should have GraphicRaycaster component (auto-added if missing)
///
/// The script raycasts against the mesh, converts hit point to UV coordinates,
/// then uses those UVs to simulate pointer events that work with UGUI.
/// </summary>
[RequireComponent(typeof(CurvedUIMeshGenerator))]
public class CurvedUIInteraction : MonoBehaviour
{
    [Header("Interaction Settings")]
    [Tooltip("Camera used for raycasting (usually main camera)")]
    [SerializeField] private Camera interactionCamera;
    
    [Tooltip("Maximum raycast distance")]
    [SerializeField] private float maxRaycastDistance = 100f;
    
    [Header("Coordinate Settings")]
    [Tooltip("Flip Y coordinate (if clicks are inverted vertically)")]
    [SerializeField] private bool flipY = true;
    
    [Header("Debug")]
    [Tooltip("Show debug ray and logs")]
    [SerializeField] private bool showDebug = false;
    
    // Components
    private CurvedUIMeshGenerator meshGenerator;
    private Canvas targetCanvas;
    private Camera canvasCamera;
    private GraphicRaycaster graphicRaycaster;
    private EventSystem eventSystem;
    private PointerEventData pointerEventData;
    
    // Track current hover state
    private GameObject currentHoverObject;
    private GameObject currentPressedObject;
    
    private void Awake()
    {
        meshGenerator = GetComponent<CurvedUIMeshGenerator>();
        
        // Use main camera if not assigned
        if (interactionCamera == null)
        {
            interactionCamera = Camera.main;
        }

        // Find EventSystem
        eventSystem = FindAnyObjectByType<EventSystem>();
        // An EventSystem is created only if none exists in the scene, so pointer handlers have a
        // system to attach to.
        if (eventSystem == null)
        {
            GameObject eventSystemGO = new GameObject("EventSystem");
            eventSystem = eventSystemGO.AddComponent<EventSystem>();
            eventSystemGO.AddComponent<StandaloneInputModule>();
        }
    }
    
    private void Start()
    {
        // Find target canvas
        targetCanvas = GetComponentInChildren<Canvas>();
        if (targetCanvas != null)
        {
            // Can be null; the debug log and the manual raycast result read it.
            canvasCamera = targetCanvas.worldCamera;
            
            // Get or add GraphicRaycaster
            graphicRaycaster = targetCanvas.GetComponent<GraphicRaycaster>();
            if (graphicRaycaster == null)
            {
                graphicRaycaster = targetCanvas.gameObject.AddComponent<GraphicRaycaster>();
            }

            // Disable Unity's default raycast blocker - we handle that
            graphicRaycaster.blockingObjects = GraphicRaycaster.BlockingObjects.None;


            if (showDebug)
            {
                var resolution = meshGenerator.RenderTextureResolution;
                var canvasScaler = targetCanvas.GetComponent<UnityEngine.UI.CanvasScaler>();
                
                Debug.Log($"CurvedUIInteraction Setup:\n" +
                         $"  Canvas: {targetCanvas.name}\n" +
                         $"  RenderTexture Resolution: {resolution}\n" +
                         $"  Canvas Scaler Mode: {(canvasScaler != null ? canvasScaler.uiScaleMode.ToString() : "None")}\n" +
                         $"  Canvas Camera: {(canvasCamera != null ? canvasCamera.name : "NULL")}\n" +
                         $"  Canvas RenderMode: {targetCanvas.renderMode}\n" +
                         $"  GraphicRaycaster: {(graphicRaycaster != null ? "âœ“" : "âœ—")}\n" +
                         $"  Interaction Camera: {(interactionCamera != null ? interactionCamera.name : "NULL")}\n" +
                         $"  Flip Y: {flipY}");
            }

            // Must match HandleInteraction(): do not use canvas' hidden RenderTexture camera as interaction source.
            if (interactionCamera != null && canvasCamera != null && interactionCamera == canvasCamera)
            {
                Debug.LogError("CurvedUIInteraction: interactionCamera is the canvas RenderTexture camera. Assign the player's view camera (e.g. Main Camera). ScreenPointToRay will fail or spam errors.");
                return;
            }
        }
        else
        {
            Debug.LogError("CurvedUIInteraction: No Canvas found in children!");
        }
    }
    
    private void Update()
    {
        // Both come from Awake and Start. If no Canvas is found, interaction stays off for the
        // object's lifetime.
        if (interactionCamera == null || targetCanvas == null) return;

        HandleInteraction();
    }

    private void HandleInteraction()
    {
        if (!interactionCamera.isActiveAndEnabled) return;

        // Get mouse position
        Vector3 mousePos = Input.mousePosition;
        // Input.mousePosition can be non-finite, for example with no focus; a ray built from it
        // would be invalid.
        if (!float.IsFinite(mousePos.x) || !float.IsFinite(mousePos.y)) return;

        // ScreenPointToRay is meaningless on the canvas RenderTexture camera (small viewport, not screen pixels).
        if (canvasCamera != null && interactionCamera == canvasCamera)
            return;

        Ray ray = interactionCamera.ScreenPointToRay(mousePos);

        // Debug ray visualization
        if (showDebug)
        {
            Debug.DrawRay(ray.origin, ray.direction * maxRaycastDistance, Color.yellow);
        }

        if (Physics.Raycast(ray, out RaycastHit hit, maxRaycastDistance))
        {
            // Check if we hit THIS mesh (our interactive surface)
            if (hit.collider.gameObject == gameObject)
            {
                // Get UV coordinates from hit point
                Vector2 uv = hit.textureCoord;
                
                // Convert UV to screen position for UI
                Vector2Int resolution = meshGenerator.RenderTextureResolution;
                
                // Flip Y if needed (UV space: 0=bottom, 1=top; Screen space: 0=top, 1=bottom)
                float flippedV = flipY ? (1f - uv.y) : uv.y;
                // UV times render texture size gives pixel coordinates, e.g. UV (0.25, 0.8) on a
                // 1024x512 texture with flipY gives (256, 102.4).
                Vector2 screenPosition = new Vector2(
                    uv.x * resolution.x,
                    flippedV * resolution.y
                );

                if (showDebug)
                {
                    Debug.Log($"Mesh Hit!\n" +
                             $"  UV: {uv:F3} (flipped V: {flippedV:F3})\n" +
                             $"  Screen Position: {screenPosition:F1}\n" +
                             $"  RenderTexture: {resolution}");
                }

                // Simulate pointer events at this UV/screen position
                SimulatePointerEvents(screenPosition);
                // Returning here keeps the hover target set; only a frame that misses this mesh
                // falls through to send PointerExit and clear it.
                return; // Don't clear hover if we successfully hit
            }
        }

            // No hit or didn't hit our mesh - clear hover state
            if (currentHoverObject != null)
            {
                // pointerEventData is created on the first mesh hit, so a hover object can exist
                // only after it was set; the exit reuses the last hit's position.
                ExecuteEvents.Execute(currentHoverObject, pointerEventData, ExecuteEvents.pointerExitHandler);
                currentHoverObject = null;
            }

            // A press that ends off the mesh still releases the pressed object, without a click.
            if (currentPressedObject != null && Input.GetMouseButtonUp(0))
            {
                ExecuteEvents.Execute(currentPressedObject, pointerEventData, ExecuteEvents.pointerUpHandler);
                currentPressedObject = null;
            }
        }
    
    /// <summary>
    /// Get the bounds of a RectTransform in RenderTexture space (width/height and position)
    /// </summary>
    private bool GetRectBoundsInRenderTextureSpace(RectTransform rectTransform, out float minX, out float maxX, out float minY, out float maxY)
    {
        // The outputs are zero whenever this returns false; callers must check the result before
        // using them.
        minX = maxX = minY = maxY = 0;
        
        if (rectTransform == null || targetCanvas == null) return false;
        
        RectTransform canvasRect = targetCanvas.GetComponent<RectTransform>();
        if (canvasRect == null) return false;
        
        // Get the four corners of the RectTransform in world space
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        
        Vector2Int resolution = meshGenerator.RenderTextureResolution;
        float canvasWidth = canvasRect.rect.width;
        float canvasHeight = canvasRect.rect.height;
        
        // Convert all four corners to RenderTexture space
        float newMinX = float.MaxValue;
        float newMaxX = float.MinValue;
        float newMinY = float.MaxValue;
        float newMaxY = float.MinValue;
        
        // All four corners are checked and reduced to min/max, so a rotated rect yields its
        // axis-aligned bounding box, which can be larger than the visible shape.
        for (int i = 0; i < 4; i++)
        {
            // Transform world space corner to canvas local space
            Vector2 canvasLocalPoint = canvasRect.InverseTransformPoint(corners[i]);
            
            // Convert canvas local space to normalized UV coordinates (0-1)
            float normalizedX = (canvasLocalPoint.x + (canvasWidth * 0.5f)) / canvasWidth;
            // Maps canvas-local coordinates, centred on zero, to 0..1, e.g. x = -480 on a
            // 1920-wide canvas gives (-480 + 960) / 1920 = 0.25. This assumes the canvas pivot is
            // at its centre; a zero width or height divides by zero.
            float normalizedY = (canvasLocalPoint.y + (canvasHeight * 0.5f)) / canvasHeight;
            
            // Check if we need to flip Y
            float flippedY = flipY ? (1f - normalizedY) : normalizedY;
            
            // Convert normalized UV (0-1) to RenderTexture pixel coordinates
            float renderX = normalizedX * resolution.x;
            // The same flipY rule as HandleInteraction must apply here, or these bounds and the
            // pointer position end up in different vertical spaces.
            float renderY = flippedY * resolution.y;
            
            // Track bounds in RenderTexture space
            newMinX = Mathf.Min(newMinX, renderX);
            newMaxX = Mathf.Max(newMaxX, renderX);
            newMinY = Mathf.Min(newMinY, renderY);
            newMaxY = Mathf.Max(newMaxY, renderY);
        }
        
        minX = newMinX;
        maxX = newMaxX;
        minY = newMinY;
        maxY = newMaxY;
        return true;
    }
    

    
    /// <summary>
    /// Manually simulate pointer events at screen position
    /// </summary>
    private void SimulatePointerEvents(Vector2 screenPosition)
    {
        // Create pointer event data (reuse if exists)
        if (pointerEventData == null)
        {
            pointerEventData = new PointerEventData(eventSystem);
        }
        
        pointerEventData.position = screenPosition;
        pointerEventData.delta = Vector2.zero;
        
        // Raycast against Canvas GraphicRaycaster
        var raycastResults = new List<RaycastResult>();
        // GraphicRaycaster.Raycast reads the canvas camera and the screen position, so it may
        // return nothing for render-texture pixel positions; the manual search below handles that
        // case.
        graphicRaycaster.Raycast(pointerEventData, raycastResults);
        
        GameObject hitObject = null;
        
        if (raycastResults.Count > 0)
        {
            // Use GraphicRaycaster results if we got them
            var topResult = raycastResults[0];
            hitObject = topResult.gameObject;
        }
        else
        {
            // GraphicRaycaster didn't return results, try manual RenderTexture space detection
            // First, collect all graphics and sort by depth (deeper objects first)
            var allGraphics = targetCanvas.GetComponentsInChildren<Graphic>(false)
                .OrderByDescending(g => GetHierarchyDepth(g.transform))
                .ToList();
            
            // Handle custom RenderTexture-space hit testing
            GameObject bestInteractiveHit = null;
            GameObject bestNonInteractiveHit = null;
            
            foreach (var graphic in allGraphics)
            {
                if (graphic.raycastTarget)
                {
                    RectTransform rectTransform = graphic.rectTransform;
                    if (GetRectBoundsInRenderTextureSpace(rectTransform, out float minX, out float maxX, out float minY, out float maxY))
                    {
                        if (screenPosition.x >= minX && screenPosition.x <= maxX &&
                            screenPosition.y >= minY && screenPosition.y <= maxY)
                        {
                            // Found a graphic whose bounds contain the screen position
                            // Now look UP the hierarchy for Selectable components (Button, Toggle, Slider, etc.)
                            GameObject interactiveParent = null;
                            
                            if (showDebug)
                            {
                                Debug.Log($"  â†’ Checking graphic: {graphic.name} (Depth: {GetHierarchyDepth(graphic.transform)})");
                            }
                            
                            Transform current = graphic.transform;
                            // The walk stops at the canvas, so a Selectable on the canvas object
                            // or above it is never chosen.
                            while (current != null && current != targetCanvas.transform)
                            {
                                var selectable = current.GetComponent<Selectable>();
                                if (selectable != null && selectable.interactable)
                                {
                                    interactiveParent = selectable.gameObject;
                                    if (showDebug)
                                    {
                                        Debug.Log($"    âœ“ Found parent Selectable: {interactiveParent.name} [{selectable.GetType().Name}]");
                                    }
                                    break;
                                }
                                current = current.parent;
                            }
                            
                            // If no Selectable parent found, search through children of this graphic
                            if (interactiveParent == null)
                            {
                                // First, find all Selectables anywhere under the graphic
                                Selectable[] allSelectables = graphic.GetComponentsInChildren<Selectable>(false);
                                
                                // Also find any other event handlers 
                                var allHandlers = graphic.GetComponentsInChildren<MonoBehaviour>(false)
                                    .Where(mb => mb is IPointerEnterHandler || mb is IPointerExitHandler || mb is IPointerClickHandler)
                                    .ToList();
                                
                                if (showDebug && (allSelectables.Length > 0 || allHandlers.Count > 0))
                                {
                                    Debug.Log($"    â†’ Searching {allSelectables.Length} child Selectables + {allHandlers.Count} event handlers for position {screenPosition}");
                                }
                                
                                // Check Selectables first (buttons, toggles, etc.)
                                foreach (var selectable in allSelectables)
                                {
                                    if (selectable.interactable)
                                    {
                                        RectTransform buttonRect = selectable.GetComponent<RectTransform>();
                                        if (buttonRect != null && GetRectBoundsInRenderTextureSpace(buttonRect, out float bMinX, out float bMaxX, out float bMinY, out float bMaxY))
                                        {
                                            if (showDebug)
                                            {
                                                Debug.Log($"      â†’ {selectable.name}: bounds({bMinX:F1},{bMinY:F1})-({bMaxX:F1},{bMaxY:F1}) vs pos({screenPosition.x:F1},{screenPosition.y:F1})");
                                            }
                                            
                                            // Check if our position is within this Selectable's bounds
                                            if (screenPosition.x >= bMinX && screenPosition.x <= bMaxX &&
                                                screenPosition.y >= bMinY && screenPosition.y <= bMaxY)
                                            {
                                                interactiveParent = selectable.gameObject;
                                                if (showDebug)
                                                {
                                                    Debug.Log($"    âœ“ Found child Selectable at position: {interactiveParent.name} [{selectable.GetType().Name}]");
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                
                                // If no Selectable found, check other event handlers
                                if (interactiveParent == null)
                                {
                                    foreach (var handler in allHandlers)
                                    {
                                        RectTransform handlerRect = handler.GetComponent<RectTransform>();
                                        if (handlerRect != null && GetRectBoundsInRenderTextureSpace(handlerRect, out float hMinX, out float hMaxX, out float hMinY, out float hMaxY))
                                        {
                                            if (showDebug)
                                            {
                                                Debug.Log($"      â†’ {handler.name}: bounds({hMinX:F1},{hMinY:F1})-({hMaxX:F1},{hMaxY:F1}) vs pos({screenPosition.x:F1},{screenPosition.y:F1})");
                                            }
                                            
                                            // Check if our position is within this handler's bounds
                                            if (screenPosition.x >= hMinX && screenPosition.x <= hMaxX &&
                                                screenPosition.y >= hMinY && screenPosition.y <= hMaxY)
                                            {
                                                interactiveParent = handler.gameObject;
                                                if (showDebug)
                                                {
                                                    Debug.Log($"    âœ“ Found child EventHandler at position: {interactiveParent.name} [{handler.GetType().Name}]");
                                                }
                                                break;
                                            }
                                        }
                                    }
                                }
                                
                                if (showDebug && interactiveParent == null)
                                {
                                    if (allSelectables.Length > 0 || allHandlers.Count > 0)
                                    {
                                        Debug.Log($"    âœ— No child Selectable/EventHandler contains position {screenPosition}");
                                    }
                                }
                            }

                            // Prefer interactive GameObjects
                            if (interactiveParent != null && bestInteractiveHit == null)
                            {
                                bestInteractiveHit = interactiveParent;
                                if (showDebug)
                                {
                                    Debug.Log($"    â†’ Set bestInteractiveHit: {bestInteractiveHit.name}");
                                }
                            }
                            else if (bestNonInteractiveHit == null)
                            {
                                bestNonInteractiveHit = graphic.gameObject;
                                if (showDebug)
                                {
                                    Debug.Log($"    â†’ Set bestNonInteractiveHit: {bestNonInteractiveHit.name}");
                                }
                            }
                        }
                    }
                }
            }
            
            // Use interactive hit if found, otherwise use non-interactive
            hitObject = bestInteractiveHit ?? bestNonInteractiveHit;
            
            if (showDebug)
            {
                if (hitObject != null)
                {
                    var button = hitObject.GetComponent<Selectable>();
                    string componentInfo = button != null ? $" [{button.GetType().Name}]" : " [No Selectable]";
                    
                    // Get list of all components on the hit object
                    var allComponents = hitObject.GetComponents<MonoBehaviour>();
                    string componentList = string.Join(", ", allComponents.Select(c => c.GetType().Name));
                    
                    Debug.Log($"âœ“ MANUAL HIT: {hitObject.name}{componentInfo} at {screenPosition}");
                    Debug.Log($"  Components: {componentList}");
                    Debug.Log($"  Final: bestInteractiveHit={(bestInteractiveHit != null ? bestInteractiveHit.name : "null")}, bestNonInteractiveHit={(bestNonInteractiveHit != null ? bestNonInteractiveHit.name : "null")}");
                }
                else
                {
                    Debug.Log($"âœ— No hits found at {screenPosition}");
                }
            }
        }
        
        // Update hover
        if (hitObject != currentHoverObject)
        {
            if (currentHoverObject != null)
            {
                if (showDebug)
                {
                    Debug.Log($"â†’ Sending PointerExit to: {currentHoverObject.name}");
                }
                ExecuteEvents.Execute(currentHoverObject, pointerEventData, ExecuteEvents.pointerExitHandler);
            }
            
            if (hitObject != null)
            {
                if (showDebug)
                {
                    Debug.Log($"â†’ Sending PointerEnter to: {hitObject.name}");
                }
                ExecuteEvents.Execute(hitObject, pointerEventData, ExecuteEvents.pointerEnterHandler);
            }
            
            currentHoverObject = hitObject;
        }
        
        // Handle clicks
        if (currentHoverObject != null || currentPressedObject != null)
        {
            if (Input.GetMouseButtonDown(0) && currentHoverObject != null)
            {
                currentPressedObject = currentHoverObject;
                pointerEventData.pressPosition = screenPosition;
                
                // Set pointer press raycast - use the first raycast result if available, otherwise create a basic one
                if (raycastResults.Count > 0)
                {
                    pointerEventData.pointerPressRaycast = raycastResults[0];
                }
                else
                {
                    // Create a basic raycast result for manually detected hits
                    var manualRaycast = new RaycastResult
                    {
                        gameObject = currentPressedObject,
                        module = graphicRaycaster,
                        distance = 0f,
                        screenPosition = screenPosition,
                        worldPosition = currentPressedObject.transform.position,
                        worldNormal = canvasCamera != null ? -canvasCamera.transform.forward : -targetCanvas.transform.forward,
                        index = 0f,
                        sortingLayer = 0,
                        sortingOrder = 0
                    };
                    pointerEventData.pointerPressRaycast = manualRaycast;
                }
                
                // Setting pointerPress lets UGUI handlers that compare against it treat this
                // object as the pressed one.
                pointerEventData.pointerPress = currentPressedObject;
                
                ExecuteEvents.Execute(currentPressedObject, pointerEventData, ExecuteEvents.pointerDownHandler);
                
                if (showDebug)
                {
                    var button = currentPressedObject.GetComponent<UnityEngine.UI.Button>();
                    string buttonInfo = button != null && button.onClick != null ? $" (has {button.onClick.GetPersistentEventCount()} onClick events)" : " (no Button/onClick)";
                    Debug.Log($"ðŸ–±ï¸\u008F Mouse Down on: {currentPressedObject.name}{buttonInfo}");
                }
            }
            else if (Input.GetMouseButtonUp(0) && currentPressedObject != null)
            {
                ExecuteEvents.Execute(currentPressedObject, pointerEventData, ExecuteEvents.pointerUpHandler);
                
                // A click fires only if the release lands on the same object as the press, which
                // matches standard UGUI behaviour.
                if (currentPressedObject == currentHoverObject)
                {
                    ExecuteEvents.Execute(currentPressedObject, pointerEventData, ExecuteEvents.pointerClickHandler);
                    if (showDebug)
                    {
                        Debug.Log($"ðŸŽ‰ CLICK EXECUTED on: {currentPressedObject.name}");
                    }
                }
                else if (showDebug)
                {
                    Debug.Log($"Click cancelled - released on different object");
                }
                
                currentPressedObject = null;
            }
        }
    }
    
    /// <summary>
    /// Takes effect on the next Update; passing null disables interaction.
    /// </summary>
    public void SetInteractionCamera(Camera camera)
    {
        interactionCamera = camera;
    }
    
    /// <summary>
    /// Calculate the depth of a transform in the hierarchy (distance from root)
    /// </summary>
    private int GetHierarchyDepth(Transform transform)
    {
        // Counts the parents up to the scene root, e.g. Root/Canvas/Panel/Button gives 3 for
        // Button.
        int depth = 0;
        Transform current = transform;
        while (current.parent != null)
        {
            depth++;
            current = current.parent;
        }
        return depth;
    }
    
    /// <summary>
    /// Only draws while playing with debug on; it repeats the same ray as Debug.DrawRay so it shows
    /// in the Scene view.
    /// </summary>
    private void OnDrawGizmos()
    {
        // Draw debug ray visualization in Scene view
        if (showDebug && interactionCamera != null && interactionCamera.isActiveAndEnabled && Application.isPlaying)
        {
            Vector3 mousePos = Input.mousePosition;
            if (float.IsFinite(mousePos.x) && float.IsFinite(mousePos.y))
            {
                Ray ray = interactionCamera.ScreenPointToRay(mousePos);
                Gizmos.color = Color.yellow;
                Gizmos.DrawRay(ray.origin, ray.direction * maxRaycastDistance);
            }
        }
    }
}
