/*
 * Runs one physics query per frame from this object's transform and draws that query and its hits
 * as scene gizmos. The query is an overlap sphere, a ray or a sphere cast, chosen by testType.
 * Update calls PerformCollisionTest, which clears hitResults, dispatches to one test method, then
 * sets hasResults; each test writes hitCount and a capped hitResults list. OnDrawGizmos reads the
 * same shared state: testType picks the shape to draw, hitCount picks hit or idle colors, and
 * DrawHitResults marks each stored point and normal. Ray and cast directions are local vectors
 * rotated by the transform each frame, both when querying and when drawing.
 */
using System.Collections.Generic;
using UnityEngine;

public class CollisionTester : MonoBehaviour
{
    [Header("Test Configuration")]
    [SerializeField] private CollisionTestType testType = CollisionTestType.Sphere;
    /// <summary>
    /// -1 sets every bit of the mask, so by default all layers are queried.
    /// </summary>
    [SerializeField] private LayerMask layerMask = -1;
    [SerializeField] private QueryTriggerInteraction triggerInteraction = QueryTriggerInteraction.UseGlobal;
    
    [Header("Sphere Test Settings")]
    [SerializeField] private float sphereRadius = 1f;
    [SerializeField] private bool showAllHits = true;
    [SerializeField] private int maxSphereHits = 10;
    
    [Header("Ray Test Settings")]
    [SerializeField] private Vector3 rayDirection = Vector3.forward;
    [SerializeField] private float rayDistance = 10f;
    [SerializeField] private bool showAllRayHits = false;
    [SerializeField] private int maxRayHits = 10;
    
    [Header("Sphere Cast Settings")]
    [SerializeField] private float sphereCastRadius = 0.5f;
    [SerializeField] private Vector3 sphereCastDirection = Vector3.forward;
    [SerializeField] private float sphereCastDistance = 10f;
    [SerializeField] private bool showAllSphereCastHits = false;
    [SerializeField] private int maxSphereCastHits = 10;
    
    [Header("Visual Settings")]
    [SerializeField] private Color sphereColor = Color.green;
    [SerializeField] private Color sphereHitColor = Color.red;
    [SerializeField] private Color rayColor = Color.blue;
    [SerializeField] private Color rayHitColor = Color.yellow;
    [SerializeField] private Color sphereCastColor = Color.cyan;
    [SerializeField] private Color sphereCastHitColor = Color.magenta;
    [SerializeField] private Color hitPointColor = Color.magenta;
    [SerializeField] private bool showHitNormals = true;
    [SerializeField] private float normalLength = 1f;
    
    [Header("Test Results (Read Only)")]
    [SerializeField] private int hitCount = 0;
    [SerializeField] private bool showHitInfo = true;
    [SerializeField] private float wireframeDensity = 0.5f;
    
    /// <summary>
    /// Rebuilt from scratch on each Update, so it only ever holds the current frame's hits.
    /// </summary>
    [SerializeField] private List<CollisionHitInfo> hitResults = new List<CollisionHitInfo>();
    [SerializeField] private bool debugVerbose = false;
    /// <summary>
    /// Written only by the sphere cast test, and read back by DiagnoseSphereCastIssues.
    /// </summary>
    [SerializeField] private string lastTestInfo = "";

    /// <summary>
    /// Each holds the full, uncapped result array of the last query of its kind and is replaced on
    /// every such query.
    /// </summary>
    private Collider[] sphereHits;
    private RaycastHit[] rayHits;
    private RaycastHit[] sphereCastHits;
    /// <summary>
    /// Stays false until the first PerformCollisionTest finishes. The gizmo code uses it to tell
    /// "no test has run" apart from "a test ran and hit nothing".
    /// </summary>
    private bool hasResults = false;
    
    public int HitCount => hitCount;
    /// <summary>
    /// Returns the live list itself, so a caller holding it sees it cleared and refilled each
    /// frame.
    /// </summary>
    public List<CollisionHitInfo> HitResults => hitResults;

    [System.Serializable]
    public class CollisionHitInfo
    {
        public string objectName;
        public Vector3 position;
        public Vector3 normal;
        public float distance;
        public string colliderType;
        public int layer;
        public bool isTrigger;
        
        /// <summary>
        /// Overlap results carry no surface normal, so normal stays zero, and DrawHitResults uses
        /// that zero to skip the normal line. distance is the straight line from the test center to
        /// the collider's closest point; a center inside the collider yields that center as the
        /// point and a distance of 0.
        /// </summary>
        public CollisionHitInfo(Collider collider, Vector3 pos, Vector3 testPos)
        {
            objectName = collider.name;
            position = pos;
            normal = Vector3.zero;
            distance = Vector3.Distance(testPos, pos);
            colliderType = collider.GetType().Name;
            layer = collider.gameObject.layer;
            isTrigger = collider.isTrigger;
        }
        
        /// <summary>
        /// Copies the query's own point, normal and distance, so distance here is measured along
        /// the ray or cast rather than straight from the center.
        /// </summary>
        public CollisionHitInfo(RaycastHit hit)
        {
            objectName = hit.collider.name;
            position = hit.point;
            normal = hit.normal;
            distance = hit.distance;
            colliderType = hit.collider.GetType().Name;
            layer = hit.collider.gameObject.layer;
            isTrigger = hit.collider.isTrigger;
        }
    }
    
    public enum CollisionTestType
    {
        Sphere,
        Ray,
        SphereCast
    }
    
    /// <summary>
    /// Clamps inspector input: radii, distances and normalLength are kept at 0.1 or more, and every
    /// hit cap at 1 or more. wireframeDensity is clamped to 0..1, which keeps DrawWireSphere at 32
    /// segments or fewer.
    /// </summary>
    private void OnValidate()
    {
        // Ensure values are within valid ranges
        sphereRadius = Mathf.Max(0.1f, sphereRadius);
        rayDistance = Mathf.Max(0.1f, rayDistance);
        sphereCastRadius = Mathf.Max(0.1f, sphereCastRadius);
        sphereCastDistance = Mathf.Max(0.1f, sphereCastDistance);
        maxSphereHits = Mathf.Max(1, maxSphereHits);
        maxRayHits = Mathf.Max(1, maxRayHits);
        maxSphereCastHits = Mathf.Max(1, maxSphereCastHits);
        normalLength = Mathf.Max(0.1f, normalLength);
        wireframeDensity = Mathf.Clamp01(wireframeDensity);
        
        // Ensure directions are normalized
        if (rayDirection != Vector3.zero)
            rayDirection = rayDirection.normalized;
        else
            rayDirection = Vector3.forward;
            
        if (sphereCastDirection != Vector3.zero)
            sphereCastDirection = sphereCastDirection.normalized;
        else
            sphereCastDirection = Vector3.forward;
    }

    private void Update()
    {
        PerformCollisionTest();
    }

    private void PerformCollisionTest()
    {
        // Clearing first means a test that finds nothing leaves an empty list instead of last
        // frame's hits.
        hitResults.Clear();
        hasResults = false;
        
        switch (testType)
        {
            case CollisionTestType.Sphere:
                PerformSphereTest();
                break;
                
            case CollisionTestType.Ray:
                PerformRayTest();
                break;
                
            case CollisionTestType.SphereCast:
                PerformSphereCastTest();
                break;
        }
        
        // Set even when nothing was hit, so the drawing code can show an explicit miss.
        hasResults = true;
    }
    
    private void PerformSphereTest()
    {
        Vector3 testPosition = transform.position;
        
        if (showAllHits)
        {
            // Get all colliders in sphere
            sphereHits = Physics.OverlapSphere(testPosition, sphereRadius, layerMask, triggerInteraction);
            hitCount = sphereHits.Length;
            
            // Convert to hit info
            for (int i = 0; i < sphereHits.Length && i < maxSphereHits; i++)
            {
                Collider hit = sphereHits[i];
                Vector3 closestPoint = hit.ClosestPoint(testPosition);
                hitResults.Add(new CollisionHitInfo(hit, closestPoint, testPosition));
            }
        }
        else
        {
            // Just check if anything is hit
            bool hasHit = Physics.CheckSphere(testPosition, sphereRadius, layerMask, triggerInteraction);
            hitCount = hasHit ? 1 : 0;
            
            if (hasHit)
            {
                Collider[] colliders = Physics.OverlapSphere(testPosition, sphereRadius, layerMask, triggerInteraction);
                Collider hit = colliders[0]; // Just take the first one
                Vector3 closestPoint = hit.ClosestPoint(testPosition);
                hitResults.Add(new CollisionHitInfo(hit, closestPoint, testPosition));
            }
        }
    }
    
    private void PerformRayTest()
    {
        Vector3 rayStart = transform.position;
        // rayDirection is local, so an object turned 90° about Y turns a forward ray toward world
        // +X.
        Vector3 rayDir = transform.rotation * rayDirection;
        
        if (showAllRayHits)
        {
            rayHits = Physics.RaycastAll(rayStart, rayDir, rayDistance, layerMask, triggerInteraction);
            hitCount = rayHits.Length;
            
            // Sort by distance
            System.Array.Sort(rayHits, (hit1, hit2) => hit1.distance.CompareTo(hit2.distance));
            
            // Convert to hit info
            for (int i = 0; i < rayHits.Length && i < maxRayHits; i++)
            {
                hitResults.Add(new CollisionHitInfo(rayHits[i]));
            }
        }
        else
        {
            RaycastHit hit;
            // The single Raycast keeps only the nearest hit, so hitCount is 0 or 1 here.
            bool hasHit = Physics.Raycast(rayStart, rayDir, out hit, rayDistance, layerMask, triggerInteraction);
            hitCount = hasHit ? 1 : 0;
            
            if (hasHit)
            {
                hitResults.Add(new CollisionHitInfo(hit));
            }
        }
    }
    
private void PerformSphereCastTest()
{
    Vector3 castStart = transform.position;
    Vector3 castDir = transform.rotation * sphereCastDirection;
    
    // Debug info
    lastTestInfo = $"SphereCast: start={castStart:F3}, dir={castDir:F3}, radius={sphereCastRadius:F3}, " +
                    $"distance={sphereCastDistance:F3}, layerMask={layerMask.value}, " +
                    $"triggerMode={triggerInteraction}";
    
    if (debugVerbose)
    {
        Debug.Log(lastTestInfo);
    }
    
    // First check if we're already in an overlap
    Collider[] initialOverlaps = Physics.OverlapSphere(castStart, sphereCastRadius, layerMask, triggerInteraction);
    if (initialOverlaps.Length > 0)
    {
        Debug.LogWarning($"SphereCast starting inside {initialOverlaps.Length} collider(s): {string.Join(", ", System.Array.ConvertAll(initialOverlaps, c => c.name))}");
        hitCount = initialOverlaps.Length;
        
        for (int i = 0; i < initialOverlaps.Length && i < maxSphereCastHits; i++)
        {
            Collider hit = initialOverlaps[i];
            Vector3 closestPoint = hit.ClosestPoint(castStart);
            hitResults.Add(new CollisionHitInfo(hit, closestPoint, castStart));
        }
        return;
    }
    
    // These branches log through Debug.Log on every Update whatever debugVerbose holds; only the
    // setup line above depends on that flag.
    if (showAllSphereCastHits)
    {
        sphereCastHits = Physics.SphereCastAll(castStart, sphereCastRadius, castDir, 
            sphereCastDistance, layerMask, triggerInteraction);
        hitCount = sphereCastHits.Length;
        
        Debug.Log($"SphereCastAll found {hitCount} hits");
        
        // Sort by distance
        System.Array.Sort(sphereCastHits, (hit1, hit2) => hit1.distance.CompareTo(hit2.distance));
        
        for (int i = 0; i < sphereCastHits.Length && i < maxSphereCastHits; i++)
        {
            RaycastHit hit = sphereCastHits[i];
            Debug.Log($"Hit {i}: {hit.collider.name} at distance {hit.distance:F3}, point={hit.point:F3}");
            hitResults.Add(new CollisionHitInfo(hit));
        }
    }
    else
    {
        RaycastHit hit;
        bool hasHit = Physics.SphereCast(castStart, sphereCastRadius, castDir, out hit, 
            sphereCastDistance, layerMask, triggerInteraction);
        hitCount = hasHit ? 1 : 0;
        
        Debug.Log($"SphereCast single hit: {(hasHit ? hit.collider.name + " at " + hit.distance.ToString("F3") : "no hit")}");
        
        if (hasHit)
        {
            hitResults.Add(new CollisionHitInfo(hit));
        }
    }
}
    
    /// <summary>
    /// Drawing keys off the current testType. Markers come from hitResults, which the last test may
    /// have filled for a different type.
    /// </summary>
    private void OnDrawGizmos()
    {
        // Draw based on test type
        switch (testType)
        {
            case CollisionTestType.Sphere:
                DrawSphereGizmos();
                break;
                
            case CollisionTestType.Ray:
                DrawRayGizmos();
                break;
                
            case CollisionTestType.SphereCast:
                DrawSphereCastGizmos();
                break;
        }
        
        // Draw hit results
        if (hasResults)
        {
            DrawHitResults();
        }
    }
    
    private void DrawSphereGizmos()
    {
        Vector3 center = transform.position;
        
        // Draw test sphere
        Gizmos.color = hitCount > 0 ? sphereHitColor : sphereColor;
        DrawWireSphere(center, sphereRadius);
        
        // Draw filled sphere with lower opacity
        Gizmos.color = new Color(Gizmos.color.r, Gizmos.color.g, Gizmos.color.b, 0.2f);
        Gizmos.DrawSphere(center, sphereRadius);
    }
    
    private void DrawRayGizmos()
    {
        Vector3 rayStart = transform.position;
        Vector3 rayDir = transform.rotation * rayDirection;
        Vector3 rayEnd = rayStart + rayDir * rayDistance;
        
        // Draw ray line
        Gizmos.color = hitCount > 0 ? rayHitColor : rayColor;
        Gizmos.DrawLine(rayStart, rayEnd);
        
        // Draw ray arrow head
        DrawArrow(rayStart, rayDir, Mathf.Min(rayDistance * 0.1f, 1f));
        
        // Draw ray marks along length
        for (int i = 1; i <= 5; i++)
        {
            float t = i / 5f;
            Vector3 point = Vector3.Lerp(rayStart, rayEnd, t);
            Gizmos.color = new Color(Gizmos.color.r, Gizmos.color.g, Gizmos.color.b, 0.5f);
            Gizmos.DrawWireCube(point, Vector3.one * 0.1f);
        }
    }
    
    private void DrawSphereCastGizmos()
    {
        Vector3 castStart = transform.position;
        Vector3 castDir = transform.rotation * sphereCastDirection;
        Vector3 castEnd = castStart + castDir * sphereCastDistance;
        Color drawColor = hitCount > 0 ? sphereCastHitColor : sphereCastColor;

        // Once a test has run and found nothing, this red overrides drawColor. sphereCastColor
        // therefore appears only while hasResults is still false.
        Color missColor = new Color(1, 0, 0, 1f);
        
        // Draw central line
        Gizmos.color = (hasResults && hitCount == 0) ? missColor : drawColor;
        Gizmos.DrawLine(castStart, castEnd);
        
        // Draw sphere at start
        Gizmos.color = (hasResults && hitCount == 0) ? missColor : drawColor;
        DrawWireSphere(castStart, sphereCastRadius);
        
        // Draw lighter at end
        Gizmos.color = new Color(Gizmos.color.r, Gizmos.color.g, Gizmos.color.b, 0.3f);
        DrawWireSphere(castEnd, sphereCastRadius);

        
        // Draw intermediate steps
        int intermediateSteps = 5;
        // i runs 1 to 4, giving t = 0.2 to 0.8, because the start and end spheres are already
        // drawn.
        for (int i = 1; i < intermediateSteps; i++)
        {
            float t = (float)i / intermediateSteps;
            Vector3 point = Vector3.Lerp(castStart, castEnd, t);
            Gizmos.color = new Color(Gizmos.color.r, Gizmos.color.g, Gizmos.color.b, 0.1f);
            DrawWireSphere(point, sphereCastRadius);
        }
        
        // Draw direction arrow
        Gizmos.color = (hasResults && hitCount == 0) ? missColor : drawColor;
        DrawArrow(castStart, castDir, Mathf.Min(sphereCastDistance * 0.1f, 1f));
        
        // If no hit, show a miss indicator
        if (hasResults && hitCount == 0)
        {
            // Marks a miss with a small white dot 0.5 units above the start along world up.
            Gizmos.color = Color.white;
            Gizmos.DrawSphere(castStart + Vector3.up * 0.5f, 0.05f);
        }
    }
    
    private void DrawHitResults()
    {
        // Draws one marker per stored entry, so no more than the active test's cap.
        foreach (var hit in hitResults)
        {
            // Draw hit point
            Gizmos.color = hitPointColor;
            Gizmos.DrawSphere(hit.position, 0.1f);
            
            // Draw normal if available
            if (showHitNormals && hit.normal != Vector3.zero)
            {
                Gizmos.color = Color.cyan;
                Gizmos.DrawLine(hit.position, hit.position + hit.normal * normalLength);
                DrawArrow(hit.position, hit.normal, normalLength * 0.3f);
            }
        }
    }
    
    private void DrawWireSphere(Vector3 center, float radius)
    {
        // Draw a wireframe sphere using circles
        int segments = Mathf.RoundToInt(32 * wireframeDensity);
        segments = Mathf.Max(8, segments); // Minimum 8 segments
        
        // Draw circles on different axes
        DrawWireCircle(center, radius, Vector3.up, segments);      // XZ plane
        DrawWireCircle(center, radius, Vector3.right, segments);   // YZ plane  
        DrawWireCircle(center, radius, Vector3.forward, segments); // XY plane
    }
    
    private void DrawWireCircle(Vector3 center, float radius, Vector3 axis, int segments)
    {
        // Get a perpendicular vector to the axis
        Vector3 perpendicular = Vector3.Slerp(axis, -axis, 0.5f);
        Vector3 tangent = Vector3.Cross(axis, perpendicular).normalized;
        
        // Starts at angle 0. The loop ends at i = segments, which is angle 2π, so the last line
        // closes the circle.
        Vector3 previousPoint = center + tangent * radius;
        
        for (int i = 1; i <= segments; i++)
        {
            float angle = (float)i / segments * 2f * Mathf.PI;
            Vector3 currentPoint = center + (
                Mathf.Cos(angle) * tangent + 
                Mathf.Sin(angle) * Vector3.Cross(axis, tangent)
            ) * radius;
            
            Gizmos.DrawLine(previousPoint, currentPoint);
            previousPoint = currentPoint;
        }
    }
    
    private void DrawArrow(Vector3 position, Vector3 direction, float size)
    {
        // Builds two axes perpendicular to direction to spread four barbs around the tip.
        Vector3 perpendicular = Vector3.Cross(direction, Vector3.up).normalized;
        Vector3 perpendicular2 = Vector3.Cross(perpendicular, direction).normalized;
        
        // A direction parallel to up gives a zero cross product. Both axes are then rebuilt from
        // forward, including perpendicular2, which was derived from the zero vector.
        if (perpendicular == Vector3.zero)
        {
            // If direction is parallel to up, use a different perpendicular
            perpendicular = Vector3.Cross(direction, Vector3.forward).normalized;
            perpendicular2 = Vector3.Cross(perpendicular, direction).normalized;
        }
        
        // The head sits size units along direction from position. With size 1 the tip is 1 unit
        // out, the base 0.5 back, and each barb 0.3 off the base.
        Vector3 arrowTip = position + direction.normalized * size;
        Vector3 arrowBase = arrowTip - direction.normalized * size * 0.5f;
        Vector3 arrowSide1 = arrowBase + perpendicular * size * 0.3f;
        Vector3 arrowSide2 = arrowBase - perpendicular * size * 0.3f;
        Vector3 arrowSide3 = arrowBase + perpendicular2 * size * 0.3f;
        Vector3 arrowSide4 = arrowBase - perpendicular2 * size * 0.3f;
        
        Gizmos.DrawLine(arrowTip, arrowSide1);
        Gizmos.DrawLine(arrowTip, arrowSide2);
        Gizmos.DrawLine(arrowTip, arrowSide3);
        Gizmos.DrawLine(arrowTip, arrowSide4);
    }
    
    
    /// <summary>
    /// Conditional removes calls to this method from builds where UNITY_EDITOR is not defined.
    /// </summary>
    [System.Diagnostics.Conditional("UNITY_EDITOR")]
    public void DiagnoseSphereCastIssues()
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        
        sb.AppendLine("=== SphereCast Diagnosis ===");
        sb.AppendLine($"Radius: {sphereCastRadius:F3} (min: 0.1)");
        sb.AppendLine($"Distance: {sphereCastDistance:F3} (min: 0.1)");
        sb.AppendLine($"Direction: {sphereCastDirection:F3} (normalized: {sphereCastDirection.normalized:F3})");
        sb.AppendLine($"Layer Mask: {layerMask.value} (binary: {System.Convert.ToString(layerMask.value, 2)})");
        sb.AppendLine($"Trigger Interaction: {triggerInteraction}");
        
        // Check for nearby colliders
        Collider[] nearby = Physics.OverlapSphere(transform.position, sphereCastRadius * 2, ~0);
        sb.AppendLine($"Nearby colliders (within 2x radius): {nearby.Length}");
        
        foreach (var col in nearby)
        {
            string layerName = LayerMask.LayerToName(col.gameObject.layer);
            // Tests the collider's layer bit in the mask; layer 8 checks bit 1 << 8, which is 256.
            bool inMask = (layerMask.value & (1 << col.gameObject.layer)) != 0;
            sb.AppendLine($"  - {col.name} (layer {col.gameObject.layer}: {layerName}, inMask: {inMask}, isTrigger: {col.isTrigger})");
        }
        
        // Check if starting inside any collider
        Collider[] insideCheck = Physics.OverlapSphere(transform.position, sphereCastRadius, layerMask, triggerInteraction);
        if (insideCheck.Length > 0)
        {
            sb.AppendLine($"⚠️ Starting position overlaps {insideCheck.Length} collider(s):");
            foreach (var col in insideCheck)
            {
                sb.AppendLine($"  - {col.name}");
            }
        }
        
        // Try a simple raycast in the same direction
        Vector3 castDir = transform.rotation * sphereCastDirection;
        // A zero-radius ray on the same path and with the same filters, for comparison with the
        // sphere cast's result.
        bool rayHit = Physics.Raycast(transform.position, castDir, sphereCastDistance, layerMask, triggerInteraction);
        sb.AppendLine($"Simple raycast in same direction: {(rayHit ? "HIT" : "MISS")}");
        
        sb.AppendLine($"Last test: {lastTestInfo}");
        sb.AppendLine($"Hit count: {hitCount}");
        
        Debug.Log(sb.ToString());
    }
}
