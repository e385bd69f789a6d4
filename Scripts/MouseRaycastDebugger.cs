/*
 * Each frame casts a ray from the camera through the mouse cursor and reports what it hits in
 * three places: read-only serialized fields with a text block for the Inspector, Gizmos in the
 * Scene view, and an on-screen IMGUI box. Update does all the physics work and refills the shared
 * hits list and hitCount. OnDrawGizmos and OnGUI only read that list, so they show the results of
 * the most recent Update. In both modes hits[0] is the nearest hit, and it is labelled the
 * blocker.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Diagnostic component that lists mouse raycast hits and visualizes them in Gizmos.
/// Attach to any GameObject in a scene to debug what objects are being hit by mouse raycasts.
/// </summary>
public class MouseRaycastDebugger : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("Camera to raycast from. If null, uses Camera.main.")]
    public Camera raycastCamera;
    
    /// <summary>
    /// The default ~0 sets all 32 bits, so every layer is tested.
    /// </summary>
    [Tooltip("Layer mask for the raycast.")]
    public LayerMask layerMask = ~0; // Everything
    
    /// <summary>
    /// Any value of 0 or below makes Update fall back to the camera's far clip plane.
    /// </summary>
    [Tooltip("Maximum raycast distance. 0 = camera far clip plane.")]
    public float maxDistance = 0f;
    
    [Tooltip("If true, shows all hits along the ray. If false, shows only the first hit.")]
    public bool showAllHits = true;
    
    /// <summary>
    /// Sets the length of hitBuffer, which Awake allocates and OnValidate rebuilds when the value
    /// changes; RaycastNonAlloc drops any hits beyond this count.
    /// </summary>
    [Tooltip("Maximum number of hits to track when showAllHits is true.")]
    public int maxHits = 20;
    
    [Header("Gizmo Settings")]
    [Tooltip("Draw debug ray in scene view.")]
    public bool drawGizmos = true;
    
    [Tooltip("Color of the ray line.")]
    public Color rayColor = Color.yellow;
    
    [Tooltip("Color of hit point markers.")]
    public Color hitColor = Color.red;
    
    [Header("On-Screen Display")]
    [Tooltip("Show hit list as on-screen text during play mode.")]
    public bool showOnScreenText = true;
    
    /// <summary>
    /// Fractions of Screen.width and Screen.height: (0.01, 0.01) on a 1920x1080 screen puts the
    /// box's top-left corner at (19.2, 10.8) pixels.
    /// </summary>
    [Tooltip("Position of the text box (screen coordinates, 0-1 range).")]
    public Vector2 screenPosition = new Vector2(0.01f, 0.01f);
    
    [Tooltip("Font size for on-screen text.")]
    public int fontSize = 14;
    
    [Tooltip("Background color for the text box.")]
    public Color backgroundColor = new Color(0f, 0f, 0f, 0.8f);
    
    [Tooltip("Text color for normal items.")]
    public Color textColor = Color.white;
    
    [Tooltip("Text color for the blocking object (first hit).")]
    public Color blockerColor = Color.red;
    
    /// <summary>
    /// Update rewrites these every frame so the current ray and hits can be read in the Inspector,
    /// and edits made there are overwritten on the next frame.
    /// </summary>
    [Header("Current Raycast Results (Read Only)")]
    [SerializeField] private Vector3 rayOrigin;
    [SerializeField] private Vector3 rayDirection;
    [SerializeField] private float rayLength;
    [SerializeField] private int hitCount;
    
    [SerializeField, TextArea(10, 30)] private string hitsDisplay;
    
    // State
    private StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Two builders are kept because the Inspector text is plain while the on-screen text carries
    /// rich-text color tags; both are cleared and refilled rather than reallocated.
    /// </summary>
    private StringBuilder inspectorSb = new StringBuilder();
    private List<HitData> hits = new List<HitData>();
    /// <summary>
    /// RaycastNonAlloc reuses this array, so the all-hits path allocates no array per frame; only
    /// the first hitCount entries are valid.
    /// </summary>
    private RaycastHit[] hitBuffer;
    private Ray currentRay;
    
    // GUI Styles
    private GUIStyle boxStyle;
    private GUIStyle labelStyle;
    private Texture2D backgroundTexture;
    
    /// <summary>
    /// Snapshot of one hit copied into plain values, so the gizmo and GUI passes never touch the
    /// colliders themselves.
    /// </summary>
    private struct HitData
    {
        public string objectName;
        public string layerName;
        public int layerIndex;
        public float distance;
        public Vector3 point;
        public Vector3 normal;
        public string colliderType;
        public bool isTrigger;
        public string parentPath;
    }
    
    private void Awake()
    {
        hitBuffer = new RaycastHit[maxHits];
    }
    
    /// <summary>
    /// Runs in the editor when Inspector values change and reallocates only when maxHits differs
    /// from the buffer length, so the buffer matches the setting before the next raycast.
    /// </summary>
    private void OnValidate()
    {
        if (hitBuffer == null || hitBuffer.Length != maxHits)
        {
            hitBuffer = new RaycastHit[maxHits];
        }
    }
    
    private void Update()
    {
        // Camera.main is looked up only while no camera is assigned; once found, it is kept in the
        // field.
        if (raycastCamera == null)
        {
            raycastCamera = Camera.main;
        }
        
        // With no camera at all nothing is refreshed, and the previous results stay on display.
        if (raycastCamera == null)
            return;
        
        // Create ray from current mouse position
        currentRay = raycastCamera.ScreenPointToRay(Input.mousePosition);
        rayOrigin = currentRay.origin;
        rayDirection = currentRay.direction;
        
        // Example: maxDistance 0 with a far clip plane of 1000 gives a 1000 m ray; rayLength also
        // sets the length of the gizmo line.
        float distance = maxDistance > 0f ? maxDistance : raycastCamera.farClipPlane;
        rayLength = distance;
        
        // Cleared every frame, so a frame with no hits leaves the list empty and OnGUI draws
        // nothing.
        hits.Clear();
        
        // RaycastNonAlloc returns hits in no guaranteed order, so only the filled prefix up to
        // hitCount is sorted by distance, which makes hits[0] the nearest collider.
        if (showAllHits)
        {
            // Get all hits
            hitCount = Physics.RaycastNonAlloc(currentRay, hitBuffer, distance, layerMask);
            
            // Sort by distance
            System.Array.Sort(hitBuffer, 0, hitCount, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
            
            // Store hit data
            for (int i = 0; i < hitCount; i++)
            {
                var hit = hitBuffer[i];
                hits.Add(CreateHitData(hit));
            }
        }
        else
        {
            // Get first hit only
            if (Physics.Raycast(currentRay, out RaycastHit hit, distance, layerMask))
            {
                // hitCount matches hits.Count in both branches, and both text headers print it.
                hitCount = 1;
                hits.Add(CreateHitData(hit));
            }
            else
            {
                hitCount = 0;
            }
        }
        
        // Build full display for inspector (white, no limit on object names)
        inspectorSb.Clear();
        inspectorSb.AppendLine($"=== {hitCount} HITS ===");
        inspectorSb.AppendLine($"LayerMask: {layerMask.value}");
        inspectorSb.AppendLine();
        
        for (int i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            // After sorting, index 0 is the nearest hit, so it is marked as the blocker; an empty
            // list prints only the header lines.
            inspectorSb.AppendLine($"{i + 1}. {hit.objectName}{(i == 0 ? " [BLOCKER]" : "")}");
            inspectorSb.AppendLine($"   Layer: {hit.layerName} ({hit.layerIndex})");
            inspectorSb.AppendLine($"   Distance: {hit.distance:F2}m");
            inspectorSb.AppendLine($"   Collider: {hit.colliderType}" + (hit.isTrigger ? " (Trigger)" : ""));
            inspectorSb.AppendLine($"   Point: {hit.point}");
            // Objects at the scene root have an empty path, so the line is left out.
            if (!string.IsNullOrEmpty(hit.parentPath))
            {
                inspectorSb.AppendLine($"   Path: {hit.parentPath}");
            }
            inspectorSb.AppendLine();
        }
        
        hitsDisplay = inspectorSb.ToString();
    }
    
    /// <summary>
    /// Reads the name, layer, collider type and trigger flag at the moment of the cast;
    /// colliderType is the runtime class name, such as BoxCollider.
    /// </summary>
    private HitData CreateHitData(RaycastHit hit)
    {
        var go = hit.collider.gameObject;
        return new HitData
        {
            objectName = go.name,
            layerIndex = go.layer,
            layerName = LayerMask.LayerToName(go.layer),
            distance = hit.distance,
            point = hit.point,
            normal = hit.normal,
            colliderType = hit.collider.GetType().Name,
            isTrigger = hit.collider.isTrigger,
            parentPath = GetParentPath(go.transform, 3)
        };
    }
    
    /// <summary>
    /// Walks up at most maxDepth ancestors and joins their names outermost first, leaving out the
    /// object itself. Example with maxDepth 3 for A under B under C under D under E: the result
    /// starts as B, then becomes C/B, then D/C/B, and stops. A root object or a maxDepth of 0 gives
    /// an empty string.
    /// </summary>
    private static string GetParentPath(Transform t, int maxDepth)
    {
        if (t.parent == null || maxDepth <= 0)
            return "";
        
        var result = t.parent.name;
        var current = t.parent;
        
        for (int i = 1; i < maxDepth && current.parent != null; i++)
        {
            current = current.parent;
            result = current.name + "/" + result;
        }
        
        return result;
    }
    
    /// <summary>
    /// Uses the ray and hits stored by the last Update; each hit gets a 0.05 m wire sphere and a
    /// 0.2 m line along its surface normal.
    /// </summary>
    private void OnDrawGizmos()
    {
        // Skips drawing while no camera is set, for example before Update has resolved
        // Camera.main.
        if (!drawGizmos || raycastCamera == null)
            return;
        
        // Draw ray
        Gizmos.color = rayColor;
        Gizmos.DrawLine(rayOrigin, rayOrigin + rayDirection * rayLength);
        
        // Draw hit points
        Gizmos.color = hitColor;
        foreach (var hit in hits)
        {
            Gizmos.DrawWireSphere(hit.point, 0.05f);
            Gizmos.DrawRay(hit.point, hit.normal * 0.2f);
        }
    }
    
    private void OnGUI()
    {
        // Nothing is drawn when there are no hits, which includes first-hit mode when the ray
        // misses.
        if (!showOnScreenText || hits.Count == 0)
            return;
        
        // Initialize styles
        if (boxStyle == null)
        {
            // The styles and the 1x1 background texture are built only on the first draw, so
            // backgroundColor and fontSize are read once.
            backgroundTexture = new Texture2D(1, 1);
            backgroundTexture.SetPixel(0, 0, backgroundColor);
            backgroundTexture.Apply();
            
            boxStyle = new GUIStyle(GUI.skin.box);
            boxStyle.normal.background = backgroundTexture;
            boxStyle.padding = new RectOffset(10, 10, 10, 10);
            
            labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = fontSize;
            labelStyle.richText = true;
            labelStyle.wordWrap = false;
        }
        
        // Build display text with colors
        sb.Clear();
        
        sb.AppendLine($"<color=yellow><b>Mouse Raycast Debug ({hitCount} hits)</b></color>");
        sb.AppendLine($"<color=#888888>LayerMask: {layerMask.value}</color>");
        sb.AppendLine();
        
        for (int i = 0; i < hits.Count; i++)
        {
            var hit = hits[i];
            bool isBlocker = i == 0;
            // ToHtmlStringRGB yields six hex digits with no '#' and no alpha, so the tag adds the
            // '#' and the color's alpha is ignored.
            string colorName = isBlocker ? ColorUtility.ToHtmlStringRGB(blockerColor) : ColorUtility.ToHtmlStringRGB(textColor);
            
            sb.Append($"<color=#{colorName}>");
            sb.Append($"<b>{i + 1}. {hit.objectName}</b>");
            if (isBlocker) sb.Append(" [BLOCKER]");
            sb.AppendLine("</color>");
            
            sb.AppendLine($"   Layer: <b>{hit.layerName}</b> ({hit.layerIndex})");
            sb.AppendLine($"   Distance: {hit.distance:F2}m | {hit.colliderType}" + (hit.isTrigger ? " (Trigger)" : ""));
            
            if (!string.IsNullOrEmpty(hit.parentPath))
            {
                sb.AppendLine($"   <color=#666666>Path: {hit.parentPath}</color>");
            }
            
            sb.AppendLine();
        }
        
        // Calculate size
        var content = new GUIContent(sb.ToString());
        // CalcSize measures the whole multi-line text with the label style; the 20 pixels added
        // leave a 10-pixel margin on each side, matching the label offset below.
        Vector2 size = labelStyle.CalcSize(content);
        size.x += 20;
        size.y += 20;
        
        // Draw box
        Rect rect = new Rect(
            Screen.width * screenPosition.x,
            Screen.height * screenPosition.y,
            size.x,
            size.y
        );
        
        GUI.Box(rect, GUIContent.none, boxStyle);
        
        // Draw text
        rect.x += 10;
        rect.y += 10;
        GUI.Label(rect, content, labelStyle);
    }
    
    private void OnDestroy()
    {
        // The texture is created at runtime by OnGUI and must be destroyed explicitly; it stays
        // null if OnGUI never drew.
        if (backgroundTexture != null)
        {
            Destroy(backgroundTexture);
        }
    }
}
