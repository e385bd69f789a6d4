// Stand-in for UnityEngine.RectTransform: a Transform with the uGUI layout rectangle (no layout pass).
using System;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Reads and writes localPosition directly. In Unity, anchoredPosition is measured from the
        /// anchor reference point, so the two values agree only when that point sits on the
        /// parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector3 anchoredPosition3D
        {
            get => localPosition;
            set => localPosition = value;
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot)); sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot)); sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }

        private Vector2 ParentSize()
        {
            if (parent is RectTransform p) return p.rect.size;
            return new Vector2(Screen.width, Screen.height);
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize());
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            var sd = sizeDelta;
            int i = (int)axis;
            sd[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1 : 0;
            var amin = anchorMin; amin[axis] = anchorValue; anchorMin = amin;
            var amax = anchorMax; amax[axis] = anchorValue; anchorMax = amax;
            var sd = sizeDelta; sd[axis] = size; sizeDelta = sd;
            var ap = anchoredPosition;
            ap[axis] = end ? -inset - size * (1 - pivot[axis]) : inset + size * pivot[axis];
            anchoredPosition = ap;
        }
        public void GetWorldCorners(Vector3[] fourCornersArray) => GetCorners(fourCornersArray, true);
        public void GetLocalCorners(Vector3[] fourCornersArray) => GetCorners(fourCornersArray, false);
        private void GetCorners(Vector3[] corners, bool world)
        {
            if (corners == null || corners.Length < 4) { Debug.LogError("Calling GetCorners with an array that is null or has less than 4 elements."); return; }
            Rect r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
            if (world) for (int i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }
        /// <summary>
        /// Does nothing here, because rect is worked out from the anchors, sizeDelta and the parent
        /// each time it is read. Unity's method forces its cached rect data to be recalculated.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
