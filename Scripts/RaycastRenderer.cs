/*
 * Collects sphere-cast descriptions submitted through RenderSphereCast during a frame and draws
 * them as Gizmos. Update clears the list once per frame, and the execution order of -100 runs it
 * before scripts at the default order, so casts submitted in their Updates stay in the list until
 * gizmos are drawn. Casts submitted while no instance exists are dropped.
 */
using System.Collections.Generic;
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class RaycastRenderer : Singleton<RaycastRenderer>
{
    private List<SphereCast> casts = new List<SphereCast>();
    private int lastClearedFrame = -1;

    public struct SphereCast
    {
        public Vector3 start;
        public Vector3 end;
        public float radius;
        public List<Vector3> hitPoints;
        public Color color;
        
        /// <summary>
        /// The constructor replaces a null list with an empty one; DrawSphereCast still checks for
        /// null because a default-constructed value has none.
        /// </summary>
        public SphereCast(Vector3 start, Vector3 end, float radius, List<Vector3> hitPoints, Color color)
        {
            this.start = start;
            this.end = end;
            this.radius = radius;
            this.hitPoints = hitPoints ?? new List<Vector3>();
            this.color = color;
        }
    }
    
    private void Update()
    {
        // Comparing against Time.frameCount makes the clear happen at most once per frame.
        if (lastClearedFrame != Time.frameCount)
        {
            casts.Clear();
            lastClearedFrame = Time.frameCount;
        }
    }
    
    private void OnDrawGizmos()
    {
        if (!enabled || casts == null || casts.Count == 0)
            return;
        
        foreach (var cast in casts)
        {
            DrawSphereCast(cast);
        }
    }
    
    private void OnDrawGizmosSelected()
    {
        OnDrawGizmos();
    }
    
    /// <summary>
    /// Draws the start sphere, the centre line, a row of spheres along the path and, in red, each
    /// hit point joined to the start, then restores the previous Gizmos color.
    /// </summary>
    private void DrawSphereCast(SphereCast cast)
    {
        Color originalColor = Gizmos.color;
        
        Gizmos.color = cast.color;
        
        Gizmos.DrawWireSphere(cast.start, cast.radius);

        // Multiplying a Color also scales its alpha, so the path is drawn both dimmer and more
        // transparent.
        Gizmos.color = cast.color * 0.7f;
        
        Gizmos.DrawLine(cast.start, cast.end);

        float distance = Vector3.Distance(cast.start, cast.end);
        // Spheres are spaced about one diameter apart, with at least 2 steps. Example: a 5 m cast
        // with radius 0.5 gives 5 steps and 6 spheres, counting both ends.
        int steps = Mathf.Max(2, Mathf.RoundToInt(distance / (cast.radius * 2)));
        
        for (int i = 0; i <= steps; i++)
        {
            float t = i / (float)steps;
            Vector3 pos = Vector3.Lerp(cast.start, cast.end, t);
            Gizmos.DrawWireSphere(pos, cast.radius);
        }

        if (cast.hitPoints != null && cast.hitPoints.Count > 0)
        {
            Gizmos.color = Color.red;
            foreach (var hitPoint in cast.hitPoints)
            {
                Gizmos.DrawWireSphere(hitPoint, cast.radius * 0.2f);
                Gizmos.DrawLine(cast.start, hitPoint);
            }
        }
        
        Gizmos.color = originalColor;
    }
    
    public static void RenderSphereCast(SphereCast cast)
    {
        if (Singleton<RaycastRenderer>.Obj == null)
            return;
            
        Singleton<RaycastRenderer>.Obj.casts.Add(cast);
    }
    
    /// <summary>
    /// enabled is forced on because OnDrawGizmos returns early while the component is disabled.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        enabled = true;
    }
}
