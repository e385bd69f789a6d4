using UnityEngine;

namespace Utils
{
    public static class RectUtils
    {
        /// <summary>
        /// Gets the world position of the bottom center of a RectTransform.
        /// </summary>
        /// <param name="rectTransform">The RectTransform to calculate position for.</param>
        /// <param name="offsetPixels">Optional offset in pixels to apply below the bottom center.</param>
        /// <returns>World position at the bottom center of the RectTransform with optional offset applied.</returns>
        public static Vector3 GetBottomCenterPosition(RectTransform rectTransform, float offsetPixels = 0)
        {
            // A null transform yields the world origin, which cannot be told apart from a real
            // position there.
            if (rectTransform == null) return Vector3.zero;
            
            // Get the four corners of the RectTransform in world space
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // Corners array: [0] = bottom-left, [1] = top-left, [2] = top-right, [3] = bottom-right
            // Calculate the bottom center point (midpoint between bottom-left and bottom-right)
            Vector3 bottomCenter = (corners[0] + corners[3]) * 0.5f;

            // Apply pixel offset below the bottom center (negative y in world space is down)
            bottomCenter.y -= offsetPixels;
            
            return bottomCenter;
        }
        
        public static Vector3 GetTopCenterPosition(RectTransform rectTransform, float offsetPixels = 0)
        {
            if (rectTransform == null) return Vector3.zero;
            
            // Get the four corners of the RectTransform in world space
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // Corners array: [0] = bottom-left, [1] = top-left, [2] = top-right, [3] = bottom-right
            // Calculate the top center point (midpoint between top-left and top-right)
            Vector3 topCenter = (corners[1] + corners[2]) * 0.5f;

            // Apply pixel offset above the top center (positive y in world space is up)
            topCenter.y += offsetPixels;
            
            return topCenter;
        }
        
        public static Vector3 GetCenterPosition(RectTransform rectTransform)
        {
            if (rectTransform == null) return Vector3.zero;
            
            // Get the four corners of the RectTransform in world space
            Vector3[] corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);

            // Corners array: [0] = bottom-left, [1] = top-left, [2] = top-right, [3] = bottom-right
            // Calculate the center point (midpoint between all corners)
            Vector3 center = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;

            return center;
        }
        
        /// <summary>
        /// Compares anchoredPosition and sizeDelta, so both panels need the same parent and
        /// comparable anchors and pivots. The margin pads each panel, so panels must be 2 *
        /// panelMargin apart to count as clear.
        /// </summary>
        public static bool CheckOverlap(RectTransform a, RectTransform b, out Vector2 separation, float panelMargin = 10)
        {
            separation = Vector2.zero;
            
            // Compute AABB overlap depth between the two panels (in the same parent local space)
            Vector2 aPos = a.anchoredPosition, bPos = b.anchoredPosition;
            Vector2 aSize = a.sizeDelta, bSize = b.sizeDelta;
            Vector2 aHalf = aSize * 0.5f + Vector2.one * panelMargin;
            Vector2 bHalf = bSize * 0.5f + Vector2.one * panelMargin;
            Vector2 d = aPos - bPos;
            Vector2 reach = aHalf + bHalf;
            float overlapX = reach.x - Mathf.Abs(d.x);
            float overlapY = reach.y - Mathf.Abs(d.y);
            if (overlapX > 0f && overlapY > 0f)
            {
                // Minimum translation vector — push along the shallower-overlap axis
                float mag = Mathf.Min(overlapX, overlapY);
                if (d.sqrMagnitude > 0.001f)
                {
                    separation = d.normalized * mag;
                }
                else
                {
                    // Coincident centres have no direction, so a random one is picked. Repeated
                    // calls can push in different ways.
                    float randomAngle = Random.Range(0f, Mathf.PI * 2f);
                    separation = new Vector2(Mathf.Cos(randomAngle), Mathf.Sin(randomAngle)) * mag;
                }
                return true;
            }

            return false;
        }
    }
}
