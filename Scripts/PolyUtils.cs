using UnityEngine;

public static class PolyUtils
{
    const int WedgeArcSegments = 16; // segments for the arc boundary
    public static Vector3[] WedgeAt(Vector3 center, Vector3 forward, float angleDeg, float radius, float height)
    {
        // The forward vector is flattened to the XZ plane, so the wedge always lies horizontal.
        Vector3 f = forward.WithY(0f).normalized;
        float y = center.y + height; // wedge sits ON the floor

        // 1 center + (WedgeArcSegments+1) along the arc = 18 for 16 segments
        Vector3[] pts = new Vector3[18];
        pts[0] = center.WithY(y);

        for (int i = 0; i <= WedgeArcSegments; i++)
        {
            // k runs from 0 to 1 inclusive, so the arc sweeps the full angleDeg starting at
            // forward.
            float k = i / (float)WedgeArcSegments;
            Vector3 dirK = Quaternion.AngleAxis(angleDeg * k, Vector3.up) * f;
            pts[1 + i] = (center + dirK * radius).WithY(y);
        }
        return pts;
    }
}
