/*
 * Keeps one static list of debug shape records that callers fill through the Log methods and a
 * drawer reads back through Shapes. Each Log method builds a Shape, fills only the fields its kind
 * uses, and passes it to Add. Add stamps the label and the expiry time. Expired shapes are dropped
 * lazily, when Shapes is read, while Clear and ClearByLabel drop shapes at once. Times come from
 * Time.realtimeSinceStartup, so expiry ignores Time.timeScale.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Collects debug shapes (bounds, points, rays, text…) under labels so they can be shown and
/// cleared by label. A negative duration keeps a shape until it is cleared.
/// </summary>
public static class ShapeDebugViewer
{
    public enum ShapeKind { Bounds, Position, Raycast, SphereCast, Capsule, Rect, Polygon, Text, Transform }

    /// <summary>
    /// One logged shape. Which fields matter depends on Kind: Points holds one center for Bounds,
    /// Position, Text and Transform, two ends for Raycast and Capsule, and four corners for Rect.
    /// </summary>
    public class Shape
    {
        public ShapeKind Kind;
        public string Label;
        public Color Color;
        public Vector3[] Points;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 Size;
        public float Radius;
        public string Text;
        /// <summary>
        /// Absolute realtimeSinceStartup time after which the shape is dropped, or -1 to keep it
        /// until it is cleared.
        /// </summary>
        public float ExpiresAt;
    }

    /// <summary>
    /// Shared by all callers and kept in insertion order, which is why Shapes can return the oldest
    /// first.
    /// </summary>
    private static readonly List<Shape> shapes = new List<Shape>();

    /// <summary>
    /// Shapes still alive, oldest first.
    /// </summary>
    public static IReadOnlyList<Shape> Shapes
    {
        get
        {
            float now = Time.realtimeSinceStartup;
            // A shape logged at t = 10 with duration 2 gets ExpiresAt 12 and is removed by the
            // first read after 12; a -1 entry always fails the first test and stays.
            shapes.RemoveAll(s => s.ExpiresAt >= 0f && s.ExpiresAt < now);
            return shapes;
        }
    }

    /// <summary>
    /// A label inside a group ("group/caption"), so a whole group can be cleared at once.
    /// </summary>
    public static string GroupedDebugLabel(string group, string caption)
    {
        // ("Nav", "path") gives "Nav/path"; an empty or null caption returns the group unchanged.
        return string.IsNullOrEmpty(caption) ? group : group + "/" + caption;
    }

    public static void Clear() => shapes.Clear();

    /// <summary>
    /// Removes the shapes with this label and those of the group it names.
    /// </summary>
    public static void ClearByLabel(string label)
    {
        // Matches the exact label or any label that starts with the label plus a slash, so
        // clearing "Nav" removes "Nav" and "Nav/path" but not "Navmesh".
        shapes.RemoveAll(s => s.Label == label || (s.Label != null && s.Label.StartsWith(label + "/")));
    }

    private static void Add(Shape shape, string label, float duration)
    {
        // A null label is stored as empty text, so every stored shape has a non-null label to
        // compare.
        shape.Label = label ?? "";
        // Any negative duration becomes -1, the value the Shapes getter treats as never expiring;
        // a duration of zero expires on the first read after time advances.
        shape.ExpiresAt = duration < 0f ? -1f : Time.realtimeSinceStartup + duration;
        shapes.Add(shape);
    }

    public static void LogBounds(Bounds bounds, Color color, string label = "", Quaternion? rotation = null, Vector3? pivot = null, float duration = -1f)
    {
        var center = bounds.center;
        var rot = rotation ?? Quaternion.identity;
        // Rotates the box center around the pivot. Center (1,0,0), a pivot at the origin and a 90
        // degree turn about Y give center (0,0,-1). Without a pivot the center stays put and the
        // rotation only orients the box.
        if (pivot.HasValue)
            center = pivot.Value + rot * (center - pivot.Value);
        Add(new Shape { Kind = ShapeKind.Bounds, Color = color, Points = new[] { center }, Size = bounds.size, Rotation = rot, Text = label }, label, duration);
    }

    public static void LogPosition(Vector3 position, Color color, float size = 0.05f, string message = "", float duration = -1f)
    {
        // The message is both the shown text and the label, so ClearByLabel with the same message
        // removes it.
        Add(new Shape { Kind = ShapeKind.Position, Color = color, Points = new[] { position }, Radius = size, Text = message }, message, duration);
    }

    public static void LogRaycast(Vector3 origin, Vector3 delta, RaycastHit? hit, Color color, string label = "", float duration = -1f)
    {
        // The segment stops at the hit point when there is a hit; otherwise it runs the full
        // delta.
        var end = hit.HasValue ? hit.Value.point : origin + delta;
        Add(new Shape { Kind = ShapeKind.Raycast, Color = color, Points = new[] { origin, end }, Text = label }, label, duration);
    }

    public static void LogSphereCast(Vector3 origin, Vector3 delta, float radius, RaycastHit[] hits, Color color, string label = "", float duration = -1f)
    {
        // Points[0] is the start and Points[1] the end of the sweep; any hit points follow from
        // index 2.
        var points = new List<Vector3> { origin, origin + delta };
        if (hits != null)
            foreach (var h in hits) points.Add(h.point);
        Add(new Shape { Kind = ShapeKind.SphereCast, Color = color, Points = points.ToArray(), Radius = radius, Text = label }, label, duration);
    }

    public static void LogCapsule(Vector3 from, Vector3 to, float radius, Color color, string label = "", float duration = -1f)
    {
        Add(new Shape { Kind = ShapeKind.Capsule, Color = color, Points = new[] { from, to }, Radius = radius, Text = label }, label, duration);
    }

    /// <summary>
    /// An XZ rectangle drawn at the given height.
    /// </summary>
    public static void LogRect(Rect rect, float height, Color color, string label = "", float duration = -1f)
    {
        // Rect x maps to world X and rect y to world Z, with the corners going around in order so
        // consecutive points form the edges.
        var points = new[]
        {
            new Vector3(rect.xMin, height, rect.yMin),
            new Vector3(rect.xMax, height, rect.yMin),
            new Vector3(rect.xMax, height, rect.yMax),
            new Vector3(rect.xMin, height, rect.yMax),
        };
        Add(new Shape { Kind = ShapeKind.Rect, Color = color, Points = points, Text = label }, label, duration);
    }

    public static void LogPolygon(Vector3[] points, Color color, string label = "", float duration = -1f)
    {
        // Copied so later changes to the caller's array do not move the logged polygon.
        Add(new Shape { Kind = ShapeKind.Polygon, Color = color, Points = (Vector3[])points.Clone(), Text = label }, label, duration);
    }

    public static void LogText(Vector3 position, string text, string label = "", float duration = -1f)
    {
        // Text shapes are always white and, unlike the other kinds, keep the label separate from
        // the shown text.
        Add(new Shape { Kind = ShapeKind.Text, Color = Color.white, Points = new[] { position }, Text = text }, label, duration);
    }

    /// <summary>
    /// Axis arrows of a pose, scale long, with an optional sphere at its origin.
    /// </summary>
    public static void LogTransform(Vector3 position, Quaternion rotation, Color color, string label = "", float scale = 1f, float sphereRadius = 0.05f, bool showSphere = true, float duration = -1f)
    {
        // Size carries the uniform arrow length, and a Radius of 0 stands for no origin sphere.
        Add(new Shape { Kind = ShapeKind.Transform, Color = color, Points = new[] { position }, Rotation = rotation, Size = Vector3.one * scale, Radius = showSphere ? sphereRadius : 0f, Text = label }, label, duration);
    }
}
