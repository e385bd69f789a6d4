namespace PelnoRo
{
    /// <summary>
    /// Rect implementation for Unity and other environments that don't have a Rect concept.
    /// </summary>
    public struct RectData(float x, float y, float w, float h)
    {
        /// <summary>
        /// The position and size fields are independent, and no check is made on negative sizes.
        /// </summary>
        public float X = x;
        public float Y = y;
        public float Width = w;
        public float Height = h;
    }
}
