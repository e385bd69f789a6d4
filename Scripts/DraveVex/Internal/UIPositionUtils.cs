using System.Collections.Generic;
using UnityEngine;
using AILib;

namespace DraveVex.Internal
{
    /// <summary>
    /// Position helpers for spawning and bounding elements, all in the container's local rect
    /// space.
    /// </summary>
    public static class UIPositionUtils
    {
        /// <summary>
        /// Get a Rect representing the container bounds in local space
        /// </summary>
        public static Rect GetContainerBounds(RectTransform container)
        {
            if (container == null)
            {
                // With no container, a 1000 by 1000 area centered on the origin is returned so
                // callers still get usable bounds.
                return new Rect(-500, -500, 1000, 1000); // Default bounds
            }

            Rect containerRect = container.rect;
            return new Rect(
                containerRect.xMin,
                containerRect.yMin,
                containerRect.width,
                containerRect.height
            );
        }

        /// <summary>
        /// Calculate valid spawn range with padding that keeps elements fully within bounds
        /// </summary>
        public static (float xMin, float xMax, float yMin, float yMax)? CalculateValidSpawnRange(
            RectTransform container,
            Vector2 elementSize)
        {
            if (container == null) return null;

            Rect bounds = container.rect;
            float halfW = elementSize.x * 0.5f;
            float halfH = elementSize.y * 0.5f;

            // The ranges limit the element's center, inset by half its size so the whole element
            // stays inside.
            float xMin = bounds.xMin + halfW;
            float xMax = bounds.xMax - halfW;
            float yMin = bounds.yMin + halfH;
            float yMax = bounds.yMax - halfH;

            // Check if spawn range is valid (element fits in bounds)
            if (xMax < xMin || yMax < yMin)
            {
                // Null tells callers there is no center position at which the element fits on that
                // axis.
                return null; // Element too large to spawn within bounds
            }

            return (xMin, xMax, yMin, yMax);
        }

        /// <summary>
        /// Get a random position at the edge of the container (useful for spawning)
        /// </summary>
        public static Vector2 GetRandomEdgePosition(RectTransform container, ref int edgeIndex)
        {
            if (container == null) return Vector2.zero;

            Rect rect = container.rect;
            float halfWidth = rect.width * 0.5f;
            float halfHeight = rect.height * 0.5f;

            int currentEdge = edgeIndex;
            // The index advances on every call, so successive spawns rotate top, right, bottom,
            // left.
            edgeIndex = (edgeIndex + 1) % 4;

            // 0=top, 1=right, 2=bottom, 3=left
            switch (currentEdge)
            {
                // Edge points are centered on the origin from the rect's size alone, so they match
                // the rect only when its pivot is centered.
                case 0: return new Vector2(Random.Range(-halfWidth, halfWidth), halfHeight);
                case 1: return new Vector2(halfWidth, Random.Range(-halfHeight, halfHeight));
                case 2: return new Vector2(Random.Range(-halfWidth, halfWidth), -halfHeight);
                case 3: return new Vector2(-halfWidth, Random.Range(-halfHeight, halfHeight));
                default: return Vector2.zero;
            }
        }

        /// <summary>
        /// Get a random position within the container bounds
        /// </summary>
        public static Vector2 GetRandomPosition(RectTransform container)
        {
            if (container == null) return Vector2.zero;

            Rect rect = container.rect;
            return new Vector2(
                Random.Range(rect.xMin, rect.xMax),
                Random.Range(rect.yMin, rect.yMax)
            );
        }

        /// <summary>
        /// Check if a position would overlap with any existing elements
        /// </summary>
        public static bool CheckOverlapWithElements<T>(
            Vector2 testPosition,
            Vector2 testSize,
            IEnumerable<T> existingElements,
            float margin = 10f) where T : IPhysicsElement
        {
            // Margin is added to both half sizes, so two elements must stay 2 * margin apart to
            // count as clear.
            Vector2 testHalfSize = testSize * 0.5f + Vector2.one * margin;

            foreach (var element in existingElements)
            {
                if (element.rectTransform == null) continue;

                Vector2 existingPos = element.rectTransform.anchoredPosition;
                Vector2 existingHalfSize = element.rectTransform.sizeDelta * 0.5f + Vector2.one * margin;

                Vector2 diff = testPosition - existingPos;
                Vector2 combinedHalf = testHalfSize + existingHalfSize;

                float dx = combinedHalf.x - Mathf.Abs(diff.x);
                float dy = combinedHalf.y - Mathf.Abs(diff.y);

                // If there's overlap, return true
                if (dx > 0 && dy > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Find a random position that doesn't overlap with existing elements
        /// Uses a hybrid approach: tries random positions first, then falls back to best-fit
        /// if no clean spot is found
        /// </summary>
        public static Vector2 GetRandomNonOverlappingPosition<T>(
            RectTransform container,
            Vector2 elementSize,
            IEnumerable<T> existingElements,
            float margin = 10f,
            int maxAttempts = 50) where T : IPhysicsElement
        {
            if (container == null) return Vector2.zero;

            Rect bounds = container.rect;
            
            // Calculate spawn range
            var spawnRange = CalculateValidSpawnRange(container, elementSize);
            if (spawnRange == null)
            {
                // Element too large - center it
                Debug.LogWarning($"UIPositionUtils: Element size {elementSize} is larger than container bounds {bounds}. Centering element.");
                // An element that cannot fit is centered instead of failing.
                return new Vector2(bounds.center.x, bounds.center.y);
            }

            var (xMin, xMax, yMin, yMax) = spawnRange.Value;
            // The sequence is copied once so it is not enumerated again for every attempt.
            var elementsList = new List<T>(existingElements);

            // If no existing elements, just return a random position
            if (elementsList.Count == 0)
            {
                return new Vector2(
                    Random.Range(xMin, xMax),
                    Random.Range(yMin, yMax)
                );
            }

            // Try random positions and track the best one
            Vector2 bestPosition = Vector2.zero;
            // Starting below any real score guarantees the first candidate is kept.
            float bestScore = float.MinValue;

            // First phase: Try random positions and score them
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                Vector2 candidatePos = new Vector2(
                    Random.Range(xMin, xMax),
                    Random.Range(yMin, yMax)
                );

                // Score this position based on distance from nearest element
                float score = ScorePosition(
                    candidatePos,
                    elementSize,
                    elementsList,
                    margin,
                    bounds);

                if (score > bestScore)
                {
                    bestScore = score;
                    bestPosition = candidatePos;

                    // If we find a position with a very good score (big gap),
                    // we can stop searching early
                    if (score > 1000f)
                    {
                        return bestPosition;
                    }
                }
            }

            // Return our best position (whether it's a "clean" spot or not)
            return bestPosition;
        }

        /// <summary>
        /// Score a position based on how good it is (more gap = higher score)
        /// Higher score is better. Negative if overlapping.
        /// </summary>
        private static float ScorePosition<T>(
            Vector2 position,
            Vector2 elementSize,
            List<T> existingElements,
            float margin,
            Rect bounds) where T : IPhysicsElement
        {
            float score = 0f;
            float minGapDist = float.MaxValue;

            Vector2 testHalfSize = elementSize * 0.5f + Vector2.one * margin;

            // Check against all existing elements
            foreach (var element in existingElements)
            {
                if (element.rectTransform == null) continue;

                Vector2 existingPos = element.rectTransform.anchoredPosition;
                Vector2 existingHalfSize = element.rectTransform.sizeDelta * 0.5f + Vector2.one * margin;

                Vector2 diff = position - existingPos;
                float dist = diff.magnitude;

                // Calculate overlap (negative if colliding)
                Vector2 combinedHalf = testHalfSize + existingHalfSize;
                float dx = combinedHalf.x - Mathf.Abs(diff.x);
                float dy = combinedHalf.y - Mathf.Abs(diff.y);

                if (dx > 0 && dy > 0)
                {
                    // Overlapping - penalize heavily
                    float overlap = Mathf.Min(dx, dy);
                    // The penalty of 100 per unit of overlap outweighs the capped rewards, so any
                    // clear spot beats an overlapping one.
                    score -= overlap * 100f;
                }
                else
                {
                    // Not overlapping - reward based on gap size
                    // Calculate clearance (distance beyond touching)
                    float clearanceX = Mathf.Abs(diff.x) - combinedHalf.x;
                    float clearanceY = Mathf.Abs(diff.y) - combinedHalf.y;
                    // The larger axis gap counts, since separation on either axis is enough to be
                    // clear.
                    float clearance = Mathf.Max(clearanceX, clearanceY);
                    
                    // Reward larger clearances (bigger gaps)
                    score += Mathf.Min(clearance, 200f); // Cap at 200 to avoid over-rewarding far elements
                }

                minGapDist = Mathf.Min(minGapDist, dist);
            }

            // Bonus for being closer to empty space in general
            // Reward positions that have more distance to their nearest neighbor
            score += Mathf.Min(minGapDist, 300f) * 0.5f;

            // Bonus for being toward center (helps avoid edge pile-up)
            float distToCenter = Vector2.Distance(position, bounds.center);
            float maxDist = Mathf.Max(bounds.width, bounds.height) * 0.5f;
            // Full 150 at the center, falling linearly to zero at half the larger container side;
            // for a 1000 by 600 area that is 500 units out.
            float centerBonus = 1f - Mathf.Clamp01(distToCenter / maxDist);
            score += centerBonus * 150f;

            return score;
        }

        /// <summary>
        /// Clamp a position to ensure the element fits within container bounds
        /// </summary>
        public static Vector2 ClampToBounds(Vector2 position, Vector2 elementSize, RectTransform container)
        {
            if (container == null) return position;

            Rect bounds = container.rect;
            float halfW = elementSize.x * 0.5f;
            float halfH = elementSize.y * 0.5f;

            return new Vector2(
                Mathf.Clamp(position.x, bounds.xMin + halfW, bounds.xMax - halfW),
                Mathf.Clamp(position.y, bounds.yMin + halfH, bounds.yMax - halfH)
            );
        }

        /// <summary>
        /// Ensure all elements are strictly within bounds (hard clamp, no soft forces)
        /// </summary>
        public static void EnsureElementsWithinBounds<T>(
            IEnumerable<T> elements,
            RectTransform container) where T : IPhysicsElement
        {
            if (container == null) return;

            foreach (var element in elements)
            {
                if (element.rectTransform == null) continue;

                RectTransform rt = element.rectTransform;
                Vector2 elementSize = rt.sizeDelta;
                // The element's own sizeDelta is used, so stretched anchors that make sizeDelta
                // differ from the drawn size give a wrong clamp.
                Vector2 clampedPosition = ClampToBounds(rt.anchoredPosition, elementSize, container);
                rt.anchoredPosition = clampedPosition;
                element.position = clampedPosition;
                element.targetPosition = clampedPosition;
            }
        }

        /// <summary>
        /// Detect if element sizes have changed significantly this frame
        /// </summary>
        public static bool DetectSizeChanges<T>(
            IEnumerable<T> elements,
            Dictionary<RectTransform, Vector2> sizeTracker,
            float changeThreshold = 0.01f) where T : IPhysicsElement
        {
            bool sizeChangeDetected = false;

            foreach (var element in elements)
            {
                if (element.rectTransform == null) continue;

                Vector2 currentSize = element.rectTransform.sizeDelta;

                if (sizeTracker.TryGetValue(element.rectTransform, out Vector2 lastSize))
                {
                    float sizeDelta = Vector2.Distance(currentSize, lastSize);
                    // The change is relative to the average magnitude: a 100 by 100 element going
                    // to 102 by 100 moves about 2 / 142.4 ≈ 1.4%, above the 1% default.
                    float avgSize = (currentSize.magnitude + lastSize.magnitude) * 0.5f;

                    if (avgSize > 0 && sizeDelta / avgSize > changeThreshold)
                    {
                        sizeChangeDetected = true;
                    }
                }

                // The tracker is updated for every element, including new ones, which never report
                // a change on their first sighting.
                sizeTracker[element.rectTransform] = currentSize;
            }

            return sizeChangeDetected;
        }

        /// <summary>
        /// Scale down the container to fit within bounds
        /// </summary>
        public static void EnsureWithinBoundsByScaling<T>(
            IEnumerable<T> elements,
            RectTransform container,
            RectTransform bounds,
            float minScale = 0.5f,
            float scaleIncrement = 0.99f,
            int maxIterations = 100) where T : IPhysicsElement
        {
            if (elements == null || container == null || bounds == null) return;

            // The container shrinks by scaleIncrement once for each element outside the bounds, so
            // several stragglers shrink it faster in one pass.
            for (int iter = 0; iter < maxIterations; iter++)
            {
                bool allElementsWithinBounds = true;
                bool atMinimumScale = false;

                foreach (var element in elements)
                {
                    if (element.rectTransform == null) continue;

                    Vector3 worldPos = container.TransformPoint(element.rectTransform.anchoredPosition);
                    Vector2 localPos = bounds.InverseTransformPoint(worldPos);

                    if (!bounds.rect.Contains(localPos))
                    {
                        allElementsWithinBounds = false;

                        Vector3 currentScale = container.localScale;
                        float newX = currentScale.x * scaleIncrement;
                        float newY = currentScale.y * scaleIncrement;

                        newX = Mathf.Max(newX, minScale);
                        newY = Mathf.Max(newY, minScale);

                        container.localScale = new Vector3(newX, newY, currentScale.z);

                        if (newX <= minScale || newY <= minScale)
                        {
                            atMinimumScale = true;
                        }
                    }
                }

                // Stops once everything fits, the scale reaches minScale, or maxIterations passes
                // run out.
                if (allElementsWithinBounds || atMinimumScale)
                {
                    break;
                }
            }
        }
    }
}
