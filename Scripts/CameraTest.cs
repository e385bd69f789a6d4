/*
 * Lets a tester pick a scene object with a left click and pass it to GameState as the interaction
 * target, clear it with a right click, and return the main camera to its starting pose with
 * Escape. Start records the main camera's position, rotation and field of view once. Update reads
 * input each frame, sends left clicks through a physics raycast to SetTarget, and measures how far
 * the camera moved since the previous frame. OnGUI shows these values and the current target in an
 * on-screen panel, and OnDrawGizmos draws the camera-to-target link in the Scene view. Input
 * handling, the panel and the gizmos are all skipped while enableTest is false.
 */
using LanriNia;
using AILib;
using GLTFast;
using Gameplay.GameFramework;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Simple test script for camera displacement when clicking on objects
/// </summary>
public class CameraTest : MonoBehaviour
{
    /// <summary>
    /// Master switch checked at the top of Update, OnGUI and OnDrawGizmos; turning it off at
    /// runtime keeps the current target but stops all input and drawing.
    /// </summary>
    [Header("Test Settings")]
    [Tooltip("Enable/disable the test")]
    public bool enableTest = true;
    
    [Tooltip("Show debug information on screen")]
    public bool showDebugInfo = true;
    
    /// <summary>
    /// A value of -1 sets every bit, so by default the raycast tests colliders on all layers.
    /// </summary>
    [Tooltip("Layer mask for objects that can be selected")]
    public LayerMask selectableLayers = -1;
    
    [Header("Debug Display")]
    [Tooltip("Position of debug info on screen")]
    public Vector2 debugInfoPosition = new Vector2(10, 10);
    
    [Tooltip("Font size for debug info")]
    public int fontSize = 14;
    
    // Private variables
    private GameObject currentTarget;
    /// <summary>
    /// These three values are captured once in Start and restored by ResetCamera; the position is
    /// also the reference for the distance-from-initial row and the cyan gizmo.
    /// </summary>
    private Vector3 initialCameraPosition;
    private Quaternion initialCameraRotation;
    private float initialCameraFOV;
    private Camera mainCamera;
    private InteractionCameraController interactionCameraController;
    /// <summary>
    /// Camera position as of the previous Update, used as the starting point for the next per-frame
    /// displacement.
    /// </summary>
    private Vector3 lastCameraPosition;
    /// <summary>
    /// Straight-line distance the camera moved between the last two Updates, in world units per
    /// frame; it is overwritten every frame, so the panel shows only the latest step and the value
    /// depends on frame rate.
    /// </summary>
    private float cameraDisplacement;
    
    private void Start()
    {
        // Get references
        mainCamera = Camera.main;
        // Disabling the component here stops Update and OnGUI, so later code does not read a null
        // camera.
        if (mainCamera == null)
        {
            Debug.LogError("CameraTest: Main camera not found!");
            enabled = false;
            return;
        }
        
        // Store initial camera state
        initialCameraPosition = mainCamera.transform.position;
        initialCameraRotation = mainCamera.transform.rotation;
        initialCameraFOV = mainCamera.fieldOfView;
        // Seeding with the starting pose means the first Update measures movement from where the
        // camera began rather than from the world origin.
        lastCameraPosition = initialCameraPosition;
        
        // Find interaction camera controller
        interactionCameraController = FindFirstObjectByType<InteractionCameraController>();
        if (interactionCameraController != null)
        {
            Debug.Log("CameraTest: Found InteractionCameraController");
        }
        else
        {
            Debug.LogWarning("CameraTest: InteractionCameraController not found. Some features may not work.");
        }
        
        Debug.Log("CameraTest: Test script initialized. Click on objects to test camera displacement.");
    }
    
    private void Update()
    {
        if (!enableTest) return;
        
        // Handle mouse input for object selection
        if (Input.GetMouseButtonDown(0) && !EventSystem.current.IsPointerOverGameObject())
        {
            HandleClick();
        }
        
        // Handle right-click to clear target
        if (Input.GetMouseButtonDown(1))
        {
            // Unlike the left click, this is not filtered by the UI pointer check, so a right
            // click over UI also clears the target.
            ClearTarget();
        }
        
        // Handle escape key to reset camera
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ResetCamera();
        }
        
        // Track camera displacement
        if (mainCamera != null)
        {
            // Example: if the camera went from (0,0,0) last frame to (0,0,0.5) now, the
            // displacement is 0.5, and (0,0,0.5) becomes the next reference.
            cameraDisplacement = Vector3.Distance(mainCamera.transform.position, lastCameraPosition);
            lastCameraPosition = mainCamera.transform.position;
        }
    }
    
    private void HandleClick()
    {
        Ray ray = mainCamera.ScreenPointToRay(Input.mousePosition);
        
        // The ray has unlimited length and returns only the nearest collider on selectableLayers;
        // a click on empty space leaves the current target unchanged.
        if (Physics.Raycast(ray, out RaycastHit hit, float.PositiveInfinity, selectableLayers))
        {
            // The collider's own GameObject is used, not a parent or rigidbody root, so clicking a
            // child collider makes that child the target.
            GameObject hitObject = hit.collider.gameObject;
            
            // Check if it's a UI element
            if (hitObject.layer == LayerMask.NameToLayer("UI"))
            {
                return;
            }
            
            // Check if it's the player (ignore player)
            var pelnoRoObj = hitObject.GetComponentInParent<LanriNia.PelnoRoObj>();
            // The component is looked up on the hit object and its parents, so clicking any part
            // of the player's hierarchy is ignored.
            if (pelnoRoObj != null && pelnoRoObj.IsPlayer)
            {
                return;
            }
            
            // Set the clicked object as the target
            SetTarget(hitObject);
        }
    }
    
    private void SetTarget(GameObject target)
    {
        if (target == null) return;
        
        // The field is set before GameState is called, so the panel and gizmos show the new target
        // even if the GameState call throws.
        currentTarget = target;
        
        // Use the existing GameState.SetInteractTarget method
        try
        {
            // Exceptions from GameState are logged as warnings so that a failure does not break
            // the calling Update.
            GameState.SetInteractTarget(target);
            Debug.Log($"CameraTest: Set target to {target.name}");
        }
        catch (System.Exception e)
        {
            Debug.LogWarning($"CameraTest: Failed to set target: {e.Message}");
        }
    }
    
    private void ClearTarget()
    {
        // Does nothing when no target is held, so GameState.SetInteractTarget(null) is only called
        // after this script has set a target.
        if (currentTarget != null)
        {
            Debug.Log($"CameraTest: Cleared target {currentTarget.name}");
            currentTarget = null;
            
            // Clear the target using existing GameState method
            try
            {
                GameState.SetInteractTarget(null);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"CameraTest: Failed to clear target: {e.Message}");
            }
        }
    }
    
    private void ResetCamera()
    {
        if (mainCamera == null) return;
        
        Debug.Log("CameraTest: Resetting camera to initial position");
        
        // Reset camera transform
        mainCamera.transform.position = initialCameraPosition;
        mainCamera.transform.rotation = initialCameraRotation;
        mainCamera.fieldOfView = initialCameraFOV;
        
        // Clear target
        ClearTarget();
    }
    
    private void OnGUI()
    {
        if (!showDebugInfo || !enableTest) return;
        
        // Set up GUI style
        GUIStyle style = new GUIStyle(GUI.skin.label);
        // A new style is built on every OnGUI call, so the colour change for the controls rows
        // further down does not carry over to the next call.
        style.fontSize = fontSize;
        style.normal.textColor = Color.white;
        style.alignment = TextAnchor.UpperLeft;
        
        // Rows are placed from the top down, and each label advances yOffset. The background box
        // has a fixed size of 400 by 300 and starts 5 pixels above and left of debugInfoPosition;
        // it does not grow with the number of rows.
        float yOffset = debugInfoPosition.y;
        // With the default fontSize of 14, each row is 19 pixels high and the title takes 28.5
        // pixels.
        float lineHeight = fontSize + 5;
        
        // Background box for readability
        GUI.Box(new Rect(debugInfoPosition.x - 5, debugInfoPosition.y - 5, 400, 300), "");
        
        // Title
        GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                  "=== Camera Test Debug Info ===", style);
        yOffset += lineHeight * 1.5f;
        
        // Current target info
        string targetInfo = currentTarget != null ? currentTarget.name : "None";
        GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                  $"Current Target: {targetInfo}", style);
        yOffset += lineHeight;
        
        if (currentTarget != null)
        {
            // The type row is shown only when the target or one of its parents carries an
            // PelnoRoObj.
            var pelnoRoObj = currentTarget.GetComponentInParent<LanriNia.PelnoRoObj>();
            if (pelnoRoObj != null)
            {
                // A character is shown as "Character"; any other object shows the name of its
                // AIObjectType value.
                string objType = pelnoRoObj.IsCharacter ? "Character" : pelnoRoObj.AIObjectType.ToString();
                GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                          $"Target Type: {objType}", style);
                yOffset += lineHeight;
            }
        }
        
        // Camera info
        if (mainCamera != null)
        {
            Vector3 camPos = mainCamera.transform.position;
            GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                      $"Camera Position: ({camPos.x:F2}, {camPos.y:F2}, {camPos.z:F2})", style);
            yOffset += lineHeight;
            
            GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                      $"Camera Displacement: {cameraDisplacement:F3} units/frame", style);
            yOffset += lineHeight;
            
            // Calculate distance from initial position
            float distanceFromInitial = Vector3.Distance(camPos, initialCameraPosition);
            GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                      $"Distance from Initial: {distanceFromInitial:F2} units", style);
            yOffset += lineHeight;
            
            GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                      $"Camera FOV: {mainCamera.fieldOfView:F1}Â°", style);
            yOffset += lineHeight;
        }
        
        // Controls info
        yOffset += lineHeight; // Extra space
        // Yellow is applied only to the rows that follow, which separates the key help from the
        // live values above.
        style.normal.textColor = Color.yellow;
        GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                  "Left Click: Select target", style);
        yOffset += lineHeight;
        
        GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                  "Right Click: Clear target", style);
        yOffset += lineHeight;
        
        GUI.Label(new Rect(debugInfoPosition.x, yOffset, 400, lineHeight), 
                  "Escape: Reset camera", style);
    }
    
    private void OnDrawGizmos()
    {
        if (!enableTest) return;
        
        // Draw line from camera to target
        if (currentTarget != null && mainCamera != null)
        {
            Gizmos.color = Color.green;
            // The line is drawn from the camera's current position, so in the Scene view it
            // follows camera motion while the target stays selected.
            Gizmos.DrawLine(mainCamera.transform.position, currentTarget.transform.position);
            
            // Draw target position
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(currentTarget.transform.position, 0.5f);
        }
        
        // Draw initial camera position
        if (Application.isPlaying)
        {
            // Limited to play mode because Start, which fills initialCameraPosition, has not run
            // in edit mode.
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(initialCameraPosition, 0.3f);
        }
    }
}
