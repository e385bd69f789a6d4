using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Resolves intersections on 2D surfaces by moving overlapping objects by minimal displacement.
    /// Operates in UV coordinates projected onto a surface frame.
    /// </summary>
    public static class SurfaceIntersectionResolver
    {
        #region Public Types

        /// <summary>
        /// Local 2D frame: U and V span the surface, and rectUV is the allowed area measured from
        /// origin along those axes.
        /// </summary>
        public struct SurfaceFrame
        {
            public Vector3 origin;      // o
            public Vector3 normal;      // n
            public Vector3 axisU;       // right
            public Vector3 axisV;       // up
            public Rect rectUV;         // surface bounds [xMin, yMin, xMax, yMax]
            /// <summary>
            /// Converted to metres and floored at 0.5 mm; it is added to minGap when computing
            /// separations.
            /// </summary>
            public float epsilonMM;     // numeric tolerance in millimeters
            public float minGap;        // minimum gap to maintain (UV)
            public int maxIterations;   // for relax/slide
        }

        /// <summary>
        /// rectUV and centerUV must move together; the resolver shifts both by the same delta.
        /// </summary>
        public struct SurfaceObject
        {
            public GameObject go;
            public Rect rectUV;
            public Vector2 centerUV;
            public Vector2 originalCenterUV;  // position before resolution
            public int priority;              // sort within bucket (ascending, after area)
            public bool movable;              // false for anchors
        }

        #endregion

        #region Public API

        /// <summary>
        /// ResolveSinglePass(frame, movables, anchors) → 
        ///   (a) sorts movables by area desc, then priority
        ///   (b) for each mover, tries minimal separation vs placed + anchors
        ///   (c) if still intersects, tries a 4-way slide search along U/V
        ///   (d) compute ΔUV → ΔWorld = axisU*ΔU + axisV*ΔV → record per GameObject
        /// Returns: deltas per GameObject (map<GameObject,Vector3>)
        /// </summary>
        public static Dictionary<GameObject, Vector3> ResolveSinglePass(
            SurfaceFrame frame,
            List<SurfaceObject> movables,
            List<SurfaceObject> anchors)
        {
            // For example, the default 2 mm gives 0.002 and 0.1 mm gives 0.0005.
            float eps = Mathf.Max(0.0005f, frame.epsilonMM / 1000f);
            // Anchors seed the placed list and are never moved; each resolved mover is added after
            // it, so later movers avoid earlier ones.
            List<SurfaceObject> placed = new(anchors);
            // Track deltas by GameObject
            Dictionary<GameObject, Vector3> deltasBySurfaceObject = new(movables.Count);

            // Filter and sort movables by area (descending), then priority
            movables = movables
                .Where(o => o.movable && o.go != null)
                .OrderByDescending(o => o.rectUV.width * o.rectUV.height)
                .ThenBy(o => o.priority)
                .ToList();

            // Process each movable
            foreach (var mover in movables)
            {
                // Works on a copy, so mover keeps the original center for the delta below.
                SurfaceObject curMover = mover;
                
                // Clamp mover to frame bounds before checking intersections
                curMover.rectUV = ClampRectInto(curMover.rectUV, frame.rectUV, out var boundaryDelta);
                curMover.centerUV += boundaryDelta;

                // Try to resolve by relaxation (snug fit)
                if (!ResolveAgainstPlaced(frame, ref curMover, placed, eps))
                {
                    // If still intersecting, try a slide search
                    SlideSearchUV(frame, ref curMover, placed, 
                        stepPercent: 0.04f, maxSteps: 25, 
                        eps: eps);
                }

                placed.Add(curMover);
                
                // Compute ΔWorld = axisU*Δu + axisV*Δv
                Vector2 deltaUV = curMover.centerUV - mover.originalCenterUV;
                // Objects that end up where they started get no entry in the result.
                Vector3 deltaWorld = UnprojectUVDelta(frame, deltaUV);
                
                if (deltaWorld.sqrMagnitude > 0f)
                {
                    // The same GameObject listed twice keeps only its last delta.
                    deltasBySurfaceObject[curMover.go] = deltaWorld;
                }
            }

            return deltasBySurfaceObject;
        }

        #endregion

        #region Core Algorithm

        /// <summary>
        /// Try minimal separation vs all known objects; recompute until no intersection or maxIterations.
        /// Returns true if successfully resolved, false if still intersecting after maxIterations.
        /// </summary>
        static bool ResolveAgainstPlaced(
            SurfaceFrame frame,
            ref SurfaceObject cur,
            List<SurfaceObject> placed,
            float eps)
        {
            // Runs at least once, even when maxIterations is zero or negative.
            for (int iter = 0; iter < Mathf.Max(1, frame.maxIterations); iter++)
            {
                List<(SurfaceObject other, Vector2 delta)> candidates = new();

                // Find all overlaps and compute minimal separation
                foreach (var other in placed)
                {
                    if (RectOverlapsWithGap(cur.rectUV, other.rectUV, frame.minGap))
                    {
                        // Uses minGap plus eps while the overlap test uses minGap alone, so one
                        // step leaves a small margin past the gap and avoids float near-misses.
                        Vector2 mtv = MinimalSeparationUV(cur.rectUV, other.rectUV, frame.minGap + eps);
                        candidates.Add((other, mtv));
                    }
                }

                if (candidates.Count == 0)
                    return true; // no more intersections

                // Take the smallest-magnitude MTV to jump-resolve in one shot
                var best = candidates.OrderBy(t => ((Vector2)t.delta).sqrMagnitude).First();
                cur.rectUV = TranslateRect(cur.rectUV, best.delta);
                
                // Enforce boundaries after moving
                cur.rectUV = ClampRectInto(cur.rectUV, frame.rectUV, out var boundaryAdjustment);
                // Adding the clamp shift keeps centerUV matching the rect after the clamp moves it
                // back inside the bounds.
                best.delta += boundaryAdjustment;
                
                cur.centerUV += best.delta;
            }

            // Didn't fully solve; let the slide search handle it.
            return false;
        }

        /// <summary>
        /// 4-way step search outward from the current rect; takes the first free position.
        /// Returns true if free spot found, false otherwise.
        /// </summary>
        static bool SlideSearchUV(
            SurfaceFrame frame,
            ref SurfaceObject cur,
            List<SurfaceObject> placed,
            float stepPercent,
            int maxSteps,
            float eps)
        {
            // Step sizes are relative to the object's size (so small items get small steps)
            float stepU = Mathf.Max(0.01f, cur.rectUV.width * stepPercent);
            float stepV = Mathf.Max(0.01f, cur.rectUV.height * stepPercent);

            // 4-way: +x, -x, +y, -y, repeated to spiral out
            Vector2[] dirs = new[] 
            { 
                new Vector2(+stepU, 0f),   // right
                new Vector2(-stepU, 0f),   // left
                new Vector2(0f, +stepV),   // up
                new Vector2(0f, -stepV)    // down
            };

            Rect start = cur.rectUV;

            for (int k = 1; k <= maxSteps; k++)
            {
                foreach (var d in dirs)
                {
                    // Every candidate is offset from the starting rect, so distances grow k times
                    // one step and do not accumulate.
                    Rect cand = TranslateRect(start, d * k);
                    
                    // Clamp to bounds first
                    cand = ClampRectInto(cand, frame.rectUV, out _);

                    if (!IntersectsAny(cand, placed, frame.minGap + eps))
                    {
                        // Shift the center by how far the rect moved
                        Vector2 moveDelta = cand.center - cur.rectUV.center;
                        cur.rectUV = cand;
                        cur.centerUV += moveDelta;
                        return true;
                    }
                }
            }

            // When no free spot is found the mover keeps its position, even though it still
            // overlaps.
            return false;
        }

        #endregion

        #region Helpers

        static Rect TranslateRect(Rect r, Vector2 d)
            => new Rect(r.x + d.x, r.y + d.y, r.width, r.height);

        static bool IntersectsAny(Rect r, List<SurfaceObject> set, float gap)
        {
            foreach (var o in set)
            {
                if (RectOverlapsWithGap(r, o.rectUV, gap))
                    return true;
            }
            return false;
        }

        static bool RectOverlapsWithGap(Rect a, Rect b, float gap)
        {
            // Expand rectangles by half gap to maintain minimum spacing
            Rect ae = new Rect(a.xMin - gap * 0.5f, a.yMin - gap * 0.5f, 
                             a.width + gap, a.height + gap);
            Rect be = new Rect(b.xMin - gap * 0.5f, b.yMin - gap * 0.5f, 
                             b.width + gap, b.height + gap);
            return ae.Overlaps(be);
        }

        static Vector2 MinimalSeparationUV(Rect mover, Rect anchor, float gap)
        {
            // Calculate separation needed in each direction
            float dxMinus = (anchor.xMin) - (mover.xMax + gap);
            float dxPlus = (anchor.xMax + gap) - (mover.xMin);
            float dyMinus = (anchor.yMin) - (mover.yMax + gap);
            float dyPlus = (anchor.yMax + gap) - (mover.yMin);

            // Choose smaller magnitude per axis
            float moveX = Mathf.Abs(dxMinus) < Mathf.Abs(dxPlus) ? dxMinus : dxPlus;
            float moveY = Mathf.Abs(dyMinus) < Mathf.Abs(dyPlus) ? dyMinus : dyPlus;

            // Pick axis with smaller needed shift
            if (Mathf.Abs(moveX) < Mathf.Abs(moveY))
                return new Vector2(moveX, 0f);
            else
                return new Vector2(0f, moveY);
        }

        /// <summary>
        /// Clamp rectangle to be within bounds. Returns the clamped rectangle and the delta applied.
        /// </summary>
        static Rect ClampRectInto(Rect r, Rect bounds, out Vector2 clampDelta)
        {
            clampDelta = Vector2.zero;
            
            // Calculate how much we need to shift to fit within bounds
            float extraU = 0f;
            float extraV = 0f;
            
            // Clamp X
            if (r.xMin < bounds.xMin)
            {
                extraU = bounds.xMin - r.xMin;
            }
            else if (r.xMax > bounds.xMax)
            {
                extraU = bounds.xMax - r.xMax;
            }
            
            // Clamp Y
            if (r.yMin < bounds.yMin)
            {
                extraV = bounds.yMin - r.yMin;
            }
            else if (r.yMax > bounds.yMax)
            {
                extraV = bounds.yMax - r.yMax;
            }
            
            // Apply clamping
            if (extraU != 0f || extraV != 0f)
            {
                r.x += extraU;
                r.y += extraV;
                clampDelta = new Vector2(extraU, extraV);
            }
            
            return r;
        }

        #endregion

        #region UV Projection Helpers

        static Vector2 ProjectWorldToUV(SurfaceFrame frame, Vector3 world)
        {
            Vector3 p = world - frame.origin;
            return new Vector2(
                Vector3.Dot(p, frame.axisU),
                Vector3.Dot(p, frame.axisV)
            );
        }

        static Vector3 UnprojectUVDelta(SurfaceFrame frame, Vector2 deltaUV)
        {
            return frame.axisU * deltaUV.x + frame.axisV * deltaUV.y;
        }

        public static Rect BuildRectUVFromBounds(SurfaceFrame frame, Bounds b)
        {
            // Project min and max corners so rect is robust under rotation
            Vector2 uvMin = ProjectWorldToUV(frame, b.min);
            Vector2 uvMax = ProjectWorldToUV(frame, b.max);

            float xMin = Mathf.Min(uvMin.x, uvMax.x);
            float xMax = Mathf.Max(uvMin.x, uvMax.x);
            float yMin = Mathf.Min(uvMin.y, uvMax.y);
            float yMax = Mathf.Max(uvMin.y, uvMax.y);

            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        #endregion

        #region Frame Building Helpers

        /// <summary>
        /// Build a surface frame for a floor (all objects lay on XZ plane, UV is X by Z).
        /// </summary>
        public static SurfaceFrame BuildFrameForFloor(
            Renderer floorRenderer,
            float epsilonMM = 2f,
            float minGap = 0.03f,
            int maxIterations = 8)
        {
            return BuildFrameFromRenderer(floorRenderer, Vector3.zero, Vector3.up, epsilonMM, minGap, maxIterations);
        }

        /// <summary>
        /// Build a surface frame for walls. The normal faces the room center.
        /// Pass the room's center for determining which wall to place objects on.
        /// </summary>
        public static SurfaceFrame BuildFrameForWall(
            Renderer wallRenderer,
            Vector3 roomCenter,
            float epsilonMM = 2f,
            float minGap = 0.02f,
            int maxIterations = 8)
        {
            // A zero normal override makes the normal be picked from the bounds' shape toward
            // roomCenter.
            return BuildFrameFromRenderer(wallRenderer, roomCenter, Vector3.zero, epsilonMM, minGap, maxIterations);
        }

        /// <summary>
        /// Build a surface frame for tabletop objects (slightly tighter tolerances).
        /// </summary>
        public static SurfaceFrame BuildFrameForTabletop(
            Renderer topRenderer,
            float epsilonMM = 2f,
            float minGap = 0.02f,
            int maxIterations = 8)
        {
            return BuildFrameFromRenderer(topRenderer, Vector3.zero, Vector3.up, epsilonMM, minGap, maxIterations);
        }

        /// <summary>
        /// Build a surface frame from a renderer. Works for floors, walls, and tabletops.
        /// </summary>
        public static SurfaceFrame BuildFrameFromRenderer(
            Renderer renderer,
            Vector3 roomCenter,
            Vector3 normalOverride,
            float epsilonMM,
            float minGap,
            int maxIterations)
        {
            Bounds b = renderer.bounds;

            // Normalize normal; auto-pick if none given
            Vector3 normal;
            if (normalOverride != Vector3.zero)
            {
                normal = normalOverride.normalized;
            }
            else
            {
                float dx = b.size.x;
                float dy = b.size.y;
                float dz = b.size.z;

                // Bounds less than half as tall as the smaller horizontal side count as a floor or
                // top.
                if (dy < Mathf.Min(dx, dz) * 0.5f)
                {
                    // It's floor or top/furniture
                    normal = Vector3.up;
                }
                else if (dx < dz)
                {
                    // Wall along Z → face the room center
                    float sign = Mathf.Sign(roomCenter.x - b.center.x);
                    normal = sign >= 0 ? Vector3.right : Vector3.left;
                }
                else
                {
                    // Wall along X → face the room center
                    float sign = Mathf.Sign(roomCenter.z - b.center.z);
                    normal = sign >= 0 ? Vector3.forward : Vector3.back;
                }
            }

            // Build orthonormal basis from normal
            Vector3 worldUp = Vector3.up;
            Vector3 u, v;

            // Axis choice depends only on the normal's direction, so a normal pointing inward or
            // outward gives the same U and V.
            if (Mathf.Abs(Vector3.Dot(normal, worldUp)) > 0.9f)
            {
                // Floor-like
                u = Vector3.right;   // X
                v = Vector3.forward; // Z
                
                // Use min corner for floors to ensure robust coverage
                Vector3 rectOriginFloor = new Vector3(b.min.x, b.center.y, b.min.z);
                Rect rectUVFloor = Rect.MinMaxRect(0, 0, b.size.x, b.size.z);
                
                return new SurfaceFrame
                {
                    origin = rectOriginFloor,
                    normal = normal,
                    axisU = u,
                    axisV = v,
                    rectUV = rectUVFloor,
                    epsilonMM = epsilonMM,
                    minGap = minGap,
                    maxIterations = maxIterations
                };
            }
            else if (Mathf.Abs(Vector3.Dot(normal, Vector3.right)) > 0.9f)
            {
                // Wall facing ±X
                u = Vector3.forward;
                v = Vector3.up;
                
                // Use min corner for walls
                Vector3 rectOriginWall = new Vector3(b.min.x, b.min.y, b.min.z);
                Rect rectUVWall = Rect.MinMaxRect(0f, 0f, b.size.z, b.size.y);
                
                return new SurfaceFrame
                {
                    origin = rectOriginWall,
                    normal = normal,
                    axisU = u,
                    axisV = v,
                    rectUV = rectUVWall,
                    epsilonMM = epsilonMM,
                    minGap = minGap,
                    maxIterations = maxIterations
                };
            }
            else
            {
                // Wall facing ±Z (X,Y plane)
                u = Vector3.right;   // X
                v = Vector3.up;      // Y
                Vector3 rectOriginFallback = new Vector3(b.min.x, b.min.y, b.min.z);
                Rect rectUVFallback = Rect.MinMaxRect(0f, 0f, b.size.x, b.size.y);
                
                return new SurfaceFrame
                {
                    origin = rectOriginFallback,
                    normal = normal,
                    axisU = u,
                    axisV = v,
                    rectUV = rectUVFallback,
                    epsilonMM = epsilonMM,
                    minGap = minGap,
                    maxIterations = maxIterations
                };
            }
        }

        #endregion
    }
}
